using System.Security.Cryptography;
using System.Text;

namespace Privilix.Contacts.Cloud;

/// <summary>
/// Client-side encryption for the personal book. Keys are derived on the person's own
/// device. A vault key can be sealed under a key stretched from the password, or under
/// one derived from a recovery key that the person can keep entirely offline.
/// </summary>
public static class VaultCrypto
{
    /// <summary>
    /// PBKDF2-SHA256 work factor, passed to FromPassword by callers; raising it changes every key
    /// derived from an existing password, so stored blobs would need the old count to open.
    /// </summary>
    public const int Iterations = 600_000;

    /// <summary>Sealed blob: one format byte, a 12-byte nonce, a 16-byte tag, the ciphertext.</summary>
    private const byte Format = 1;
    /// <summary>
    /// Offsets follow from these sizes: format byte at 0, nonce at 1..12, tag at 13..28, ciphertext
    /// from 29 on.
    /// </summary>
    private const int NonceSize = 12;
    private const int TagSize = 16;

    // No I/L/O/U, so letters cannot be mistaken for digits when read aloud or copied.
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>
    /// Split a 64-byte stretch of the password into the check hash and the key that
    /// opens the vault. They are different bytes, and neither reveals the other.
    /// </summary>
    public static (byte[] WrapKey, byte[] CheckHash) FromPassword(string password, byte[] salt, int iterations)
    {
        ArgumentNullException.ThrowIfNull(password);
        // Normalising to FormC first makes a precomposed accent and a letter plus combining mark
        // give the same bytes, so the same password typed on different keyboards derives the same
        // keys.
        var bytes = Encoding.UTF8.GetBytes(password.Normalize(NormalizationForm.FormC));
        var derived = Rfc2898DeriveBytes.Pbkdf2(bytes, salt, iterations, HashAlgorithmName.SHA256, 64);
        CryptographicOperations.ZeroMemory(bytes);
        // The first 32 bytes become the wrap key and the last 32 the check hash; swapping the
        // halves would break every existing vault.
        return (derived[..32], derived[32..]);
    }

    /// <summary>
    /// The same split, for the recovery key — derived with HKDF, since it is already
    /// 20 random bytes and needs no slow stretching.
    /// </summary>
    public static (byte[] WrapKey, byte[] CheckHash) FromRecovery(byte[] recovery, string email)
    {
        // The email is lowercased and trimmed so case or stray spaces do not change the salt; a
        // null email is treated as empty. The info label is fixed, and changing it changes every
        // recovery-derived key.
        var both = HKDF.DeriveKey(HashAlgorithmName.SHA256, recovery, 64,
            Encoding.UTF8.GetBytes((email ?? string.Empty).Trim().ToLowerInvariant()),
            "belvira-contacts-recovery"u8.ToArray());
        return (both[..32], both[32..]);
    }

    /// <summary>Seal bytes under a key. <paramref name="purpose"/> keeps unseals in their lane.</summary>
    public static byte[] Seal(byte[] key, ReadOnlySpan<byte> plain, string purpose)
    {
        // One buffer holds the whole blob, so nonce, tag and ciphertext are written in place at
        // their fixed offsets.
        var sealed_ = new byte[1 + NonceSize + TagSize + plain.Length];
        sealed_[0] = Format;
        var nonce = sealed_.AsSpan(1, NonceSize);
        // A fresh random nonce for every seal; GCM must never reuse a nonce under the same key.
        RandomNumberGenerator.Fill(nonce);

        // The key must be 16, 24 or 32 bytes for AesGcm; the 32-byte halves from FromPassword and
        // FromRecovery fit.
        using var aes = new AesGcm(key, TagSize);
        // The purpose string is bound in as associated data, so a blob sealed for one purpose
        // fails to open under another.
        aes.Encrypt(nonce, plain, sealed_.AsSpan(1 + NonceSize + TagSize),
            sealed_.AsSpan(1 + NonceSize, TagSize), Encoding.UTF8.GetBytes(purpose));
        return sealed_;
    }

