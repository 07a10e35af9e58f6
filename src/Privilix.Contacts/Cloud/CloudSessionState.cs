using System;

namespace Privilix.Contacts.Cloud;

/// <summary>
/// What the client remembers between processes. `Token` is the Sanctum bearer; `VaultKey`
/// is the client-derived 32-byte AEAD key. Persisting it alongside the token trades a small
/// attack surface (disk theft while ~/.config/contacts/cloud.json is plaintext) for the
/// ability to restore on the next run without re-prompting for the passphrase.
/// </summary>
public sealed record CloudSessionState(string Email, string Token,
                                       DateTimeOffset Expires, byte[] VaultKey);
