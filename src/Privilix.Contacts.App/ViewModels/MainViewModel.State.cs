using System.Globalization;
using System.Text.Json;
using Privilix.Contacts.Analysis;
using Privilix.Contacts.Cleaning;
using Privilix.Contacts.Model;
using Privilix.Contacts.Phones;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Privilix.Contacts.App.ViewModels;

/// <summary>The state every page shares: the cloud form, the region, the figures, undo and the saved settings.</summary>
public sealed partial class MainViewModel
{
    // ------------------------------------------------------------------ cloud form

    /// <summary>0 signs in, 1 creates a cloud, 2 recovers it with the recovery key.</summary>
    [ObservableProperty] private int _cloudMode;
    [ObservableProperty] private string _cloudEmail = string.Empty;
    [ObservableProperty] private string _cloudPassword = string.Empty;
    [ObservableProperty] private string _cloudPasswordAgain = string.Empty;
    [ObservableProperty] private string _cloudRecoveryInput = string.Empty;
    /// <summary>The recovery key of a cloud just created; shown once, until it is written down.</summary>
    [ObservableProperty] private string _cloudRecoveryKey = string.Empty;
    [ObservableProperty] private string _cloudProblem = string.Empty;
    [ObservableProperty] private string _cloudLabel = string.Empty;
    [ObservableProperty] private string _lastCloudSave = string.Empty;
    [ObservableProperty] private bool _cloudBusy;
    [ObservableProperty] private string _cloudBusyText = string.Empty;
    [ObservableProperty] private double _cloudProgress;
    [ObservableProperty] private double _cloudUsedFraction;
    [ObservableProperty] private string _cloudUsedText = string.Empty;

    // ------------------------------------------------------------------ the list and its figures

    /// <summary>The region numbers saved without a country code are read in.</summary>
    [ObservableProperty] private string _defaultRegion = "US";
    [ObservableProperty] private ContactStats? _stats;
    [ObservableProperty] private bool _isAnalysing;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _busyText = string.Empty;
    [ObservableProperty] private bool _hasUnsavedChanges;

    /// <summary>Asks the user to confirm: title, text and the button that goes ahead.</summary>
    public Func<string, string, string, Task<bool>>? ConfirmAsync { get; set; }

    public bool HasContacts => _contacts.Count > 0;
    public bool HasFiles => Files.Count > 0;

    /// <summary>The contacts with something to fix; Repaired alone is good news, not a problem.</summary>
    public int ProblemTotal => _contacts.Count(HasOpenProblem);

    public string CleanNavDetail => Stats is null ? "Open a file first"
        : ProblemTotal == 0 ? "Nothing left to fix" : FileRow.Count(ProblemTotal, "contact to fix", "contacts to fix");

    public string AnalysisNavDetail => Stats is null ? "Open a file first" : $"Quality {Stats.Quality} of 100";

    // ------------------------------------------------------------------ region

    public string RegionName => PhoneAnalyzer.CountryName(DefaultRegion);

    public RegionChoice? SelectedRegion
    {
        get => RegionChoices.FirstOrDefault(r => r.Code == DefaultRegion);
        set
        {
            if (value is not null) DefaultRegion = value.Code;
        }
    }

    private RegionSuggestion? _recommended;
    private int _recommendedVersion = -1;

    /// <summary>
    /// The region the international numbers in the list point to, read once per analysis, since
    /// both region lines ask for it.
    /// </summary>
    private RegionSuggestion Recommended
    {
        get
        {
            if (_recommended is null || _recommendedVersion != _analysisVersion)
            {
                _recommended = SuggestRegion();
                _recommendedVersion = _analysisVersion;
            }
            return _recommended;
        }
    }

    private RegionSuggestion SuggestRegion() => PhoneAnalyzer.SuggestRegion(_contacts.SelectMany(c => c.Phones).Select(p => p.Value));

    public bool RegionIsRecommended => Recommended is not { IsClear: true } r || r.Region == DefaultRegion;

    public string RecommendedRegionText => Recommended is { IsClear: true } r
        ? $"Recommended: {PhoneAnalyzer.CountryName(r.Region)}. {FileRow.Count(r.InRegion, "international number", "international numbers")} in your list are from there."
        : "Recommended: the country most of your numbers were saved in, without their country code.";

    [RelayCommand]
    private void UseRecommendedRegion()
    {
        if (Recommended is { IsClear: true } r) DefaultRegion = r.Region;
    }

    // ------------------------------------------------------------------ undo

    public bool CanUndo => _undo.Count > 0;
    public string UndoText => _undo.TryPeek(out var last) ? "Undo " + last.Label : "Nothing to undo";

