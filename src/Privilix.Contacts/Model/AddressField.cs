namespace Privilix.Contacts.Model;

/// <summary>
/// One postal address — the seven components of an vCard ADR property.
/// </summary>
public sealed class AddressField
{
    /// <summary>
    /// The post office box (component 1).
    /// </summary>
    public string PoBox { get; set; } = string.Empty;

    /// <summary>
    /// The extended address — apartment, suite, unit (component 2).
    /// </summary>
    public string Extended { get; set; } = string.Empty;

    /// <summary>
    /// The street (component 3).
    /// </summary>
    public string Street { get; set; } = string.Empty;

    /// <summary>
    /// The city (component 4).
    /// </summary>
    public string Locality { get; set; } = string.Empty;

    /// <summary>
    /// The region or state (component 5).
    /// </summary>
    public string Region { get; set; } = string.Empty;

    /// <summary>
    /// The postal code (component 6).
    /// </summary>
    public string PostalCode { get; set; } = string.Empty;

    /// <summary>
    /// The country (component 7).
    /// </summary>
    public string Country { get; set; } = string.Empty;

    /// <summary>
    /// The assigned type labels.
    /// </summary>
    public List<string> Types { get; } = new();

    /// <summary>
    /// Whether this is the preferred address.
    /// </summary>
    public bool Pref { get; set; }

    /// <summary>
    /// Human label for this address's types.
    /// </summary>
    public string Label => PhoneLabels.Describe(Types);

    /// <summary>
    /// Whether every component is empty.
    /// </summary>
    public bool IsEmpty => string.IsNullOrWhiteSpace(PoBox + Extended + Street + Locality + Region + PostalCode + Country);

    /// <summary>
    /// The address as one display line.
    /// </summary>
    public string OneLine => string.Join(
        ", ",
        new[] { PoBox, Extended, Street, Locality, Region, PostalCode, Country }.Where(p => p.Trim().Length > 0).Select(p => p.Trim()));

    /// <summary>
    /// Copies this entry.
    /// </summary>
    public AddressField Clone()
    {
        // Every component is copied, along with Pref. Types is a get-only list, so it has to be
        // filled after construction.
        AddressField copy = new()
        {
            PoBox = PoBox,
            Extended = Extended,
            Street = Street,
            Locality = Locality,
            Region = Region,
            PostalCode = PostalCode,
            Country = Country,
            Pref = Pref,
        };

        // Types has no setter, so the labels are appended into the copy's own new list rather than
        // shared.
        copy.Types.AddRange(Types);
        return copy;
    }

    /// <inheritdoc />
    public override string ToString()
    {
        // Blank components are dropped and the rest are trimmed and joined with ", ". For example
        // street "Main 1", city "Brno" and country "CZ" give "Main 1, Brno, CZ".
        return OneLine;
    }
}
