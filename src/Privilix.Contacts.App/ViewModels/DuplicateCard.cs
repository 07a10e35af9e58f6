using Privilix.Contacts.Cleaning;
using Microsoft.UI.Xaml.Media;

namespace Privilix.Contacts.App.ViewModels;

/// <summary>
/// One group of likely duplicates, as a card — the entries being joined, the
/// one proposed from them, and the two buttons that decide.
/// </summary>
public sealed class DuplicateCard
{
	public DuplicateCard(DuplicateGroup group) => Group = group;

	public DuplicateGroup Group { get; }

	public String Title => Group.Title;
	public String Reason => (Group.Sure ? "Sure: " : "Likely: ") + Group.ReasonText;
	public Brush ReasonBack => Ink.Res(Group.Sure ? "XgGreenSoftBrush" : "XgIndigoSoftBrush");
	public Brush ReasonInk => Ink.Res(Group.Sure ? "XgGreenBrush" : "XgIndigoBrush");
	/// <summary>
	/// The count is the number of entries in the group, so a group of three reads "3 entries become
	/// 1".
	/// </summary>
	public String CountText => $"{Group.Members.Count} entries become 1";

	/// <summary>
	/// A new list of lines is built on every read.
	/// </summary>
	public IReadOnlyList<MemberLine> Members => Group.Members.Select(m => new MemberLine(m)).ToList();

	// What would be kept, drawn the way it will be written.
	public String MergedName => Group.Proposed.DisplayName;
	public String MergedDetail
	{
		get
		{
			// The number count is always shown, even at zero; emails, organisation and photo
			// appear only when present.
			List<String> parts = new List<String> { FileRow.Count(Group.Proposed.Phones.Count, "number", "numbers") };
			if(Group.Proposed.Emails.Count > 0)
				parts.Add(FileRow.Count(Group.Proposed.Emails.Count, "email", "emails"));
			if(Group.Proposed.Organization.Length > 0)
				parts.Add(Group.Proposed.Organization);
			if(Group.Proposed.Photo != null)
				parts.Add("photo");
			return String.Join(" · ", parts);
		}
	}
	/// <summary>
	/// Phones come first, each with its label after three spaces, then emails, one per line.
	/// </summary>
	public String MergedNumbers => String.Join("\n", Group.Proposed.Phones.Select(p => p.Value + (p.Label.Length > 0 ? "   " + p.Label : String.Empty))
		.Concat(Group.Proposed.Emails.Select(e => e.Value)));
}
