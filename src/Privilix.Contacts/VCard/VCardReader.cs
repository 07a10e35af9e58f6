using System.Globalization;
using System.Text;

using Privilix.Contacts.Model;
using Privilix.Contacts.Text;

namespace Privilix.Contacts.VCard;

/// <summary>
/// Reads a vCard file holding one or more cards into <see cref="Contact"/> objects.
///
/// The reader works on bytes rather than a pre-decoded string, because the encoding of the file is one
/// of the things it has to find out. Lines are read one at a time over the raw bytes so that a
/// QUOTED-PRINTABLE soft break can pull the next line in without letting any character - including a
/// CRLF - be decoded early.
///
/// It is deliberately tolerant: it accepts 2.1, 3.0 and 4.0, CRLF and bare LF, folded lines, properties
/// in any order, unknown properties (kept verbatim in the contact's extras), garbled text
/// (repaired) and lost text (flagged).
/// </summary>
public static class VCardReader
{
    public static List<Contact> Parse(byte[] file, string fileName, out VCardReadReport report)
    {
        ArgumentNullException.ThrowIfNull(file);
        report = new VCardReadReport();

        // One encoding for the whole file: a vCard is one byte stream. Per-property charsets (CHARSET=)
        // are handled on top of it, line by line.
        var bytes = TextRepair.ToUtf8Bytes(file, out var encoding);
        report.SourceEncoding = encoding;

        var reader = new LineReader(bytes);
        var contacts = new List<Contact>();
        Contact? current = null;
        var depth = 0;
        var version = VCardVersion.Unknown;
        var index = 0;
        var cardDecoded = false;

        while (reader.Next() is { } line)
        {
            if (line.Length == 0)
            {
                continue;
            }

            if (!SplitLine(line, out var head, out var value))
            {
                report.Warnings.Add($"Line {reader.LineNumber} has no ':' and was skipped.");
                continue;
            }

            var (group, name, parameters) = ParseHead(head);
            var upper = name.ToUpperInvariant();

            // vCard (RFC 2426) allows nested VCARD objects. A nested one is skipped wholesale rather than
            // merged: its properties belong to another person.
            if (upper == "BEGIN" && Ascii(value).Trim().Equals("VCARD", StringComparison.OrdinalIgnoreCase))
            {
                depth++;
                // Only the outermost BEGIN starts a contact. Version and the per-card decode flag
                // are reset so nothing carries over from the previous card.
                if (depth == 1)
                {
                    current = new Contact();
                    version = VCardVersion.Unknown;
                    cardDecoded = false;
                }
                continue;
            }
            if (upper == "END" && Ascii(value).Trim().Equals("VCARD", StringComparison.OrdinalIgnoreCase))
            {
                // An END with no matching BEGIN is clamped at zero instead of driving depth
                // negative. Only the END that closes the outermost card finishes it.
                depth = Math.Max(0, depth - 1);
                if (depth == 0 && current is not null)
                {
                    // A card is counted once in DecodedContacts, however many of its properties
                    // needed decoding or repair.
                    report.DecodedContacts += cardDecoded ? 1 : 0;
                    Finish(current, version, fileName, index++, report);
                    contacts.Add(current);
                    current = null;
                }
                continue;
            }
            // Properties outside any card, or inside a nested card (depth above 1), are ignored.
            if (current is null || depth != 1)
            {
                continue;
            }

            if (upper == "VERSION")
            {
                version = Ascii(value).Trim() switch
                {
                    "2.1" => VCardVersion.V21,
                    "3.0" => VCardVersion.V30,
                    "4.0" => VCardVersion.V40,
                    _ => VCardVersion.Unknown
                };
                continue;
            }

            // vCard 2.1 writes the encoding as a bare parameter (";QUOTED-PRINTABLE"), while later
            // versions use ENCODING=. Both forms are accepted, and the named form wins when both
            // are present.
            var encodingName = Param(parameters, "ENCODING") ?? BareParam(parameters, EncodingMarkers);
            var quoted = encodingName is not null && (encodingName.Equals("QUOTED-PRINTABLE", StringComparison.OrdinalIgnoreCase) || encodingName.Equals("QP", StringComparison.OrdinalIgnoreCase));
            if (quoted)
            {
                // A QUOTED-PRINTABLE value ending in '=' is a soft break, so the next physical
                // line is pulled in here, after ENCODING is known. Joining happens on raw bytes
                // with a CRLF kept between them, and the quoted-printable decoder treats "=" +
                // CRLF as a soft break. The loop stops at end of file, when PeekRaw returns null.
                while (value.Length > 0 && value[^1] == (byte)'=' && reader.PeekRaw() is { } next)
                {
                    // PeekRaw has already buffered the line in _pending, so Next returns that same
                    // line, with any space- or tab-folded lines that follow it appended.
                    next = reader.Next()!;
                    var joined = new List<byte>(value) { 0x0D, 0x0A };
                    joined.AddRange(next);
                    value = joined.ToArray();
                }
            }

            var isBase64 = encodingName is not null && (encodingName.Equals("BASE64", StringComparison.OrdinalIgnoreCase) || encodingName.Equals("B", StringComparison.OrdinalIgnoreCase));
            var charsetName = Param(parameters, "CHARSET");
            var charset = TextRepair.ByName(charsetName);

            // PHOTO and LOGO are binary even without ENCODING.
            if (upper == "PHOTO" || upper == "LOGO" && current.Photo is null)
            {
                // An image that does not read leaves a photo read before it in place.
                if (ReadPhoto(value, parameters, isBase64) is { } photo)
                {
                    current.Photo = photo;
                    report.Photos++;
                }
                continue;
            }

            // PHOTO, and LOGO on a card with no photo yet, leave the loop before this point; a
            // later LOGO is kept as an extra property. Quoted-printable decoding applies to text
            // properties only.
            var raw = quoted ? QuotedPrintable.Decode(value) : value;

            string valueText;
            if (isBase64)
            {
                // A base64 value is kept as text with spaces and line breaks removed. It is not
                // decoded, so Apply receives it unchanged and the default branch can store it as
                // base64.
                valueText = Ascii(raw).Replace(" ", string.Empty, StringComparison.Ordinal)
                    .Replace("\r", string.Empty, StringComparison.Ordinal)
                    .Replace("\n", string.Empty, StringComparison.Ordinal);
            }
            else
            {
                valueText = TextRepair.Decode(raw, charset, out var decodeRepair);
                if (decodeRepair is not null)
                {
                    report.Decoded++;
                    cardDecoded = true;
                    current.Repairs.Add($"{Friendly(upper)}: {decodeRepair}");
                }
                else if (quoted || (charset is not null && charset is not UTF8Encoding))
                {
                    if (valueText.Any(c => c > 127))
                    {
                        // Non-ASCII text from quoted-printable or an explicit non-UTF-8 charset counts as decoded.
                        report.Decoded++;
                        cardDecoded = true;
                    }
                }

                // The mojibake check runs after charset decoding, because only the decoded string
                // shows the garbled pattern. A repair here counts separately from a decode, so one
                // property can add to both counters.
                if (!isBase64 && TextRepair.TryRepairMojibake(valueText, out var repaired))
                {
                    valueText = repaired;
                    report.Repaired++;
                    cardDecoded = true;
                    current.Repairs.Add($"{Friendly(upper)}: garbled text repaired");
                }
            }

            Apply(current, group, upper, name, parameters, valueText, version, isBase64, report);
        }

        // current is non-null here only when a BEGIN had no matching END before end of file.
        if (current is not null)
        {
            // A truncated file still yields what it has.
            report.Warnings.Add("The file ended inside a contact; it was kept as far as it went.");
            // index is not incremented here because this is always the last contact.
            Finish(current, version, fileName, index, report);
            contacts.Add(current);
        }

        // Contacts counts every card returned, including a truncated one. DecodedContacts counts
        // only cards where something was decoded or repaired.
        report.Contacts = contacts.Count;
        return contacts;
    }

