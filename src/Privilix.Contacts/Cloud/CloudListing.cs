namespace Privilix.Contacts.Cloud;

/// <summary>
/// Result of `GET /v1/cloud/versions`. Used + Quota are the byte budget; MaxVersions
/// caps history depth so a chatty device cannot squat the whole quota on metadata.
/// </summary>
public sealed record CloudListing(IReadOnlyList<CloudEntry> Versions, long Used,
                                  long Quota, int MaxVersions);
