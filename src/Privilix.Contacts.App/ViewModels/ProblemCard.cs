using Privilix.Contacts.Cleaning;
using Microsoft.UI.Xaml.Media;

namespace Privilix.Contacts.App.ViewModels;

/// <summary>
/// One kind of problem, as a card. Everything a card says comes from one place
/// in <see cref="Problem"/>, the region included.
/// </summary>
public sealed class ProblemCard
{
	public ProblemCard(ProblemKind kind, Int32 count, String region)
	{
		Kind = kind;
		Count = count;
		// Title, explanation and fix label are read once here; a later change of region needs a
		// new card.
		Title = Problem.Title(kind);
		Explain = Problem.Explain(kind, region);
		FixLabel = Problem.FixLabel(kind, region);
	}

	public ProblemKind Kind { get; }
	public Int32 Count { get; }
	public String Title { get; }
	public String Explain { get; }
	/// <summary>
	/// A null fix label means the kind cannot be fixed in one step, so the card offers to show the
	/// contacts instead.
	/// </summary>
	public String? FixLabel { get; }

	public String CountText => Count.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
	/// <summary>
	/// Exactly one of the fix and show buttons is visible at a time.
	/// </summary>
	public Microsoft.UI.Xaml.Visibility FixVisibility => FixLabel == null ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
	public Microsoft.UI.Xaml.Visibility ShowVisibility => FixLabel == null ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

	// One glyph and one colour per kind — the same colour a user sees on the
	// badge on a contact. Repaired is good news, so it is green; the worst
	// problems are maroon.
	public String Glyph => Kind switch
	{
		ProblemKind.Duplicate => "\uE8C8",
		ProblemKind.MissingCountryCode => "\uE909",
		ProblemKind.InvalidNumber => "\uE7BA",
		ProblemKind.RepeatedNumber => "\uE8C8",
		ProblemKind.Empty => "\uE74D",
		ProblemKind.NoName => "\uE77B",
		ProblemKind.NoNumber => "\uE717",
		ProblemKind.LostName => "\uE897",
		ProblemKind.Repaired => "\uE73E",
		_ => "\uE946",
	};

	public Brush Ink => Kind switch
	{
		ProblemKind.Repaired => ViewModels.Ink.Res("XgGreenBrush"),
		ProblemKind.InvalidNumber or ProblemKind.Empty or ProblemKind.LostName => ViewModels.Ink.Res("XgMaroonBrush"),
		_ => ViewModels.Ink.Res("XgIndigoBrush"),
	};

	public Brush Soft => Kind switch
	{
		ProblemKind.Repaired => ViewModels.Ink.Res("XgGreenSoftBrush"),
		ProblemKind.InvalidNumber or ProblemKind.Empty or ProblemKind.LostName => ViewModels.Ink.Res("XgMaroonSoftBrush"),
		_ => ViewModels.Ink.Res("XgIndigoSoftBrush"),
	};

	/// <summary>
	/// Kinds with no filter of their own open the general problems list.
	/// </summary>
	public ContactFilter Filter => Kind switch
	{
		ProblemKind.Duplicate => ContactFilter.Duplicates,
		ProblemKind.MissingCountryCode => ContactFilter.MissingCode,
		ProblemKind.InvalidNumber => ContactFilter.Invalid,
		ProblemKind.NoName => ContactFilter.NoName,
		ProblemKind.Repaired => ContactFilter.Repaired,
		_ => ContactFilter.Problems,
	};
}
