namespace Privilix.Contacts.Convert;

/// <summary>
/// Well-known spreadsheet layouts, so a friendly standard arrives already named.
/// </summary>
public enum TableLayout
{
    /// <summary>
    /// As the first member, Studio is what an unset TableLayout holds.
    /// </summary>
    Studio,
    Google,
    Outlook
}