    private static void Finish(Contact c, VCardVersion version, string fileName, int index, VCardReadReport report)
    {
        c.Origin = new ContactOrigin(fileName, index, version);
        report.Versions[version] = report.Versions.GetValueOrDefault(version) + 1;

        // The lost check runs before the FN fallback below. Otherwise a lost composed name copied
        // into FN would be counted on the copy instead of the source.
        if (TextRepair.IsLost(c.FormattedName) || TextRepair.IsLost(c.ComposedName))
        {
            report.Lost++;
            c.Repairs.Add("Name: lost before export (only question marks remain)");
        }
        // An empty or whitespace-only FN falls back to the composed name, so a card with only N
        // still gets a display name.
        if (c.FormattedName.Trim().Length == 0 && c.ComposedName.Length > 0)
        {
            c.FormattedName = c.ComposedName;
        }
    }

    private static void Apply(Contact c, string? group, string name, string originalName, List<KeyValuePair<string, string>> parameters, string text, VCardVersion version, bool isBase64, VCardReadReport report)
    {
        var types = Types(parameters);
        // PREF can arrive as TYPE=PREF (3.0), as a bare ";PREF" (2.1), or as PREF=n (4.0).
        // Removing it from types keeps it out of the stored type list, and the flag records it
        // once. The non-short-circuit '|' makes Remove always run.
        var pref = types.Remove("PREF") | parameters.Any(p => p.Key == "PREF");

        switch (name)
        {
            case "FN":
                c.FormattedName = Unescape(text);
                return;

            case "N":
            {
                // SplitStructured pads to at least five parts, so p[0] through p[4] always exist,
                // even for an empty N. Extra components beyond five are ignored.
                var p = SplitStructured(text, 5);
                c.Family = p[0];
                c.Given = p[1];
                c.Additional = p[2];
                c.Prefix = p[3];
                c.Suffix = p[4];
                return;
            }

            case "NICKNAME":
                c.Nickname = string.Join(", ", SplitList(text));
                return;

            case "TEL":
            {
                var number = Unescape(text).Trim();
                if (number.StartsWith("tel:", StringComparison.OrdinalIgnoreCase))
                {
                    number = number[4..];
                }
                if (number.Length > 0)
                {
                    c.Phones.Add(new PhoneField(number, types, pref));
                }
                return;
            }

            case "EMAIL":
            {
                var mail = Unescape(text).Trim();
                if (mail.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
                {
                    mail = mail[7..];
                }
                if (mail.Length > 0)
                {
                    // INTERNET is the 2.1 marker for an ordinary email address and carries no
                    // meaning for the stored field.
                    c.Emails.Add(new EmailField(mail, types.Where(t => t != "INTERNET"), pref));
                }
                return;
            }

            case "ADR":
            {
                // ADR is pobox;ext;street;locality;region;code;country (Structured).
                var p = SplitStructured(text, 7);
                // Seven parts are guaranteed by the padding in SplitStructured. An address whose
                // components are all empty is dropped below.
                var address = new AddressField { PoBox = p[0], Extended = p[1], Street = p[2], Locality = p[3], Region = p[4], PostalCode = p[5], Country = p[6], Pref = pref };
                address.Types.AddRange(types);
                if (!address.IsEmpty)
                {
                    c.Addresses.Add(address);
                }
                return;
            }

            case "ORG":
            {
                // ORG is organisation, then department.
                var p = SplitStructured(text, 2);
                c.Organization = p[0];
                c.Department = p[1];
                return;
            }

            case "TITLE":
                c.Title = Unescape(text);
                return;

            case "NOTE":
                // Several NOTE properties are joined with newlines, not overwritten.
                c.Note = c.Note.Length == 0 ? Unescape(text) : c.Note + "\n" + Unescape(text);
                return;

            case "BDAY":
                c.Birthday = NormalizeDate(Unescape(text).Trim());
                return;

            case "URL":
            {
                var url = Unescape(text).Trim();
                if (url.Length > 0)
                {
                    c.Urls.Add(url);
                }
                return;
            }

            case "CATEGORIES":
                foreach (var category in SplitList(text))
                {
                    // Categories are de-duplicated case-insensitively. The first spelling seen is
                    // the one kept.
                    if (!c.Categories.Contains(category, StringComparer.OrdinalIgnoreCase))
                    {
                        c.Categories.Add(category);
                    }
                }
                return;

            case "UID":
            {
                var uid = Unescape(text).Trim();
                if (uid.Length > 0)
                {
                    // An empty UID leaves any earlier UID in place.
                    c.Uid = uid;
                }
                return;
            }

            case "REV":
            case "PRODID":
            case "VERSION":
                return;

            default:
            {
                // CHARSET, ENCODING, bare encoding markers and value-less type markers are dropped;
                // ENCODING survives only for base64.
                var kept = parameters.Where(p => !p.Key.Equals("CHARSET", StringComparison.OrdinalIgnoreCase)
                                                 && !p.Key.Equals("ENCODING", StringComparison.OrdinalIgnoreCase)
                                                 && !KnownBareParams.Contains(p.Key)
                                                 && !(p.Value.Length == 0 && EncodingMarkers.Contains(p.Key))
                                                 || (p.Key.Equals("ENCODING", StringComparison.OrdinalIgnoreCase) && isBase64)).ToList();
                if (isBase64)
                {
                    // Keep the base64 form intact: the value is still base64 and the output must say so.
                    kept.RemoveAll(p => p.Key.Equals("ENCODING", StringComparison.OrdinalIgnoreCase));
                    kept.Add(new("ENCODING", "b"));
                }
                // All type information is merged into one TYPE parameter, such as TYPE=HOME,CELL,
                // so a 2.1 bare-marker list and a 3.0 TYPE list produce the same output.
                if (types.Count > 0)
                {
                    kept.RemoveAll(p => p.Key.Equals("TYPE", StringComparison.OrdinalIgnoreCase));
                    kept.Add(new("TYPE", string.Join(",", types)));
                }
                // Base64 text is stored unescaped-free because backslash escapes do not apply to
                // it.
                c.Extras.Add(new RawProperty(group, originalName, kept, isBase64 ? text : Unescape(text)));
                report.UnknownProperties++;
                return;
            }
        }
    }

    /// <summary>
    /// Reads a PHOTO or LOGO property. The photo bytes are decoded as base64 exactly as written - the
    /// image is never re-encoded, so it is perfect by construction. A URI-valued photo keeps the URI; it is
    /// not fetched, because a reader must work offline and must never make a network call on its own.
    /// </summary>
    private static Photo? ReadPhoto(byte[] valueBytes, List<KeyValuePair<string, string>> parameters, bool isBase64)
    {
        var text = Ascii(valueBytes).Trim();
        var mediaType = Param(parameters, "MEDIATYPE");
        if (mediaType is null)
        {
            // Without MEDIATYPE (4.0), the image type comes from TYPE= (3.0) or a bare marker
            // (2.1). MediaTypeOf defaults to image/jpeg when neither is present.
            mediaType = MediaTypeOf(Param(parameters, "TYPE") ?? BareParam(parameters, "JPEG", "PNG", "GIF", "JPG", "WEBP", "BMP"));
        }

        if (text.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            var comma = text.IndexOf(',', StringComparison.Ordinal);
            if (comma < 0)
            {
                return null;
            }
            // For a data: URI the media type comes from the header. The "data:" prefix is five
            // characters, so the header runs from index 5 to the comma.
            var header = text[5..comma]; // image/jpeg;base64
            var headerSemi = header.IndexOf(';', StringComparison.Ordinal);
            // An empty header, as in "data:,", keeps the media type found from the parameters.
            mediaType = headerSemi > 0 ? header[..headerSemi] : header.Length > 0 ? header : mediaType;
            return TryBase64(text[(comma + 1)..], out var bytes) ? new Photo(bytes, mediaType, null) : null;
        }

        // A long value with no VALUE parameter and no "://" is treated as unlabelled base64. A
        // shorter or URI-like value falls through and is kept as a URI.
        if (isBase64 || Param(parameters, "VALUE") is null && text.Length > 64 && !text.Contains("://", StringComparison.Ordinal))
        {
            // Base64, either labelled or raw and unlabelled.
            return TryBase64(text, out var bytes) ? new Photo(bytes, mediaType, null) : null;
        }

        if (text.Length <= 0)
        {
            return null;
        }
        return new Photo(null, mediaType, text);
    }

    private static bool TryBase64(string text, out byte[] data)
    {
        var cleaned = new string(text.Where(ch => !char.IsWhiteSpace(ch)).ToArray());
        try
        {
            // Missing '=' padding is added so that truncated-padding base64 still decodes. For
            // example, 10 characters gets two '=' to make 12. A remainder of 1 can never be valid
            // base64 and ends in the FormatException branch.
            data = System.Convert.FromBase64String(cleaned.Length % 4 == 0 ? cleaned : cleaned + new string('=', 4 - cleaned.Length % 4));
            // Base64 that decodes to zero bytes counts as no photo.
            return data.Length > 0;
        }
        catch (FormatException)
        {
            data = Array.Empty<byte>();
            return false;
        }
    }

    private static string MediaTypeOf(string? type) => (type ?? string.Empty).ToUpperInvariant() switch
    {
        "JPEG" or "JPG" or "IMAGE/JPEG" => "image/jpeg",
        "PNG" or "IMAGE/PNG" => "image/png",
        "GIF" or "IMAGE/GIF" => "image/gif",
        "WEBP" or "IMAGE/WEBP" => "image/webp",
        "BMP" or "IMAGE/BMP" => "image/bmp",
        _ => type is { Length: > 0 } t && t.Contains('/', StringComparison.Ordinal) ? t.ToLowerInvariant() : "image/jpeg"
    };

    /// <summary>
    /// Splits a content line at the ':' that ends the property and starts the value, ignoring a ':' that
    /// sits inside quoted parameter text. Bytes above 127 outside such quotes are a hard stop: they end the
    /// name/parameter region, and outside a quoted value they could not be part of the property name.
    /// </summary>
    private static bool SplitLine(byte[] line, out string head, out byte[] value)
    {
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var b = line[i];
            if (b == (byte)'"')
            {
                // A double quote toggles quoting, so a ':' inside a quoted parameter value such as
                // a URL does not end the head.
                quoted = !quoted;
                continue;
            }
            if (b == (byte)':' && !quoted)
            {
                head = Ascii(line.AsSpan(0, i));
                value = line[(i + 1)..];
                return true;
            }
            // The head is decoded as Latin-1 below, so it must be ASCII. A high byte before any
            // unquoted ':' means the line is not a property line.
            if (b >= 0x80 && !quoted)
            {
                break;
            }
        }
        head = string.Empty;
        value = Array.Empty<byte>();
        return false;
    }

