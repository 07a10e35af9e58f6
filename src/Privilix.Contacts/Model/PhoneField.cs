using Privilix.Contacts.Phones;

namespace Privilix.Contacts.Model;

/// <summary>
/// One telephone entry: the raw value plus the published parse of it.
/// </summary>
public sealed class PhoneField
{
    /// <summary>
    /// Creates a phone entry.
    /// </summary>
    public PhoneField(string value, IEnumerable<string>? types = null, bool pref = false)
    {
        Value = value;
        // The types are copied into a new list, so the caller's sequence and any clone never share
        // the list.
        Types = types is null ? new() : types.ToList();
        Pref = pref;
    }

    /// <summary>
    /// The number as written in the file.
    /// </summary>
    public string Value { get; set; }

    /// <summary>
    /// The assigned type labels.
    /// </summary>
    public List<string> Types { get; }

    /// <summary>
    /// Whether this is the preferred number.
    /// </summary>
    public bool Pref { get; set; }

    /// <summary>
    /// The parse result; <c>null</c> when the number could not be analysed.
    /// </summary>
    public PhoneInfo? Info { get; set; }

    /// <summary>
    /// Human label for this number's types: Home, Mobile, Work and so on.
    /// </summary>
    public string Label => PhoneLabels.Describe(Types);

    /// <summary>
    /// Copies this entry.
    /// </summary>
    public PhoneField Clone()
    {
        // Info is shared rather than cloned. After an edit to Value on the copy, it still
        // describes the old number until it is reassigned.
        return new PhoneField(Value, Types, Pref) { Info = Info };
    }

    /// <inheritdoc />
    public override string ToString()
    {
        return Value;
    }
}
