/*
 * Builds the analysis-panel summary for a contact list: counts of contacts, numbers and filled
 * fields, distributions of valid numbers and of groups, and two 0-100 health scores. Compute
 * reuses the duplicate groups and problems the caller passes, otherwise finds them itself, then
 * fills any missing phone analysis before counting. Score turns problem counts into capped
 * deductions, and Slices groups names into shares.
 */
using Privilix.Contacts.Cleaning;
using Privilix.Contacts.Model;
using Privilix.Contacts.Phones;

namespace Privilix.Contacts.Analysis;

/// <summary>One named slice of a distribution.</summary>
public sealed record Slice(string Name, int Count, double Share);

/// <summary>Summary figures for a list of contacts, as shown in the analysis panel.</summary>
public sealed class ContactStats
{
    /// <summary>Distribution by country (from number prefix); "Unknown" when no prefix.</summary>
    public IReadOnlyList<Slice> ByCountry { get; init; } = Array.Empty<Slice>();

    /// <summary>Distribution by phone-line kind (mobile / landline / ...).</summary>
    public IReadOnlyList<Slice> ByKind { get; init; } = Array.Empty<Slice>();

    /// <summary>Distribution by carrier.</summary>
    public IReadOnlyList<Slice> ByCarrier { get; init; } = Array.Empty<Slice>();

    /// <summary>Distribution by stored group.</summary>
    public IReadOnlyList<Slice> ByGroup { get; init; } = Array.Empty<Slice>();

    /// <summary>
    /// Plain tallies set by Compute; the problem-based ones (MissingCountryCode, EmptyContacts,
    /// NoName, LostNames, Repaired) count problems of that kind, not distinct contacts.
    /// </summary>
    public int Contacts { get; init; }
    public int Numbers { get; init; }
    public int Emails { get; init; }
    public int WithPhoto { get; init; }
    public int WithOrganization { get; init; }
    public int WithAddress { get; init; }
    public int WithBirthday { get; init; }
    public int ValidNumbers { get; init; }
    public int InvalidNumbers { get; init; }
    public int MissingCountryCode { get; init; }
    public int DuplicateGroups { get; init; }
    public int DuplicateContacts { get; init; }
    public int EmptyContacts { get; init; }
    public int NoName { get; init; }
    public int LostNames { get; init; }
    public int Repaired { get; init; }

    /// <summary>0-100 health score; lower means the scan found more problems.</summary>
    public int Quality { get; init; }

    /// <summary>What the health score would be after repairs such as merging duplicates (sure matches only).</summary>
    public int QualityAfterFixes { get; init; }

