using CommunityToolkit.Mvvm.ComponentModel;

namespace Privilix.Contacts.App.ViewModels;

/// <summary>
/// The single view model for the whole app: files in, one clean file out.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>The folder the app keeps its own files in.</summary>
    public static readonly string DataFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelviRa", "Contacts");

    /// <summary>Where the untouched originals are copied before anything is written.</summary>
    public static readonly string OriginalsFolder = Path.Combine(DataFolder, "originals");

    /// <summary>What a crash leaves behind, so a field problem can be diagnosed later.</summary>
    public static readonly string CrashLogPath = Path.Combine(DataFolder, "crash.log");

    /// <summary>The note that marks a copy of the app running.</summary>
    private static readonly string RunNotePath = Path.Combine(DataFolder, "running.txt");

    /// <summary>True when DALNEZA_TIMING=1.</summary>
    private static readonly bool TimingOn = Environment.GetEnvironmentVariable("DALNEZA_TIMING") == "1";

    /// <summary>How long before the app checks for a newer version again while it stays open.</summary>
    private static readonly TimeSpan CheckEvery = TimeSpan.FromHours(4);

    /// <summary>The preferences file: only settings, never anyone's contacts.</summary>
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BelviRa", "Contacts", "settings.json");
}
