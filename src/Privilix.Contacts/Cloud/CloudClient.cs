using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Privilix.Contacts.Model;
using Privilix.Contacts.VCard;

namespace Privilix.Contacts.Cloud;

/// <summary>
/// The BelviRa cloud client. Everything an account holds is sealed with a random
/// vault key before it leaves this device; the key rides along wrapped twice, once
/// under a key from the password and once under a key from the recovery key, and
/// never alone. The server keeps versions, a total size, and nothing to read.
/// </summary>
public sealed class CloudClient
{
    // Purposes tie what is sealed to what it is sealed as, so a blob opens only
    // where it belongs.
    public const string DataPurpose = "belvira-contacts-version-1";
    /// <summary>
    /// Each purpose is bound into its seal, so a summary cannot be opened as data, or a version as
    /// a wrapped key.
    /// </summary>
    public const string SummaryPurpose = "belvira-contacts-summary-1";
    public const string KeyPurpose = "belvira-contacts-vault-key-1";

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, which the wire records rely
    /// on.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;

    /// <summary>The signed-in session, or null while none is open.</summary>
    public CloudSessionState? Session { get; private set; }

    /// <summary>The email the open session is for, or empty.</summary>
    public string Email => Session?.Email ?? string.Empty;

    /// <summary>True while a usable session is open.</summary>
    public bool IsSignedIn => Session is { } s && s.Expires > DateTimeOffset.UtcNow;

    public CloudClient(HttpClient http) => _http = http;

    /// <summary>Puts back a session opened in an earlier moment.</summary>
    public void Resume(CloudSessionState state) => Session = state;

    /// <summary>
    /// Makes a cloud holding this material and opens a session for it. The
    /// recovery text is returned for the screen to show once - it is the one and
    /// only way back in, should the password be lost.
    /// </summary>
    public async Task<string> CreateAsync(string email, string password, CancellationToken ct)
    {
        // Normalise before anything is derived from or sent with the email, so create, sign-in and
        // recovery all see the same address.
        email = Normalise(email);
        var salt = RandomNumberGenerator.GetBytes(16);
        // The password derivation runs VaultCrypto.Iterations rounds, so it runs off the calling thread. The
        // same count is sent to the server so that sign-in can repeat it.
        var (lockKey, serverAuth) = await Task.Run(
            () => VaultCrypto.FromPassword(password, salt, VaultCrypto.Iterations), ct).ConfigureAwait(false);

        // The vault key is made here and only ever leaves wrapped: once under the password key and
        // once under the recovery key.
        var vaultKey = RandomNumberGenerator.GetBytes(32);
        var recovery = VaultCrypto.NewRecoveryKey();
        // The email is part of the recovery derivation, so it must already be normalised.
        // Different casing or spaces would derive a different key and auth.
        var (rLock, rAuth) = VaultCrypto.FromRecovery(recovery, email);

        var answer = await PostAsync<SignInAnswer>("/v1/cloud/create", new
        {
            email,
            salt = System.Convert.ToBase64String(salt),
            iterations = VaultCrypto.Iterations,
            auth = System.Convert.ToBase64String(serverAuth),
            rAuth = System.Convert.ToBase64String(rAuth),
            wrappedKey = System.Convert.ToBase64String(VaultCrypto.Seal(lockKey, vaultKey, KeyPurpose)),
            recoveryWrappedKey = System.Convert.ToBase64String(VaultCrypto.Seal(rLock, vaultKey, KeyPurpose)),
        }, ct).ConfigureAwait(false);

        // The unwrapped vault key is kept only in the session and is gone when the session is
        // cleared.
        Session = new CloudSessionState(email, answer.Token, answer.Expires, vaultKey);
        return VaultCrypto.RecoveryText(recovery);
    }

