using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Privilix.Contacts.App.Services;

/// <summary>
/// The module a terminating error came from, and its exception code: exactly what the
/// Windows event log records when an app closes without warning. A terminating error
/// closes the program before anything of its own can be said; this is how there is
/// something to report anyway.
/// </summary>
public sealed record CrashRecord(string Module, string Code, string ModuleVersion)
{
    public override string ToString() => Module + " (exception " + Code + ")";
}

public static class CrashRecords
{
    /// <summary>What the log says about this process, if it has said anything recently; null otherwise.</summary>
    public static CrashRecord? Find(int pid)
    {
        // Zero and negative ids can never match a log entry, so no process is started for them.
        if (pid <= 0)
        {
            return null;
        }
        try
        {
            // Application Error, id 1000, in the last two weeks.
            ProcessStartInfo start = new("wevtutil.exe",
                "qe Application /q:\"*[System[Provider[@Name='Application Error'] and (EventID=1000) and TimeCreated[timediff(@SystemTime) <= 1209600000]]]\" /c:30 /rd:true /f:text")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using Process? process = Process.Start(start);
            if (process is null)
            {
                return null;
            }
            // Reads all output before waiting; waiting first could block if wevtutil filled the
            // pipe buffer.
            string text = process.StandardOutput.ReadToEnd();
            process.WaitForExit(5000);
            // The log writes the process id in lowercase hex, e.g. pid 4660 becomes "0x1234"; the
            // prefix is matched so the text lines up.
            string pidText = "0x" + pid.ToString("x", CultureInfo.InvariantCulture);
            // /rd:true lists the newest first, so the first match is the latest crash of this
            // process.
            foreach (string entry in text.Split("Event[", StringSplitOptions.RemoveEmptyEntries))
            {
                // Both checks are needed: a process id can be reused by a later process, and other
                // apps crash too.
                if (!entry.Contains("SelteVio.exe", StringComparison.OrdinalIgnoreCase)
                    || !entry.Contains("Faulting process id: " + pidText, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                string module = Regex.Match(entry, @"Faulting module name: ([^,\r\n]+)").Groups[1].Value.Trim();
                string version = Regex.Match(entry, @"Faulting module name: [^,\r\n]+, version: ([^,\r\n]+)")
                    .Groups[1].Value.Trim();
                string code = Regex.Match(entry, @"Exception code: (0x[0-9a-fA-F]+)").Groups[1].Value;
                // An entry with no module name gives null, not a record with empty fields.
                return module.Length == 0 ? null : new CrashRecord(module, code, version);
            }
        }
        catch (Exception exc) when (exc is IOException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // The log may be unreadable: the report then simply stays plainer.
        }
        return null;
    }

    /// <summary>
    /// Waits for the log to receive a record of what just happened. Windows files a
    /// crash under Error reporting after a second or two, asynchronously, so the app
    /// must look more than once, and look quietly: this is never on the program's path.
    /// </summary>
    public static async Task<CrashRecord?> FindSoonAsync(int pid)
    {
        for (int attempt = 0; attempt < 4; attempt++)
        {
            // First look after 800 ms, then every 1.5 s: about 5.3 s in all before giving up.
            await Task.Delay(attempt == 0 ? 800 : 1500).ConfigureAwait(false);
            // Find blocks on an external process, so it runs off the calling thread.
            CrashRecord? found = await Task.Run(() => Find(pid)).ConfigureAwait(false);
            if (found is not null)
            {
                return found;
            }
        }
        return null;
    }
}
