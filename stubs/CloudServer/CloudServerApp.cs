// A stand-in for the cloud server that CloudClient talks to, written from the client's own calls:
// in memory, on 127.0.0.1. It keeps only what the client sealed, and the auth values as hashes.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace Privilix.Contacts.Stubs.CloudServer;

public static class CloudServerApp
{
    /// <summary>The app, its routes mapped; --Cloud:Quota and --Cloud:MaxVersions set the limits.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSingleton(new Vaults(
            builder.Configuration.GetValue("Cloud:Quota", 50L * 1024 * 1024),
            builder.Configuration.GetValue("Cloud:MaxVersions", 20)));
        var app = builder.Build();
        var v1 = app.MapGroup("/v1/cloud");

        v1.MapPost("/create", (CreateRequest r, Vaults vaults) =>
        {
            var account = new Account(r.Salt, r.Iterations, Hash(r.Auth), Hash(r.RAuth), r.WrappedKey, r.RecoveryWrappedKey);
            return vaults.Accounts.TryAdd(Email(r.Email), account)
                ? Results.Ok(vaults.SignIn(Email(r.Email), account))
                : Error(409, "A cloud already exists for this email. Sign in instead.");
        });

        v1.MapPost("/params", (EmailRequest r, Vaults vaults) =>
            vaults.Accounts.TryGetValue(Email(r.Email), out var account)
                ? Results.Ok(new { salt = account.Salt, iterations = account.Iterations })
                : Error(404, "There is no cloud for this email."));

        v1.MapPost("/signin", (AuthRequest r, Vaults vaults) =>
            vaults.Accounts.TryGetValue(Email(r.Email), out var account) && Same(account.AuthHash, r.Auth)
                ? Results.Ok(vaults.SignIn(Email(r.Email), account))
                : Error(403, "The email or the password is wrong."));

        v1.MapPost("/recover/key", (AuthRequest r, Vaults vaults) =>
            vaults.Accounts.TryGetValue(Email(r.Email), out var account) && Same(account.RecoveryAuthHash, r.Auth)
                ? Results.Ok(new { recoveryWrappedKey = account.RecoveryWrappedKey })
                : Error(403, "The email or the recovery key is wrong."));

        v1.MapPost("/recover/reset", (ResetRequest r, Vaults vaults) =>
        {
            var email = Email(r.Email);
            if (!vaults.Accounts.TryGetValue(email, out var account) || !Same(account.RecoveryAuthHash, r.RAuth))
            {
                return Error(403, "The email or the recovery key is wrong.");
            }

            var reset = account with { Salt = r.Salt, Iterations = r.Iterations, AuthHash = Hash(r.Auth), WrappedKey = r.WrappedKey };
            vaults.Accounts[email] = reset;
            // The old password's sessions end with it.
            vaults.SignOutAll(email);
            return Results.Ok(vaults.SignIn(email, reset));
        });

        v1.MapPost("/signout", (HttpRequest request, Vaults vaults) =>
        {
            vaults.Tokens.TryRemove(Hash(Bearer(request)), out _);
            return Results.Ok(new { });
        });

        v1.MapGet("/versions", (HttpRequest request, Vaults vaults) =>
            vaults.WithAccount(request, (_, account) =>
            {
                lock (account.Versions)
                {
                    return Results.Ok(new
                    {
                        versions = account.Versions.Select(Answer).ToList(),
                        used = account.Versions.Sum(s => (long)s.Data.Length),
                        quota = vaults.Quota,
                        maxVersions = vaults.MaxVersions,
                    });
                }
            }));

        v1.MapPut("/versions", async (HttpRequest request, Vaults vaults) =>
        {
            using var body = new MemoryStream();
            await request.Body.CopyToAsync(body);
            var data = body.ToArray();
            var summary = request.Headers["X-Cloud-Summary"].ToString();
            return vaults.WithAccount(request, (_, account) =>
            {
                lock (account.Versions)
                {
                    if (account.Versions.Count >= vaults.MaxVersions)
                    {
                        return Error(409, $"Your cloud keeps at most {vaults.MaxVersions} versions. Delete an old one first.");
                    }

                    if (account.Versions.Sum(s => (long)s.Data.Length) + data.Length > vaults.Quota)
                    {
                        return Error(413, "Your cloud is full. Delete an old version first.");
                    }

                    var saved = new StoredVersion(Guid.NewGuid(), DateTimeOffset.UtcNow, data,
                        System.Convert.ToHexStringLower(SHA256.HashData(data)), summary);
                    account.Versions.Insert(0, saved);
                    return Results.Ok(Answer(saved));
                }
            });
        });

        v1.MapGet("/versions/{id:guid}", (Guid id, HttpRequest request, Vaults vaults) =>
            vaults.WithAccount(request, (_, account) =>
            {
                lock (account.Versions)
                {
                    return account.Versions.FirstOrDefault(s => s.Id == id) is { } found
                        ? Results.Bytes(found.Data, "application/octet-stream")
                        : Error(404, "That version is not in your cloud.");
                }
            }));

        v1.MapDelete("/versions/{id:guid}", (Guid id, HttpRequest request, Vaults vaults) =>
            vaults.WithAccount(request, (_, account) =>
            {
                lock (account.Versions)
                {
                    return account.Versions.RemoveAll(s => s.Id == id) > 0
                        ? Results.Ok(new { deleted = id })
                        : Error(404, "That version is not in your cloud.");
                }
            }));

        v1.MapDelete("/vault", (HttpRequest request, Vaults vaults) =>
            vaults.WithAccount(request, (email, _) =>
            {
                vaults.Accounts.TryRemove(email, out _);
                vaults.SignOutAll(email);
                return Results.Ok(new { deleted = email });
            }));

        return app;
    }

    private static object Answer(StoredVersion s) =>
        new { id = s.Id, created = s.Created, size = (long)s.Data.Length, sha256 = s.Sha256, summary = s.Summary };

    internal static IResult Error(int status, string message) => Results.Json(new { message }, statusCode: status);

    internal static string Hash(string? value) =>
        System.Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty)));

    private static bool Same(string keptHash, string? sent) =>
        CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(keptHash), Encoding.ASCII.GetBytes(Hash(sent)));

    private static string Email(string? email) => (email ?? string.Empty).Trim().ToLowerInvariant();

    internal static string Bearer(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : string.Empty;
    }
}