    /// <summary>Opens a session on an existing cloud.</summary>
    public async Task SignInAsync(string email, string password, CancellationToken ct)
    {
        email = Normalise(email);
        var p = await PostAsync<ParamsAnswer>("/v1/cloud/params", new { email }, ct)
            .ConfigureAwait(false);
        // The salt and iteration count come from the server, so this derivation reproduces the one
        // made at creation.
        var (lockKey, serverAuth) = await Task.Run(() => VaultCrypto.FromPassword(
            password, System.Convert.FromBase64String(p.Salt), p.Iterations), ct).ConfigureAwait(false);

        var answer = await PostAsync<SignInAnswer>("/v1/cloud/signin", new
        {
            email,
            auth = System.Convert.ToBase64String(serverAuth),
        }, ct).ConfigureAwait(false);

        byte[] vaultKey;
        try
        {
            // The server checks only the auth value. The password-derived lock key never leaves
            // this device, and the wrap is opened here.
            vaultKey = VaultCrypto.Open(lockKey, System.Convert.FromBase64String(answer.WrappedKey), KeyPurpose);
        }
        catch (CryptographicException ex)
        {
            // The server vouched for the password, but the wrap did not open.
            throw new CloudException("The vault's key could not be opened with this password.", ex);
        }
        Session = new CloudSessionState(email, answer.Token, answer.Expires, vaultKey);
    }

    /// <summary>
    /// Opens a session from the recovery key, then sets a new password. The
    /// recovery key itself is not changed; it stays the way back in.
    /// </summary>
    public async Task RecoverAsync(string email, string recoveryText, string newPassword,
                                   CancellationToken ct)
    {
        email = Normalise(email);
        var recovery = VaultCrypto.ParseRecovery(recoveryText)
            ?? throw new CloudException("That recovery key is not complete. It has eight groups of four letters and digits.");
        var (rLock, rAuth) = VaultCrypto.FromRecovery(recovery, email);
        var auth = System.Convert.ToBase64String(rAuth);
        // The recovery auth proves the recovery key to the server before any wrapped key is
        // released.
        var got = await PostAsync<RecoveryAnswer>("/v1/cloud/recover/key", new { email, auth }, ct)
            .ConfigureAwait(false);

        byte[] vaultKey;
        try
        {
            vaultKey = VaultCrypto.Open(rLock, System.Convert.FromBase64String(got.RecoveryWrappedKey), KeyPurpose);
        }
        catch (CryptographicException ex)
        {
            throw new CloudException("The recovery key does not open this vault.", ex);
        }

        // A new password gets a fresh salt. Only the password wrap is replaced; the recovery wrap
        // and the vault key stay as they were.
        var salt = RandomNumberGenerator.GetBytes(16);
        var (lockKey, serverAuth) = await Task.Run(
            () => VaultCrypto.FromPassword(newPassword, salt, VaultCrypto.Iterations), ct).ConfigureAwait(false);
        // rAuth is sent again so the reset is authorised by the recovery key, not by a session.
        var answer = await PostAsync<SignInAnswer>("/v1/cloud/recover/reset", new
        {
            email,
            rAuth = auth,
            salt = System.Convert.ToBase64String(salt),
            iterations = VaultCrypto.Iterations,
            auth = System.Convert.ToBase64String(serverAuth),
            wrappedKey = System.Convert.ToBase64String(VaultCrypto.Seal(lockKey, vaultKey, KeyPurpose)),
        }, ct).ConfigureAwait(false);

        Session = new CloudSessionState(email, answer.Token, answer.Expires, vaultKey);
    }

