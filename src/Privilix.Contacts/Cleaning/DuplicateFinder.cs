using System.Globalization;
using System.Text;
using Privilix.Contacts.Model;
using Privilix.Contacts.Phones;

namespace Privilix.Contacts.Cleaning;

/// <summary>
/// A set of contact entries that are probably all the same real person.
/// </summary>
public sealed class DuplicateGroup
{
    public DuplicateGroup(IReadOnlyList<Contact> members, IReadOnlySet<MatchReason> reasons)
    {
        Members = members;
        Reasons = reasons;
        // The merge proposal is built once, when the group is made, so it is not recomputed on
        // each read.
        Proposed = Merger.Merge(members);
    }

    public IReadOnlyList<Contact> Members { get; }
    public IReadOnlySet<MatchReason> Reasons { get; }

    /// <summary>What the merge would look like.</summary>
    public Contact Proposed { get; }

    /// <summary>A group matched on something sure (a number or an email) — safe enough to merge in bulk.</summary>
    public bool Sure => Reasons.Contains(MatchReason.SameNumber) || Reasons.Contains(MatchReason.SameEmail);

    public string ReasonText =>
        string.Join(", ", Reasons.OrderBy(r => r).Select(r => r switch
        {
            MatchReason.SameNumber => "same number",
            MatchReason.SameEmail => "same email",
            _ => "same name",
        }));

    /// <summary>
    /// Title is also the alphabetical sort key for groups of the same size.
    /// </summary>
    public string Title => Proposed.DisplayName.Length > 0 ? Proposed.DisplayName : "(no name)";
}

/// <summary>
/// Finds entries that are probably the same real person: a shared number or email
/// address, or an unusual shared name. Matches are joined into groups with Union-Find.
/// </summary>
public static class DuplicateFinder
{
    /// <summary>A number or address held under this many different names or more is a shared line, and joining on it would chain strangers.</summary>
    public const int SharedLineNames = 3;

    /// <summary>More contacts than this with the same name is not one person typed twice, and joining on it would group strangers.</summary>
    public const int CommonNameLimit = 3;

