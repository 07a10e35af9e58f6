using Microsoft.UI.Xaml.Media;

namespace Privilix.Contacts.App.ViewModels;

/// <summary>
/// A filter on the All page rendered not like a pill but like a tile: a tall
/// card, a tinted corner for its icon, and a count that reads at a glance.
///
/// Note the selected tile turns the corner mark to the on-colour brush: the
/// card is a single colour there and painting the icon's pad to match would
/// make it invisible.
/// </summary>
public sealed class FilterChip
{
	public FilterChip(ContactFilter filter, String name, Int32 count, String glyph = "", String tone = "indigo", Double share = 0)
	{
		Filter = filter;
		Name = name;
		Count = count;
		Glyph = glyph;
		Tone = tone;
		Share = share;
	}

	public ContactFilter Filter { get; }
	public String Name { get; }
	public Int32 Count { get; }
	public String Glyph { get; }
	public String Tone { get; }
	public Boolean IsCurrent { get; set; }

	// The part of the whole list this filter holds, from 0 to 1.
	public Double Share { get; }
	public String Text => Name + "  " + Count.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
	public String CountText => Count.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
	// The share in words.
	public String ShareText => Filter == ContactFilter.All ? "your whole list" : Share.ToString("P0", System.Globalization.CultureInfo.CurrentCulture) + " of the list";

	/// <summary>
	/// Tone is matched in lower case; any unknown value, "Indigo" included, falls back to indigo.
	/// </summary>
	String Key(Boolean soft) => Tone switch { "green" => soft ? "XgGreenSoftBrush" : "XgGreenBrush",
		"maroon" => soft ? "XgMaroonSoftBrush" : "XgMaroonBrush", _ => soft ? "XgIndigoSoftBrush" : "XgIndigoBrush" };

	/// <summary>
	/// IsCurrent raises no change notice, so these brushes update only when the tile is rebound.
	/// </summary>
	public Brush TileBack => IsCurrent ? Ink.Res(Key(false)) : Ink.Res("XgCardBrush");
	public Brush TileInk => IsCurrent ? Ink.Res("XgOnColorBrush") : Ink.Res("XgInkBrush");
	public Brush TileInk2 => IsCurrent ? Ink.Res("XgOnColorBrush") : Ink.Res("XgInk2Brush");
	/// <summary>
	/// On the current tile the pad takes the on-colour while the icon keeps the tone, so the icon
	/// stays visible against the filled card.
	/// </summary>
	public Brush IconBack => IsCurrent ? Ink.Res("XgOnColorBrush") : Ink.Res(Key(true));
	public Brush IconInk => Ink.Res(Key(false));
	public Brush Border => IsCurrent ? Ink.Res(Key(false)) : Ink.Res("XgLineBrush");

	// For the share's mark — the fraction, kept between 0 and 1.
	public Double ShareAngle => System.Math.Clamp(Share, 0d, 1d);
}
