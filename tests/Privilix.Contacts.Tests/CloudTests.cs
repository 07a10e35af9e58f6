using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Privilix.Contacts.Cloud;
using Privilix.Contacts.Model;
using Privilix.Contacts.Stubs.CloudServer;

namespace Privilix.Contacts.Tests;

/// <summary>CloudClient against the stand-in cloud server, started on 127.0.0.1 for each test.</summary>
public sealed class CloudTests : IAsyncLifetime
{
    private WebApplication _server = null!;
    private HttpClient _http = null!;

    public async Task InitializeAsync()
    {
        // The logging argument raises the default level to Warning, so only warnings and errors
        // are logged.
        _server = CloudServerApp.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await _server.StartAsync();
        // Urls is read only after StartAsync, when the bound address is known.
        _http = new HttpClient { BaseAddress = new Uri(_server.Urls.First()) };
    }

    public async Task DisposeAsync()
    {
        _http.Dispose();
        await _server.DisposeAsync();
    }

    /// <summary>
    /// Each call gives a client with no session over the same HttpClient, so several clients can
    /// sign in separately within one test.
    /// </summary>
    private CloudClient Client() => new(_http);

    /// <summary>
    /// Every field but the label is fixed, so the label alone tells versions apart in a listing.
    /// </summary>
    private static CloudSummary Summary(string label) => new(2, 2, 90, ["list.vcf"], "0.25.0", "PC", label);

    private static List<Contact> Contacts()
    {
        var ann = new Contact { FormattedName = "Ann Lee" };
        ann.Phones.Add(new PhoneField("+41 79 123 45 67", ["CELL"], pref: true));
        var bob = new Contact { FormattedName = "Bob" };
        bob.Emails.Add(new EmailField("bob@example.com"));
        return [ann, bob];
    }

    [Fact]
    public async Task A_cloud_is_created_used_recovered_and_deleted()
    {
        var ct = CancellationToken.None;
        var client = Client();

        var recovery = await client.CreateAsync(" Ann@Example.com ", "first password 1", ct);
        Assert.NotNull(VaultCrypto.ParseRecovery(recovery));
        await client.SignOutAsync(ct);
        Assert.False(client.IsSignedIn);
        await client.SignInAsync("ann@example.com", "first password 1", ct);

        var saved = await client.SaveAsync(Contacts(), Summary("before the trip"), null, ct);
        await client.SaveAsync(Contacts().Take(1).ToList(), Summary("after"), null, ct);
        var listing = await client.ListAsync(ct);
        // The server inserts each new version at the front, so the later save is listed first;
        // Used is the sum of the stored byte lengths.
        Assert.Equal(["after", "before the trip"], listing.Versions.Select(v => v.Summary.Label));
        Assert.Equal(listing.Versions.Sum(v => v.Size), listing.Used);
        var opened = await client.OpenAsync(saved.Id, null, ct);
        Assert.Equal(["Ann Lee", "Bob"], opened.Select(c => c.FormattedName));
        Assert.Equal("+41 79 123 45 67", opened[0].Phones[0].Value);

        await client.DeleteVersionAsync(saved.Id, ct);
        Assert.Single((await client.ListAsync(ct)).Versions);

        var other = Client();
        // The recovery text is typed in lower case with spaces for dashes. The reset replaces the
        // salt, password hash and wrapped key and ends every session, so the first password fails
        // afterwards. The versions survive because the record copy keeps the same list.
        await other.RecoverAsync("ann@example.com", recovery.ToLowerInvariant().Replace("-", " "), "second password 2", ct);
        await Assert.ThrowsAsync<CloudException>(() => Client().SignInAsync("ann@example.com", "first password 1", ct));
        var again = Client();
        await again.SignInAsync("ann@example.com", "second password 2", ct);
        Assert.Single((await again.ListAsync(ct)).Versions);

        // Deleting the vault removes the account and its sessions on the server, and the client
        // then drops its own session.
        await again.DeleteVaultAsync(ct);
        Assert.Null(again.Session);
        await Assert.ThrowsAsync<CloudException>(() => Client().SignInAsync("ann@example.com", "second password 2", ct));
    }

    [Fact]
    public async Task Wrong_passwords_unknown_emails_and_forgotten_sessions_fail_plainly()
    {
        var ct = CancellationToken.None;
        var client = Client();
        await client.CreateAsync("bo@example.com", "a good password", ct);

        // The server's sign-in answers 403 both for a wrong password and for an unknown email. Its
        // only route that answers 404 for an unknown email is /params, so that is where the 404
        // below comes from.
        var wrong = await Assert.ThrowsAsync<CloudException>(() => Client().SignInAsync("bo@example.com", "not the password", ct));
        Assert.Equal(403, wrong.Status);
        var unknown = await Assert.ThrowsAsync<CloudException>(() => Client().SignInAsync("nobody@example.com", "a good password", ct));
        Assert.Equal(404, unknown.Status);

        // With every token gone, the server answers 401 to the listing, and the client is expected
        // to drop its session in turn.
        _server.Services.GetRequiredService<Vaults>().Tokens.Clear();
        var gone = await Assert.ThrowsAsync<CloudException>(() => client.ListAsync(ct));
        Assert.Equal(401, gone.Status);
        Assert.Contains("signed out", gone.Message, StringComparison.OrdinalIgnoreCase);
        Assert.Null(client.Session);

        // A server that never answers: the timeout ends the sign-out, and the session is forgotten.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        // The listener is never accepted from or read, so connections open but no reply ever
        // comes.
        silent.Start();
        using var slow = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}"), Timeout = TimeSpan.FromMilliseconds(300) };
        var stranded = new CloudClient(slow);
        // A made-up session, never issued by any server, lets sign-out be tried without signing
        // in; the test expects SignOutAsync to return rather than throw.
        stranded.Resume(new CloudSessionState("bo@example.com", "token", DateTimeOffset.UtcNow.AddHours(1), new byte[32]));
        await stranded.SignOutAsync(ct);
        Assert.Null(stranded.Session);
        silent.Stop();
    }

    [Fact]
    public async Task A_version_changed_on_the_server_does_not_open()
    {
        var ct = CancellationToken.None;
        var client = Client();
        await client.CreateAsync("cy@example.com", "a good password", ct);
        var saved = await client.SaveAsync(Contacts(), Summary("x"), null, ct);

        // Accounts are keyed by the lower-cased email. Flipping every bit of the last stored byte
        // is expected to make OpenAsync fail to decrypt.
        var stored = _server.Services.GetRequiredService<Vaults>().Accounts["cy@example.com"].Versions.Single();
        stored.Data[^1] ^= 0xFF;

        var error = await Assert.ThrowsAsync<CloudException>(() => client.OpenAsync(saved.Id, null, ct));
        Assert.Contains("could not be decrypted", error.Message);
    }
}
