namespace Privilix.Contacts.App.ViewModels;

/// <summary>A region offered by the phone-number picker, its code, its name, and the country code it dials with.</summary>
public sealed record RegionChoice(string Code, string Name, int CallingCode)
{
    /// <summary>
    /// Invariant culture keeps the calling code in plain digits whatever the user's locale, for
    /// example "Norway  (+47)".
    /// </summary>
    public string Text => Name + "  (+" + CallingCode.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";
    /// <summary>
    /// The picker shows the item's ToString, so it must match Text.
    /// </summary>
    public override string ToString() => Text;
}
