using System.Globalization;
using System.Text;

namespace Privilix.Contacts.Text;

/// <summary>
/// Turns bytes and strings from older places into text that is actually readable, trying strict
/// UTF-8, Arabic and Western code pages, and catching the mojibake left by a wrong code page.
/// </summary>
public static class TextRepair
{
    /// <summary>UTF-8 that rejects malformed input instead of quietly putting a replacement character in its place.</summary>
    public static readonly Encoding Utf8Strict = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>Latin-1, so .NET decodes every one of the first 256 code points faithfully.</summary>
    public static readonly Encoding Latin1 = Encoding.Latin1;

    /// <summary>
    /// Without the code-pages provider, .NET Core knows only a handful of encodings, and
    /// GetEncoding(1256), GetEncoding(1252) and most charset names would throw.
    /// </summary>
    static TextRepair() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>The encoding a standard resolves a charset name to, or null when it names none.</summary>
    public static Encoding? ByName(string charset)
    {
        if (string.IsNullOrWhiteSpace(charset))
        {
            return null;
        }
        // Quotes are stripped because charset parameters often arrive quoted, as in
        // charset="utf-8".
        var name = charset.Trim().Trim('"');
        try
        {
            return name.ToUpperInvariant() switch
            {
                "UTF-8" or "UTF8" => Utf8Strict,
                "UTF-16" or "UTF-16LE" or "UNICODE" => Encoding.Unicode,
                "UTF-16BE" => Encoding.BigEndianUnicode,
                "ASCII" or "US-ASCII" => Encoding.ASCII,
                "LATIN1" or "ISO-8859-1" or "ISO8859-1" => Latin1,
                _ => Encoding.GetEncoding(name),
            };
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Decodes bytes with a declared charset, strict UTF-8 when none is given. When that charset
    /// rejects the bytes, strict UTF-8 is tried, then Arabic windows-1256 if it reads mostly as
    /// letters, and windows-1252 last.
    /// </summary>
    public static string Decode(ReadOnlySpan<byte> bytes, Encoding? declared, out string? note)
    {
        note = null;
        if (bytes.Length == 0)
        {
            return string.Empty;
        }
        var encoding = declared ?? Utf8Strict;
        try
        {
            // A single-byte charset reads any bytes, so non-ASCII bytes that are valid UTF-8 go on
            // to the UTF-8 retry below, as UTF-8 that was declared wrongly.
            if (!encoding.IsSingleByte || IsAscii(bytes) || !System.Text.Unicode.Utf8.IsValid(bytes))
            {
                return encoding.GetString(bytes);
            }
        }
        catch (DecoderFallbackException)
        {
        }
        // Retrying with strict UTF-8 only makes sense when a different charset was tried first;
        // when UTF-8 itself failed, the code goes on to the code pages.
        if (!ReferenceEquals(encoding, Utf8Strict))
        {
            try
            {
                var text = Utf8Strict.GetString(bytes);
                note = $"Text declared as {encoding.WebName} was really UTF-8";
                return text;
            }
            catch (DecoderFallbackException)
            {
            }
        }
        // windows-1256 maps nearly every byte to a character, so it never fails; only the score
        // decides whether its reading is accepted.
        var windows1256 = Encoding.GetEncoding(1256).GetString(bytes);
        // Above 0.5 means more than half the characters are letters, digits, marks or plain
        // punctuation. Latin-1 letters count for nothing, so Western text misread as Arabic rarely
        // passes.
        if (Score(windows1256) > 0.5)
        {
            note = "Text read as Arabic (windows-1256)";
            return windows1256;
        }
        // windows-1252 is the last resort and always yields a string, so Decode never throws on
        // undecodable bytes.
        var windows1252 = Encoding.GetEncoding(1252).GetString(bytes);
        note = "Text read as windows-1252";
        return windows1252;
    }

    /// <summary>
    /// Undoes mojibake in text that has already been read: UTF-8 bytes that were decoded as
    /// windows-1252 or Latin-1.
    /// </summary>
    public static bool TryRepairMojibake(string text, out string repaired)
    {
        repaired = text;
        if (string.IsNullOrEmpty(text) || !LooksGarbled(text))
        {
            return false;
        }
        // windows-1252 comes before Latin-1 (28591) because it covers the curly quotes and dashes
        // that UTF-8 lead bytes become; Latin-1 catches C1 control characters that 1252 cannot
        // encode.
        foreach (var codePage in new[] { 1252, 28591 })
        {
            byte[] bytes;
            try
            {
                // Exception fallbacks make a character outside the code page throw instead of
                // becoming '?'; a '?' would corrupt the bytes fed back to UTF-8.
                bytes = Encoding.GetEncoding(codePage, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback)
                    .GetBytes(text);
            }
            catch (EncoderFallbackException)
            {
                continue; // holds a code point this code page cannot take, so it was not read through this one
            }

            string decoded;
            try
            {
                decoded = Utf8Strict.GetString(bytes);
            }
            catch (DecoderFallbackException)
            {
                continue; // the bytes are not UTF-8, so this code page is not the right one
            }
            // Require a clear gain in score before replacing the text.
            if (decoded != text && Score(decoded) > Score(text) + 0.2)
            {
                repaired = decoded;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A name that is nothing but question marks or replacement characters: its text was lost
    /// before it arrived.
    /// </summary>
    public static bool IsLost(string text)
    {
        var trimmed = text.Trim();
        if (trimmed.Length == 0)
        {
            return false;
        }
        var lost = trimmed.Count(c => c == '?' || c == '\uFFFD');
        var legible = trimmed.Count(char.IsLetterOrDigit);
        // At least two marks are required, so a single "?" is not taken as lost text; any letter
        // or digit means part of the text survived.
        return lost >= 2 && legible == 0;
    }

    private static bool LooksGarbled(string text)
    {
        var doubled = 0;
        foreach (var c in text)
        {
            // The upper half of Latin-1 and the windows-1252 extras that UTF-8 bytes turn into.
            if (c is >= '\u0080' and <= '\u00FF' or 'Œ' or 'œ' or 'Š' or 'š' or 'Ÿ' or 'Ž' or 'ž' or 'ƒ' or 'ˆ' or '˜'
                or '–' or '—' or '‘' or '’' or '“' or '”' or '†' or '‡' or '•' or '…' or '‰' or '‹' or '›' or '€' or '™')
            {
                doubled++;
            }
        }
        // At least two suspect characters, making up a third or more of the text. For example,
        // "Ã©" (2 of 2) qualifies, but a 12-letter name with two accents (2×3 < 12) does not.
        return doubled >= 2 && doubled * 3 >= text.Length;
    }

    /// <summary>
    /// How much of the text reads as letters, digits, spaces, plain punctuation and marks rather than as
    /// the rubble one code page leaves when the bytes meant another: symbols, Latin-1 letters and
    /// control characters.
    /// </summary>
    internal static double Score(string text)
    {
        if (text.Length == 0)
        {
            return 0;
        }
        var good = 0;
        foreach (var c in text)
        {
            var safePunctuation = c is '&' or '\'' or '(' or ')' or ',' or '-' or '.' or '/';
            var letter = char.IsLetterOrDigit(c) || c == ' ' || safePunctuation;
            var mark = char.GetUnicodeCategory(c) is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark;
            if (letter || mark)
            {
                // Each good character earns 2 and the total is divided by 2×length, so the score
                // runs from 0 to 1.
                good += c is >= '\u00C0' and <= '\u00FF' ? 0 : 2; // Latin-1 letters earn nothing, so a reading full of them scores lower
            }
        }
        return good / (2.0 * text.Length);
    }

    private static bool IsAscii(ReadOnlySpan<byte> bytes)
    {
        foreach (var b in bytes)
        {
            if (b >= 0x80)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Returns UTF-8 bytes for a contact file. A UTF-8 byte-order mark is dropped, and UTF-16, with
    /// or without a byte-order mark, is transcoded.
    /// </summary>
    public static byte[] ToUtf8Bytes(byte[] file, out string sourceEncoding)
    {
        ArgumentNullException.ThrowIfNull(file);
        if (file.Length >= 3 && file[0] == 0xEF && file[1] == 0xBB && file[2] == 0xBF)
        {
            sourceEncoding = "UTF-8 with BOM";
            return file[3..];
        }
        if (file.Length >= 2 && file[0] == 0xFF && file[1] == 0xFE)
        {
            sourceEncoding = "UTF-16";
            // The two BOM bytes are skipped so no U+FEFF reaches the UTF-8 output.
            return Encoding.UTF8.GetBytes(Encoding.Unicode.GetString(file, 2, file.Length - 2));
        }
        if (file.Length >= 2 && file[0] == 0xFE && file[1] == 0xFF)
        {
            sourceEncoding = "UTF-16 (big-endian)";
            return Encoding.UTF8.GetBytes(Encoding.BigEndianUnicode.GetString(file, 2, file.Length - 2));
        }
        // UTF-16 without a BOM is spotted from its NUL bytes.
        if (file.Length >= 8)
        {
            var evenNuls = 0;
            var oddNuls = 0;
            // Only the first 512 bytes are checked, which keeps the check cheap on large files.
            var probe = Math.Min(file.Length, 512);
            for (var i = 0; i < probe; i++)
            {
                if (file[i] == 0)
                {
                    if ((i & 1) == 1)
                    {
                        oddNuls++;
                    }
                    else
                    {
                        evenNuls++;
                    }
                }
            }
            // ASCII text in UTF-16LE puts NULs at odd offsets. More than a quarter of the probe
            // being odd NULs, with no even ones, is taken as little-endian; the mirrored pattern
            // means big-endian.
            if (oddNuls > probe / 4 && evenNuls == 0)
            {
                sourceEncoding = "UTF-16";
                return Encoding.UTF8.GetBytes(Encoding.Unicode.GetString(file));
            }
            if (evenNuls > probe / 4 && oddNuls == 0)
            {
                sourceEncoding = "UTF-16 (big-endian)";
                return Encoding.UTF8.GetBytes(Encoding.BigEndianUnicode.GetString(file));
            }
        }
        // Anything else is returned unchanged, with no check that it is valid UTF-8.
        sourceEncoding = IsAscii(file) ? "ASCII" : "UTF-8";
        return file;
    }
}
