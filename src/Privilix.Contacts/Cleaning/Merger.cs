using Privilix.Contacts.Model;

namespace Privilix.Contacts.Cleaning;

/// <summary>Joins several entries for the same person into one, without dropping anything either one had.</summary>
/// <remarks>
/// The base is the richest entry, because its identifier is the one worth keeping, and the others are folded
/// into it. Every phone number and email from any of them is kept unless it is the same number or address
/// written a second way, and then one copy survives; for numbers it is the better form of the two.
/// </remarks>
public static class Merger
{
	/// <summary>The single entry to keep instead of <paramref name="members"/>.</summary>
	/// <remarks>
	/// The richest of them lends the UID and origin. Any number of participants is accepted, though a finding
	/// only ever has two or more of them; an empty input gives an empty contact.
	/// </remarks>
	public static Contact Merge(IReadOnlyList<Contact> members)
	{
		ArgumentNullException.ThrowIfNull(members);
		if (members.Count == 0) return new();

		// Ties in richness keep the earliest member, since OrderByDescending is a stable sort.
		Contact primary = members.OrderByDescending(Richness).First();
		Contact merged = new() { Uid = primary.Uid, Origin = primary.Origin };

		merged.FormattedName = Best(members.Select(c => c.FormattedName));
		merged.Family        = Best(members.Select(c => c.Family));
		merged.Given         = Best(members.Select(c => c.Given));
		merged.Additional    = Best(members.Select(c => c.Additional));
		merged.Prefix        = Best(members.Select(c => c.Prefix));
		merged.Suffix        = Best(members.Select(c => c.Suffix));
		merged.Nickname      = Best(members.Select(c => c.Nickname));
		merged.Organization  = Best(members.Select(c => c.Organization));
		merged.Department    = Best(members.Select(c => c.Department));
		merged.Title         = Best(members.Select(c => c.Title));
		merged.Birthday      = Best(members.Select(c => c.Birthday));
		merged.Photo         = members.Select(c => c.Photo).Where(p => p is not null).OrderByDescending(p => p!.Size).FirstOrDefault();

		// Notes are joined one per line; identical notes are written once, and notes differing
		// only in case are both kept.
		IEnumerable<string> notes = members.Select(c => c.Note.Trim()).Where(n => n.Length > 0).Distinct(StringComparer.Ordinal);
		merged.Note = string.Join("\n", notes);

		Dictionary<string, PhoneField> phones = new(StringComparer.Ordinal);
		foreach (PhoneField phone in members.SelectMany(c => c.Phones))
		{
			// A number never analysed falls back to its bare digits, so "+44 20" and "4420" only
			// meet here when neither has been read.
			var key = phone.Info?.MatchKey ?? Digits(phone.Value);
			if (phones.TryGetValue(key, out PhoneField? existing))
			{
				// The kept copy is a clone, so widening its types and preference never changes the
				// member it came from.
				foreach (var t in phone.Types.Where(t => !existing.Types.Contains(t))) existing.Types.Add(t);
				existing.Pref |= phone.Pref;
				// international forms ('+…') are kept in favour of local ones
				if (Better(phone.Value, existing.Value)) { existing.Value = phone.Value; existing.Info = phone.Info; }
				continue;
			}
			// Cloning keeps the merged contact's numbers apart from its members', which stay in
			// the list until the merge is applied.
			var keep = phone.Clone();
			phones[key] = keep;
			merged.Phones.Add(keep);
		}

		var emails = new Dictionary<string, EmailField>(StringComparer.OrdinalIgnoreCase);
		foreach (EmailField email in members.SelectMany(c => c.Emails))
		{
			var key = email.Value.Trim();
			if (emails.TryGetValue(key, out EmailField? existing))
			{
				foreach (var t in email.Types.Where(t => !existing.Types.Contains(t))) existing.Types.Add(t);
				existing.Pref |= email.Pref;
				continue;
			}
			var keep = email.Clone();
			emails[key] = keep;
			merged.Emails.Add(keep);
		}

		foreach (AddressField address in members.SelectMany(c => c.Addresses))
			if (!merged.Addresses.Any(x => string.Equals(x.OneLine, address.OneLine, StringComparison.OrdinalIgnoreCase)))
				merged.Addresses.Add(address.Clone());

		foreach (var url in members.SelectMany(c => c.Urls))
			if (!merged.Urls.Contains(url, StringComparer.OrdinalIgnoreCase)) merged.Urls.Add(url);

		foreach (var category in members.SelectMany(c => c.Categories))
			if (!merged.Categories.Contains(category, StringComparer.OrdinalIgnoreCase)) merged.Categories.Add(category);

		foreach (RawProperty extra in members.SelectMany(c => c.Extras))
			if (!merged.Extras.Any(x => x.Name == extra.Name && x.Value == extra.Value)) merged.Extras.Add(extra);

		foreach (var repair in members.SelectMany(c => c.Repairs).Distinct())
			merged.Repairs.Add(repair);

		return merged;
	}

	// ── Which contact is the one worth keeping ──────────────────────────────────────

	/// <summary>How much a contact holds; merging keeps its base.</summary>
	public static int Richness(Contact c)
	{
		ArgumentNullException.ThrowIfNull(c);
		// Example: a named contact with two phones and a photo scores 3 + 4 + 2 = 9.
		return (c.HasName ? 3 : 0)
		     + c.Phones.Count * 2 + c.Emails.Count * 2 + c.Addresses.Count
		     + (c.Organization.Length > 0 ? 1 : 0) + (c.Photo is not null ? 2 : 0)
		     + (c.Note.Length > 0 ? 1 : 0) + (c.Birthday.Length > 0 ? 1 : 0) + c.Categories.Count;
	}

	/// <summary>The longest non-blank value among them; where there are none, blank.</summary>
	private static string Best(IEnumerable<string> values) =>
		values.Select(v => v.Trim()).Where(v => v.Length > 0).OrderByDescending(v => v.Length).FirstOrDefault() ?? string.Empty;

	/// <summary>When two numbers match, is the first one the better form to say it in?</summary>
	private static bool Better(string candidate, string existing)
	{
		var candidateIsInternational = candidate.TrimStart().StartsWith('+');
		var existingIsInternational = existing.TrimStart().StartsWith('+');
		// An international form always wins over a local one; between two of the same kind, more
		// digits wins, and a tie keeps the existing one.
		if (candidateIsInternational != existingIsInternational) return candidateIsInternational;
		return Digits(candidate).Length > Digits(existing).Length;
	}

	internal static string Digits(string value) => new string(value.Where(char.IsDigit).ToArray());
}
