/*
 * Shows one contact from a duplicate group as its name, a few values and the file it came from.
 */
using Privilix.Contacts.Model;

namespace Privilix.Contacts.App.ViewModels;

/// <summary>One of the entries a group would be joined from.</summary>
public sealed class MemberLine
{
	readonly Contact contact;

	public MemberLine(Contact contact) => this.contact = contact;

	public String Name => contact.DisplayName.Length > 0 ? contact.DisplayName : "(no name)";
	/// <summary>
	/// Phones come before emails, capped at three, so two phones and two emails show both phones
	/// and the first email.
	/// </summary>
	public String Detail => String.Join("  ·  ", contact.Phones.Select(p => p.Value).Concat(contact.Emails.Select(e => e.Value)).Take(3));
	public String Source => contact.Origin.File ?? String.Empty;
}
