namespace Privilix.Contacts.Cloud;

/// <summary>
/// What a saved version holds, in counts and a label. It is sealed under
/// <see cref="CloudClient.SummaryPurpose"/>, so the server keeps it without reading it.
/// </summary>
public sealed record CloudSummary(int Contacts, int Numbers, int Quality, IReadOnlyList<string> Files,
                                  string AppVersion, string Device, string Label);
