namespace Privilix.Contacts.App.Services;

/// <summary>
/// One anonymous report about one error.
/// </summary>
public sealed record ErrorReport(
    string Product,
    string Version,
    string Kind,
    string Title,
    string Where,
    string Signature,
    string Details,
    Dictionary<string, string> Context,
    Guid InstallId,
    DateTimeOffset At);
