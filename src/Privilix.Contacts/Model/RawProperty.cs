namespace Privilix.Contacts.Model;

/// <summary>
/// A property the app does not model, kept verbatim.
/// </summary>
/// <param name="Group">The property group prefix, if any.</param>
/// <param name="Name">The property name exactly as written.</param>
/// <param name="Parameters">All parameters, in file order.</param>
/// <param name="Value">The value as written, still escaped.</param>
public sealed record RawProperty(
    string? Group,
    string Name,
    IReadOnlyList<KeyValuePair<string, string?>> Parameters,
    string Value)
{
    /// <summary>
    /// The name and value: <c>NAME:value</c>.
    /// </summary>
    public override string ToString()
    {
        // Group and Parameters are left out, so this text is for display only and cannot be
        // written back as the property.
        return Name + ":" + Value;
    }
}
