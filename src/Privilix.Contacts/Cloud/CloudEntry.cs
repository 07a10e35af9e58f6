namespace Privilix.Contacts.Cloud;

/// <summary>
/// One history entry as returned by `GET /v1/cloud/versions`.
/// </summary>
/// <param name="Id">Stable identifier the client passes back on restore.</param>
/// <param name="Created">Upload timestamp (server clock, ISO 8601).</param>
/// <param name="Size">Size in bytes of the sealed version as stored.</param>
/// <param name="Sha256">Lowercase hex digest of the uploaded bytes.</param>
/// <param name="Summary">The counts and label sealed with the version.</param>
public sealed record CloudEntry(Guid Id, DateTimeOffset Created, long Size,
                                string Sha256, CloudSummary Summary);
