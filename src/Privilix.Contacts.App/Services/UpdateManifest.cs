namespace Privilix.Contacts.App.Services;

/// <summary>What the update server says of the newest version: its number, what changed, and its installer.</summary>
public sealed record UpdateManifest(string Version, IReadOnlyList<string>? Notes, UpdatePackage Package);

/// <summary>The installer: where it is, how big it is and its lowercase SHA-256, checked after download.</summary>
public sealed record UpdatePackage(string Url, long Size, string Sha256);
