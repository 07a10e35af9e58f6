namespace BelviRa.Shared;

/// <summary>
/// One entry on the About page: something the app is built on or shipped with,
/// and who made it.
/// </summary>
public sealed record AboutComponent(string Name, string Licence, string Url, string Use) {
}
