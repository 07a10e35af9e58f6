namespace Privilix.Contacts.App.ViewModels;

/// <summary>
/// One country's share of the list — for the slice itself and for a row under
/// it, which is what lets a slice be read without the chart.
/// </summary>
public sealed class SliceRow
{
	public SliceRow(String name, Int32 count, Double share, Double fraction, String ink)
	{
		Name = name;
		Count = count;
		Share = share;
		Fraction = fraction;
		InkKey = ink;
	}

	public String Name { get; }
	public Int32 Count { get; }
	/// <summary>
	/// Share is the part of the list, shown as a percent, apart from Fraction, which places the
	/// slice on the ring.
	/// </summary>
	public Double Share { get; }

	/// <summary>Where on the ring it runs — 0 to 1 round the circle.</summary>
	public Double Fraction { get; }
	public String InkKey { get; }

	public String CountText => Count.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + "  ·  " + Share.ToString("P0", System.Globalization.CultureInfo.CurrentCulture);
}
