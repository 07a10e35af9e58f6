using System;

namespace Privilix.Contacts.Cloud;

/// <summary>
/// One history entry as returned by `GET /v1/cloud/versions`.
/// </summary>
/// <param name="Id">Stable identifier the client passes back on restore.</param>
/// <param name="Created">Upload timestamp (server clock, ISO 8601).</param>
/// <param name="Size">On-disk size in bytes (compressed, excluded from quota).</param>
/// <param name="Sha256">Lowercase hex digest of the uploaded bytes.</param>
/// <param name="Summary">Metadata counts from the gzipped .contacts document.</param>
public sealed record CloudEntry(Guid Id, DateTimeOffset Created, long Size,
                                string Sha256, CloudSummary Summary);
