namespace Privilix.Contacts.Model;

/// <summary>
/// The file a contact was read from and where it sits there, and the format version
/// it had.
/// </summary>
/// <param name="File">The source file.</param>
/// <param name="Index">The zero-based ordinal of this entry within the file.</param>
/// <param name="Version">The source card's vCard version.</param>
public sealed record ContactOrigin(string? File, int Index, VCardVersion Version)
{
    /// <summary>
    /// No origin: the contact did not come from a file.
    /// </summary>
    public static readonly ContactOrigin None = new(null, -1, VCardVersion.Unknown);
}
