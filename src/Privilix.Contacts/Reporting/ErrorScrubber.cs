using System.Text;
using System.Text.RegularExpressions;

namespace Privilix.Contacts.Reporting;

/// <summary>
/// Strips paths, e-mail addresses, phone numbers and the user's and machine's names out of error
/// text before it leaves the machine, so the report keeps the failure and drops the place it happened.
/// </summary>
public static partial class ErrorScrubber
{
    /// <summary>The message with its paths and personal names taken out.</summary>
    public static string Scrub(string text, string? userName = null, string? machineName = null)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }
        // A path with a file name keeps only its extension; a path without one becomes a folder marker.
        var scrubbed = PathRegex().Replace(text, m =>
        {
            var extension = m.Groups["ext"].Value;
            return extension.Length > 0 ? $"<file {extension.ToLowerInvariant()}>" : "<folder>";
        });
        scrubbed = EmailRegex().Replace(scrubbed, "<email>");
        // A stack trace that printed a phone number would put it in the report.
        scrubbed = NumberRegex().Replace(scrubbed, "<number>");
        // Longer names are replaced first. If the user name is contained in the machine name,
        // replacing the shorter one first would leave part of the longer one behind.
        foreach (var name in new[] { userName, machineName }.OrderByDescending(n => n?.Length ?? 0))
        {
            // Names of one character are skipped, because replacing them would strip that letter
            // wherever it stands alone.
            if (name is { Length: >= 2 })
            {
                // The name is escaped and bounded by non-letter, non-digit lookarounds, so "Ann"
                // is not replaced inside "Annual".
                scrubbed = Regex.Replace(scrubbed, $@"(?<![\p{{L}}\p{{N}}]){Regex.Escape(name)}(?![\p{{L}}\p{{N}}])", "<name>",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            }
        }
        return scrubbed;
    }

    /// <summary>
    /// What identifies a failure for clustering: its type and the first frames of its stack, with
    /// file locations and offsets dropped so the same bug met in two builds still lands in one bucket.
    /// </summary>
    public static string Signature(string exceptionType, string stackTrace, int frames = 6)
    {
        var builder = new StringBuilder(exceptionType);
        var kept = 0;
        foreach (var raw in (stackTrace ?? string.Empty).Split('\n'))
        {
            var line = raw.Trim();
            if (!line.StartsWith("at ", StringComparison.Ordinal))
            {
                continue;
            }
            // The " in file:line" tail is cut off, because paths and line numbers differ between
            // builds and machines.
            var paren = line.IndexOf(" in ", StringComparison.Ordinal);
            line = paren > 0 ? line[..paren] : line;
            line = OffsetRegex().Replace(line, string.Empty);
            builder.Append('\n').Append(line);
            // The count starts at zero and is pre-incremented, so frames ≤ 0 never matches and
            // every frame is kept.
            if (++kept == frames)
            {
                break;
            }
        }
        return builder.ToString();
    }

    /// <summary>The first frame in this application's code, or the first frame of the stack when there is none.</summary>
    public static string Where(string stackTrace)
    {
        string? first = null;
        foreach (var raw in (stackTrace ?? string.Empty).Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith("at ", StringComparison.Ordinal))
            {
                var paren = line.IndexOf('(', StringComparison.Ordinal);
                // The member name runs from after "at " to the parameter list, so overloads of one
                // method give the same text.
                var member = (paren > 0 ? line[3..paren] : line[3..]).Trim();
                first ??= member;
                if (member.StartsWith("Privilix.", StringComparison.Ordinal))
                {
                    return member;
                }
            }
        }
        return first ?? string.Empty;
    }

    // A path starts at a drive or a UNC share, not at any word in the middle.
    [GeneratedRegex(@"(?:[A-Za-z]:|\\\\[^\\\s""'<>|*?]+\\[^\\\s""'<>|*?]+)\\(?:[^\\\r\n""'<>|*?:]+\\)*(?:[^\\\r\n""'<>|*?:]*?(?<ext>\.[A-Za-z0-9]{1,8})(?=$|[\s"",;:)\]>']|\.(?:\s|$)))?",
        RegexOptions.CultureInvariant)]
    private static partial Regex PathRegex();

    /// <summary>
    /// This removes IL offsets such as " + 0x1a", which change with every build.
    /// </summary>
    [GeneratedRegex(@"\s*\+\s*0x[0-9a-fA-F]+")]
    private static partial Regex OffsetRegex();

    /// <summary>Unicode addresses too, not only ASCII ones.</summary>
    [GeneratedRegex(@"[\p{L}\p{N}._%+-]+@[\p{L}\p{N}.-]+\.[\p{L}]{2,}", RegexOptions.CultureInvariant)]
    private static partial Regex EmailRegex();

    // Eight or more digits and separators, starting and ending with a digit.
    [GeneratedRegex(@"\+?\d[\d\s().-]{6,}\d", RegexOptions.CultureInvariant)]
    private static partial Regex NumberRegex();
}
