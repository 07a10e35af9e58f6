using System.Text.Json;
using Privilix.Contacts.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Privilix.Contacts.App.ViewModels;

/// <summary>
/// Everything the app knows and does, in one place. The window is a thin shell around this:
/// it reads this object, raises its events, and calls its commands.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>The heading of the update box ("Version 1.2.0 is out").</summary>
    [ObservableProperty] private string _updateBannerTitle = "A new version is out";
    /// <summary>The small badge above the heading ("NEW VERSION", "READY TO INSTALL").</summary>
    [ObservableProperty] private string _updateEyebrow = "NEW VERSION";
    /// <summary>How big the download is, before anyone presses it ("114 MB download").</summary>
    [ObservableProperty] private string _updateSizeText = "";
    /// <summary>The button that leaves the update for another day: "Not now", or on Autopilot
    /// "Later: it installs when you close the app".</summary>
    [ObservableProperty] private string _updateLaterText = "Not now";
    /// <summary>The full manifest, kept so one button can offer it again as a download.</summary>
    private UpdateManifest? _update;
    /// <summary>The installer once it is downloaded and checked; pressing Restart now or closing
    /// the app starts it.</summary>
    private string? _readyInstaller;
    /// <summary>The version that was promised and its notes, kept so the first start of that
    /// version can tell the truth about the update instead of guessing at close.</summary>
    private string? _pendingVersion;
    private string? _pendingNotes = "";

    /// <summary>Offers an update. Nothing is downloaded or changed yet, when the switch is off.</summary>
    private void Offer(UpdateManifest manifest)
    {
        UpdateStatusText = $"Version {manifest.Version} is ready to install.";
        UpdateBannerTitle = $"Version {manifest.Version} is out";
        UpdateBannerText = "";
        UpdateEyebrow = "NEW VERSION";
        UpdateSizeText = $"{Bytes(manifest.Package.Size)} download";
        UpdateLaterText = "Not now";
        FillNotes(manifest);
        UpdateActionText = "Update now";
        IsUpdateAvailable = true;
    }

    /// <summary>
    /// The Autopilot download: the promise already on the screen is what it fetches, and the
    /// installer is waiting when the app closes.
    /// </summary>
    private async Task PrepareUpdateAsync(UpdateManifest manifest)
    {
        try
        {
            UpdateStatusText = $"Downloading version {manifest.Version} in the background…";
            var progress = new Progress<double>(f =>
                UpdateStatusText = $"Downloading version {manifest.Version} in the background… {f * 100:0}%");
            // The download runs on a worker thread, but Progress<double> was created here on the
            // UI thread, so its reports still update UpdateStatusText on the UI thread.
            _readyInstaller = await Task.Run(() => Updater.DownloadAsync(manifest, progress));
            // Autopilot switched off during the download: the plain offer stays, and Update now
            // uses this installer.
            if (!AutoUpdate) { Offer(manifest); return; }

            // The promise is recorded only after the installer is on disk, so a failed download
            // never leaves a pending version behind.
            _pendingVersion = manifest.Version;
            _pendingNotes = Notes(manifest);
            // The pending version is saved before the banner changes, so an install at close can
            // still be reported on the next start even if the app is killed.
            SaveSettings();

            UpdateStatusText = $"Version {manifest.Version} is downloaded and checked. It installs when you close the app.";
            UpdateBannerTitle = $"Version {manifest.Version} is ready";
            UpdateBannerText = "";
            UpdateEyebrow = "READY TO INSTALL";
            UpdateSizeText = "Downloaded and checked";
            UpdateLaterText = "Later: it installs when you close the app";
            FillNotes(manifest);
            UpdateActionText = "Restart now";
            IsUpdateAvailable = true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException
            or InvalidDataException or InvalidOperationException or UnauthorizedAccessException)
        {
            // Quietly: no popup nags about a download.
            UpdateStatusText = $"Version {manifest.Version} could not be downloaded just now; it is tried again later. The app works as before.";
        }
    }

    /// <summary>
    /// The start of the call on close. It runs only when the download finished, so closing can
    /// never wait on the network. A failure here is not fatal.
    /// </summary>
    public void InstallOnClose()
    {
        // Each guard keeps closing from blocking or clashing: no installer yet, Autopilot switched
        // off, a manual update already running, a file still being processed, or the installer
        // gone from disk.
        if (_readyInstaller is null || !AutoUpdate || IsUpdating || IsBusy || !File.Exists(_readyInstaller)) return;
        try
        {
            // Logged first so the attempt shows up even when the installer fails to start.
            LogProblem($"Installing {_pendingVersion} as the app closes.");
            Updater.InstallOnClose(_readyInstaller);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            LogProblem($"The update could not start at close: {ex.Message}");
        }
    }

    /// <summary>
    /// After an update: once the running version has reached the promised one, says so when it
    /// matches exactly and lets the promise go. A promise of a newer version is kept.
    /// </summary>
    private void TellWhatChanged()
    {
        var promised = _pendingVersion;
        // A missing or unparsable promise is left alone; only a readable version is compared.
        if (promised is null || !Version.TryParse(promised, out var version)) return;

        // Reaching or passing the promised version ends the promise; a promise still above the
        // running version is kept for a later start.
        if (version <= Updater.Current)
        {
            // Success is announced only on an exact match, so skipping past the promised version
            // clears it silently.
            if (version == Updater.Current)
                ShowSuccess($"BelviRa Contacts Studio updated itself to {promised}. {_pendingNotes}".TrimEnd());

            _pendingVersion = null;
            _pendingNotes = null;
            SaveSettings();
        }
    }

    /// <summary>The promise's own words, or the plainest truth when there are none.</summary>
    private static string Notes(UpdateManifest manifest) =>
        manifest.Notes is { Count: > 0 } notes ? notes[0] : "A new version.";

    /// <summary>
    /// Replaces the notes list rather than appending, so offering the same manifest twice never
    /// duplicates lines.
    /// </summary>
    private void FillNotes(UpdateManifest manifest)
    {
        UpdateNotes.Clear();
        foreach (var note in manifest.Notes ?? ["A new version."])
            UpdateNotes.Add(note.Trim().TrimEnd('.'));
    }

    /// <summary>Downloads the new version and swaps it in. A failure changes nothing.</summary>
    [RelayCommand]
    private async Task InstallUpdateAsync()
    {
        // A second press while an update runs is ignored.
        if (_update is null || IsUpdating) return;
        if (IsBusy)
        {
            // The button text is read back so the hint names whichever button is showing, "Update
            // now" or "Restart now".
            ShowInfo($"Wait for the file to finish; then press {UpdateActionText}.");
            return;
        }
        IsUpdating = true;
        try
        {
            UpdateBannerText = "Downloading…";
            // Autopilot may already have the checked installer on disk.
            var installer = _readyInstaller ?? await Updater.DownloadAsync(_update, new Progress<double>(f =>
                UpdateBannerText = $"Downloading… {f * 100:0}% of {Bytes(_update.Package.Size)}"));
            // DownloadAsync returning without an exception is taken as the check having passed.
            UpdateBannerText = "Checked: it is the published installer. Starting the update…";
            // Saved before the installer starts, because the app exits right after and the next
            // start needs the promise to report the result.
            _pendingVersion = _update.Version;
            _pendingNotes = Notes(_update);
            SaveSettings();

            Updater.InstallAndRestart(installer);
            // A short pause before exiting gives the installer process time to start.
            await Task.Delay(400);
            Microsoft.UI.Xaml.Application.Current.Exit();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException
            or InvalidDataException or InvalidOperationException or UnauthorizedAccessException)
        {
            // Only the failure path clears IsUpdating; on success the app exits while it is still
            // set, so no second update can begin.
            IsUpdating = false;
            UpdateBannerText = $"The update could not be downloaded: {ex.Message}";
        }
    }

    [RelayCommand]
    private void DismissUpdate() => IsUpdateAvailable = false;

    // ===================================================================  settings (file + window)

    public void LoadSettingsNow() => LoadSettings();

    /// <summary>Writes the preferences down. Everything is tolerant: a settings file that can't
    /// be written just means the preferences won't survive a restart.</summary>
    private void SaveSettings()
    {
        try
        {
            // The folder may not exist on first run; CreateDirectory does nothing when it already
            // does.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            // An anonymous object serializes with these exact property names, so renaming any of
            // them changes the file's keys.
            var settings = new
            {
                CheckForUpdates,
                AutoUpdate,
                SendErrorReports,
                ThemeIndex,
                DefaultRegion,
                RegionChosen = _regionChosen,
                PendingVersion = _pendingVersion,
                PendingNotes = _pendingNotes,
                TourSeen = _tourDone,
            };
            // The whole file is rewritten each time, so every save must carry all of these
            // preferences.
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    // ===================================================================  property reactions

    partial void OnCloudModeChanged(int value)
    {
        CloudProblem = "";
        // These properties derive from CloudMode and have no setters of their own, so they are
        // raised by name.
        foreach (var name in new[] { "IsCloudSignIn", "IsCloudCreate", "IsCloudRecover", "ShowCloudNewPassword" })
            OnPropertyChanged(name);
    }

    partial void OnCloudPasswordChanged(string value)
    {
        OnPropertyChanged("CloudStrength");
        OnPropertyChanged("CloudStrengthText");
    }

    partial void OnCloudProblemChanged(string value) => OnPropertyChanged("HasCloudProblem");

    partial void OnCloudRecoveryKeyChanged(string value) => OnPropertyChanged("ShowCloudRecoveryKey");

    partial void OnLastCloudSaveChanged(string value) => OnPropertyChanged("CloudNavDetail");

    partial void OnJumpLettersChanged(IReadOnlyList<string> value) => OnPropertyChanged("HasJumpLetters");

    partial void OnSearchTextChanged(string value) => RebuildRows();

    partial void OnFilterChanged(ContactFilter value)
    {
        // Keeps the chip selection in step with Filter; OnSelectedFilterChanged only writes back
        // when the value differs, which ends the loop.
        SelectedFilter = Filters.FirstOrDefault(f => f.Filter == value);
        RebuildRows();
    }

    partial void OnSelectedFilterChanged(FilterChip? value)
    {
        // Without the inequality check, the two handlers would keep setting each other.
        if (value is not null && value.Filter != Filter)
            Filter = value.Filter;
    }

    partial void OnSectionChanged(Section value)
    {
        MarkChecked();
        NotifyShell();
        StepStateChanged();
    }

    partial void OnDefaultRegionChanged(string value)
    {
        OnPropertyChanged("SelectedRegion");
        OnPropertyChanged("RegionName");
        OnPropertyChanged("RegionIsRecommended");
        // While loading, only the bindings refresh; nothing is saved or reanalysed.
        if (_loadingSettings) return;

        _regionChosen = true;
        SaveSettings();
        // Cached phone info was read under the old region, so it is dropped for every number.
        foreach (var phone in _contacts.SelectMany(c => c.Phones))
            phone.Info = null;
        // While the region prompt is open, the reanalysis is left for later instead of running on
        // each change.
        if (HasContacts && !_askingRegion)
        {
            Reanalyse();
            ShowInfo($"Numbers without a country code are now read as {RegionName} numbers.");
        }
    }

    partial void OnThemeIndexChanged(int value)
    {
        if (_loadingSettings)
        {
            // The first loaded value is the theme the app started with; ??= keeps later loads from
            // overwriting it.
            _themeAtStart ??= value;
            return;
        }
        // If nothing was loaded, the app started on theme 0, so the restart hint compares against
        // that.
        _themeAtStart ??= 0;
        SaveSettings();
        OnPropertyChanged("ThemeNeedsRestart");
    }

    partial void OnTargetChanged(ExportTarget value) => RefreshExport();

    partial void OnNumberStyleIndexChanged(int value) => RefreshExport();

    partial void OnIncludePhotosChanged(bool value) => RefreshExport();

    partial void OnWhichIndexChanged(int value) => RefreshExport();

    partial void OnSplitIndexChanged(int value) => RefreshExport();

    partial void OnPartSizeChanged(double value) => RefreshExport();

    partial void OnLastExportPathChanged(string value) => OnPropertyChanged("HasLastExport");

    partial void OnHomeQueryChanged(string value) => RefreshHomeSearch(value.Trim().Length == 0);

    partial void OnSortIndexChanged(int value) => RebuildRows();

    partial void OnCheckForUpdatesChanged(bool value)
    {
        if (!_loadingSettings) SaveSettings();
    }

    partial void OnAutoUpdateChanged(bool value)
    {
        if (_loadingSettings) return;
        SaveSettings();
        // Turning Autopilot on with an offer waiting and nothing downloaded starts the background
        // download; the call is not awaited, and its own catch absorbs failures.
        if (value && _update is not null && _readyInstaller is null)
        {
            _ = PrepareUpdateAsync(_update);
            return;
        }
        // Turning Autopilot off falls back to the plain offer, but any installer already
        // downloaded stays and can still be used by Update now.
        if (!value && _update is not null)
            Offer(_update);
    }

    partial void OnSendErrorReportsChanged(bool value)
    {
        // ErrorReporter is updated even while loading, so the saved choice takes effect from
        // startup.
        ErrorReporter.Enabled = value;
        // Switching reports off also empties the outbox, so nothing queued earlier is sent
        // afterwards.
        if (!value) ErrorReporter.ClearOutbox();
        if (!_loadingSettings) SaveSettings();
    }
}