    /// <summary>Ends the session on the server and forgets it here.</summary>
    public async Task SignOutAsync(CancellationToken ct)
    {
        if (Session is not null)
        {
            try
            {
                using var request = Authed(HttpMethod.Post, "/v1/cloud/signout");
                using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            {
                // Best effort: the session is forgotten here either way, also when the server is
                // unreachable or too slow and the client's timeout ends the call.
            }
        }
        // The session is cleared whether or not the server was reached. A server error status does
        // not throw here, because this path bypasses SendRawAsync.
        Session = null;
    }

    /// <summary>The usage and the list of versions, with the sizes.</summary>
    public async Task<CloudListing> ListAsync(CancellationToken ct)
    {
        var key = KeyOrThrow();
        using var request = Authed(HttpMethod.Get, "/v1/cloud/versions");
        var answer = await SendAsync<ListAnswer>(request, ct).ConfigureAwait(false);
        // A summary that will not open becomes null on its entry instead of failing the whole
        // list.
        var versions = answer.Versions.Select(v => new CloudEntry(
            v.Id, v.Created, v.Size, v.Sha256, ReadSummary(key, v.Summary))).ToList();
        return new CloudListing(versions, answer.Used, answer.Quota, answer.MaxVersions);
    }

    /// <summary>Sends the collection as a new version, sealed, and confirms the server kept it.</summary>
    public async Task<CloudEntry> SaveAsync(IReadOnlyList<Contact> contacts, CloudSummary summary,
                                            IProgress<double>? progress, CancellationToken ct)
    {
        var key = KeyOrThrow();
        var sealed_ = await Task.Run(() => VaultCrypto.Seal(key, Pack(contacts), DataPurpose),
                                     ct).ConfigureAwait(false);
        var sealedSummary = System.Convert.ToBase64String(
            VaultCrypto.Seal(key, JsonSerializer.SerializeToUtf8Bytes(summary, Json), SummaryPurpose));
        // The hash is over the sealed bytes, not the contacts. The same value is checked against
        // the server's answer and against the read-back copy, so any change in transit or in
        // storage shows up as a mismatch.
        var expected = System.Convert.ToHexStringLower(SHA256.HashData(sealed_));

        using var request = Authed(HttpMethod.Put, "/v1/cloud/versions");
        // The upload covers the first 80% of progress; the read-back below covers the rest.
        request.Content = new ProgressContent(sealed_, p => progress?.Report(p * 0.8));
        // The summary travels sealed under its own purpose, so the server stores a label it cannot
        // read.
        request.Headers.Add("X-Cloud-Summary", sealedSummary);
        var saved = await SendAsync<VersionAnswer>(request, ct).ConfigureAwait(false);

        // Read it back and compare: the server's own confirmation is not proof
        // that the bytes survived.
        if (!string.Equals(saved.Sha256, expected, StringComparison.OrdinalIgnoreCase)
            || saved.Size != sealed_.Length)
        {
            throw new CloudException(
                "The server stored something different from what was sent. Nothing was lost here; try again.");
        }
        // The read-back fills the last fifth of the progress bar. Upload reports 0 to 0.8 and this
        // reports 0.8 to 1.0, so a 50% download shows as 0.9.
        var back = await DownloadAsync(saved.Id,
            p => progress?.Report(0.8 + (p * 0.2)), ct).ConfigureAwait(false);
        // Ordinal comparison works here because both sides come from ToHexStringLower.
        if (!System.Convert.ToHexStringLower(SHA256.HashData(back)).Equals(expected, StringComparison.Ordinal))
        {
            throw new CloudException(
                "The saved version did not read back the same. Nothing was lost here; try again.");
        }
        // Reaching 1.0 is reported explicitly, since the download reports nothing when no
        // Content-Length arrives.
        progress?.Report(1.0);

        return new CloudEntry(saved.Id, saved.Created, saved.Size, saved.Sha256, summary);
    }

    /// <summary>Reads one version and opens it with this device's key.</summary>
    public async Task<List<Contact>> OpenAsync(Guid id, IProgress<double>? progress, CancellationToken ct)
    {
        var key = KeyOrThrow();
        var sealed_ = await DownloadAsync(id, p => progress?.Report(p), ct).ConfigureAwait(false);
        try
        {
            // A wrong key, a changed blob or a blob sealed for another purpose all surface as
            // CryptographicException. The message names changed or foreign data for that reason.
            return Unpack(VaultCrypto.Open(key, sealed_, DataPurpose));
        }
        catch (CryptographicException ex)
        {
            throw new CloudException(
                "This version could not be decrypted: it was changed, or it belongs to another vault.", ex);
        }
    }

    /// <summary>Deletes one version.</summary>
    public async Task DeleteVersionAsync(Guid id, CancellationToken ct)
    {
        using var request = Authed(HttpMethod.Delete, $"/v1/cloud/versions/{id}");
        // Reading the body as a JsonElement makes a success still require a JSON answer; its
        // content is discarded.
        _ = await SendAsync<JsonElement>(request, ct).ConfigureAwait(false);
    }

    /// <summary>Deletes the whole cloud and signs this device out of it.</summary>
    public async Task DeleteVaultAsync(CancellationToken ct)
    {
        using var request = Authed(HttpMethod.Delete, "/v1/cloud/vault");
        _ = await SendAsync<JsonElement>(request, ct).ConfigureAwait(false);
        // The session is cleared only after the server confirmed the deletion. A failure throws
        // first and leaves it open.
        Session = null;
    }

    // ----- what is inside a version -----

    /// <summary>Gzipped vCard 4.0, photos and extras included.</summary>
    public static byte[] Pack(IReadOnlyList<Contact> contacts)
    {
        var vcard = VCardWriter.WriteBytes(contacts,
            new WriteOptions(VCardVersion.V40) { IncludePhotos = true, IncludeExtras = true });
        using var ms = new MemoryStream();
        using (var gz = new GZipStream(ms, CompressionLevel.Optimal, leaveOpen: true))
            gz.Write(vcard);
        // ToArray must come after the gzip block closes, because disposing the GZipStream is what
        // flushes the last compressed bytes and the gzip footer; reading earlier would give a
        // truncated stream.
        return ms.ToArray();
    }

    /// <summary>What Pack sealed, back to contacts with everything they carried.</summary>
    public static List<Contact> Unpack(byte[] packed)
    {
        using var gz = new GZipStream(new MemoryStream(packed), CompressionMode.Decompress);
        using var ms = new MemoryStream();
        gz.CopyTo(ms);
        // The parser's extra output is discarded.
        return VCardReader.Parse(ms.ToArray(), "My cloud", out _);
    }

    // ----- plumbing -----

    private byte[] KeyOrThrow() => Session?.VaultKey
        ?? throw new CloudException("Sign in to your cloud first.", (int)HttpStatusCode.Unauthorized);

    private static CloudSummary? ReadSummary(byte[] key, string sealedSummary)
    {
        // An empty or missing summary means the version has no label, which is not an error.
        if (string.IsNullOrEmpty(sealedSummary)) return null;
        try
        {
            return JsonSerializer.Deserialize<CloudSummary>(
                VaultCrypto.Open(key, System.Convert.FromBase64String(sealedSummary), SummaryPurpose), Json);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or JsonException)
        {
            // Format and JSON errors are caught as well as crypto ones, since the label may be bad
            // base64 or may not match CloudSummary.
            return null; // a label that will not open is a list without one, not a failed list
        }
    }

    private async Task<byte[]> DownloadAsync(Guid id, Action<double> progress, CancellationToken ct)
    {
        using var request = Authed(HttpMethod.Get, $"/v1/cloud/versions/{id}");
        using var response = await SendRawAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        var total = response.Content.Headers.ContentLength ?? 0;
        await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // Content-Length only sizes the initial buffer. The MemoryStream still grows if more bytes
        // arrive, and without the header it starts at 64 KiB.
        using var ms = new MemoryStream(total > 0 ? (int)total : 64 * 1024);
        var buffer = new byte[64 * 1024];
        int read;
        while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            ms.Write(buffer, 0, read);
            // Progress is reported only when the length is known, and it is capped at 1.0 in case
            // the body runs longer than announced.
            if (total > 0) progress(Math.Min(1.0, (double)ms.Length / total));
        }
        return ms.ToArray();
    }

