/*
 * Recomputes the analysis of the loaded contacts on a worker thread and applies the results on the
 * UI thread. A version counter makes sure that only the newest run's results are applied. Status
 * messages reach the info bar from any thread. The saved theme is read straight from the settings
 * JSON, and a restart launches the executable again before exiting. The export screen's button
 * text, summary and contact list are all worked out from the target and the option indices.
 * AfterAnalysis only ever runs on the UI thread and Reanalyse calls it directly, so Reanalyse is
 * expected on the UI thread too.
 */
using System.Diagnostics;
using System.Text.Json;
using Privilix.Contacts.Analysis;
using Privilix.Contacts.App.Services;
using Privilix.Contacts.Cleaning;
using Privilix.Contacts.Files;
using Privilix.Contacts.Model;
using Privilix.Contacts.Phones;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Privilix.Contacts.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>Recomputes everything about the loaded contacts on a background thread (a large database takes
    /// seconds), then updates the screens. A run that a newer one overtook is left to finish and its results are
    /// dropped. The new comparison only starts when there is anything to analyse.</summary>
    internal void Reanalyse()
    {
        // Each call claims a new version. If run 3 finishes after run 4 has started, its
        // continuation sees 3 != 4 and drops its results. The counter is only compared inside the
        // UI-queued callback.
        int version = ++_analysisVersion;
        // Only the list is copied, not the Contact objects. Later adds or removals in _contacts
        // don't reach the running analysis.
        List<Contact> snapshot = _contacts.ToList();     // freeze the data for the background work
        string region = DefaultRegion;
        // The version has already been bumped, so any run still in flight will have its results
        // dropped. No task is started for an empty list.
        if (snapshot.Count == 0)                          // an empty list has nothing to compare
        {
            Stats = null;
            _duplicates = [];
            _problems = [];
            // Keys are contact instances. Two contacts with equal values still get separate
            // entries.
            _problemsByContact = new(ReferenceEqualityComparer.Instance);
            AfterAnalysis();
            return;
        }
        IsAnalysing = true;
        Stopwatch watch = Stopwatch.StartNew();
        Task.Run(() =>
        {
            // The steps run in this order because each later one consumes earlier results. The
            // duplicates feed ProblemFinder, and both the duplicates and the problems feed the
            // stats.
            PhoneAnalyzer.AnalyzeAll(snapshot, region);
            var duplicates = DuplicateFinder.Find(snapshot, region, true);
            var problems = ProblemFinder.Find(snapshot, region, duplicates);
            var stats = ContactStats.Compute(snapshot, region, duplicates, problems);
            // Groups problem kinds per contact. Three problems of kinds A, B and A on one contact
            // become a single entry {A, B}, because the HashSet drops the repeat.
            var byContact = new Dictionary<Contact, HashSet<ProblemKind>>(ReferenceEqualityComparer.Instance);
            foreach (Problem p in problems)
            {
                if (!byContact.TryGetValue(p.Contact, out var set))
                    byContact[p.Contact] = set = [];
                set.Add(p.Kind);
            }
            return (duplicates, problems, stats, byContact);
        }).ContinueWith(t =>
        {
            // Faults are logged and reported on the worker thread before switching to the UI. The
            // UI callback still runs, so IsAnalysing can be cleared.
            if (t.IsFaulted)
            {
                LogProblem("Analysis failed: " + t.Exception);
                ErrorReporter.Report(t.Exception, "Analysis");
            }
            _ui.TryEnqueue(() =>
            {
                // A superseded run also leaves IsAnalysing alone, because the newer run owns it.
                if (version != _analysisVersion) return;          // a newer analysis superseded this one
                IsAnalysing = false;
                if (t.IsFaulted)
                {
                    // GetBaseException unwraps the AggregateException so the message comes from
                    // the real failure.
                    ShowProblem("The analysis stopped: " + t.Exception!.GetBaseException().Message);
                    return;
                }
                (_duplicates, _problems, Stats, _problemsByContact) = t.Result;
                Timing($"analysis of {snapshot.Count} (background)", watch);
                Stopwatch show = Stopwatch.StartNew();
                AfterAnalysis();
                Timing("analysis shown (rows, cards, charts)", show);
            });
        }, TaskScheduler.Default);
    }

    /// <summary>The parts of <see cref="Reanalyse"/> that touch the UI; only ever runs on the UI thread.</summary>
    private void AfterAnalysis()
    {
        // This is also reached from the empty-list path, where a superseded run would never clear
        // the flag itself.
        IsAnalysing = false;
        // Rows must be rebuilt before RefreshExport. With WhichIndex 1, ExportContacts reads Rows.
        RebuildRows();
        RebuildClean();
        RefreshHomeSearch(now: true);
        RebuildCharts();
        OnPropertyChanged(nameof(ProblemTotal));
        OnPropertyChanged(nameof(CleanNavDetail));
        OnPropertyChanged(nameof(AnalysisNavDetail));
        OnPropertyChanged(nameof(RecommendedRegionText));
        OnPropertyChanged(nameof(RegionIsRecommended));
        RefreshExport();
        PruneSelection();
        RebuildNextSteps();
        StepStateChanged();
    }

    /// <summary>A count of bytes in IEC units (MB is 2^20).</summary>
    public static string Bytes(long n) => n < 1024L * 1024 * 1024
        ? n < 1024L * 1024 ? n < 1024.0 ? $"{n} bytes" : $"{n / 1024.0:0} KB" : $"{n / 1048576.0:0.0} MB"
        : $"{n / (1024.0 * 1024 * 1024):0.0} GB";

    // --- Status messages ---

    [ObservableProperty]
    public partial bool IsInfoOpen { get; set; }

    [ObservableProperty]
    public partial string InfoText { get; set; }

    [ObservableProperty]
    public partial InfoBarSeverity InfoSeverity { get; set; }

    public void ShowProblem(string text) => Show(text, InfoBarSeverity.Error);

    public void ShowInfo(string text) => Show(text, InfoBarSeverity.Informational);

    public void ShowSuccess(string text) => Show(text, InfoBarSeverity.Success);

    /// <summary>
    /// On the UI thread the message shows at once. From other threads, such as the analysis
    /// continuation, it is queued onto the dispatcher.
    /// </summary>
    private void Show(string text, InfoBarSeverity severity)
    {
        if (_ui.HasThreadAccess)
        {
            ShowNow(text, severity);
            return;
        }
        _ui.TryEnqueue(() => ShowNow(text, severity));
    }

    // --- Theme ---

    [ObservableProperty]
    public partial int ThemeIndex { get; set; }

    /// <summary>
    /// This is false when no starting theme was recorded. For example, a start of 1 and a current
    /// index of 2 gives true.
    /// </summary>
    public bool ThemeNeedsRestart => _themeAtStart is int start && start != ThemeIndex;

    /// <summary>
    /// Index 1 maps to Light and 2 to Dark. Any other number, a missing file, a missing property,
    /// or a read or parse error gives null.
    /// </summary>
    public static ApplicationTheme? SavedTheme()
    {
        try
        {
            if (!File.Exists(SettingsPath))
                return null;
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(SettingsPath));
            // A ThemeIndex stored as something other than a JSON number is ignored.
            if (doc.RootElement.TryGetProperty("ThemeIndex", out JsonElement theme) && theme.ValueKind == JsonValueKind.Number)
            {
                return theme.GetInt32() switch
                {
                    1 => ApplicationTheme.Light,
                    2 => ApplicationTheme.Dark,
                    _ => null,
                };
            }
            return null;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    [RelayCommand]
    private async Task RestartAsync()
    {
        // The user is only asked when there are unsaved changes and a confirm callback is set. If
        // ConfirmAsync is null, the restart goes ahead without asking.
        if (HasUnsavedChanges && ConfirmAsync is { } confirm
            && !await confirm("Restart now?", "Changes not yet exported are lost when the app restarts. Export first to keep them.", "Restart"))
            return;
        // The new instance of the same executable is launched before this one exits.
        Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true });
        Application.Current.Exit();
    }

    // --- Export ---

    [ObservableProperty]
    public partial ExportTarget Target { get; set; }

    [ObservableProperty]
    public partial int NumberStyleIndex { get; set; }

    [ObservableProperty]
    public partial bool IncludePhotos { get; set; }

    [ObservableProperty]
    public partial int WhichIndex { get; set; }

    [ObservableProperty]
    public partial int SplitIndex { get; set; }

    [ObservableProperty]
    public partial double PartSize { get; set; }

    [ObservableProperty]
    public partial string ExportPreview { get; set; }

    [ObservableProperty]
    public partial string LastExportPath { get; set; }

    public bool HasTarget => Target != null;

    public bool IsVCardTarget => Target?.Format == ExportFormat.VCard;

    public bool IsSplitByCount => SplitIndex == 1;

    public bool HasLastExport => LastExportPath != null;

    /// <summary>
    /// When split, the label counts files from ExportParts instead of contacts.
    /// </summary>
    public string ExportButtonText
    {
        get
        {
            if (Target == null)
                return "Choose where they are going";
            if (SplitIndex != 0)
                return $"Export {ExportParts().Count} files…";
            return "Export " + FileRow.Count(ExportContacts().Count, "contact", "contacts") + "…";
        }
    }

    public string ExportSummary
    {
        get
        {
            if (Target == null)
                return "Choose where the contacts are going: the studio picks the format that imports cleanly there.";
            int n = ExportContacts().Count;
            List<string> parts = [];
            // Target.Version only matters for vCard targets. The other formats are named by their
            // ExportFormat, with CSV as the fallback.
            string format = Target.Format == ExportFormat.VCard
                ? VersionName(Target.Version)
                : Target.Format switch
                {
                    ExportFormat.GoogleCsv => "Google CSV",
                    ExportFormat.OutlookCsv => "Outlook CSV",
                    ExportFormat.Excel => "an Excel workbook",
                    _ => "CSV",
                };
            parts.Add(FileRow.Count(n, "contact", "contacts") + " as " + format);
            // The same index mapping as Style: 1 is international, 2 is +digits only, anything
            // else leaves numbers as saved.
            parts.Add(NumberStyleIndex switch
            {
                1 => "numbers in international form",
                2 => "numbers as +digits only",
                _ => "numbers as they are",
            });
            if (IsVCardTarget)
                parts.Add(IncludePhotos ? "with photos" : "without photos");
            if (SplitIndex > 0)
                parts.Add($"in {ExportParts().Count} files");
            return string.Join(", ", parts) + ".";
        }
    }

    private static string VersionName(VCardVersion v) => v switch
    {
        VCardVersion.V21 => "vCard 2.1",
        VCardVersion.V40 => "vCard 4.0",
        _ => "vCard 3.0",
    };

    public string RecommendedTargetText
    {
        get
        {
            // A vCard 2.1 source gets the more specific warning first. Otherwise the text depends
            // on whether any loaded file was a vCard at all.
            bool fromVCard = Files.Any(f => f.Result.Kind == FileKind.VCard);
            if (Files.Any(IsVCard21File))
                return "Recommended: Samsung and Android. Your file is vCard 2.1, which garbles non-Latin names in many apps; vCard 3.0 in UTF-8 imports cleanly on every current phone, iPhone included.";
            return fromVCard
                ? "Recommended: Samsung and Android (vCard 3.0). Every current phone, iPhone, Google and most programs import it."
                : "Recommended: Samsung and Android (vCard 3.0) to put these contacts on a phone; Excel to keep editing them as a sheet.";
        }
    }

    public string RecommendedNumbersText =>
        "Recommended: International (+974 5555 1234). Numbers then work from any country, in WhatsApp, and on a phone bought abroad.";

    public string RecommendedPhotosText => IncludePhotos
        ? "Recommended: on, to keep pictures. Turn it off for a small file to send in a chat."
        : "Recommended: on, to keep pictures. Off makes a much smaller file.";

    public string RecommendedSplitText =>
        "Recommended: one file. Split only when a program limits the size of an import (some accept 500 or 1,000 contacts at a time).";

    [RelayCommand]
    private void UseRecommendedExport()
    {
        // Applies the first Targets entry, international numbers, photos on and a single file.
        Target = Targets[0];
        NumberStyleIndex = 1;
        IncludePhotos = true;
        SplitIndex = 0;
    }

    [RelayCommand]
    private void ChooseTarget(ExportTarget target) => Target = target;

    /// <summary>
    /// Maps the number-style index to the formatter's style, with the same mapping the summary text
    /// describes.
    /// </summary>
    private NumberStyle Style => NumberStyleIndex switch
    {
        1 => NumberStyle.International,
        2 => NumberStyle.E164,
        _ => NumberStyle.AsSaved,
    };

    /// <summary>
    /// Index 1 exports the contacts behind the current Rows. Index 2 keeps the _contacts order but
    /// only the selected ones. Anything else exports every loaded contact.
    /// </summary>
    private List<Contact> ExportContacts() => WhichIndex switch
    {
        1 => Rows.Select(r => r.Contact).ToList(),
        2 => _contacts.Where(_selected.Contains).ToList(),
        _ => _contacts.ToList(),
    };
}
