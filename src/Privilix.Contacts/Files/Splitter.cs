using Privilix.Contacts.Model;
using Privilix.Contacts.Phones;

namespace Privilix.Contacts.Files;

/// <summary>How a file is cut into parts.</summary>
public enum SplitMode
{
    /// <summary>Every N contacts, in order.</summary>
    ByCount,
    /// <summary>One part per group membership.</summary>
    ByGroup,
    /// <summary>One part per country, taken from the contact's first phone.</summary>
    ByCountry,
    /// <summary>One part per initial letter of the name.</summary>
    ByFirstLetter,
    /// <summary>One part per contact.</summary>
    PerContact,
    /// <summary>One part per network, taken from the carrier of the contact's first phone.</summary>
    ByNetwork,
}

public static class Splitter
{
    /// <summary>
    /// Cuts a list of contacts into named parts. A part whose name works out to be
    /// empty is called "untitled".
    /// </summary>
    public static List<(string Name, List<Contact> Contacts)> Split(
        IReadOnlyList<Contact> contacts, SplitMode mode, int partSize,
        string? defaultRegion)
    {
        ArgumentNullException.ThrowIfNull(contacts);
        switch (mode)
        {
            case SplitMode.ByCount:
            {
                // A size of zero or less becomes 1. For example, 25 contacts with size 10 give
                // "part 1" to "part 3", and the last part holds 5.
                var size = Math.Max(1, partSize);
                return contacts.Select((c, i) => (c, i)).GroupBy(p => p.i / size)
                    .Select(g => ($"part {g.Key + 1}", g.Select(p => p.c).ToList())).ToList();
            }
            case SplitMode.ByGroup:
            {
                var groups = contacts
                    .SelectMany(c => (c.Categories.Count > 0 ? c.Categories : ["No group"]).Select(g => (g, c)))
                    .GroupBy(p => p.g, StringComparer.OrdinalIgnoreCase)
                    .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase);
                return groups.Select(g => (Safe(g.Key), g.Select(p => p.c).ToList())).ToList();
            }
            case SplitMode.ByCountry:
            {
                var countries = contacts
                    .GroupBy(c =>
                    {
                        var first = c.Phones.FirstOrDefault();
                        // A stored analysis is reused. Otherwise the first phone is analysed
                        // against defaultRegion, and a contact with no phone gets a null result.
                        var info = first?.Info ?? (first is null ? null : PhoneAnalyzer.Analyze(first.Value, defaultRegion));
                        // Invalid numbers and numbers with no country name are gathered under
                        // "Unknown country".
                        return info is { Valid: true, CountryName.Length: > 0 } i ? i.CountryName : "Unknown country";
                    }, StringComparer.OrdinalIgnoreCase)
                    .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase);
                return countries.Select(g => (Safe(g.Key), g.ToList())).ToList();
            }
            case SplitMode.ByFirstLetter:
            {
                var letters = contacts
                    .GroupBy(c => c.DisplayName.Length > 0
                        ? (char.IsLetter(c.DisplayName[0])
                            ? char.ToUpper(c.DisplayName[0], System.Globalization.CultureInfo.CurrentCulture).ToString()
                            : "#")
                        : "#")
                    .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase);
                // These keys are not passed through Safe: "#" or a single uppercase letter is used
                // as the name as is.
                return letters.Select(g => (g.Key, g.ToList())).ToList();
            }
            case SplitMode.ByNetwork:
            {
                var networks = contacts
                    .GroupBy(c =>
                    {
                        var first = c.Phones.FirstOrDefault();
                        // As for countries: a stored analysis is reused, and a number with no
                        // carrier is gathered under "Unknown network".
                        var info = first?.Info ?? (first is null ? null : PhoneAnalyzer.Analyze(first.Value, defaultRegion));
                        return info is { Carrier.Length: > 0 } i ? i.Carrier : "Unknown network";
                    }, StringComparer.OrdinalIgnoreCase)
                    .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase);
                return networks.Select(g => (Safe(g.Key), g.ToList())).ToList();
            }
            default:
                return contacts.Select((c, i) =>
                    (Safe(c.DisplayName.Length > 0 ? c.DisplayName : $"contact {i + 1}"), new List<Contact> { c })).ToList();
        }
    }

    private static string Safe(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(name.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim();
        // Names are cut to 60 characters. A name made only of spaces or left empty after trimming
        // becomes "untitled".
        return safe.Length == 0 ? "untitled" : safe.Length > 60 ? safe[..60] : safe;
    }
}
