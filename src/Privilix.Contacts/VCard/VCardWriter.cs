/*
 * Turns Contact objects into vCard text in the 2.1, 3.0 or 4.0 dialect chosen by WriteOptions.
 * Write and the public WriteOne pass each card to the private WriteOne, which emits properties in
 * a fixed order. That order runs from BEGIN through names, phones, emails, addresses,
 * organisation, photo and extras to UID, REV, PRODID and END. Most properties pass through Line,
 * which for 2.1 switches non-ASCII or control text to quoted-printable and otherwise hands the
 * line to Fold for 75-octet folding. Escape applies each version's backslash escaping beforehand,
 * and WriteBytes wraps the result as UTF-8, optionally with a byte order mark.
 */
using System.Globalization;
using Privilix.Contacts.Model;
using Privilix.Contacts.Phones;
using Privilix.Contacts.Text;

namespace Privilix.Contacts.VCard;

/// <summary>Controls how <see cref="VCardWriter"/> emits a card.</summary>
/// <param name="Version">vCard flavour.</param>
/// <param name="IncludePhotos">Emit photo properties.</param>
/// <param name="Numbers">Phone number normalisation.</param>
/// <param name="DefaultRegion">Home region for E164 conversion.</param>
/// <param name="IncludeExtras">Re-emit unknown properties.</param>
public sealed record WriteOptions(VCardVersion Version)
{
    public bool IncludePhotos { get; init; } = true;
    public NumberStyle Numbers { get; init; } = NumberStyle.AsSaved;
    /// <summary>
    /// Passed with Numbers to PhoneAnalyzer.Format for every phone value.
    /// </summary>
    public string DefaultRegion { get; init; } = "US";
    public bool IncludeExtras { get; init; } = true;
    /// <summary>
    /// Read only by WriteBytes, which then prefixes the UTF-8 byte order mark EF BB BF.
    /// </summary>
    public bool Bom { get; init; }
}

/// <summary>Serialises <see cref="Contact"/>s back to vCard 2.1, 3.0 and 4.0 (RFC 6350).</summary>
public static partial class VCardWriter
{
    /// <summary>Encode as UTF-8 bytes.</summary>
    public static byte[] WriteBytes(IEnumerable<Contact> contacts, WriteOptions options)
    {
        string s = Write(contacts, options);
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(s);
        if (!options.Bom)
        {
            return bytes;
        }

        List<byte> withBom = [0xEF, 0xBB, 0xBF];
        withBom.AddRange(bytes);
        return [.. withBom];
    }

    /// <summary>Write a sequence of contacts as a single vCard document.</summary>
    public static string Write(IEnumerable<Contact> contacts, WriteOptions options)
    {
        ArgumentNullException.ThrowIfNull(contacts);
        ArgumentNullException.ThrowIfNull(options);

        System.Text.StringBuilder sb = new();
        // Cards are simply concatenated, and each ends with END:VCARD and CRLF, so one string
        // holds a multi-card document.
        foreach (Contact contact in contacts)
        {
            WriteOne(sb, contact, options);
        }

        return sb.ToString();
    }

    /// <summary>Write one contact as its own document.</summary>
    public static string WriteOne(Contact contact, WriteOptions options)
    {
        System.Text.StringBuilder sb = new();
        WriteOne(sb, contact, options);
        return sb.ToString();
    }

