namespace Privilix.Contacts.Model;

/// <summary>
/// One e-mail entry.
/// </summary>
public sealed class EmailField
{
    /// <summary>
    /// Creates an e-mail entry.
    /// </summary>
    public EmailField(string value, IEnumerable<string>? types = null, bool pref = false)
    {
        Value = value;
        // The types are copied into a new list, so the caller's sequence and any clone never share
        // the list.
        Types = types is null ? new() : types.ToList();
        Pref = pref;
    }

    /// <summary>
    /// The address as written in the file.
    /// </summary>
    public string Value { get; set; }

    /// <summary>
    /// The assigned type labels.
    /// </summary>
    public List<string> Types { get; }

    /// <summary>
    /// Whether this is the preferred address.
    /// </summary>
    public bool Pref { get; set; }

    /// <summary>
    /// Human label for this address's types.
    /// </summary>
    public string Label => PhoneLabels.Describe(Types);

    /// <summary>
    /// Copies this entry.
    /// </summary>
    public EmailField Clone()
    {
        // The constructor copies Types, so the clone's labels can be changed on their own.
        return new EmailField(Value, Types, Pref);
    }

    /// <inheritdoc />
    public override string ToString()
    {
        return Value;
    }
}
