namespace Privilix.Contacts.Model;

/// <summary>The vCard revision of a file or V-line.</summary>
public enum VCardVersion
{
    Unknown = 0,
    /// <summary>
    /// Values are the version times ten: 2.1 is 21, 3.0 is 30.
    /// </summary>
    V21 = 21,
    V30 = 30,
    V40 = 40
}