    private HttpRequestMessage Authed(HttpMethod method, string path)
    {
        var request = new HttpRequestMessage(method, path);
        // Without a session the request goes out with no Authorization header and the server
        // decides.
        if (Session is { } s)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", s.Token);
        return request;
    }

    private async Task<T> PostAsync<T>(string path, object body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = JsonContent.Create(body, options: Json),
        };
        return await SendAsync<T>(request, ct).ConfigureAwait(false);
    }

    private async Task<T> SendAsync<T>(HttpRequestMessage request, CancellationToken ct)
    {
        using var response = await SendRawAsync(request, HttpCompletionOption.ResponseContentRead, ct)
            .ConfigureAwait(false);
        // A JSON null body deserialises to null and is turned into an error rather than returned.
        return await response.Content.ReadFromJsonAsync<T>(Json, ct).ConfigureAwait(false)
            ?? throw new CloudException("The cloud sent an empty answer.");
    }

    private async Task<HttpResponseMessage> SendRawAsync(HttpRequestMessage request,
        HttpCompletionOption completion, CancellationToken ct)
    {
        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request, completion, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw new CloudException(
                "The BelviRa cloud could not be reached. Check the internet connection; nothing was changed.", ex);
        }
        // A cancelled call is the user's own doing, not a network fault.
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new CloudException(
                "The BelviRa cloud took too long to answer. Try again in a moment; nothing was changed.", ex);
        }
        // On success the response goes back undisposed and the caller owns it. DownloadAsync still
        // needs to stream its body.
        if (response.IsSuccessStatusCode) return response;

        string detail;
        try
        {
            detail = (await response.Content.ReadFromJsonAsync<MessageAnswer>(Json, ct)
                .ConfigureAwait(false))?.Message ?? string.Empty;
        }
        catch (JsonException)
        {
            detail = string.Empty;
        }
        var status = (int)response.StatusCode;
        // The status is copied before Dispose so the message below does not depend on the disposed
        // response.
        response.Dispose();

        // A session the server no longer knows is one this device must forget,
        // so the screens offer to sign in again rather than retry forever.
        if (response.StatusCode == HttpStatusCode.Unauthorized && Session is not null
            && detail.Contains("signed out", StringComparison.OrdinalIgnoreCase))
        {
            Session = null;
        }

        throw new CloudException(
            detail.Length > 0 ? detail : $"The cloud answered {status}. Try again in a moment.", status);
    }

    /// <summary>Email addresses are case-insensitive everywhere they are compared.</summary>
    private static string Normalise(string email) => (email ?? string.Empty).Trim().ToLowerInvariant();

    // ----- the wire -----

    private sealed record ParamsAnswer(string Salt, int Iterations);
    private sealed record SignInAnswer(string Token, DateTimeOffset Expires, string WrappedKey);
    private sealed record RecoveryAnswer(string RecoveryWrappedKey);
    private sealed record VersionAnswer(Guid Id, DateTimeOffset Created, long Size, string Sha256, string Summary);
    private sealed record ListAnswer(List<VersionAnswer> Versions, long Used, long Quota, int MaxVersions);
    private sealed record MessageAnswer(string Message);

    /// <summary>
    /// Streams the payload in chunks and reports how far it has gone, so a slow
    /// connection shows movement rather than silence.
    /// </summary>
    private sealed class ProgressContent : HttpContent
    {
        private const int Chunk = 64 * 1024;
        private readonly byte[] _data;
        private readonly Action<double> _progress;

        public ProgressContent(byte[] data, Action<double> progress)
        {
            _data = data;
            _progress = progress;
            Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            var offset = 0;
            while (offset < _data.Length)
            {
                var count = Math.Min(Chunk, _data.Length - offset);
                await stream.WriteAsync(_data.AsMemory(offset, count)).ConfigureAwait(false);
                // Progress is the fraction of bytes written so far. For 150 KiB the chunks are 64,
                // 64 and 22 KiB, giving about 0.43, 0.85 and 1.0.
                _progress((offset + count) / (double)_data.Length);
                // Moving by a whole Chunk is enough, since the short last chunk takes offset past
                // the length and ends the loop.
                offset += Chunk;
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            // A known length lets the request carry a Content-Length instead of being sent
            // chunked.
            length = _data.Length;
            return true;
        }
    }
}
