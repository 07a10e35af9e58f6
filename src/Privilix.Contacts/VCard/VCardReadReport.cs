/*
 * Holds the counters, per-version tallies, source encoding and warnings for one vCard read, and
 * derives the dominant version and its display label from the tallies.
 */
using Privilix.Contacts.Model;

namespace Privilix.Contacts.VCard;

public sealed class VCardReadReport
{
    public int Contacts { get; set; }
    public int Decoded { get; set; }
    public int Repaired { get; set; }
    public int DecodedContacts { get; set; }
    public int Lost { get; set; }
    public int Photos { get; set; }
    public int UnknownProperties { get; set; }
    public Dictionary<VCardVersion, int> Versions { get; } = [];
    public string SourceEncoding { get; set; } = "UTF-8";
    public List<string> Warnings { get; } = [];

    /// <summary>
    /// The version with the highest count wins, so {V30: 2, V21: 5} gives V21; with no tallies it
    /// is Unknown, and on a tie MaxBy keeps the first entry the dictionary enumerates.
    /// </summary>
    public VCardVersion MainVersion => Versions.Count == 0
        ? VCardVersion.Unknown
        : Versions.MaxBy(v => v.Value).Key;

    /// <summary>
    /// Unknown or any unlisted version falls through to the plain "vCard" label.
    /// </summary>
    public string VersionText => MainVersion switch
    {
        VCardVersion.V21 => "vCard 2.1",
        VCardVersion.V30 => "vCard 3.0",
        VCardVersion.V40 => "vCard 4.0",
        _ => "vCard"
    };
}
