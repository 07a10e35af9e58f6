namespace Privilix.Contacts.Model;

/// <summary>
/// Turns the assigned type labels for one value into a single human-readable label.
/// </summary>
public static class PhoneLabels
{
    private static readonly string[] Order = { "CELL", "MOBILE", "HOME", "WORK", "MAIN", "FAX", "PAGER", "VOICE", "OTHER", "PREF", "INTERNET", "TEXT", "VIDEO", "X-", "MSG", "BBS", "MODEM", "CAR", "ISDN", "PCS", "IPHONE" };

    /// <summary>
    /// Joins the known labels of <paramref name="types"/> into Home / Mobile / Work style
    /// text, preferring the conventional names over raw tokens.
    /// </summary>
    public static string Describe(IReadOnlyList<string> types)
    {
        // Types are matched case-insensitively through upper-casing with the invariant culture, so
        // "cell" and "Cell" both count.
        List<string> upper = types.Select(t => t.ToUpperInvariant()).ToList();
        List<string> labels = new();

        // CELL, MOBILE and IPHONE all map to the same "Mobile" label, and it is added only once.
        if (upper.Contains("CELL") || upper.Contains("MOBILE") || upper.Contains("IPHONE"))
        {
            labels.Add("Mobile");
        }

        if (upper.Contains("HOME"))
        {
            labels.Add("Home");
        }

        if (upper.Contains("WORK"))
        {
            labels.Add("Work");
        }

        if (upper.Contains("FAX"))
        {
            labels.Add("Fax");
        }

        if (upper.Contains("PAGER"))
        {
            labels.Add("Pager");
        }

        if (upper.Contains("MAIN"))
        {
            labels.Add("Main");
        }

        if (upper.Contains("OTHER"))
        {
            labels.Add("Other");
        }

        // No conventional name recognized: show the first non-structural token, capitalised.
        if (labels.Count == 0)
        {
            // Any token starting with one of the Order prefixes is excluded. That covers all "X-"
            // extensions and tokens such as "VOICE" or "PREF". Only the first remaining token is
            // used.
            string? fallback = upper.FirstOrDefault(t => !Order.Any(o => t.StartsWith(o, StringComparison.Ordinal)));
            if (fallback is not null)
            {
                labels.Add(Capitalise(fallback));
            }
        }

        // Labels follow the fixed order Mobile, Home, Work, Fax, Pager, Main, Other. For example
        // HOME plus CELL gives "Mobile · Home". If there are no usable types the result is empty.
        return labels.Count == 0 ? string.Empty : string.Join(" · ", labels);
    }

    private static string Capitalise(string s)
    {
        // Only the first character is upper-cased and the rest is lowered, so "COMPANY" becomes
        // "Company".
        return s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..].ToLowerInvariant();
    }
}