    private static (string? Group, string Name, List<KeyValuePair<string, string>> Parameters) ParseHead(string head)
    {
        var parts = SplitOutsideQuotes(head, ';');
        var name = parts[0].Trim();
        string? group = null;
        var dot = name.IndexOf('.', StringComparison.Ordinal);
        // dot > 0 leaves a name that starts with '.' as it is, with no empty group.
        if (dot > 0)
        {
            // A group prefix (such as "item1.") is split off from the name.
            group = name[..dot];
            name = name[(dot + 1)..];
        }

        var parameters = new List<KeyValuePair<string, string>>();
        foreach (var part in parts.Skip(1))
        {
            var eq = part.IndexOf('=', StringComparison.Ordinal);
            if (eq < 0)
            {
                // A parameter with no '=' is stored upper-cased with an empty value. Param ignores
                // such entries and BareParam finds only these.
                parameters.Add(new(part.Trim().ToUpperInvariant(), string.Empty));
                continue;
            }
            // Parameter names are upper-cased so later lookups can compare with '=='. Values keep
            // their case but lose surrounding quotes.
            parameters.Add(new(part[..eq].Trim().ToUpperInvariant(), part[(eq + 1)..].Trim().Trim('"')));
        }
        return (group, name, parameters);
    }

    private static List<string> SplitOutsideQuotes(string text, char sep)
    {
        var parts = new List<string>();
        var start = 0;
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '"') quoted = !quoted;
            else if (text[i] == sep && !quoted)
            {
                parts.Add(text[start..i]);
                start = i + 1;
            }
        }
        parts.Add(text[start..]);
        return parts;
    }

    private static string? Param(List<KeyValuePair<string, string>> parameters, string key)
        => parameters.FirstOrDefault(p => p.Key == key && p.Value.Length > 0).Value is { Length: > 0 } v ? v : null;

    // A bare parameter is one with no value, as vCard 2.1 writes them (PHOTO;BASE64:...).
    private static string? BareParam(List<KeyValuePair<string, string>> parameters, params string[] names)
        => parameters.FirstOrDefault(p => p.Value.Length == 0 && names.Contains(p.Key)).Key is { Length: > 0 } n ? n : null;

    private static List<string> Types(List<KeyValuePair<string, string>> parameters)
    {
        var types = new List<string>();
        foreach (var (key, value) in parameters)
        {
            if (key == "TYPE")
            {
                foreach (var t in value.Split(','))
                {
                    var normalised = t.Trim().Trim('"').ToUpperInvariant();
                    if (normalised.Length > 0 && !types.Contains(normalised))
                    {
                        types.Add(normalised);
                    }
                }
            }
            else if (value.Length == 0 && !EncodingMarkers.Contains(key) && !key.StartsWith("ENCODING", StringComparison.Ordinal) && !types.Contains(key))
            {
                // A value-less parameter other than an encoding marker is a TYPE (vCard 2.1: TEL;HOME;CELL).
                types.Add(key);
            }
        }
        return types;
    }

    internal static string[] SplitStructured(string text, int count)
    {
        var parts = SplitUnescaped(text, ';');
        // The result is padded to at least count entries and never truncated, so callers can index
        // up to count - 1 safely.
        var result = new string[Math.Max(count, parts.Count)];
        for (var i = 0; i < result.Length; i++)
        {
            result[i] = i < parts.Count ? Unescape(parts[i]).Trim() : string.Empty;
        }
        return result;
    }

    internal static List<string> SplitList(string text) => SplitUnescaped(text, ',').Select(p => Unescape(p).Trim()).Where(p => p.Length > 0).ToList();

    /// <summary>Splits on a separator that is not escaped with a backslash.</summary>
    private static List<string> SplitUnescaped(string text, char sep)
    {
        var parts = new List<string>();
        var current = new StringBuilder();
        for (var i = 0; i < text.Length; i++)
        {
            // An escaped separator is copied through with its backslash and stays inside the
            // current part. Unescape removes the backslash later. A trailing lone backslash is
            // kept as a literal.
            if (text[i] == '\\' && i + 1 < text.Length)
            {
                current.Append(text[i]).Append(text[i + 1]);
                i++;
                continue;
            }
            if (text[i] == sep)
            {
                parts.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(text[i]);
            }
        }
        parts.Add(current.ToString());
        return parts;
    }

    internal static string Unescape(string text)
    {
        if (!text.Contains('\\', StringComparison.Ordinal))
        {
            return text;
        }
        var sb = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '\\' && i + 1 < text.Length)
            {
                var c = text[i + 1];
                switch (c)
                {
                    // Both \n and \N mean a newline. Any other escaped character keeps its
                    // backslash.
                    case 'N':
                    case 'n':
                        sb.Append('\n');
                        i++;
                        continue;
                    case ',':
                    case ';':
                    case '\\':
                        sb.Append(c);
                        i++;
                        continue;
                }
            }
            sb.Append(text[i]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Normalises BDAY to ISO 8601 for the common forms.
    /// </summary>
    internal static string NormalizeDate(string value)
    {
        if (value.Length == 0)
        {
            return value;
        }

        // Strip a time part; the address book stores dates only.
        var date = value;
        // timeStart > 0 means a value starting with 'T', a time with no date, is not cut to an
        // empty string.
        var timeStart = date.IndexOf('T', StringComparison.Ordinal);
        if (timeStart > 0)
        {
            date = date[..timeStart];
        }

        if (date.StartsWith("--", StringComparison.Ordinal))
        {
            // --MMDD or --MM-DD (year unknown).
            var compact = date[2..].Replace("-", string.Empty, StringComparison.Ordinal);
            // A yearless date such as "--0415" becomes "--04-15". Any other length is returned
            // exactly as given.
            return compact.Length == 4 ? $"--{compact[..2]}-{compact[2..]}" : value;
        }

        var unsigned = date.Replace("-", string.Empty, StringComparison.Ordinal);
        // Compact and dashed full dates both reduce to eight digits. For example, "19850415" and
        // "1985-04-15" both give "1985-04-15", and TryParseExact rejects impossible days.
        if (unsigned.Length == 8 && unsigned.All(char.IsDigit) && DateTime.TryParseExact(unsigned, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var compactDate))
        {
            return compactDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        if (!DateTime.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
        {
            return value; // kept verbatim rather than dropped
        }
        return parsed.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    private static string Friendly(string property) => property switch
    {
        "FN" or "N" => "Name",
        "ORG" => "Organisation",
        "NOTE" => "Note",
        "ADR" => "Address",
        "NICKNAME" => "Nickname",
        "TITLE" => "Title",
        _ => property
    };

    /// <summary>
    /// Latin-1 maps each byte to exactly one char, so byte positions and string positions stay
    /// equal and no byte is lost.
    /// </summary>
    private static string Ascii(ReadOnlySpan<byte> bytes) => Encoding.Latin1.GetString(bytes);

    /// <summary>The bare parameters that name an encoding, as vCard 2.1 writes them.</summary>
    private static readonly string[] EncodingMarkers = ["QUOTED-PRINTABLE", "BASE64", "B", "8BIT", "7BIT"];

    private static readonly string[] KnownBareParams = ["PREF", "CELL", "HOME", "WORK", "VOICE", "FAX", "MSG", "PAGER", "BBS", "MODEM", "CAR", "ISDN", "VIDEO", "INTERNET", "X400", "DOM", "INTL", "POSTAL", "PARCEL", "MAIN", "OTHER", "TEXT", "IPHONE", "CUSTOM"];

    /// <summary>
    /// Returns logical content lines over raw bytes. A physical line that starts with space or tab
    /// continues the previous one (the leading whitespace is dropped). A line ending in '=' is NOT
    /// joined here: whether that '=' is a soft break is only known once ENCODING is parsed for that
    /// property.
    /// </summary>
    private sealed class LineReader(byte[] bytes)
    {
        private readonly byte[] _bytes = bytes;
        private int _pos;
        private byte[]? _pending;
        private int _read;
        /// <summary>The physical line where the logical line last returned by <see cref="Next"/> starts.</summary>
        public int LineNumber { get; private set; }

        public byte[]? Next()
        {
            var line = _pending ?? ReadPhysical();
            LineNumber = _read;
            _pending = null;
            if (line is null)
            {
                return null;
            }

            while (true)
            {
                var next = ReadPhysical();
                // An empty physical line or end of file ends folding. The line read ahead is kept
                // in _pending for the next call.
                if (next is null || next.Length == 0 || next[0] != (byte)' ' && next[0] != (byte)'\t')
                {
                    _pending = next;
                    return line;
                }
                // Only the first space or tab of a folded line is dropped, as RFC folding
                // requires.
                line = [.. line, .. next.AsSpan(1)];
            }
        }

        /// <summary>Looks at the next physical line without consuming it, for soft-line-break joining.</summary>
        public byte[]? PeekRaw() => _pending ??= ReadPhysical();

        private byte[]? ReadPhysical()
        {
            if (_pos >= _bytes.Length)
            {
                return null;
            }
            var start = _pos;
            var end = Array.IndexOf(_bytes, (byte)'\n', start);
            if (end < 0)
            {
                end = _bytes.Length;
                _pos = end;
            }
            else
            {
                _pos = end + 1;
            }

            var length = end;
            // Only a CR directly before the LF is removed, so both CRLF and bare LF files split
            // the same way.
            if (length > start && _bytes[length - 1] == (byte)'\r')
            {
                length--;
            }
            _read++;
            return _bytes[start..length];
        }
    }
}
