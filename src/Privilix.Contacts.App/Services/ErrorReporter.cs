using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using Privilix.Contacts.App.ViewModels;
using Privilix.Contacts.Reporting;

namespace Privilix.Contacts.App.Services;

/// <summary>
/// Error reports, scrubbed of names, numbers, emails and paths before they are written. Each goes
/// into an outbox first and leaves it once the report address took it. The address is built in;
/// XGCONTACTS_REPORT_URL, when set and not empty, wins over it. Nothing is kept or sent while
/// <see cref="Enabled"/> is off.
/// </summary>
public static class ErrorReporter
{
    public static readonly Uri ReportUrl =
        new(Environment.GetEnvironmentVariable("XGCONTACTS_REPORT_URL") is { Length: > 0 } url ? url : "https://reports.belvira.example/v1/errors");

    private static readonly string Outbox = Path.Combine(MainViewModel.DataFolder, "outbox");
    private static readonly string InstallIdPath = Path.Combine(MainViewModel.DataFolder, "install-id");
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static int _sending;

    /// <summary>The Settings switch; saved with the settings.</summary>
    public static bool Enabled { get; set; } = true;

    /// <summary>Reports an exception, where it happened, and whether it ended the app.</summary>
    public static void Report(Exception exception, string where, bool fatal = false)
    {
        if (!Enabled || exception is null) return;
        var type = exception.GetType().FullName ?? exception.GetType().Name;
        var stack = exception.ToString();
        Keep(new ErrorReport("SelteVio", Updater.Current.ToString(), fatal ? "fatal" : "error",
            exception.GetType().Name + ": " + Scrub(exception.Message), ErrorScrubber.Where(stack) is { Length: > 0 } at ? at : where,
            ErrorScrubber.Signature(type, stack), Scrub(stack), Context(where), InstallId(), DateTimeOffset.UtcNow));
    }

    /// <summary>Reports a crash that Windows recorded for the last run.</summary>
    public static void ReportCrash(CrashRecord record, string where, string? details)
    {
        if (!Enabled) return;
        Keep(new ErrorReport("SelteVio", Updater.Current.ToString(), "crash", record.ToString(), where,
            $"crash {record.Module} {record.Code} {record.ModuleVersion}", Scrub(details ?? string.Empty), Context(where),
            InstallId(), DateTimeOffset.UtcNow));
    }

    /// <summary>Deletes every report not yet sent.</summary>
    public static void ClearOutbox()
    {
        try
        {
            if (Directory.Exists(Outbox)) Directory.Delete(Outbox, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static string Scrub(string text) => ErrorScrubber.Scrub(text, Environment.UserName, Environment.MachineName);

    private static Dictionary<string, string> Context(string where) => new()
    {
        ["where"] = where,
        ["os"] = Environment.OSVersion.VersionString,
        ["culture"] = CultureInfo.CurrentUICulture.Name,
    };

    /// <summary>A random number for this installation, so reports from one PC can be told apart; it says nothing of the user.</summary>
    private static Guid InstallId()
    {
        try
        {
            if (File.Exists(InstallIdPath) && Guid.TryParse(File.ReadAllText(InstallIdPath), out var id)) return id;
            Directory.CreateDirectory(MainViewModel.DataFolder);
            var fresh = Guid.NewGuid();
            File.WriteAllText(InstallIdPath, fresh.ToString());
            return fresh;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Guid.Empty;
        }
    }

    private static void Keep(ErrorReport report)
    {
        try
        {
            Directory.CreateDirectory(Outbox);
            File.WriteAllText(Path.Combine(Outbox, Guid.NewGuid().ToString("N") + ".json"), JsonSerializer.Serialize(report, Json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return; }
        _ = SendAsync();
    }

    /// <summary>Sends what waits in the outbox, one sender at a time, after each report and at start; what the server did not take stays for later.</summary>
    public static async Task SendAsync()
    {
        if (Interlocked.Exchange(ref _sending, 1) == 1) return;
        try
        {
            foreach (var file in Directory.Exists(Outbox) ? Directory.GetFiles(Outbox, "*.json") : [])
            {
                if (!Enabled) return;
                var report = JsonSerializer.Deserialize<ErrorReport>(await File.ReadAllTextAsync(file).ConfigureAwait(false), Json);
                using var response = await Http.PostAsJsonAsync(ReportUrl, report, Json).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode) return;
                File.Delete(file);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException
            or UnauthorizedAccessException or JsonException) { }
        finally { Interlocked.Exchange(ref _sending, 0); }
    }
}