    private static void WriteOne(System.Text.StringBuilder sb, Contact c, WriteOptions o)
    {
        ArgumentNullException.ThrowIfNull(c);
        // An unset Version, the enum's default value, is written as 3.0, and this resolved value
        // drives every later choice.
        VCardVersion v = o.Version == default ? VCardVersion.V30 : o.Version;
        Line(sb, "BEGIN", "VCARD", v, raw: true);
        Line(sb, "VERSION", v switch { VCardVersion.V21 => "2.1", VCardVersion.V40 => "4.0", _ => "3.0" }, v, raw: true);

        // FN falls back to DisplayName when the formatted name is blank or whitespace.
        string fn = c.FormattedName.Trim().Length > 0 ? c.FormattedName.Trim() : c.DisplayName;
        // Components are escaped as structured values, so a ';' inside a name part cannot shift
        // the component order.
        string n = string.Join(";", new[] { c.Family, c.Given, c.Additional, c.Prefix, c.Suffix }
            .Select(p => Escape(p, v, structured: true)));
        if (v == VCardVersion.V21)
        {
            Line(sb, "N", n, v);
            Line(sb, "FN", Escape(fn, v), v);
        }
        else
        {
            Line(sb, "FN", Escape(fn, v), v);
            // Removing the separators shows whether any name part is non-empty; 3.0 always writes
            // N, and versions other than 2.1 and 3.0 omit an all-empty one.
            if (n.Replace(";", string.Empty, StringComparison.Ordinal).Length > 0 || v == VCardVersion.V30)
            {
                Line(sb, "N", n, v);
            }
        }

        if (c.Nickname.Trim().Length > 0)
        {
            Line(sb, "NICKNAME", Escape(c.Nickname.Trim(), v), v);
        }

        foreach (PhoneField phone in c.Phones)
        {
            string value = PhoneAnalyzer.Format(phone, o.Numbers, o.DefaultRegion);
            // The number is reformatted per the chosen NumberStyle before escaping, and TypeParams
            // builds the parameter list from the phone's types and preference.
            Line(sb, "TEL" + TypeParams(phone.Types, phone.Pref, v, telForm: true),
                Escape(value, v), v);
        }

        foreach (EmailField email in c.Emails)
        {
            // v2.1 cards mark email addresses with the INTERNET type.
            IEnumerable<string> types = v == VCardVersion.V21 ? email.Types.Concat(["INTERNET"]) : email.Types;
            Line(sb, "EMAIL" + TypeParams(types, email.Pref, v),
                Escape(email.Value, v), v);
        }

        foreach (AddressField a in c.Addresses)
        {
            string value = string.Join(";", new[]
            {
                a.PoBox, a.Extended, a.Street, a.Locality, a.Region, a.PostalCode, a.Country,
            }.Select(p => Escape(p, v, structured: true)));
            // Address components go in the fixed order PO box, extended, street, locality, region,
            // postal code, country, each escaped as structured so separators stay unambiguous.
            Line(sb, "ADR" + TypeParams(a.Types, a.Pref, v), value, v);
        }

        if (c.Organization.Trim().Length > 0 || c.Department.Trim().Length > 0)
        {
            string org = Escape(c.Organization.Trim(), v, structured: true);
            // Department becomes a second ORG component only when present, so organisation X and
            // department Y give X;Y.
            Line(sb, "ORG", c.Department.Trim().Length > 0
                ? org + ";" + Escape(c.Department.Trim(), v, structured: true) : org, v);
        }

        if (c.Title.Trim().Length > 0)
        {
            Line(sb, "TITLE", Escape(c.Title.Trim(), v), v);
        }

        if (c.Birthday.Trim().Length > 0)
        {
            // raw skips 2.1 quoted-printable for the date, which Birthday has already reshaped for
            // the version.
            Line(sb, "BDAY", Birthday(c.Birthday.Trim(), v), v, raw: true);
        }

        foreach (string u in c.Urls)
        {
            // URLs are written without Escape, so their commas and semicolons are left as they
            // are.
            Line(sb, "URL", u, v);
        }

        if (c.Categories.Count > 0)
        {
            // In 2.1 Escape leaves commas alone, so they get a backslash here to keep a category's
            // own commas apart from the list separators; other versions get that backslash from
            // Escape.
            Line(sb, "CATEGORIES", string.Join(",", c.Categories.Select(x => v == VCardVersion.V21
                ? Escape(x, v).Replace(",", "\\,", StringComparison.Ordinal)
                : Escape(x, v))), v);
        }

        if (c.Note.Trim().Length > 0)
        {
            Line(sb, "NOTE", Escape(c.Note.Trim(), v), v);
        }

        if (o.IncludePhotos && c.Photo is { } photo)
        {
            WritePhoto(sb, photo, v);
        }

        if (o.IncludeExtras)
        {
            foreach (RawProperty extra in c.Extras)
            {
                WriteExtra(sb, extra, v);
            }
        }

        // These trailing properties are raw, so they are never quoted-printable encoded.
        Line(sb, "UID", c.Uid, v, raw: true);
        // REV records the time of writing, so two runs over the same contacts produce different
        // output; 4.0 uses the basic ISO form, the others the extended form with dashes and
        // colons.
        Line(sb, "REV", DateTime.UtcNow.ToString(
            v == VCardVersion.V40 ? "yyyyMMdd'T'HHmmss'Z'" : "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
            v, raw: true);
        Line(sb, "PRODID", "-//BelviRa//Contacts Studio//EN", v, raw: true);
        Line(sb, "END", "VCARD", v, raw: true);
    }

    private static void WritePhoto(System.Text.StringBuilder sb, Photo photo, VCardVersion v)
    {
        // Linked photos carry a URI instead of data; 4.0 marks it with MEDIATYPE, earlier versions
        // with VALUE=URI.
        if (photo.IsLink)
        {
            Line(sb, v == VCardVersion.V40 ? "PHOTO;MEDIATYPE=" + photo.MediaType : "PHOTO;VALUE=URI",
                photo.Uri, v, raw: true);
            return;
        }

        if (photo.Data is null)
        {
            return;
        }

        string b64 = System.Convert.ToBase64String(photo.Data);
        switch (v)
        {
            case VCardVersion.V21:
                // The TYPE token is the upper-cased media subtype, with JPG mapped to JPEG, so
                // image/png gives PNG.
                string type21 = photo.MediaType.Split('/').Last().ToUpperInvariant() is "JPG" ? "JPEG" : photo.MediaType.Split('/').Last().ToUpperInvariant();
                sb.Append("PHOTO;ENCODING=BASE64;").Append(type21).Append(":\r\n");
                // 2.1 base64 bypasses Fold and is laid out as 76-character lines, each indented by
                // one space, and the extra CRLF afterwards leaves an empty line after the data.
                foreach (string chunk in Chunks(b64, 76))
                {
                    sb.Append(' ').Append(chunk).Append("\r\n");
                }

                sb.Append("\r\n");
                break;
            case VCardVersion.V40:
                // 4.0 embeds the photo as a data URI inside the value, folded like any other line.
                Fold(sb, "PHOTO:data:" + photo.MediaType + ";base64," + b64);
                break;
            default:
                string type = photo.MediaType.Split('/').Last().ToUpperInvariant() is "JPG" ? "JPEG" : photo.MediaType.Split('/').Last().ToUpperInvariant();
                Fold(sb, "PHOTO;ENCODING=b;TYPE=" + type + ":" + b64);
                break;
        }
    }

    /// <summary>
    /// Rebuilds the property head from the stored group, name and parameters, translated to the
    /// target version before the value is written.
    /// </summary>
    private static void WriteExtra(System.Text.StringBuilder sb, RawProperty extra, VCardVersion v)
    {
        System.Text.StringBuilder head = new();
        if (extra.Group is { Length: > 0 })
        {
            head.Append(extra.Group).Append('.');
        }

        head.Append(extra.Name);
        bool encoded = false;
        foreach (KeyValuePair<string, string> p in extra.Parameters)
        {
            if (p.Key.Equals("ENCODING", StringComparison.OrdinalIgnoreCase))
            {
                // A base64 ENCODING parameter is rewritten to this version's base64 token, and the
                // value is then emitted unescaped. Any other encoding is dropped, because the value
                // is kept decoded and Line encodes it as this version needs.
                if (p.Value.Equals("b", StringComparison.OrdinalIgnoreCase) || p.Value.Equals("BASE64", StringComparison.OrdinalIgnoreCase))
                {
                    encoded = true;
                    head.Append(v == VCardVersion.V21 ? ";ENCODING=BASE64" : ";ENCODING=b");
                }
                continue;
            }

            // v2.1 writes each TYPE value as a bare parameter.
            if (p.Key.Equals("TYPE", StringComparison.OrdinalIgnoreCase) && v == VCardVersion.V21)
            {
                foreach (string t in p.Value.Split(','))
                {
                    head.Append(';').Append(t);
                }
                continue;
            }

            head.Append(';').Append(p.Key);
            if (p.Value.Length > 0)
            {
                // Parameter values holding a comma, semicolon or colon are double-quoted so they
                // are not read as separators.
                head.Append('=').Append(p.Value.Contains(',', StringComparison.Ordinal) || p.Value.Contains(';', StringComparison.Ordinal) || p.Value.Contains(':', StringComparison.Ordinal) ? "\"" + p.Value + "\"" : p.Value);
            }
        }

        if (encoded)
        {
            // Base64 values go straight to Fold, skipping Escape and quoted-printable, either of
            // which would alter the encoded data.
            Fold(sb, head + ":" + extra.Value);
            return;
        }

        Line(sb, head.ToString(), Escape(extra.Value, v), v);
    }

    private static string Birthday(string value, VCardVersion v)
    {
        // v4 prefers the basic ISO 8601 form; year-less birthdays become "--MMDD".
        if (v != VCardVersion.V40)
        {
            return value;
        }

        if (value.StartsWith("--", StringComparison.Ordinal))
        {
            // '--05-17' becomes '--0517', and '1990-05-17' (length 10, dash at index 4) becomes
            // '19900517'; any other shape is returned unchanged.
            return "--" + value[2..].Replace("-", string.Empty, StringComparison.Ordinal);
        }

        return value.Length == 10 && value[4] == '-' ? value.Replace("-", string.Empty, StringComparison.Ordinal) : value;
    }

    private static void Line(System.Text.StringBuilder sb, string head, string value, VCardVersion v, bool raw = false)
    {
        // vCard 2.1 carries non-ASCII and control characters as quoted-printable UTF-8.
        if (v == VCardVersion.V21 && !raw && NeedsQp(value))
        {
            // The header length is passed to Encode as firstLineUsed so the first quoted-printable
            // line also stays within 76 columns; this output skips Fold and relies on Encode's
            // soft breaks.
            string headerForQp = head + ";CHARSET=UTF-8;ENCODING=QUOTED-PRINTABLE:";
            sb.Append(headerForQp).Append(QuotedPrintable.Encode(System.Text.Encoding.UTF8.GetBytes(value),
                headerForQp.Length)).Append("\r\n");
            return;
        }

        Fold(sb, head + ":" + value);
    }

    private static bool NeedsQp(string value) => value.Any(static c => c > 0x7E || c < 0x20);

    /// <summary>RFC 2425 folding: no physical line runs past 75 octets (UTF-8, never splitting a code point).</summary>
    private static void Fold(System.Text.StringBuilder sb, string line)
    {
        // cost counts UTF-8 octets on the current physical line, and segment marks where that line
        // starts in the string.
        int cost = 0;
        int segment = 0;
        for (int i = 0; i < line.Length; i++)
        {
            char ch = line[i];
            // A high surrogate is charged all 4 octets of its pair and the low surrogate 0, so the
            // c > 0 test never breaks between them.
            int c = ch < 0x80 ? 1 : ch < 0x800 ? 2 : char.IsHighSurrogate(ch) ? 4 : char.IsLowSurrogate(ch) ? 0 : 3;
            if (cost + c > 75 && c > 0)
            {
                sb.Append(line, segment, i - segment).Append("\r\n ");
                segment = i;
                // The continuation starts with a space, which already uses one octet, so 80 ASCII
                // characters give 75 on the first line and then a space plus the last 5.
                cost = 1;
            }
            cost += c;
        }

        sb.Append(line, segment, line.Length - segment).Append("\r\n");
    }

    private static IEnumerable<string> Chunks(string s, int size)
    {
        for (int i = 0; i < s.Length; i += size)
        {
            // The last chunk holds whatever remains, so it may be shorter than size.
            yield return s.Substring(i, Math.Min(size, s.Length - i));
        }
    }

    /// <summary>Escape a TEXT (or structured-component) value per the grammar of each version.</summary>
    internal static string Escape(string text, VCardVersion v, bool structured = false)
    {
        if (text.Length == 0)
        {
            return text;
        }

        System.Text.StringBuilder sb = new(text.Length + 8);
        // CRLF is collapsed to LF first, so a Windows line break becomes one escaped newline
        // rather than a CR plus an escaped newline.
        string normalised = text.Replace("\r\n", "\n", StringComparison.Ordinal);
        for (int i = 0; i < normalised.Length; i++)
        {
            char ch = normalised[i];
            switch (ch)
            {
                case '\\':
                    sb.Append("\\\\");
                    break;
                case '\n':
                    // 2.1 keeps the raw newline, which Line later turns into quoted-printable.
                    sb.Append(v == VCardVersion.V21 ? "\n" : "\\n");
                    break;
                case ';':
                    // A semicolon is escaped everywhere except in 2.1 unstructured values, where
                    // it is left bare.
                    sb.Append(structured || v != VCardVersion.V21 ? "\\;" : ";");
                    break;
                case ',':
                    sb.Append(v == VCardVersion.V21 ? "," : "\\,");
                    break;
                default:
                    sb.Append(ch);
                    break;
            }
        }

        return sb.ToString();
    }
}