    public static byte[] Open(byte[] key, ReadOnlySpan<byte> sealedData, string purpose)
    {
        // 29 bytes is the smallest valid blob, an empty plaintext; shorter input or another format
        // byte is rejected before any decryption.
        if (sealedData.Length < 1 + NonceSize + TagSize || sealedData[0] != Format)
            throw new CryptographicException("Not an encrypted BelviRa vault item.");

        var plain = new byte[sealedData.Length - 1 - NonceSize - TagSize];
        using var aes = new AesGcm(key, TagSize);
        // Decrypt throws a CryptographicException on a wrong key, wrong purpose or any altered
        // byte, and no plaintext is returned.
        aes.Decrypt(sealedData.Slice(1, NonceSize), sealedData.Slice(1 + NonceSize + TagSize),
            sealedData.Slice(1 + NonceSize, TagSize),
            plain, Encoding.UTF8.GetBytes(purpose));
        return plain;
    }

    /// <summary>A fresh recovery key (20 bytes — 160 bits).</summary>
    public static byte[] NewRecoveryKey() => RandomNumberGenerator.GetBytes(20);

    /// <summary>
    /// Turn the 20 recovery bytes into text a person can write down and type back:
    /// Crockford base32 (which leaves out I, L, O and U), 32 characters in groups
    /// of four so nobody loses their place.
    /// </summary>
    public static string RecoveryText(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        var text = new StringBuilder();
        var buffer = 0;
        var bits = 0;
        foreach (var b in bytes)
        {
            // Only the low bits still pending are ever read, through the shift and the mask, so
            // earlier bits pushed out of the int do no harm.
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                text.Append(Alphabet[(buffer >> (bits - 5)) & 31]);
                bits -= 5;
            }
        }
        // 20 bytes are 160 bits, exactly 32 five-bit characters, so for a recovery key this tail
        // never runs; it only pads other lengths with zero bits.
        if (bits > 0)
            text.Append(Alphabet[(buffer << (5 - bits)) & 31]);
        var s = text.ToString();
        // 32 characters become 8 groups of four joined by dashes, 39 characters in all.
        return string.Join("-",
            Enumerable.Range(0, (s.Length + 3) / 4).Select(i => s.Substring(i * 4, Math.Min(4, s.Length - i * 4))));
    }

    /// <summary>Read recovery text back to its bytes, forgiving spaces, dashes and the usual letter mix-ups.</summary>
    public static byte[]? ParseRecovery(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var bytes = new System.Collections.Generic.List<byte>();
        var buffer = 0;
        var bits = 0;
        foreach (var ch in text.ToUpperInvariant())
        {
            var c = ch switch { 'I' or 'L' => '1', 'O' => '0', _ => ch };
            // Spaces and dashes are skipped, so grouping and separators are optional when typing
            // back.
            if (c is ' ' or '-') continue;
            var value = Alphabet.IndexOf(c, StringComparison.Ordinal);
            if (value < 0) return null;
            buffer = (buffer << 5) | value;
            bits += 5;
            if (bits >= 8)
            {
                bytes.Add((byte)((buffer >> (bits - 8)) & 0xFF));
                bits -= 8;
            }
        }
        // Exactly 20 bytes are required; 32 characters give 160 bits, and any shorter or longer
        // text is rejected rather than truncated.
        return bytes.Count == 20 ? bytes.ToArray() : null;
    }

    /// <summary>Rough strength: level 0..4 and a human line to show under the box.</summary>
    public static (int Level, string Text) Strength(string? password)
    {
        if (string.IsNullOrEmpty(password)) return (0, "Type a password of 12 characters or more.");
        var classes = new[] { password.Any(char.IsLower), password.Any(char.IsUpper),
                              password.Any(char.IsDigit), password.Any(c => !char.IsLetterOrDigit(c)) }.Count(k => k);
        var distinct = password.Distinct().Count();
        // Length sets the base: 12 characters give 3, 16 or more give 4.
        var level = password.Length switch { < 8 => 0, < 10 => 1, < 12 => 2, < 16 => 3, _ => 4 };
        // Length counts most; variety can help a touch, sameness caps the level.
        if (classes <= 1 || distinct < 5) level = Math.Min(level, 1);
        else if (classes >= 3 && password.Length >= 12) level = Math.Min(4, level + 1);
        var text = level switch
        {
            0 => "Too short: use 12 characters or more.",
            1 => "Weak: make it longer, and mix words, numbers and symbols.",
            2 => "Fair: a few more characters make it much stronger.",
            3 => "Strong.",
            _ => "Very strong.",
        };
        return (level, text);
    }
}
