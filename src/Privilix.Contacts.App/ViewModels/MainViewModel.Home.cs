using System.Diagnostics;
using System.Globalization;
using Privilix.Contacts.Analysis;
using Privilix.Contacts.App.Services;
using Privilix.Contacts.Cleaning;
using Privilix.Contacts.Model;
using Privilix.Contacts.Phones;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Privilix.Contacts.App.ViewModels;

/// <summary>The whole window: which screen is up, the contacts in it, and the actions on it.</summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>A way of asking the user one short question, returning null on Cancel.</summary>
    public Func<string, string, string, IReadOnlyList<string>, Task<string?>>? AskTextAsync { get; set; }

    public int SelectedCount => _selected.Count;
    public bool HasSelection => _selected.Count > 0;
    public bool CanMergeSelection => _selected.Count >= 2;
    public string SelectionText => FileRow.Count(_selected.Count, "contact selected", "contacts selected");
    public string SelectionDetail
    {
        get
        {
            var numbers = _selected.Sum(c => c.Phones.Count);
            var flagged = _selected.Count(c => _problemsByContact.TryGetValue(c, out var k) && k.Any(k => k != ProblemKind.Repaired));
            var parts = new List<string> { FileRow.Count(numbers, "number", "numbers") };
            if (flagged > 0) parts.Add(flagged.ToString("N0", CultureInfo.CurrentCulture) + " with something to fix");
            return string.Join(" · ", parts);
        }
    }

    /// <summary>Fires when the set of ticked contacts changes, so the Contacts screen can ask its list to tick or untick rows.</summary>
    public event Action? SelectionChanged;

    // ----------------- Home screen -----------------

    public string HomeQualityText => ShownStats is { } s ? s.Quality.ToString(CultureInfo.CurrentCulture) : "–";
    public string HomeHealthEyebrow => IsHomeScoped ? "HEALTH OF THE MATCHES" : "HEALTH";
    public string HomeHealthVerdict => ShownStats is { } s ? Verdict(s.Quality) : string.Empty;

    /// <summary>A few words on how healthy the list is, from its quality score.</summary>
    private static string Verdict(int quality) => quality switch
    {
        >= 90 => "In great shape",
        >= 70 => "Good, with a few things to fix",
        >= 45 => "Needs a clean-up",
        _ => "Needs a good clean-up",
    };

    /// <summary>The duplicate groups that are certain and that have not been marked "not the same person", in the scoped view.</summary>
    private List<DuplicateGroup> ScopeSureGroups() => _scopeSure;
    private bool IsOpen(DuplicateGroup g) => _notSame.Count == 0 || !_notSame.Contains(Key(g));

    /// <summary>Whether the many-at-a-time actions have something to do inside the scoped view: a problem that needs doing, or a fix that applies.</summary>
    private bool ScopeHasProblems => _scopeHasProblems;
    private bool ScopeHasFixable => _scopeHasFixable;

    public string HomeHealthLine
    {
        get
        {
            if (!IsHomeScoped) return HealthLine;
            var s = _homeStats!;
            if (ScopeHasProblems)
            {
                return ScopeHasFixable && s.QualityAfterFixes > s.Quality
                    ? $"One click takes these from {s.Quality} to {s.QualityAfterFixes}; the rest of the list is not touched. Undo takes it back."
                    : "What is left needs your eyes: the cards on the right show where to look.";
            }
            return "Nothing to fix in these contacts. Save only them, or tick them to act on them together.";
        }
    }
    public string HomeFixText => IsHomeScoped ? "Fix these " + _scopeContacts.Count.ToString("N0", CultureInfo.CurrentCulture) : "Fix everything";
    /// <summary>One click fixes what is toolbar-fixable in what is shown, so in the scoped view it needs something to fix inside the matches.</summary>
    public bool HomeCanFix => IsHomeScoped ? ScopeHasFixable : HasFixable;
    public string HomeSeeText => IsHomeScoped ? "See them in Contacts" : "See what is in the list";

    public int HomeContactCount => ShownStats?.Contacts ?? 0;
    public int HomeNumberCount => ShownStats?.Numbers ?? 0;
    public string HomeValidShare
    {
        get
        {
            if (ShownStats is not { Numbers: > 0 } s) return "–";
            return ((double)s.ValidNumbers / s.Numbers).ToString("P0", CultureInfo.CurrentCulture);
        }
    }
    public int HomeDuplicateCount => ShownStats?.DuplicateContacts ?? 0;
    public int HomeProblemCount => IsHomeScoped
        ? _scopeContacts.Count(c => HasOpenProblem(c))
        : ProblemTotal;

    /// <summary>Whether the contact has anything in the shown view that needs her eyes, ignoring what cannot be saved.</summary>
    private bool HasOpenProblem(Contact c) =>
        _problemsByContact.TryGetValue(c, out var kinds) && kinds.Any(k => k != ProblemKind.Repaired);

    [ObservableProperty]
    private int _sortIndex;

    /// <summary>Looks at the search again. With <paramref name="now"/> false it waits until the screen is asked for, because this runs on every keystroke and thinking about everything a keystroke changes is what made typing feel slow; by default it does it there and then, for the buttons that only exist because of a search.</summary>
    private void RefreshHomeSearch(bool now = true)
    {
        var watch = Stopwatch.StartNew();
        var query = Query;
        if (query.Length == 0 || _contacts.Count == 0)
        {
            _homeScope = [];
            HomeResults = [];
            HomeMatchCount = 0;
        }
        else
        {
            var cmp = CultureInfo.CurrentCulture.CompareInfo;
            var name = StringComparer.Create(CultureInfo.CurrentCulture, CompareOptions.IgnoreCase);
            _homeScope = _contacts.Where(c => Matches(c, query)).ToList();
            var empty = new HashSet<ProblemKind>();
            HomeMatchCount = _homeScope.Count;
            // Only the six the list will show, picked in one pass rather than sorting them all.
            var best = new List<(Contact c, int rank)>(HomeResultsShown + 1);
            foreach (var c in _homeScope)
            {
                var item = (c, HomeRank(c, cmp, query, name, empty));
                // Skips an item at once when the list is full and it does not rank before the
                // current sixth; ties with the sixth lose, so earlier matches keep their place.
                if (best.Count == HomeResultsShown && HomeOrder(item, best[^1]) >= 0) continue;
                var at = best.Count;
                while (at > 0 && HomeOrder(item, best[at - 1]) < 0) at--;
                best.Insert(at, item);
                // Trims back to six after an insert into a full list; with the early skip above,
                // the list never holds more than six items between iterations.
                if (best.Count > HomeResultsShown) best.RemoveAt(best.Count - 1);
            }
            HomeResults = best.Select(b => new ContactRow(b.c, empty)).ToList();
        }
        foreach (var p in new[] { nameof(HasHomeQuery), nameof(HomeNoMatch), nameof(HomeHasMatches), nameof(HomeHasMore), nameof(HomeResultsLine), nameof(HomeShowAllText), nameof(HomeSearchHint), nameof(ShowHomeDashboard) })
            OnPropertyChanged(p);
        Timing($"home search '{query}' -> {HomeMatchCount}", watch);
        // Every new search bumps the version, so a delayed continuation from an older keystroke
        // sees a mismatch and counts for nothing.
        var version = ++_scopeVersion;
        if (now)
        {
            ApplyScope();
        }
        else
        {
            // The dashboard is not on screen: the statistics, the scoped file lists and their labels wait for it, with the lists over all the contacts still in place.
            _scopePending = true;
            // The continuation only yields whether this search is still current and the home
            // screen is up; its result is not used here, and the actual work happens in
            // EnsureScope.
            Task.Delay(120).ContinueWith(_ => version == _scopeVersion && Section == Section.Home,
                TaskScheduler.Default);
        }
    }

    /// <summary>Works out the statistics and the file lists the moment the home screen shows an answer for the current search.</summary>
    private void EnsureScope()
    {
        // Nothing to do unless a deferred search left the scope stale; a scope already applied is
        // not worked out twice.
        if (!_scopePending) return;
        // Bumping the version here makes any delayed continuation still waiting from
        // RefreshHomeSearch see itself as out of date.
        _scopeVersion++;
        ApplyScope();
    }

    /// <summary>The statistics, duplicate groups and problems the scoped home screen needs, over just the matching contacts.</summary>
    private void ApplyScope()
    {
        var watch = Stopwatch.StartNew();
        // Cleared first so a second EnsureScope call during this pass does not start it again.
        _scopePending = false;
        _scopeContacts = _homeScope;
        _scopeQuery = Query;
        // Membership by reference, so two contacts that compare equal are still kept apart.
        _homeScopeSet = new HashSet<Contact>(_scopeContacts, ReferenceEqualityComparer.Instance);
        _homeStats = null;
        _scopeSure = [];
        _scopeHasProblems = _scopeHasFixable = false;
        // With no matches or no statistics over the whole list, the scope stays empty: _homeStats
        // null, no groups and both flags false.
        if (_scopeContacts.Count > 0 && Stats is not null)
        {
            // A group counts when any one member matches, so its other members may lie outside the
            // search; groups marked "not the same person" are left out.
            var groups = _duplicates.Where(g => g.Members.Any(_homeScopeSet.Contains) && IsOpen(g)).ToList();
            var problems = _problems.Where(p => _homeScopeSet.Contains(p.Contact)).ToList();
            _homeStats = ContactStats.Compute(_scopeContacts, DefaultRegion, groups, problems);
            _scopeSure = groups.Where(g => g.Sure).ToList();
            _scopeHasProblems = problems.Any(p => p.Kind != ProblemKind.Repaired);
            // Fixable means a certain duplicate or a problem kind that the one-click fix handles;
            // other problems raise ScopeHasProblems without making HomeCanFix true.
            _scopeHasFixable = _scopeSure.Count > 0 || problems.Any(p => p.Kind is ProblemKind.MissingCountryCode or ProblemKind.RepeatedNumber or ProblemKind.Empty);
        }
        // These names cover everything the scoped dashboard binds to; a new Home property that
        // depends on the scope has to be added here or it will show stale values.
        foreach (var p in new[] { nameof(HasHomeQuery), nameof(HomeNoMatch), nameof(HomeHasMatches), nameof(HomeHasMore), nameof(HomeResultsLine), nameof(HomeShowAllText), nameof(HomeSearchHint), nameof(IsHomeScoped), nameof(ShowHomeDashboard), nameof(HomeEyebrow), nameof(HomeTitle), nameof(HomeSubtitle), nameof(HomeQualityFraction), nameof(HomeQualityAfterFraction), nameof(HomeQualityText), nameof(HomeHealthEyebrow), nameof(HomeHealthVerdict), nameof(HomeHealthLine), nameof(HomeFixText), nameof(HomeCanFix), nameof(HomeSeeText), nameof(HomeContactCount), nameof(HomeNumberCount), nameof(HomeValidShare), nameof(HomeDuplicateCount), nameof(HomeProblemCount) })
            OnPropertyChanged(p);
        RebuildNextSteps();
        Timing($"home dashboard '{_scopeQuery}' -> {_scopeContacts.Count}", watch);
    }

    private void BuildScopedSteps(List<NextStep> steps)
    {
        // Only called when the scope is applied, so _homeStats is set; with an empty scope it is
        // null and this would throw.
        var stats = _homeStats!;
        var whoseCount = _scopeContacts.Count.ToString("N0", CultureInfo.CurrentCulture);

        var sure = ScopeSureGroups();
        if (sure.Count > 0)
        {
            // Each group leaves one contact, so a group of 3 removes 2 entries; two groups of 2
            // and 3 give 1 + 2 = 3.
            var goes = sure.Sum(g => g.Members.Count - 1);
            steps.Add(new("\uE8C8", "Merge " + FileRow.Count(sure.Count, "duplicate", "duplicates") + " in these",
                "Matches saved more than once. " + FileRow.Count(goes, "entry goes", "entries go") + "; every number and email stays.",
                "Merge them", MergeScopeCommand, "indigo"));
        }
        if (stats.MissingCountryCode > 0)
        {
            steps.Add(new("\uE774", "Add the country code to " + FileRow.Count(stats.MissingCountryCode, "number", "numbers") + " in these",
                "Only the matches change. They are read as " + RegionName + " numbers.",
                "Add it", AddCodeToScopeCommand, "green"));
        }
        if (stats.InvalidNumbers > 0)
        {
            steps.Add(new("\uE7BA", "Check " + FileRow.Count(stats.InvalidNumbers, "number", "numbers") + " in these that cannot be dialled",
                "Too short, too long or mistyped. See them and correct or delete them.",
                "Show them", HomeShowFilterCommand, "maroon", "Invalid"));
        }
        // Contacts without a name and those whose name was lost are added together into one step.
        if (stats.NoName + stats.LostNames > 0)
        {
            steps.Add(new("\uE8D4", "Name " + FileRow.Count(stats.NoName + stats.LostNames, "contact", "contacts") + " in these",
                "A number without a name is hard to find on a phone.",
                "Show them", HomeShowFilterCommand, "indigo", "NoName"));
        }
        // These last two steps are always added, even when nothing needs fixing.
        steps.Add(new("\uE73A", "Work with all " + whoseCount + " together",
            "Tick them all in Contacts, then delete, merge, add to a group or copy their numbers.",
            "Tick them", SelectScopeCommand, "indigo"));
        steps.Add(new("\uE74E", "Save only these " + whoseCount,
            "For Samsung, iPhone, Google, Outlook or Excel: a new file with just the matches.",
            "Save these", SaveScopeCommand, "green"));
    }

    [RelayCommand]
    private void ShowHomeMatches()
    {
        var q = Query;
        // With no search there is nothing to filter by, so it only switches screen and leaves the
        // filter and search text as they are.
        if (q.Length == 0) { Section = Section.Contacts; return; }
        Filter = ContactFilter.All;
        SearchText = q;
        Section = Section.Contacts;
    }

    [RelayCommand]
    private async Task OpenHomeMatchAsync(ContactRow row) => await EditAsync(row);

    [RelayCommand]
    private void HomeShowFilter(string name)
    {
        // Every action from the dashboard first makes sure the deferred scope is applied, so it
        // acts on the current search rather than an older one.
        EnsureScope();
        var filter = Enum.TryParse<ContactFilter>(name, out var f) ? f : ContactFilter.All;
        if (!IsHomeScoped)
        {
            ShowFiltered(filter);
            return;
        }
        SearchText = Query;
        Filter = filter;
        Section = Section.Contacts;
    }

    [RelayCommand]
    private void HomeSee()
    {
        EnsureScope();
        if (IsHomeScoped) ShowHomeMatches();
        else Section = Section.Analysis;
    }

    [RelayCommand]
    private void HomeFix()
    {
        EnsureScope();
        if (IsHomeScoped) FixScope();
        else FixEverythingCommand.Execute(null);
    }

    /// <summary>One click to clean only the contacts the search shows; every other contact is left exactly as it was, and one Undo takes it back.</summary>
    private void FixScope()
    {
        // Busy with a path that needs the uncleaned contacts: a fix now would be written over when it begins, and Undo would lose it.
        if (IsAnalysing) return;
        if (!ScopeHasFixable) return;
        // Undo is pushed before the first change, so one Undo restores the merges, codes and
        // removals together.
        PushUndo("fix the matches for “" + _scopeQuery + "”");
        var sure = ScopeSureGroups();
        // Merges run first; the merged proposals are then added to the set, so country codes and
        // de-duplication also reach the new merged contacts.
        foreach (var g in sure) Fixes.ApplyMerge(_contacts, g);
        // Contacts removed by a merge are no longer in _contacts and are filtered out here, so no
        // fix touches a discarded entry.
        var present = new HashSet<Contact>(_contacts, ReferenceEqualityComparer.Instance);
        var all = _scopeContacts.Where(present.Contains).Concat(sure.Select(g => g.Proposed)).ToList();
        var countryCodes = Fixes.AddCountryCode(all, DefaultRegion);
        var repeats = Fixes.RemoveRepeatedNumbers(all, DefaultRegion);
        var inScope = new HashSet<Contact>(all, ReferenceEqualityComparer.Instance);
        // Only contacts in this set that the fixes left empty are removed; empty contacts outside
        // the search stay.
        var emptied = _contacts.RemoveAll(c => inScope.Contains(c) && c.IsEmpty);
        Changed();
        var done = new List<string>();

        if (sure.Count > 0) done.Add(FileRow.Count(sure.Count, "group", "groups") + " merged");
        if (countryCodes > 0) done.Add(FileRow.Count(countryCodes, "country code", "country codes") + " added");
        if (repeats > 0) done.Add(FileRow.Count(repeats, "repeated number", "repeated numbers") + " removed");
        if (emptied > 0) done.Add(FileRow.Count(emptied, "empty contact", "empty contacts") + " removed");
        ShowSuccess(done.Count == 0 ? "Nothing in the matches had a fix to apply." : $"In the matches for “{_scopeQuery}”: {string.Join(", ", done)}. The rest of the list was not touched; Undo takes it back.");
    }

    [RelayCommand]
    private void MergeScope()
    {
        EnsureScope();
        // Like FixScope, merging while analysis is running would be overwritten when it begins.
        if (IsAnalysing) return;
        var sure = ScopeSureGroups();
        if (sure.Count == 0) return;
        PushUndo("merge the duplicates in “" + _scopeQuery + "”");
        // The count before is taken so the message reports the actual entries removed, which can
        // differ from the sum of group sizes.
        var before = _contacts.Count;
        foreach (var g in sure) Fixes.ApplyMerge(_contacts, g);
        Changed();
        ShowSuccess($"Merged {FileRow.Count(sure.Count, "group", "groups")} in the matches: {FileRow.Count(before - _contacts.Count, "entry", "entries")} fewer, with every number and email kept.");
    }

    [RelayCommand]
    private void AddCodeToScope()
    {
        EnsureScope();
        // Like the merge, adding codes while analysis is running would be overwritten when it begins.
        if (IsAnalysing) return;
        if (_scopeContacts.Count == 0) return;
        PushUndo("add the country code in “" + _scopeQuery + "”");
        var changed = Fixes.AddCountryCode(_scopeContacts, DefaultRegion);
        Changed();
        ShowSuccess(changed == 0
            ? "The matching numbers already have their country code."
            : $"+{PhoneAnalyzer.CallingCode(DefaultRegion)} was added to {FileRow.Count(changed, "number", "numbers")} in the matches.");
    }

    [RelayCommand]
    private void SelectScope()
    {
        EnsureScope();
        ChooseScope();
        ShowHomeMatches();
        ShowInfo($"All {ScopeCountText} matching “{_scopeQuery}” are ticked. The bar at the bottom acts on them.");
    }

    [RelayCommand]
    private void SaveScope()
    {
        EnsureScope();
        ChooseScope();
        // Index 2 is the export choice that this screen uses for the ticked contacts.
        WhichIndex = 2;
        Section = Section.Export;
    }

    private void ChooseScope()
    {
        // Replaces any earlier ticks instead of adding to them, so exactly the matches end up
        // selected.
        _selected.Clear();
        foreach (var c in _scopeContacts) _selected.Add(c);
        NotifySelection();
        SelectionChanged?.Invoke();
        RefreshExport();
    }

    // ----------------- After a crash -----------------

    /// <summary>Did the last run close without saying goodbye? The app always does, through OnExit, which removes the note; if it found one left behind, Windows ended it or it crashed.</summary>
    public void CheckLastRun()
    {
        int lastPid;
        try
        {
            // A missing or unreadable note gives 0, which is treated as "no previous run".
            lastPid = File.Exists(RunNotePath) && int.TryParse(File.ReadAllText(RunNotePath).Trim(), out var old) ? old : 0;
            Directory.CreateDirectory(DataFolder);
            // The current process number is written before the check, so the next start finds it
            // unless EndRunNote removes it.
            File.WriteAllText(RunNotePath, Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return; }
        // No report when the old number is this process or a live copy of the app, since a second
        // instance would otherwise be reported as a crash.
        if (lastPid <= 0 || lastPid == Environment.ProcessId || IsRunning(lastPid)) return;
        // Looking up crash records can be slow, so it runs off the calling thread.
        _ = Task.Run(() =>
        {
            var found = Services.CrashRecords.Find(lastPid);
            if (found is null) return;
            LogProblem("The app closed unexpectedly. Windows recorded: " + found);
            Services.ErrorReporter.ReportCrash(found, "Using the app", null);
            ShowProblem($"BelviRa Contacts Studio closed unexpectedly last time. Windows recorded the crash in {found}." +
                (Services.ErrorReporter.Enabled ? " The details were sent to BelviRa to be fixed." : string.Empty) + " Your files were not changed.");
        });
    }

    /// <summary>Called when the app closes properly: removes the note, so the next start knows the last one did not crash.</summary>
    public static void EndRunNote() { try { if (File.Exists(RunNotePath)) File.Delete(RunNotePath); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } }

    /// <summary>Is a process with that number the app itself?</summary>
    private static bool IsRunning(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            // Process numbers are reused; the name check keeps an unrelated process with the old
            // number from counting as a running copy of the app.
            return !p.HasExited && p.ProcessName.StartsWith("SelteVio", StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException) { return false; }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>A record of anything that went wrong, in the app's data folder, for when the window cannot explain it. Capped, so it never fills the disk.</summary>
    public static void LogProblem(string text)
    {
        try
        {
            Directory.CreateDirectory(DataFolder);
            // Over 200 KB the whole log is deleted and started again, not trimmed, so older
            // entries are lost together.
            if (File.Exists(CrashLogPath) && new FileInfo(CrashLogPath).Length > 200 * 1024) File.Delete(CrashLogPath);
            File.AppendAllText(CrashLogPath, $"{DateTime.Now:O} {Updater.Current} {text}{Environment.NewLine}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>How long each step of a search-driven refresh takes, in timing.log in the app's data folder, when timing is switched on.</summary>
    public static void Timing(string what, Stopwatch watch)
    {
        // Checked before any file work, so timing costs nothing when switched off.
        if (!TimingOn) return;
        try { File.AppendAllText(Path.Combine(DataFolder, "timing.log"), $"{what}\t{watch.Elapsed.TotalMilliseconds:0}{Environment.NewLine}"); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
