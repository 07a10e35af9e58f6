/*
 * Drives the cleanup view of the contact book. It builds problem cards and duplicate cards from
 * the analysis results, leaving out any duplicate group the user marked as not the same person. It
 * also applies fixes and merges to the contact list. Each fix records an undo step before it
 * changes the contacts, then calls Changed and shows a success message with the count the fix
 * returned. The collections are cleared and refilled, so the computed properties that read them
 * are raised by hand after each rebuild.
 */
using System.Globalization;
using Privilix.Contacts.Analysis;
using Privilix.Contacts.Phones;
using Privilix.Contacts.Cleaning;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Dispatching;

namespace Privilix.Contacts.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    // Changes at this many can be reversed.
    private const int UndoDepth = 30;

    private readonly DispatcherQueue _ui;
    private int _analysisVersion;

    [ObservableProperty] private Section _section;

    private bool _regionChosen;
    private bool _askingRegion;
    private int _noticeVersion;

    private int? _themeAtStart;
    private bool _tourDone;

    private bool _checked;
    private bool _saved;

    private const int HomeResultsShown = 6;
    private int _scopeVersion;
    private bool _scopePending;
    private ContactStats _homeStats;
    private bool _scopeHasProblems;
    private bool _scopeHasFixable;

    public const string RecommendedUpdatesText = "Recommended: on, and Install by itself. New versions download in the background and install when you close the app, never while a file is being saved; you are told what changed.";
    public const string RecommendedErrorReportsText = "Recommended: on. Errors get fixed without you having to describe them; a report never holds file names, folders, pictures or your name.";
    private bool _loadingSettings;
    private bool _checking;
    public bool HasDuplicates => DuplicateCards.Count > 0;

    /// <summary>
    /// Cards for Repaired don't make the book count as having problems, so IsAllClean can be
    /// true while that card shows.
    /// </summary>
    public bool HasProblems => ProblemCards.Any(p => p.Kind != ProblemKind.Repaired);
    /// <summary>
    /// Repaired cards never count. A card is fixable only when it has a FixLabel, which is the same
    /// test ApplyFix uses before it acts.
    /// </summary>
    public bool HasFixable => ProblemCards.Any(p => p.Kind != ProblemKind.Repaired && p.FixLabel != null);
    public bool IsAllClean => HasContacts && !HasProblems;
    // The sure duplicates the merge changes; the rest are shown and left alone.
    private List<DuplicateGroup> SureGroups() => [.. _duplicates.Where(g => g.Sure && !_notSame.Contains(Key(g)))];
    /// <summary>
    /// Uses the same filter as SureGroups, so the number shown in MergeAllText matches the groups
    /// MergeAllSure will merge.
    /// </summary>
    public int SureDuplicates => _duplicates.Count(g => g.Sure && !_notSame.Contains(Key(g)));
    public string MergeAllText => SureDuplicates == 0 ? "No sure duplicates" : $"Merge {FileRow.Count(SureDuplicates, "sure group", "sure groups")}";
    public string DuplicatesHeadline
    {
        get
        {
            // Counts over every group not marked as not the same, not just the cards on screen.
            // For example, 500 groups with 400 cards shown adds the note that only the first 400
            // are shown.
            var groups = _duplicates.Where(g => !_notSame.Contains(Key(g))).ToList();
            if (groups.Count == 0) { return "No duplicates"; }
            var text = $"{FileRow.Count(groups.Sum(g => g.Members.Count), "entry is", "entries are")} {FileRow.Count(groups.Count, "person", "people")}";
            return groups.Count > DuplicateCards.Count
                ? $"{text} (the first {DuplicateCards.Count.ToString("N0", CultureInfo.CurrentCulture)} are shown; merging covers all of them)"
                : text;
        }
    }
    public string FixAllText => "Fix everything that has a button";
    public string RecommendedCleanText =>
        "Recommended: merge the sure duplicates, add the country code, then remove empty contacts. Each step can be undone, and nothing is saved until you export.";
    /// <summary>
    /// Member Uids are sorted ordinally, so the same set of members always gives the same key
    /// whatever their order. Members b and a give "a|b".
    /// </summary>
    private string Key(DuplicateGroup g) => string.Join('|', g.Members.Select(m => m.Uid).OrderBy(u => u, StringComparer.Ordinal));

    private void RebuildClean()
    {
        ProblemCards.Clear();
        foreach (var kind in Enum.GetValues<ProblemKind>())
        {
            // Duplicates count groups, while other kinds count distinct contacts. A contact with
            // two problems of one kind counts once.
            var n = kind == ProblemKind.Duplicate
                ? _duplicates.Count(g => !_notSame.Contains(Key(g)))
                : _problems.Where(p => p.Kind == kind).Select(p => p.Contact).Distinct().Count();
            if (n > 0) { ProblemCards.Add(new ProblemCard(kind, n, DefaultRegion)); }
        }
        DuplicateCards.Clear();
        // Only the first 400 groups become cards. The headline and the merge still cover all of
        // them.
        foreach (var group in _duplicates.Where(g => !_notSame.Contains(Key(g))).Take(400))
        {
            DuplicateCards.Add(new DuplicateCard(group));
        }
        // These properties are computed from the collections and fields, not stored, so bindings
        // only refresh when they are raised here.
        OnPropertyChanged(nameof(HasProblems));
        OnPropertyChanged(nameof(HasFixable));
        OnPropertyChanged(nameof(IsAllClean));
        OnPropertyChanged(nameof(HasDuplicates));
        OnPropertyChanged(nameof(SureDuplicates));
        OnPropertyChanged(nameof(MergeAllText));
        OnPropertyChanged(nameof(DuplicatesHeadline));
        OnPropertyChanged(nameof(HomeHealthLine));
        OnPropertyChanged(nameof(HomeCanFix));
    }

    [RelayCommand]
    private void ApplyFix(ProblemCard card)
    {
        // A null card, or one with no fix button, does nothing. Kinds without a case below also
        // fall through silently.
        if (card is null || card.FixLabel is null) { return; }
        switch (card.Kind)
        {
            case ProblemKind.Duplicate:
                // Sure duplicates are merged through the same command as the Merge all button.
                MergeAllSure();
                break;
            case ProblemKind.MissingCountryCode:
                // The undo step is pushed before the change. Changed runs after it, so views
                // reflect the new contact list.
                PushUndo("add the country code");
                var added = Fixes.AddCountryCode(_contacts, DefaultRegion);
                Changed();
                ShowSuccess($"+{PhoneAnalyzer.CallingCode(DefaultRegion)} was added to {FileRow.Count(added, "number", "numbers")}. They now work from any country and in WhatsApp.");
                break;
            case ProblemKind.RepeatedNumber:
                PushUndo("keep each number once");
                // The region is passed so numbers written with and without the country code can be
                // matched as one number.
                var removed = Fixes.RemoveRepeatedNumbers(_contacts, DefaultRegion);
                Changed();
                ShowSuccess($"{FileRow.Count(removed, "repeated number was", "repeated numbers were")} taken out; their labels were kept.");
                break;
            case ProblemKind.Empty:
                PushUndo("remove empty contacts");
                var gone = Fixes.RemoveEmpty(_contacts);
                Changed();
                ShowSuccess($"{FileRow.Count(gone, "empty contact was", "empty contacts were")} removed.");
                break;
        }
    }

    [RelayCommand]
    private void ShowProblemContacts(ProblemCard card)
    {
        if (card is not null) { ShowFiltered(card.Filter); }
    }

    [RelayCommand]
    private void MergeAllSure()
    {
        var groups = SureGroups();
        // Returns before PushUndo, so an empty merge leaves no undo step.
        if (groups.Count == 0) { return; }
        PushUndo($"merge {FileRow.Count(groups.Count, "group", "groups")}");
        // The success message uses the drop in the contact count to report how many entries the
        // merges removed.
        var before = _contacts.Count;
        foreach (var group in groups) { Fixes.ApplyMerge(_contacts, group); }
        Changed();
        ShowSuccess($"Merged {FileRow.Count(groups.Count, "group", "groups")}: {FileRow.Count(before - _contacts.Count, "entry", "entries")} fewer, with every number and email kept.");
    }
}
