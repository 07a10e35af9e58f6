namespace Privilix.Contacts.Phones;

/// <summary>
/// The country that a batch of numbers points to, and how many numbers back it.
/// </summary>
/// <param name="Region">ISO country code; empty when no number names one.</param>
/// <param name="InRegion">International numbers from this region.</param>
/// <param name="WithCode">Numbers that carry a country code, from any region.</param>
/// <param name="WithoutCode">Numbers saved without a country code.</param>
public sealed record RegionSuggestion(string Region, int InRegion, int WithCode, int WithoutCode)
{
    /// <summary>
    /// Whether the suggestion is clear enough to offer: a real region, named by at least three
    /// numbers and by half or more of the international ones, in a list that also holds local numbers.
    /// </summary>
    public bool IsClear => Region.Length == 2 && InRegion >= 3 && InRegion * 2 >= WithCode && WithoutCode > 0;
}
