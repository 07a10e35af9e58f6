namespace Privilix.Contacts.Cloud;

/// <summary>
/// What the client remembers between processes. `Token` is the server's bearer token; `VaultKey`
/// is the vault's 32-byte AES-GCM key. Keeping it alongside the token lets the next run resume
/// without asking for the password again, so whoever stores this state must keep it protected.
/// </summary>
public sealed record CloudSessionState(string Email, string Token,
                                       DateTimeOffset Expires, byte[] VaultKey);
