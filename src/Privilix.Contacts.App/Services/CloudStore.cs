/*
 * Keeps one shared CloudClient for the whole app and carries its session across runs in a file
 * under local app data. The file is encrypted with Windows data protection for the current user.
 * Remember writes the client's current session, or deletes the file when there is none. Restore
 * reads the file back and resumes the client, and it deletes any file that has expired or cannot
 * be read. Forget deletes the file.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Privilix.Contacts.Cloud;

namespace Privilix.Contacts.App.Services;

/// <summary>
/// The one CloudClient of the app, and the place it survives between runs, encrypted with
/// the Windows account. The password is never among what is saved: only the session.
/// </summary>
public static class CloudStore
{
    /// <summary>
    /// A non-empty environment variable overrides the default address; an unset or empty one falls
    /// back to it.
    /// </summary>
    public static readonly Uri BaseUrl =
        new(Environment.GetEnvironmentVariable("XGCONTACTS_CLOUD_URL") is { Length: > 0 } url ? url : "https://api.belvira.example");

    private static readonly string StatePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BelviRa", "Contacts", "cloud.bin");

    /// <summary>
    /// A single HttpClient with a five-minute timeout serves every cloud call for the app's
    /// lifetime.
    /// </summary>
    public static CloudClient Client { get; } = new(new HttpClient { BaseAddress = BaseUrl, Timeout = TimeSpan.FromMinutes(5) });

    /// <summary>Puts back the last session, if one was kept and has not run out.</summary>
    public static bool Restore()
    {
        try
        {
            if (!File.Exists(StatePath))
            {
                return false;
            }
            // With CurrentUser scope, a file written by another Windows account fails to decrypt.
            // The resulting CryptographicException is caught below, and the file is deleted.
            Saved? saved = JsonSerializer.Deserialize<Saved>(ProtectedData.Unprotect(File.ReadAllBytes(StatePath), null, DataProtectionScope.CurrentUser));
            if (saved is null || saved.Expires < DateTimeOffset.UtcNow)
            {
                Forget();
                return false;
            }
            // The vault key is stored as Base64 text. A corrupted value throws FormatException,
            // which is handled like any other unreadable file.
            Client.Resume(new CloudSessionState(saved.Email, saved.Token, saved.Expires, System.Convert.FromBase64String(saved.Key)));
            return true;
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or CryptographicException
            or JsonException or FormatException)
        {
            Forget();
            return false;
        }
    }

    public static void Remember()
    {
        CloudSessionState? session = Client.Session;
        // With no session, for example after signing out, the file is removed so an older session
        // cannot be restored on the next start.
        if (session is null)
        {
            Forget();
            return;
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
            byte[] json = JsonSerializer.SerializeToUtf8Bytes(new Saved(session.Email, session.Token, session.Expires, System.Convert.ToBase64String(session.VaultKey)));
            // This overwrites any earlier file. A failed write is ignored, so the session then
            // lasts only until the app closes.
            File.WriteAllBytes(StatePath, ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser));
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or CryptographicException)
        {
        }
    }

    public static void Forget()
    {
        try
        {
            // A missing file is not an error here. A missing folder raises an IOException, which
            // the catch below absorbs.
            File.Delete(StatePath);
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// These property names form the stored JSON. Renaming one would leave files written earlier
    /// unable to fill it.
    /// </summary>
    private sealed record Saved(string Email, string Token, DateTimeOffset Expires, string Key);
}
