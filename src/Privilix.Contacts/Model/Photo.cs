namespace Privilix.Contacts.Model;

/// <summary>
/// A contact photo — embedded bytes or a link.
/// </summary>
/// <param name="Data">The image bytes; <c>null</c> for a link.</param>
/// <param name="MediaType">The media type, such as <c>image/jpeg</c>.</param>
/// <param name="Uri">The link target, for a photo that lives outside the card.</param>
public sealed record Photo(byte[]? Data, string? MediaType, string? Uri)
{
    /// <summary>
    /// Whether the photo is a link rather than bytes in the card.
    /// </summary>
    public bool IsLink => Data is null && Uri is not null;

    /// <summary>
    /// The stored size, or zero for a link.
    /// </summary>
    public int Size => Data?.Length ?? 0;
}
