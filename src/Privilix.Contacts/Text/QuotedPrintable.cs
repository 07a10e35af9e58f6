/*
 * Converts bytes to and from quoted-printable text. Decode strips soft line breaks and turns =XX
 * escapes back into bytes, and Encode escapes every byte outside printable ASCII, plus '=', while
 * inserting soft breaks. LooksEncoded guesses whether a string still carries escapes. Decode tests
 * hex digits through Hex and LooksEncoded through Uri.IsHexDigit.
 */
using System.Globalization;
using System.Text;

namespace Privilix.Contacts.Text;

/// <summary>Quoted-printable codec (RFC 2045).</summary>
public static class QuotedPrintable
{
    /// <summary>Decode quoted-printable bytes (soft breaks removed, =XX restored).</summary>
    public static byte[] Decode(ReadOnlySpan<byte> text)
    {
        // Output can only shrink, since each input byte yields at most one output byte, so the
        // input length is a safe upper bound; the array is trimmed on return.
        byte[] outBytes = new byte[text.Length];
        int used = 0;
        for (int i = 0; i < text.Length; i++)
        {
            byte b = text[i];
            if (b != (byte)'=')
            {
                outBytes[used++] = b;
                continue;
            }

            if (i + 1 >= text.Length)
            {
                // A lone '=' as the very last byte is dropped.
                break;
            }

            if (text[i + 1] == (byte)'\r')
            {
                // A soft line break is '=' then CR, optionally followed by LF, and is skipped
                // entirely; the loop's own increment steps past the final character.
                i += i + 2 < text.Length && text[i + 2] == (byte)'\n' ? 2 : 1;
            }
            else if (text[i + 1] == (byte)'\n')
            {
                i += 1;
            }
            else if (i + 2 < text.Length && Hex(text[i + 1]) >= 0 && Hex(text[i + 2]) >= 0)
            {
                outBytes[used++] = (byte)((Hex(text[i + 1]) << 4) | Hex(text[i + 2]));
                i += 2;
            }
            else
            {
                // An '=' followed by neither a line break nor two hex digits is kept as a literal
                // byte.
                outBytes[used++] = b;
            }
        }

        return outBytes[..used];
    }

    /// <summary>Encode text for a vCard 2.1 QUOTED-PRINTABLE line.</summary>
    public static string Encode(ReadOnlySpan<byte> bytes, int firstLineUsed = 0, int maxLine = 76)
    {
        StringBuilder sb = new(bytes.Length * 2);
        int lineLen = firstLineUsed;
        foreach (byte b in bytes)
        {
            string token = b is >= 0x21 and <= 0x7E and not (byte)'=' ? ((char)b).ToString() : "=" + b.ToString("X2", CultureInfo.InvariantCulture);
            // One column is kept free for the '=' of a soft break, so with maxLine 76 at most 75
            // characters precede it; firstLineUsed counts a property header already on the first
            // line.
            if (lineLen + token.Length > maxLine - 1)
            {
                sb.Append("=\r\n");
                lineLen = 0;
            }

            sb.Append(token);
            lineLen += token.Length;
        }

        return sb.ToString();
    }

    /// <summary>True when the text still holds un-decoded quoted-printable escapes.</summary>
    public static bool LooksEncoded(string text)
    {
        int groups = 0;
        for (int i = 0; i + 2 < text.Length; i++)
        {
            if (text[i] == '=' && Uri.IsHexDigit(text[i + 1]) && Uri.IsHexDigit(text[i + 2]))
            {
                groups++;
                i += 2;
            }
        }

        // One match could be ordinary text such as 'a=1F', so at least two escape groups are
        // required.
        return groups >= 2;
    }

    private static int Hex(byte c) => c switch
    {
        >= (byte)'0' and <= (byte)'9' => c - (byte)'0',
        >= (byte)'A' and <= (byte)'F' => c - (byte)'A' + 10,
        >= (byte)'a' and <= (byte)'f' => c - (byte)'a' + 10,
        _ => -1,
    };
}