    /// <summary>Computes the statistics; pass the same duplicate groups and defaults used elsewhere.</summary>
    public static ContactStats Compute(IReadOnlyList<Contact> contacts, string? defaultRegion, IReadOnlyList<DuplicateGroup>? duplicates = null, IReadOnlyList<Problem>? problems = null)
    {
        ArgumentNullException.ThrowIfNull(contacts);
        // Duplicates must be settled first because the problem scan is given them; passing both
        // from the caller keeps these figures in line with other views.
        duplicates ??= DuplicateFinder.Find(contacts, defaultRegion, true);
        problems ??= ProblemFinder.Find(contacts, defaultRegion, duplicates);

        var phones = contacts.SelectMany(c => c.Phones).ToList();
        // The analysis is stored on the phone objects themselves, so later calls reuse it, and the
        // null-forgiving reads below depend on this loop.
        foreach (var p in phones) p.Info ??= PhoneAnalyzer.Analyze(p.Value, defaultRegion);
        var valid = phones.Where(p => p.Info!.Valid).ToList();

        // Shares divide by all numbers, invalid ones included, so country shares add up to the
        // valid fraction. Example: 10 numbers, 8 valid, 4 Egyptian gives 4/10 = 0.4.
        var byCountry = Slices(valid.Select(p => p.Info!.CountryName.Length > 0 ? p.Info.CountryName : "Unknown"), phones.Count);
        var byKind = Slices(valid.Select(p => p.Info!.KindText), phones.Count);
        // Numbers without a carrier are dropped rather than grouped, so carrier shares can add up
        // to less than the country ones.
        var byCarrier = Slices(valid.Where(p => p.Info!.Carrier.Length > 0).Select(p => p.Info!.Carrier), phones.Count);
        // A contact in several categories counts once per category, so group shares can add up to
        // more than 1; contacts with none go under "(no group)".
        var byGroup = Slices(contacts.SelectMany(c => c.Categories.Count > 0 ? c.Categories : (IReadOnlyList<string>)new[] { "(no group)" }), contacts.Count);

        var invalid = phones.Count - valid.Count;
        int CountProblemsOfKind(ProblemKind k) => problems.Count(p => p.Kind == k);
        var missingCc = CountProblemsOfKind(ProblemKind.MissingCountryCode);
        // Reference equality means only these exact Contact objects count, so duplicate-group
        // members outside this list are not tallied.
        var inList = new HashSet<Contact>(contacts, ReferenceEqualityComparer.Instance);
        var dupContacts = duplicates.Sum(g => g.Members.Count(inList.Contains));
        var empty = CountProblemsOfKind(ProblemKind.Empty);
        var noName = CountProblemsOfKind(ProblemKind.NoName);
        var lost = CountProblemsOfKind(ProblemKind.LostName);
        var repeated = CountProblemsOfKind(ProblemKind.RepeatedNumber);

        // One score, two readings: the state as found, and the state after the
        // repairs that need no judgement - numbers fixed in place plus sure merges.
        var quality = Score(contacts.Count, phones.Count, invalid, missingCc, dupContacts, empty, noName, lost, repeated);
        // Assumes missing country codes, empty contacts and repeated numbers get fixed and sure
        // groups merged; each unsure group still counts as two duplicate contacts.
        var afterFixes = Score(contacts.Count, phones.Count, invalid, 0,
            duplicates.Count(g => !g.Sure) * 2, 0, noName, lost, 0);

        return new ContactStats
        {
            Contacts = contacts.Count,
            Numbers = phones.Count,
            Emails = contacts.Sum(c => c.Emails.Count),
            WithPhoto = contacts.Count(c => c.Photo is not null),
            WithOrganization = contacts.Count(c => c.Organization.Trim().Length > 0),
            WithAddress = contacts.Count(c => c.Addresses.Count > 0),
            WithBirthday = contacts.Count(c => c.Birthday.Trim().Length > 0),
            ValidNumbers = valid.Count,
            InvalidNumbers = invalid,
            MissingCountryCode = missingCc,
            DuplicateGroups = duplicates.Count,
            DuplicateContacts = dupContacts,
            EmptyContacts = empty,
            NoName = noName,
            LostNames = lost,
            Repaired = CountProblemsOfKind(ProblemKind.Repaired),
            Quality = quality,
            QualityAfterFixes = Math.Max(quality, afterFixes),
            ByCountry = byCountry,
            ByKind = byKind,
            ByCarrier = byCarrier,
            ByGroup = byGroup
        };
    }

    /// <summary>100 minus point deductions proportional to how many contacts each failure touches.</summary>
    private static int Score(int contacts, int numbers, int invalid, int missing,
        int dupContacts, int empty, int noName, int lost, int repeated)
    {
        // An empty list scores 0, not a perfect 100.
        if (contacts == 0) return 0;
        double c = contacts;
        double s = 0;
        // Invalid numbers are measured against numbers, every other term against contacts; Max(1,
        // …) avoids dividing by zero. Example: 3 invalid of 20 numbers gives 15% × 1.5 = 22.5,
        // under the cap of 25.
        s += Math.Min(25, 100.0 * invalid / Math.Max(1, numbers) * 1.5);
        s += Math.Min(20, 100.0 * missing / c * 0.6);
        s += Math.Min(25, 100.0 * dupContacts / c * 0.8);
        s += Math.Min(10, 100.0 * empty / c);
        s += Math.Min(10, 100.0 * noName / c * 0.5);
        s += Math.Min(10, 100.0 * lost / c);
        s += Math.Min(5, 100.0 * repeated / c * 0.5);
        // The caps add up to 105, so the clamp stops the score going below 0.
        return (int)Math.Round(Math.Clamp(100 - s, 0, 100));
    }

    /// <summary>
    /// Names are grouped ignoring case under the current culture, so each slice is shown with the
    /// spelling of its first occurrence; ties in count sort by name, and a zero total gives every
    /// share 0.
    /// </summary>
    private static List<Slice> Slices(IEnumerable<string> names, int total) =>
        names.GroupBy(n => n, StringComparer.CurrentCultureIgnoreCase)
            .Select(g => new Slice(g.Key, g.Count(), total == 0 ? 0 : (double)g.Count() / total))
            .OrderByDescending(s => s.Count).ThenBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
}
