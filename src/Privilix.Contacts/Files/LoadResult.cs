using Privilix.Contacts.Convert;
using Privilix.Contacts.Model;
using Privilix.Contacts.VCard;

namespace Privilix.Contacts.Files;

/// <summary>
/// The outcome of opening one document: what it was, the contacts it held, and how
/// much of it was trouble — including the recovery report for vCard.
/// </summary>
public sealed class LoadResult
{
    /// <summary>
    /// The document's path.
    /// </summary>
    public string Path { get; init; } = string.Empty;

    /// <summary>
    /// The format that was detected and to which the file was routed.
    /// </summary>
    public FileKind Kind { get; init; }

    /// <summary>
    /// The contacts the document held, in file order.
    /// </summary>
    public List<Contact> Contacts { get; init; } = new();

    /// <summary>
    /// The vCard recovery report; null for formats that do not read vCard.
    /// </summary>
    public VCardReadReport? Report { get; init; }

    /// <summary>
    /// The raw rows of a tabular load, before mapping; null otherwise.
    /// </summary>
    public List<string[]>? Table { get; init; }

    /// <summary>
    /// A guessed mapping for <see cref="Table" />; null for non-tabular formats.
    /// </summary>
    public List<Field>? SuggestedMapping { get; init; }

    /// <summary>
    /// The file size in bytes.
    /// </summary>
    public long Bytes { get; init; }
}