    public static List<DuplicateGroup> Find(IReadOnlyList<Contact> contacts, string? defaultRegion, bool byName = true)
    {
        ArgumentNullException.ThrowIfNull(contacts);
        // Union-Find, with the reasons two people were joined kept at each root, so a
        // finished group can say plainly what it was matched on.
        var parent = Enumerable.Range(0, contacts.Count).ToArray();
        var size = Enumerable.Repeat(1, contacts.Count).ToArray();
        var reasons = new Dictionary<int, HashSet<MatchReason>>();
        int Root(int i)
        {
            // Path halving: each step points a node at its grandparent, keeping the trees shallow.
            while (parent[i] != i)
            {
                parent[i] = parent[parent[i]];
                i = parent[i];
            }
            return i;
        }
        void Union(int a, int b, MatchReason why)
        {
            var ra = Root(a);
            var rb = Root(b);
            if (ra != rb)
            {
                // The reasons live only at a root, so those of the absorbed root are moved onto
                // the surviving one.
                parent[rb] = ra;
                size[ra] += size[rb];
                if (reasons.Remove(rb, out var fromB))
                {
                    reasons.TryAdd(ra, []);
                    reasons[ra].UnionWith(fromB);
                }
            }
            // The reason is recorded even when both were already joined, so a group also matched
            // by email on top of its number shows both.
            reasons.TryAdd(ra, []);
            reasons[ra].Add(why);
        }

        // Each contact's name words are looked at many times; break them once, here.
        var words = contacts.Select(NameWords).ToArray();
        string JoinWords(int i) => string.Join(" ", words[i]);

        // Every number and address is keyed to the contacts that hold it. Contacts sharing
        // one are joined, unless it is held under too many different names. A landline is
        // shared by a whole household, so there only names that fit are joined.
        var holders = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        var landlines = new HashSet<string>(StringComparer.Ordinal);

        void AddHolder(string key, int i)
        {
            if (!holders.TryGetValue(key, out var list))
                holders[key] = list = [];
            // Contacts are visited in increasing index order, so a repeat from the same contact is
            // always the last entry; this one check removes all duplicates.
            if (list.Count == 0 || list[^1] != i) // a contact only counts once per key
                list.Add(i);
        }

        for (var i = 0; i < contacts.Count; i++)
        {
            var c = contacts[i];
            foreach (var phone in c.Phones)
            {
                var info = phone.Info ?? PhoneAnalyzer.Analyze(phone.Value, defaultRegion);
                var key = info.MatchKey;
                // A match key under 5 characters is skipped.
                if (key.Length < 5) continue; // a short code matches far too much
                AddHolder("tel:" + key, i);
                if (info.Kind == PhoneKind.Landline) landlines.Add("tel:" + key);
            }
            foreach (var email in c.Emails)
            {
                var key = email.Value.Trim().ToLowerInvariant();
                if (key.Length >= 5 && key.Contains('@'))
                    AddHolder("mail:" + key, i);
            }
        }

        foreach (var (key, indices) in holders)
        {
            if (indices.Count < 2) continue;
            var distinctNames = indices
                .Select(JoinWords)
                .Where(n => n.Length > 0).Distinct(StringComparer.Ordinal).Count();
            if (distinctNames >= SharedLineNames) continue; // a shared line, not one person typed twice
            var why = key.StartsWith("tel:", StringComparison.Ordinal)
                ? MatchReason.SameNumber
                : MatchReason.SameEmail;
            var needName = landlines.Contains(key);
            // Each holder is joined to the first earlier holder it fits; one link is enough,
            // because union makes the joining transitive.
            for (var j = 1; j < indices.Count; j++)
            {
                for (var k = 0; k < j; k++)
                {
                    // On a landline, holders whose names do not fit stay apart even though they
                    // share the number.
                    if (needName && !NamesFit(words[indices[j]], words[indices[k]])) continue;
                    Union(indices[k], indices[j], why);
                    break;
                }
            }
        }

        if (byName)
        {
            // Unlike a number or an e-mail, a shared name is no proof of its own, so it is
            // enough only for contacts not already joined, and only when few enough people
            // carry it that it is not a coincidence.
            var byKey = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            for (var i = 0; i < contacts.Count; i++)
            {
                // Sizes are read before any name union below runs, so only contacts no number or
                // email joined are considered.
                if (size[Root(i)] != 1) continue; // already joined by number/email
                var key = NameKey(contacts[i]);
                if (key.Length < 4) continue;
                if (!byKey.TryGetValue(key, out var list)) byKey[key] = list = [];
                list.Add(i);
            }
            // Two or three people with the same key are joined; a single holder has no match, and
            // more than CommonNameLimit is treated as a common name.
            foreach (var list in byKey.Values.Where(l => l.Count is >= 2 and <= CommonNameLimit))
                for (var j = 1; j < list.Count; j++)
                    Union(list[0], list[j], MatchReason.SameName);
        }

        var groups = new Dictionary<int, List<Contact>>();
        for (var i = 0; i < contacts.Count; i++)
        {
            var root = Root(i);
            if (!groups.TryGetValue(root, out var list)) groups[root] = list = [];
            list.Add(contacts[i]);
        }

        DuplicateGroup ToGroup(KeyValuePair<int, List<Contact>> g)
            => new DuplicateGroup(g.Value, reasons.GetValueOrDefault(g.Key) ?? [MatchReason.SameName]);

        // Groups of one are not duplicates and are dropped.
        return groups
            .Where(g => g.Value.Count > 1)
            .Select(ToGroup)
            // Sure groups first (safe to do all at once), then the risky ones, biggest
            // first, alphabetical within a size so the list does not reshuffle.
            .OrderByDescending(g => g.Sure)
            .ThenByDescending(g => g.Members.Count)
            .ThenBy(g => g.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>Whether two contacts' name words plausibly belong to one person.</summary>
    public static bool NamesFit(IReadOnlyList<string> a, IReadOnlyList<string> b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        // An empty name on either side counts as a fit, so a nameless entry on a landline still
        // joins.
        if (a.Count == 0 || b.Count == 0) return true; // nothing to compare by — do not block
        // Same first word, or a short first word is the start of the other — one person
        // written two ways.
        if (a[0] == b[0]) return true;
        // A first word of one or two characters, such as "j" against "john", counts as an initial
        // of the other.
        if ((a[0].Length <= 2 && b[0].StartsWith(a[0], StringComparison.Ordinal))
            || (b[0].Length <= 2 && a[0].StartsWith(b[0], StringComparison.Ordinal))) return true;
        // Otherwise one name is a shortened form of the other: every word of the
        // shorter is a word of the longer.
        var longer = a.Count > b.Count ? a : b;
        var shorter = a.Count > b.Count ? b : a;
        // For example "anna smith" fits "anna maria smith", since both words of the shorter name
        // are in the longer.
        return shorter.All(w => longer.Contains(w));
    }

    /// <summary>The name words of a contact, lowercased and de-accented, in the order written.</summary>
    public static IReadOnlyList<string> NameWords(Contact c)
    {
        ArgumentNullException.ThrowIfNull(c);
        var name = c.FormattedName.Trim().Length > 0 ? c.FormattedName : c.ComposedName;
        var words = new List<string>();
        var word = new StringBuilder();
        var decomposed = name.Normalize(NormalizationForm.FormD);
        for (var i = 0; i < decomposed.Length; i++)
        {
            var ch = decomposed[i];
            // After FormD, accents are separate marks; skipping them turns "José" into "jose".
            if (CharUnicodeInfo.GetUnicodeCategory(ch) is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark) continue;
            if (char.IsLetterOrDigit(ch)) word.Append(char.ToLowerInvariant(ch));
            else if (word.Length > 0) { words.Add(word.ToString()); word.Clear(); }
        }
        if (word.Length > 0) words.Add(word.ToString());
        return words;
    }

    /// <summary>The name words of a contact, de-accented and sorted, for spotting "same name" duplicates.</summary>
    public static string NameKey(Contact c)
    {
        ArgumentNullException.ThrowIfNull(c);
        var name = c.FormattedName.Trim().Length > 0 ? c.FormattedName : c.ComposedName;
        if (name.Length == 0) return string.Empty;

        var words = new List<string>();
        var word = new StringBuilder();
        foreach (var ch in name.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark)
                continue;
            if (char.IsLetterOrDigit(ch)) word.Append(char.ToLowerInvariant(ch));
            else if (word.Length > 0) { words.Add(word.ToString()); word.Clear(); }
        }
        if (word.Length > 0) words.Add(word.ToString());

        // A one-word key is only safe when that word is long enough to be a name of its
        // own; short ones are far more likely a nickname than the same person.
        if (words.Count == 1 && words[0].Length < 8) return string.Empty;
        // Sorting makes word order irrelevant, so "Smith Anna" and "Anna Smith" share one key.
        words.Sort(StringComparer.Ordinal);
        return string.Join(" ", words);
    }
}
