using Privilix.Contacts.Model;
using Privilix.Contacts.Phones;

namespace Privilix.Contacts.Cleaning;

/// <summary>The individual fixes; each changes the list it is given and reports how many it touched.</summary>
public static class Fixes
{
	/// <summary>Write every number in the one way that can be rung from anywhere.</summary>
	public static int AddCountryCode(IEnumerable<Contact> contacts, string defaultRegion)
	{
		ArgumentNullException.ThrowIfNull(contacts);
		var changed = 0;
		foreach (PhoneField phone in contacts.SelectMany(c => c.Phones))
		{
			PhoneInfo info = phone.Info ?? (phone.Info = PhoneAnalyzer.Analyze(phone.Value, defaultRegion));
			// Invalid numbers are left as they are, because no international form can be trusted
			// for them.
			if (!info.Valid || info.HadCountryCode) continue;
			phone.Value = info.International;
			// The number is read again after rewriting so that its cached info reports the country
			// code now present.
			phone.Info = PhoneAnalyzer.Analyze(phone.Value, defaultRegion);
			changed++;
		}
		return changed;
	}

	/// <summary>Write every number the way the export asks for.</summary>
	public static int FormatNumbers(IEnumerable<Contact> contacts, NumberStyle style, string defaultRegion)
	{
		ArgumentNullException.ThrowIfNull(contacts);
		var changed = 0;
		foreach (PhoneField phone in contacts.SelectMany(c => c.Phones))
		{
			var formatted = PhoneAnalyzer.Format(phone, style, defaultRegion);
			if (formatted == phone.Value) continue;
			phone.Value = formatted;
			// Reanalysing keeps the cached MatchKey in step with the new text.
			phone.Info = PhoneAnalyzer.Analyze(phone.Value, defaultRegion);
			changed++;
		}
		return changed;
	}

	/// <summary>Keep one copy of every number a contact saved more than once, in whatever formats they were written.</summary>
	public static int RemoveRepeatedNumbers(IEnumerable<Contact> contacts, string defaultRegion)
	{
		ArgumentNullException.ThrowIfNull(contacts);
		var removed = 0;
		foreach (Contact contact in contacts)
		{
			var kept = new Dictionary<string, PhoneField>(StringComparer.Ordinal);
			for (var i = 0; i < contact.Phones.Count; i++)
			{
				PhoneField phone = contact.Phones[i];
				PhoneInfo info = phone.Info ?? (phone.Info = PhoneAnalyzer.Analyze(phone.Value, defaultRegion));
				if (kept.TryGetValue(info.MatchKey, out PhoneField? first))
				{
					foreach (var t in phone.Types.Where(t => !first.Types.Contains(t))) first.Types.Add(t);
					first.Pref |= phone.Pref;
					// Only a move from local to international replaces the kept text; unlike the
					// merge, more digits alone does not.
					if (phone.Value.TrimStart().StartsWith('+') && !first.Value.TrimStart().StartsWith('+'))
					{
						first.Value = phone.Value;
						first.Info = phone.Info;
					}
					// Stepping i back makes the next pass see the element that slid into this
					// slot.
					contact.Phones.RemoveAt(i--);
					removed++;
				}
				else kept[info.MatchKey] = phone;
			}
		}
		return removed;
	}

	/// <summary>Remove the entries there is nothing in to reach.</summary>
	public static int RemoveEmpty(List<Contact> contacts)
	{
		ArgumentNullException.ThrowIfNull(contacts);
		return contacts.RemoveAll(c => c.IsEmpty);
	}

	/// <summary>Replace a group's members with its one merged contact, keeping its place in the list.</summary>
	public static void ApplyMerge(List<Contact> contacts, DuplicateGroup group)
	{
		ArgumentNullException.ThrowIfNull(contacts);
		ArgumentNullException.ThrowIfNull(group);
		// The position is taken before removal, so it points at the first member's old place; the
		// members ahead of it are taken off, as they are removed too.
		var anchor = contacts.FindIndex(c => ReferenceEquals(c, group.Members[0]));
		anchor -= contacts.Take(anchor).Count(c => group.Members.Any(m => ReferenceEquals(m, c)));
		contacts.RemoveAll(c => group.Members.Any(m => ReferenceEquals(m, c)));
		// Clamping keeps the insert in range, and a missing first member appends.
		contacts.Insert(Math.Clamp(anchor < 0 ? contacts.Count : anchor, 0, contacts.Count), group.Proposed);
	}
}
