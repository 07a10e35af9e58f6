using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Privilix.Contacts.App.ViewModels;

namespace Privilix.Contacts.App.Services;

/// <summary>
/// Finds, downloads, checks and starts new versions. The manifest's address is built in; the
/// environment variable XGCONTACTS_UPDATE_URL, when set and not empty, wins over it.
/// </summary>
public static class Updater
{
    public static readonly Uri ManifestUrl =
        new(Environment.GetEnvironmentVariable("XGCONTACTS_UPDATE_URL") is { Length: > 0 } url ? url : "https://updates.belvira.example/contacts/manifest.json");

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Where downloaded installers wait, beside the app's other data.</summary>
    private static readonly string Downloads = Path.Combine(MainViewModel.DataFolder, "updates");

    /// <summary>This build's version.</summary>
    public static Version Current { get; } = typeof(Updater).Assembly.GetName().Version ?? new Version(0, 0);

    /// <summary>Installed for this Windows user only, so an update needs no administrator's consent.</summary>
    public static bool IsPerUser => AppContext.BaseDirectory.StartsWith(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringComparison.OrdinalIgnoreCase);

    /// <summary>Running from an installed copy, not from a build folder, so an installer can replace it.</summary>
    public static bool IsInstalled => IsPerUser || AppContext.BaseDirectory.StartsWith(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), StringComparison.OrdinalIgnoreCase);

    /// <summary>Removes installers left from earlier updates.</summary>
    public static void CleanDownloads()
    {
        try
        {
            if (Directory.Exists(Downloads)) Directory.Delete(Downloads, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The manifest of a version newer than this one, or null when this one is the newest.</summary>
    public static async Task<UpdateManifest?> CheckAsync(CancellationToken ct)
    {
        var manifest = await Http.GetFromJsonAsync<UpdateManifest>(ManifestUrl, Json, ct).ConfigureAwait(false);
        return manifest is not null && Version.TryParse(manifest.Version, out var offered) && offered > Current ? manifest : null;
    }

    /// <summary>Downloads the installer and checks its size and SHA-256; returns its path.</summary>
    public static async Task<string> DownloadAsync(UpdateManifest manifest, IProgress<double> progress)
    {
        Directory.CreateDirectory(Downloads);
        var path = Path.Combine(Downloads, $"SelteVio-{manifest.Version}-setup.exe");
        using (var response = await Http.GetAsync(manifest.Package.Url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();
            await using var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            await using var target = File.Create(path);
            var buffer = new byte[81920];
            long total = 0;
            int read;
            while ((read = await source.ReadAsync(buffer).ConfigureAwait(false)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
                total += read;
                if (manifest.Package.Size > 0) progress.Report(Math.Min(1, (double)total / manifest.Package.Size));
            }
        }

        var bytes = new FileInfo(path).Length;
        string hash;
        await using (var file = File.OpenRead(path))
            hash = System.Convert.ToHexStringLower(await SHA256.HashDataAsync(file).ConfigureAwait(false));
        if (bytes != manifest.Package.Size || !hash.Equals(manifest.Package.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(path);
            throw new InvalidDataException("The download is not the published installer; it was deleted.");
        }
        return path;
    }

    /// <summary>Starts the checked installer quietly as the app closes.</summary>
    public static void InstallOnClose(string installer) => Start(installer, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART");

    /// <summary>Starts the checked installer, which opens the app again when it is done.</summary>
    public static void InstallAndRestart(string installer) => Start(installer, "/SILENT /SUPPRESSMSGBOXES /RESTARTAPPLICATIONS");

    private static void Start(string installer, string arguments) =>
        Process.Start(new ProcessStartInfo(installer, arguments) { UseShellExecute = true })?.Dispose();
}
