/*
 * Keeps the set of ticked contacts and runs the commands that act on it: delete, merge, country
 * code, number format, groups, marking duplicate groups as not the same, export and copying
 * numbers. It also holds the update-check state. The contact list `_contacts` and the selection
 * set `_selected` are shared by these members. Every change to the selection ends in
 * NotifySelection, so bindings on the derived properties refresh. Commands that edit contacts call
 * PushUndo before they change anything and Changed after. StartUpdateCheck starts the background
 * checking, and `_checking` keeps CheckUpdatesAsync from running twice at once.
 */
using System.Diagnostics;
using Privilix.Contacts.App.Services;
using Privilix.Contacts.Cleaning;
using Privilix.Contacts.Model;
using Privilix.Contacts.Phones;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Privilix.Contacts.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// N0 adds group separators, so 1234 rows read "Select all 1,234 shown" in an English culture.
    /// </summary>
    public string SelectAllShownText => $"Select all {Rows.Count:N0} shown";
    /// <summary>
    /// Hidden when there are zero or one rows, or when every shown row is already ticked. One
    /// unticked row among many is enough to show it.
    /// </summary>
    public bool ShowSelectAllShown => Rows.Count > 1 && Rows.Any(r => !_selected.Contains(r.Contact));

    internal bool IsSelected(Contact c) => _selected.Contains(c);
    public bool IsSelectedRow(ContactRow row) => _selected.Contains(row.Contact);

    /// <summary>
    /// Removals run before additions, so a contact in both sequences ends up selected. Unlike
    /// SelectAllShown and ClearSelection, this does not raise SelectionChanged.
    /// </summary>
    public void UpdateSelection(IEnumerable<Contact> added, IEnumerable<Contact> removed)
    {
        foreach (var c in removed) _selected.Remove(c);
        foreach (var c in added) _selected.Add(c);
        NotifySelection();
    }

    private void NotifySelection()
    {
        // Lists every property whose value is derived from `_selected`. A new property of that
        // kind must be added here, or its binding will keep showing an old value.
        string[] changed =
        [
            nameof(SelectedCount), nameof(HasSelection), nameof(CanMergeSelection),
            nameof(SelectionText), nameof(SelectionDetail), nameof(SelectAllShownText),
            nameof(ShowSelectAllShown), nameof(SelectedExportText), nameof(SelectedGroupNames),
        ];
        foreach (var name in changed) OnPropertyChanged(name);
    }

    /// <summary>
    /// Forgets any contact that is no longer in the book, so a selection cannot
    /// act on something that is not there.
    /// </summary>
    private void PruneSelection()
    {
        // Contacts are compared by reference, so a contact stays selected only while that same
        // instance is still in the book, whatever equality Contact defines.
        var present = new HashSet<Contact>(_contacts, ReferenceEqualityComparer.Instance);
        _selected.RemoveWhere(c => !present.Contains(c));
        NotifySelection();
    }

    [RelayCommand]
    private void SelectAllShown()
    {
        var watch = Stopwatch.StartNew();
        // Adding a contact that is already in the set changes nothing, so rows that were ticked
        // before are not counted twice.
        foreach (var r in Rows) _selected.Add(r.Contact);
        NotifySelection();
        SelectionChanged?.Invoke();
        Timing($"select all {Rows.Count}", watch);
    }

    [RelayCommand]
    private void ClearSelection()
    {
        _selected.Clear();
        NotifySelection();
        SelectionChanged?.Invoke();
    }

    /// <summary>
    /// The chosen contacts, in the order they are in the book.
    /// </summary>
    private List<Contact> SelectedInOrder() => _contacts.Where(_selected.Contains).ToList();

    [RelayCommand]
    private async Task DeleteSelectedAsync()
    {
        var chosen = SelectedInOrder();
        if (chosen.Count == 0) return;
        // A single contact is deleted without asking. If ConfirmAsync is not set, several are
        // deleted without asking too. The method returns only when the user declines.
        if (chosen.Count > 1 && ConfirmAsync is { } confirm
            && !await confirm("Delete " + FileRow.Count(chosen.Count, "contact", "contacts") + "?",
                "They are taken out of the list. Your files are not changed, and Undo brings them back.",
                "Delete them"))
            return;

        // The undo step is pushed before the removal, so Undo can bring back the list as it was
        // before the delete.
        PushUndo("delete " + FileRow.Count(chosen.Count, "contact", "contacts"));
        // A reference set makes each RemoveAll lookup constant-time, instead of a scan of `chosen`
        // for every contact in the book.
        var gone = new HashSet<Contact>(chosen, ReferenceEqualityComparer.Instance);
        _contacts.RemoveAll(gone.Contains);
        _selected.Clear();
        Changed();
        NotifySelection();
        ShowInfo(FileRow.Count(chosen.Count, "contact was", "contacts were")
            + " deleted. Undo brings them back.");
    }

    [RelayCommand]
    private async Task MergeSelectedAsync()
    {
        var chosen = SelectedInOrder();
        if (chosen.Count < 2) return;

        // Blank names are skipped and case is ignored, so contacts named "Ana", "ANA" and "" count
        // as one name and merge without a question.
        var names = chosen.Select(c => c.DisplayName).Where(n => n.Length > 0)
            .Distinct(StringComparer.CurrentCultureIgnoreCase).ToList();
        if (names.Count > 1 && ConfirmAsync is { } confirm
            && !await confirm(
                $"Make one contact of these {chosen.Count}?",
                "They have different names (" + string.Join(", ", names.Take(3))
                + (names.Count > 3 ? "…" : string.Empty)
                + "). Every number, email and detail is kept, once. Undo takes it back.",
                "Merge them"))
            return;

        PushUndo("merge " + FileRow.Count(chosen.Count, "contact", "contacts"));
        // The group is built from the chosen contacts with no match reasons. Afterwards its
        // Proposed contact is the one that stays selected, so the merged result remains ticked.
        var group = new DuplicateGroup(chosen, new HashSet<MatchReason>());
        Fixes.ApplyMerge(_contacts, group);
        _selected.Clear();
        _selected.Add(group.Proposed);
        Changed();
        NotifySelection();
        ShowSuccess($"{chosen.Count} entries became one: {group.Proposed.DisplayName}.");
    }

    /// <summary>
    /// Adds the country code to every selected number that has none.
    /// </summary>
    [RelayCommand]
    private void AddCodeToSelected()
    {
        var chosen = SelectedInOrder();
        PushUndo("add the country code to the selected");
        // The count is the number of phone numbers changed. Zero chooses the "already have"
        // message instead of naming the calling code.
        var count = Fixes.AddCountryCode(chosen, DefaultRegion);
        Changed();
        ShowSuccess(count == 0
            ? "The selected numbers already have their country code."
            : $"+{PhoneAnalyzer.CallingCode(DefaultRegion)} was added to {FileRow.Count(count, "number", "numbers")}.");
    }

    [RelayCommand]
    private void FormatSelected()
    {
        var chosen = SelectedInOrder();
        PushUndo("write the selected numbers internationally");
        var count = Fixes.FormatNumbers(chosen, NumberStyle.International, DefaultRegion);
        Changed();
        ShowSuccess(count == 0
            ? "The selected numbers are written that way already."
            : FileRow.Count(count, "number is", "numbers are")
                + " now written as +974 5555 1234.");
    }

    /// <summary>
    /// Distinct keeps the first spelling it meets, so "work" and "Work" appear once. The list is
    /// sorted in the current culture and offered as choices in the add-to-group prompt.
    /// </summary>
    public IReadOnlyList<string> GroupNames =>
        _contacts.SelectMany(c => c.Categories).Where(g => g.Length > 0)
            .Distinct(StringComparer.CurrentCultureIgnoreCase).Order(StringComparer.CurrentCultureIgnoreCase).ToList();

    /// <summary>The distinct groups among those ticked, for the group buttons.</summary>
    public IReadOnlyList<string> SelectedGroupNames =>
        _selected.SelectMany(c => c.Categories).Where(g => g.Length > 0)
            .Distinct(StringComparer.CurrentCultureIgnoreCase).Order(StringComparer.CurrentCultureIgnoreCase).ToList();

    [RelayCommand]
    private async Task AddSelectedToGroupAsync(string? name)
    {
        // A button that passes no name leads to a prompt. Without AskTextAsync the name stays null
        // and the command returns at the next check.
        if (string.IsNullOrWhiteSpace(name))
            name = AskTextAsync is { } ask
                ? await ask("Add to a group", "The group's name (a phone shows it as a label):",
                    "Family, Work, Doha…", GroupNames)
                : null;
        if (string.IsNullOrWhiteSpace(name))
            return;
        // Trimming stops " Work " from becoming a group apart from "Work".
        name = name.Trim();

        var chosen = SelectedInOrder();
        PushUndo("add to " + name);
        var added = 0;
        // The case-insensitive test skips contacts already in the group. Adding "Work" to a
        // contact that has "work" leaves it as it is and does not count it in `added`.
        foreach (var c in chosen.Where(c => !c.Categories.Contains(name, StringComparer.CurrentCultureIgnoreCase)))
        {
            c.Categories.Add(name);
            added++;
        }
        Changed();
        ShowSuccess(FileRow.Count(added, "contact was", "contacts were") + " added to " + name + ".");
    }

    [RelayCommand]
    private async Task RemoveSelectedFromGroupAsync(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            // Only groups of the ticked contacts are offered, so the prompt never lists a group
            // none of them is in.
            var names = SelectedGroupNames;
            if (names.Count == 0) { ShowInfo("The selected contacts are in no group."); return; }
            // The first group in sorted order is given as the suggested answer.
            name = AskTextAsync is { } ask
                ? await ask("Take out of a group", "Which group?", names[0], names)
                : null;
        }
        if (string.IsNullOrWhiteSpace(name))
            return;

        var chosen = SelectedInOrder();
        PushUndo("take out of " + name);
        // Only for the one named, so another group the contact is in is untouched.
        var removed = chosen.Count(c => c.Categories.RemoveAll(
            g => string.Equals(g, name, StringComparison.CurrentCultureIgnoreCase)) > 0);
        Changed();
        ShowSuccess(FileRow.Count(removed, "contact was", "contacts were")
            + " taken out of " + name + ".");
    }

    /// <summary>
    /// For the selected contacts, every duplicate group they are in is remembered
    /// as "not the same", so it is no longer offered for a merge.
    /// </summary>
    [RelayCommand]
    private void NotDuplicatesSelected()
    {
        // A group counts when any one of its members is ticked. HashSet.Add returns false for a
        // key that is already there, so `changed` counts only groups newly marked.
        var groups = _duplicates;
        var changed = 0;
        foreach (var g in groups.Where(g => g.Members.Any(_selected.Contains)))
            if (_notSame.Add(Key(g))) changed++;

        // Rebuilt after marking so the groups just marked are no longer offered.
        RebuildClean();
        ShowInfo(changed == 0
            ? "None of the selected contacts is in a duplicate group."
            : FileRow.Count(changed, "group is", "groups are") + " no longer offered for merging.");
    }

    /// <summary>
    /// Goes to the Export page.
    /// </summary>
    [RelayCommand]
    private void ExportSelected()
    {
        WhichIndex = 2;
        Section = Section.Export;
    }

    /// <summary>
    /// Counts every contact in `_selected`, with N0 group separators.
    /// </summary>
    public string SelectedExportText =>
        "Only the selected contacts (" + _selected.Count.ToString("N0") + ")";

    [RelayCommand]
    private void CopySelectedNumbers()
    {
        // Each phone gives one line of name, tab and number. A contact with two phones gives two
        // lines with the same name, and one with none gives no line. An empty name becomes "(no
        // name)".
        var lines = SelectedInOrder()
            .SelectMany(c => c.Phones.Select(p => (c.DisplayName.Length > 0 ? c.DisplayName : "(no name)") + "\t" + p.Value))
            .ToList();
        // The text goes to the system clipboard through a Windows DataPackage.
        var data = new Windows.ApplicationModel.DataTransfer.DataPackage();
        data.SetText(string.Join(Environment.NewLine, lines));
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(data);
        ShowSuccess(FileRow.Count(lines.Count, "number was", "numbers were")
            + " copied, with their names. Paste them into Excel or a message.");
    }

    /// <summary>
    /// The toolkit generates a public property with change notification from each of these fields,
    /// for example CheckForUpdates from `_checkForUpdates`.
    /// </summary>
    [ObservableProperty] private bool _checkForUpdates;
    [ObservableProperty] private bool _autoUpdate;
    [ObservableProperty] private bool _isUpdateAvailable;
    [ObservableProperty] private string? _updateBannerText;
    public bool UpdateNeedsConsent => !Updater.IsPerUser;
    [ObservableProperty] private string? _updateActionText;
    [ObservableProperty] private bool _isUpdating;
    [ObservableProperty] private string? _updateStatusText;

    public string VersionText => $"Version {Updater.Current}";

    [ObservableProperty] private bool _sendErrorReports;

    /// <summary>
    /// Looked at once, right after the window has drawn, never while it draws:
    /// a network call is slower than that.
    /// </summary>
    public void StartUpdateCheck()
    {
        LoadSettings();
        Updater.CleanDownloads();
        TellWhatChanged();
        // The task is discarded rather than awaited, so this method returns at once while
        // KeepCheckingAsync goes on in the background.
        _ = KeepCheckingAsync();
    }

    [RelayCommand]
    private Task CheckUpdatesNowAsync() => CheckUpdatesAsync(quiet: false);

    private async Task CheckUpdatesAsync(bool quiet)
    {
        // A manual check while another check is running, or while an update is being installed,
        // returns at once and shows nothing.
        if (_checking || IsUpdating) return;
        _checking = true;
        UpdateStatusText = "Checking for a new version…";
        try
        {
            // CancellationToken.None means this check cannot be stopped from here. It ends only by
            // finishing or by throwing.
            var update = await Updater.CheckAsync(CancellationToken.None);
            if (update is null)
            {
                UpdateStatusText = $"Version {Updater.Current} is the newest. Checked "
                    + DateTime.Now.ToString("t", System.Globalization.CultureInfo.CurrentCulture) + ".";
                // A quiet check pops nothing up; the Settings page's own button
                // is a deliberate question.
                if (!quiet)
                    ShowSuccess($"BelviRa Contacts Studio {Updater.Current} is the newest version.");
                return;
            }

            // The same version seen again is not offered a second time if its installer is already
            // prepared or the banner already shows. Otherwise it is offered again.
            if (_update?.Version == update.Version)
            {
                if (_readyInstaller is not null || IsUpdateAvailable) return;
            }
            _update = update;
            // It is prepared automatically only when AutoUpdate is on and the app is installed. In
            // every other case it is offered to the user.
            if (AutoUpdate && Updater.IsInstalled)
                await PrepareUpdateAsync(update);
            else
                Offer(update);
        }
        catch (Exception ex) when (
            ex is System.Net.Http.HttpRequestException or TaskCanceledException
                or System.Text.Json.JsonException or IOException or NotSupportedException)
        {
            // Only network, timeout, JSON, I/O and not-supported errors end up here; other
            // exceptions propagate. The finally clause clears `_checking` in every case, including
            // the early returns.
            UpdateStatusText = "Could not reach the update server just now. The app works as before.";
            if (!quiet) ShowProblem("Could not check for updates: the server could not be reached.");
        }
        finally { _checking = false; }
    }
}