/// <summary>Every account, by email, and every open session, by the hash of its token.</summary>
public sealed class Vaults(long quota, int maxVersions)
{
    public static readonly TimeSpan SessionLength = TimeSpan.FromDays(30);

    public long Quota { get; } = quota;
    public int MaxVersions { get; } = maxVersions;
    public ConcurrentDictionary<string, Account> Accounts { get; } = new(StringComparer.Ordinal);
    public ConcurrentDictionary<string, (string Email, DateTimeOffset Expires)> Tokens { get; } = new(StringComparer.Ordinal);

    internal object SignIn(string email, Account account)
    {
        var token = System.Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var expires = DateTimeOffset.UtcNow.Add(SessionLength);
        Tokens[CloudServerApp.Hash(token)] = (email, expires);
        return new { token, expires, wrappedKey = account.WrappedKey };
    }

    internal void SignOutAll(string email)
    {
        foreach (var (hash, session) in Tokens)
        {
            if (session.Email == email) Tokens.TryRemove(hash, out _);
        }
    }

    /// <summary>Runs the call for the bearer's account; a token it does not know is signed out.</summary>
    internal IResult WithAccount(HttpRequest request, Func<string, Account, IResult> call)
    {
        if (!Tokens.TryGetValue(CloudServerApp.Hash(CloudServerApp.Bearer(request)), out var session)
            || session.Expires <= DateTimeOffset.UtcNow
            || !Accounts.TryGetValue(session.Email, out var account))
        {
            return CloudServerApp.Error(401, "You were signed out. Sign in again.");
        }

        return call(session.Email, account);
    }
}

/// <summary>What a cloud holds: the client's salt and wrapped keys, hashes of its auth values, and its versions.</summary>
public sealed record Account(string Salt, int Iterations, string AuthHash, string RecoveryAuthHash,
                             string WrappedKey, string RecoveryWrappedKey)
{
    /// <summary>Newest first.</summary>
    public List<StoredVersion> Versions { get; init; } = [];
}

/// <summary>One version, kept as sent.</summary>
public sealed record StoredVersion(Guid Id, DateTimeOffset Created, byte[] Data, string Sha256, string Summary);

public sealed record CreateRequest(string Email, string Salt, int Iterations, string Auth, string RAuth,
                                   string WrappedKey, string RecoveryWrappedKey);
public sealed record EmailRequest(string Email);
public sealed record AuthRequest(string Email, string Auth);
public sealed record ResetRequest(string Email, string RAuth, string Salt, int Iterations, string Auth, string WrappedKey);
