using Privilix.Contacts.Cleaning;
using Microsoft.UI.Xaml.Media;

namespace Privilix.Contacts.App.ViewModels;

/// <summary>
/// One problem, as a mark or a pill: its colour and its words, so it is not
/// told by the tint alone.
/// </summary>
public sealed class Badge
{
	readonly ProblemKind kind;

	public Badge(ProblemKind kind) => this.kind = kind;

	public String Text => kind switch
	{
		ProblemKind.Duplicate => "Duplicate",
		ProblemKind.MissingCountryCode => "No country code",
		ProblemKind.InvalidNumber => "Invalid",
		ProblemKind.RepeatedNumber => "Number twice",
		ProblemKind.Empty => "Empty",
		ProblemKind.NoName => "No name",
		ProblemKind.NoNumber => "No number",
		ProblemKind.LostName => "Name lost",
		ProblemKind.Repaired => "Repaired",
		_ => String.Empty,
	};

	// Repaired is good news, so it is green; the worst problems are maroon.
	String Tone => kind switch
	{
		ProblemKind.Repaired => "Green",
		ProblemKind.InvalidNumber or ProblemKind.Empty or ProblemKind.LostName => "Maroon",
		_ => "Indigo",
	};

	/// <summary>
	/// The key is built from the tone, so every tone needs both an "Xg…SoftBrush" and an "Xg…Brush"
	/// resource.
	/// </summary>
	public Brush Back => Ink.Res("Xg" + Tone + "SoftBrush");
	public Brush Fore => Ink.Res("Xg" + Tone + "Brush");
}
