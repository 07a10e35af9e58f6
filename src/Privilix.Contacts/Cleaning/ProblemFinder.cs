using Privilix.Contacts.Model;
using Privilix.Contacts.Phones;

namespace Privilix.Contacts.Cleaning;

/// <summary>What is wrong with a list of contacts, as findings rather than as edits.</summary>
/// <remarks>Finding only caches how each number reads; <see cref="Fixes"/> changes the contacts, and only for what has been asked of it.</remarks>
public static class ProblemFinder
{
	/// <summary>Every problem in the list, duplicates first.</summary>
	/// <param name="defaultRegion">the region numbers are read against, since they are saved without theirs.</param>
	public static List<Problem> Find(IReadOnlyList<Contact> contacts, string defaultRegion, IReadOnlyList<DuplicateGroup>? duplicates = null)
	{
		ArgumentNullException.ThrowIfNull(contacts);
		List<Problem> problems = new();

		// Passing duplicates already found skips a second, costly search over the whole list.
		duplicates ??= DuplicateFinder.Find(contacts, defaultRegion, true);
		foreach (DuplicateGroup group in duplicates)
		foreach (Contact member in group.Members)
			problems.Add(new(ProblemKind.Duplicate, member, $"{group.Members.Count} entries, {group.ReasonText}"));

		foreach (Contact contact in contacts)
		{
			// An empty contact gets no other finding, so it is never listed twice for the same
			// absence.
			if (contact.IsEmpty) { problems.Add(new(ProblemKind.Empty, contact, "nothing in it")); continue; }

			if (!contact.HasName && contact.Organization.Trim().Length == 0)
				problems.Add(new(ProblemKind.NoName, contact, contact.Phones.Count > 0 ? contact.Phones[0].Value : contact.Emails[0].Value));
			if (contact.Phones.Count == 0 && contact.Emails.Count == 0)
				problems.Add(new(ProblemKind.NoNumber, contact, "no number, no email"));

			var seen = new HashSet<string>(StringComparer.Ordinal);
			foreach (PhoneField phone in contact.Phones)
			{
				// Each number is analysed once and cached on the field, so later fixes and the
				// merge read the same MatchKey.
				PhoneInfo info = phone.Info ?? (phone.Info = PhoneAnalyzer.Analyze(phone.Value, defaultRegion));
				// The second and later copies of a number are reported, never the first one, so a
				// number saved three times gives two findings.
				if (!seen.Add(info.MatchKey))
				{
					problems.Add(new(ProblemKind.RepeatedNumber, contact, phone.Value));
				}
				// A repeated number is still checked for validity and country code, so one phone
				// can carry two findings.
				if (!info.Valid) problems.Add(new(ProblemKind.InvalidNumber, contact, phone.Value));
				else if (!info.HadCountryCode) problems.Add(new(ProblemKind.MissingCountryCode, contact, phone.Value));
			}

			// These findings depend on the exact wording of the repair notes the reader writes;
			// changing that wording silently drops them.
			if (contact.Repairs.Any(r => r.Contains("lost before export", StringComparison.Ordinal)))
				problems.Add(new(ProblemKind.LostName, contact, contact.Phones.Count > 0 ? contact.Phones[0].Value : string.Empty));
			if (contact.Repairs.Any(r => r.Contains("repaired", StringComparison.Ordinal)
			                          || r.Contains("read as", StringComparison.Ordinal)
			                          || r.Contains("really UTF-8", StringComparison.Ordinal)))
				problems.Add(new(ProblemKind.Repaired, contact, string.Join("; ", contact.Repairs.Take(2))));
		}
		return problems;
	}
}

/// <summary>A single finding: what it is, about which contact, and the number or address behind it.</summary>
public sealed record Problem(ProblemKind Kind, Contact Contact, string Detail)
{
	/// <summary>The heading the Problems screen groups it under.</summary>
	public static string Title(ProblemKind kind) => kind switch
	{
		ProblemKind.Duplicate => "Duplicates",
		ProblemKind.MissingCountryCode => "Numbers without a country code",
		ProblemKind.InvalidNumber => "Invalid numbers",
		ProblemKind.RepeatedNumber => "A number saved twice on one contact",
		ProblemKind.Empty => "Empty contacts",
		ProblemKind.NoName => "No name",
		ProblemKind.NoNumber => "No number or email",
		ProblemKind.LostName => "Names lost before export",
		ProblemKind.Repaired => "Garbled text repaired",
		_ => kind.ToString(),
	};

	/// <summary>What the finding means, in a sentence or two, for the help beside the list.</summary>
	public static string Explain(ProblemKind kind, string region) => kind switch
	{
		ProblemKind.Duplicate => "The same person saved more than once: by a shared number in any format, a shared email or the same name. Merging keeps every number, email and detail once.",
		ProblemKind.MissingCountryCode => $"Saved as a local number. It works in {PhoneAnalyzer.CountryName(region)} and nowhere else, and WhatsApp or a new phone abroad reads it wrongly. The fix writes it as +{PhoneAnalyzer.CallingCode(region)} …",
		ProblemKind.InvalidNumber => "The wrong length or an unused range for its country: it cannot be dialled. Check it, or let it go.",
		ProblemKind.RepeatedNumber => "One contact holds the same number twice in different formats. The fix keeps one.",
		ProblemKind.Empty => "Nothing anyone could reach: no name, number, email or organisation. The fix removes them.",
		ProblemKind.NoName => "A number or email saved without a name. Give them a name here, or leave them.",
		ProblemKind.NoNumber => "A name with no way to reach them. Often a leftover of an old merge; leave them or remove them.",
		ProblemKind.LostName =>
			"The phone or app that exported this file had already replaced the name with question marks. " +
			"The letters are not in the file, so nothing can bring them back; the number is still there.",
		ProblemKind.Repaired =>
			"Names or notes that came out as symbols (an old vCard 2.1 export of Arabic, Urdu, Hindi or other scripts) were " +
			"decoded from the original bytes. They are saved clean when you export.",
		_ => string.Empty,
	};

	/// <summary>The one-click repair for a kind of finding, or none for a kind with no single repair.</summary>
	public static string? FixLabel(ProblemKind kind, string region) => kind switch
	{
		ProblemKind.Duplicate => "Merge all sure duplicates",
		ProblemKind.MissingCountryCode => $"Add +{PhoneAnalyzer.CallingCode(region)} to them all",
		ProblemKind.RepeatedNumber => "Keep one of each",
		ProblemKind.Empty => "Remove empty contacts",
		_ => null,
	};
}
