namespace Privilix.Contacts.Phones;

/// <summary>
/// How a prefix relates to one E.164 region — the shape of a single column in the map.
/// </summary>
/// <param name="Region">ISO country code.</param>
/// <param name="InRegion">Values whose subscriber part follows this prefix.</param>
/// <param name="WithCode">Values carrying any country code.</param>
/// <param name="WithoutCode">Values that stop at the prefix instead.</param>
public sealed record RegionSuggestion(string Region, int InRegion, int WithCode, int WithoutCode)
{
    /// <summary>
    /// Whether this column may act on its own, without an operator to back it.
    /// </summary>
    public bool IsClear => Region.Length == 2 && InRegion >= 3 && InRegion * 2 >= WithCode && WithoutCode > 0;
}