    /// <summary>Keeps a copy of the list and of the open files as they are now, before a change, so Undo can bring them back.</summary>
    private void PushUndo(string label)
    {
        _undo.Push((label, _contacts.Select(c => c.Clone()).ToList(), [.. Files]));
        if (_undo.Count > UndoDepth)
        {
            // The oldest step falls off the bottom.
            var kept = _undo.Take(UndoDepth).Reverse().ToList();
            _undo.Clear();
            foreach (var step in kept) _undo.Push(step);
        }
        OnUndoChanged();
    }

    [RelayCommand(CanExecute = nameof(CanUndo))]
    private void Undo()
    {
        if (!_undo.TryPop(out var step)) return;
        _contacts.Clear();
        _contacts.AddRange(step.Snapshot);
        Files.Clear();
        foreach (var file in step.Files) Files.Add(file);
        OnFilesChanged();
        OnUndoChanged();
        Changed();
        ShowInfo("Undone: " + step.Label + ".");
    }

    private void OnUndoChanged()
    {
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(UndoText));
        UndoCommand.NotifyCanExecuteChanged();
    }

    /// <summary>The list changed: it is now unsaved, and everything about it is worked out again.</summary>
    private void Changed()
    {
        HasUnsavedChanges = true;
        OnPropertyChanged(nameof(HasContacts));
        OnPropertyChanged(nameof(CloudSaveButtonText));
        OnPropertyChanged(nameof(HomeSearchHint));
        Reanalyse();
    }

    // ------------------------------------------------------------------ settings

    /// <summary>Reads what <see cref="SaveSettings"/> wrote; a missing or damaged file keeps the defaults.</summary>
    private void LoadSettings()
    {
        _loadingSettings = true;
        try
        {
            if (!File.Exists(SettingsPath)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(SettingsPath));
            var root = doc.RootElement;
            bool? Flag(string name) => root.TryGetProperty(name, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : null;
            string? Text(string name) => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

            CheckForUpdates = Flag(nameof(CheckForUpdates)) ?? CheckForUpdates;
            AutoUpdate = Flag(nameof(AutoUpdate)) ?? AutoUpdate;
            SendErrorReports = Flag(nameof(SendErrorReports)) ?? SendErrorReports;
            if (root.TryGetProperty(nameof(ThemeIndex), out var theme) && theme.ValueKind == JsonValueKind.Number) ThemeIndex = theme.GetInt32();
            _regionChosen = Flag("RegionChosen") ?? _regionChosen;
            if (_regionChosen && Text(nameof(DefaultRegion)) is { Length: 2 } region) DefaultRegion = region;
            _pendingVersion = Text("PendingVersion");
            _pendingNotes = Text("PendingNotes");
            _tourDone = Flag("TourSeen") ?? _tourDone;
            OnPropertyChanged(nameof(ShowTour));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        finally { _loadingSettings = false; }
    }

    // ------------------------------------------------------------------ navigation

    [RelayCommand] private void GoHome() => Section = Section.Home;
    [RelayCommand] private void GoContacts() => Section = Section.Contacts;
    [RelayCommand] private void GoAnalysis() => Section = Section.Analysis;
    [RelayCommand] private void GoClean() => Section = Section.Clean;
    [RelayCommand] private void GoExport() => Section = Section.Export;
    [RelayCommand] private void GoSettings() => Section = Section.Settings;
    [RelayCommand] private void GoAbout() => Section = Section.About;

    /// <summary>Tells the window's sidebar and step bar that the page or its figures changed.</summary>
    private void NotifyShell()
    {
        foreach (var name in new[] { nameof(CleanNavDetail), nameof(AnalysisNavDetail), nameof(CloudNavDetail), nameof(ContactsBadge), nameof(CleanBadge) })
            OnPropertyChanged(name);
    }

    // ------------------------------------------------------------------ Home search

    /// <summary>How well a contact answers the search: 0 when its name starts with it, 1 when the name holds it, 2 otherwise.</summary>
    private static int HomeRank(Contact contact, CompareInfo compare, string query, StringComparer names, HashSet<ProblemKind> problems)
    {
        var name = contact.DisplayName;
        if (compare.IsPrefix(name, query, CompareOptions.IgnoreCase)) return 0;
        return compare.IndexOf(name, query, CompareOptions.IgnoreCase) >= 0 ? 1 : 2;
    }

    /// <summary>The better match first; at the same rank, by name.</summary>
    private static int HomeOrder((Contact c, int rank) a, (Contact c, int rank) b) =>
        a.rank != b.rank ? a.rank.CompareTo(b.rank)
            : StringComparer.CurrentCultureIgnoreCase.Compare(a.c.DisplayName, b.c.DisplayName);
}
