/*
 * Holds the main window's contact list and its cloud account commands. `_contacts` is the master
 * list. `RebuildRows` filters it by the current `Filter` (using `_problemsByContact`) and by the
 * search text, sorts it by `SortIndex`, and publishes `Rows`, `JumpLetters` and fresh filter chips
 * with their counts. Edits and additions go through the `Editor` delegate, and each change records
 * an undo entry before it mutates `_contacts`. Cloud actions that must not overlap run through
 * `RunCloudAsync`, which uses `CloudBusy` as a guard.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using Privilix.Contacts.App.Services;
using Privilix.Contacts.Cleaning;
using Privilix.Contacts.Cloud;
using Privilix.Contacts.Model;
using Privilix.Contacts.Phones;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Dispatching;

namespace Privilix.Contacts.App.ViewModels;

/// <summary>
/// The open book and everything around it: what the lists can find, what the cleanup sees, and every
/// way to get the contacts out.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    // === the cloud account =====================================================

    [RelayCommand]
    private async Task SignOutCloudAsync()
    {
        // Signs out on the server first, then forgets the local cloud state and clears the shown
        // versions. This command does not go through `RunCloudAsync`, so it does not set
        // `CloudBusy`.
        await CloudStore.Client.SignOutAsync(CancellationToken.None);
        CloudStore.Forget();
        CloudVersions.Clear();
        LastCloudSave = string.Empty;
        NotifyCloud();
        ShowInfo("Signed out of your cloud on this PC. Your saved versions stay in it.");
    }

    /// <summary>
    /// Asks for confirmation, then deletes the vault inside `RunCloudAsync`. Local cloud state is
    /// cleared only after the server call returns.
    /// </summary>
    [RelayCommand]
    private async Task DeleteCloudVaultAsync()
    {
        // When `ConfirmAsync` is null, the pattern match fails, so the delete goes ahead without
        // asking.
        if (ConfirmAsync is { } confirm && !await confirm(
                "Delete your whole cloud?",
                "Every saved version and the account itself are deleted for good. Contacts open in the app now are not touched.",
                "Delete everything"))
        {
            return;
        }
        await RunCloudAsync("Deleting your cloud…", async () =>
        {
            await CloudStore.Client.DeleteVaultAsync(CancellationToken.None);
            CloudStore.Forget();
            CloudVersions.Clear();
            LastCloudSave = string.Empty;
            NotifyCloud();
            ShowInfo("Your cloud and everything in it were deleted.");
        });
    }

    /// <summary>
    /// Runs one cloud operation at a time. A call made while `CloudBusy` is true returns at once,
    /// and its work never runs. Only `CloudException` is caught and reported; other exceptions
    /// propagate after the `finally` block resets the busy state.
    /// </summary>
    private async Task RunCloudAsync(string busy, Func<Task> work)
    {
        if (CloudBusy)
        {
            return;
        }
        CloudBusy = true;
        CloudBusyText = busy;
        // Clears the progress and any earlier problem text so the new operation starts from a
        // blank status.
        CloudProgress = 0;
        CloudProblem = string.Empty;
        try
        {
            await work();
        }
        catch (CloudException exception)
        {
            // 401 from a saved cloud that is no longer this PC's: sign it out so the screen asks again.
            CloudProblem = exception.Message;
            // Forgets the stored cloud only when the server answered 401 and the client itself no
            // longer reports a signed-in session.
            if (exception.Status == (int)HttpStatusCode.Unauthorized && !CloudStore.Client.IsSignedIn)
            {
                CloudStore.Forget();
                NotifyCloud();
            }
            ShowProblem(exception.Message);
        }
        finally
        {
            CloudBusy = false;
            CloudBusyText = string.Empty;
        }
    }

    /// <summary>
    /// A single letter gives nothing to jump between, so the jump bar needs at least two.
    /// </summary>
    public bool HasJumpLetters => JumpLetters.Count > 1;

    [ObservableProperty]
    private IReadOnlyList<ContactRow> rows = Array.Empty<ContactRow>();

    /// <summary>One-letter groups for a fast way to jump around a long list.</summary>
    [ObservableProperty]
    private IReadOnlyList<string> jumpLetters = Array.Empty<string>();

    [ObservableProperty]
    private string searchText = string.Empty;

    [ObservableProperty]
    private ContactFilter filter = ContactFilter.All;

    public ObservableCollection<FilterChip> Filters { get; } = new();

    [ObservableProperty]
    private FilterChip? selectedFilter;

    /// <summary>
    /// When a filter or search hides contacts, this reads like "12 of 340 contacts", with the
    /// numbers formatted for the current culture. Otherwise `FileRow.Count` builds the plain count.
    /// </summary>
    public string RowsSummary => Rows.Count != _contacts.Count
        ? Rows.Count.ToString("N0", CultureInfo.CurrentCulture) + " of " + _contacts.Count.ToString("N0", CultureInfo.CurrentCulture) + " contacts"
        : FileRow.Count(Rows.Count, "contact", "contacts");

    public bool NoRowsMatch => HasContacts && Rows.Count == 0;

    /// <summary>
    /// Clears the search so that only the chosen filter decides which rows appear, then switches to
    /// the contacts section.
    /// </summary>
    public void ShowFiltered(ContactFilter filter)
    {
        SearchText = string.Empty;
        Filter = filter;
        Section = Section.Contacts;
    }

    /// <summary>
    /// A contact with no entry in `_problemsByContact` counts as having no problems.
    /// </summary>
    private bool Has(Contact c, ProblemKind k) =>
        _problemsByContact.TryGetValue(c, out var kinds) && kinds.Contains(k);

    /// <summary>
    /// "To fix" counts every problem kind except `Repaired`, so a contact whose only kind is
    /// `Repaired` is left out. Any filter value not listed here, such as `All`, passes everything.
    /// </summary>
    private bool Passes(Contact c, ContactFilter filter) => filter switch
    {
        ContactFilter.Problems => _problemsByContact.TryGetValue(c, out var kinds) && kinds.Any(k => k != ProblemKind.Repaired),
        ContactFilter.Duplicates => Has(c, ProblemKind.Duplicate),
        ContactFilter.MissingCode => Has(c, ProblemKind.MissingCountryCode),
        ContactFilter.Invalid => Has(c, ProblemKind.InvalidNumber),
        ContactFilter.NoName => Has(c, ProblemKind.NoName),
        ContactFilter.Repaired => Has(c, ProblemKind.Repaired),
        ContactFilter.WithPhoto => c.Photo is not null,
        _ => true,
    };

    /// <summary>
    /// Matches a contact against the trimmed search text. An empty query matches everyone.
    /// </summary>
    private static bool Matches(Contact c, string query)
    {
        if (query.Length == 0)
        {
            return true;
        }
        // Phone matching compares digits only, so formatting is ignored. "+49 151" becomes "49151"
        // and finds a stored "0049-151-…".
        var digits = new string(query.Where(char.IsDigit).ToArray());
        // A query with fewer than three digits skips the phone check and is matched only as text.
        if (digits.Length >= 3 && c.Phones.Any(p => new string(p.Value.Where(char.IsDigit).ToArray()).Contains(digits, StringComparison.Ordinal)))
        {
            return true;
        }
        // The text match is culture-aware and ignores case and diacritics, so "jose" finds "José".
        // It uses the whole query, not just its digits.
        var cmp = CultureInfo.CurrentCulture.CompareInfo;
        bool Hit(string? text) =>
            !string.IsNullOrEmpty(text) && cmp.IndexOf(text, query, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0;
        return Hit(c.DisplayName) || Hit(c.ComposedName) || Hit(c.Organization) || Hit(c.Title) || Hit(c.Nickname) || Hit(c.Note)
            || c.Emails.Any(e => Hit(e.Value))
            || c.Categories.Any(Hit)
            || c.Addresses.Any(a => Hit(a.Street) || Hit(a.Locality) || Hit(a.PostalCode) || Hit(a.Country));
    }

    /// <summary>
    /// Rebuilds every list view derived from `_contacts`, and must run again whenever the contacts,
    /// the filter, the search or the sort order change.
    /// </summary>
    internal void RebuildRows()
    {
        var watch = Stopwatch.StartNew();
        var query = SearchText.Trim();
        // One shared empty set is handed to every row whose contact has no problems.
        var empty = new HashSet<ProblemKind>();
        var byName = StringComparer.Create(CultureInfo.CurrentCulture, CompareOptions.IgnoreCase);
        var shown = _contacts.Where(c => Passes(c, Filter) && Matches(c, query));
        // Sort 0 is A–Z and sort 1 is Z–A, both with nameless contacts last. Sort 2 puts most
        // problem kinds first, sort 3 most phone numbers first, and sort 4 reverses the list
        // order.
        IEnumerable<Contact> sorted = SortIndex switch
        {
            1 => shown.OrderBy(c => c.DisplayName.Length == 0 ? 1 : 0).ThenByDescending(c => c.DisplayName, byName),
            2 => shown.OrderByDescending(c => _problemsByContact.TryGetValue(c, out var kinds) ? kinds.Count : 0).ThenBy(c => c.DisplayName, byName),
            3 => shown.OrderByDescending(c => c.Phones.Count).ThenBy(c => c.DisplayName, byName),
            4 => shown.Reverse(),
            _ => shown.OrderBy(c => c.DisplayName.Length == 0 ? 1 : 0).ThenBy(c => c.DisplayName, byName),
        };
        // The query is materialized once, so the sort runs a single time and `Rows` receives a new
        // list, which raises its change notification.
        var found = sorted.Select(c => new ContactRow(c, _problemsByContact.TryGetValue(c, out var kinds) ? kinds : empty)).ToList();
        Rows = found;
        // Jump letters make sense only for name orders. They keep the first appearance order of
        // each distinct letter, capped at 60.
        JumpLetters = SortIndex is 0 or 1
            ? found.Select(r => r.Letter).Distinct(StringComparer.Ordinal).Take(60).ToList()
            : new List<string>();

        // `Math.Max` avoids dividing by zero. With an empty book, each chip gets a share of 0 / 1
        // = 0.
        var total = Math.Max(1, _contacts.Count);
        FilterChip Chip(ContactFilter filter, string label, string glyph, string tone)
        {
            // Chip counts cover the whole book and ignore the search text. For example, 25
            // duplicates out of 500 contacts gives a share of 0.05.
            var count = _contacts.Count(c => Passes(c, filter));
            return new FilterChip(filter, label, count, glyph, tone, (double)count / total);
        }

        var chips = new List<FilterChip>
        {
            Chip(ContactFilter.All, "All", "\uE716", "indigo"),
            Chip(ContactFilter.Problems, "To fix", "\uE90F", "maroon"),
            Chip(ContactFilter.Duplicates, "Duplicates", "\uE8C8", "indigo"),
            Chip(ContactFilter.MissingCode, "No country code", "\uE774", "green"),
            Chip(ContactFilter.Invalid, "Invalid number", "\uE7BA", "maroon"),
            Chip(ContactFilter.NoName, "No name", "\uE8D4", "indigo"),
            Chip(ContactFilter.Repaired, "Repaired", "\uE73E", "green"),
            Chip(ContactFilter.WithPhoto, "With photo", "\uE722", "green"),
        };
        // Chips with a count of zero are dropped, except `All`. If the current filter's chip is
        // dropped, `SelectedFilter` becomes null.
        Filters.Clear();
        foreach (var chip in chips.Where(candidate => candidate.Filter == ContactFilter.All || candidate.Count > 0))
        {
            chip.IsCurrent = chip.Filter == Filter;
            Filters.Add(chip);
        }
        SelectedFilter = Filters.FirstOrDefault(candidate => candidate.Filter == Filter);
        // These derived properties read `Rows` and `_contacts` and have no change notifications of
        // their own, so they are raised here.
        OnPropertyChanged(nameof(RowsSummary));
        OnPropertyChanged(nameof(NoRowsMatch));
        OnPropertyChanged(nameof(SelectAllShownText));
        OnPropertyChanged(nameof(ShowSelectAllShown));
        SelectionChanged?.Invoke();
        Timing($"rows {Filter} '{query}' sort {SortIndex} -> {found.Count}", watch);
    }

    [RelayCommand]
    private void ChooseFilter(FilterChip? chip)
    {
        // A null chip leaves the current filter unchanged.
        if (chip is not null)
        {
            Filter = chip.Filter;
        }
    }

    /// <summary>
    /// Receives the contact to edit and true when that contact is new. It returns what the user
    /// chose.
    /// </summary>
    public Func<Contact, bool, Task<EditOutcome>>? Editor { get; set; }

    [RelayCommand]
    private async Task EditAsync(ContactRow? row)
    {
        if (row is null || Editor is null)
        {
            return;
        }
        // The editor works on a clone, so a cancelled edit leaves the listed contact unchanged.
        var outcome = await Editor(row.Contact.Clone(), false);
        // The original is found by reference after the await. If it was removed or replaced in the
        // meantime, the outcome is dropped.
        var index = _contacts.FindIndex(c => ReferenceEquals(c, row.Contact));
        if (index < 0)
        {
            return;
        }
        if (outcome.Delete)
        {
            // The undo entry is pushed before removal, so it captures the list with this contact
            // still in it.
            PushUndo("delete " + row.Name);
            _contacts.RemoveAt(index);
            Changed();
            ShowInfo(row.Name + " was removed from the list. Undo brings them back.");
        }
        else if (outcome.Saved is { } saved)
        {
            PushUndo("edit " + row.Name);
            // `Info` is reset to null on every saved phone, because the edit may have changed the
            // numbers it belonged to.
            foreach (var phone in saved.Phones)
            {
                phone.Info = null;
            }
            // The edited copy takes the original's place, keeping its position in the list.
            _contacts[index] = saved;
            Changed();
        }
    }

    [RelayCommand]
    private async Task NewContactAsync()
    {
        if (Editor is null)
        {
            return;
        }
        // A new contact starts with an origin of "Added here", row -1 and an unknown vCard
        // version. It is kept only if the editor returns a contact that is not empty.
        var added = (await Editor(new Contact { Origin = new ContactOrigin("Added here", -1, VCardVersion.Unknown) }, true)).Saved;
        if (added is not null && !added.IsEmpty)
        {
            PushUndo("add " + added.DisplayName);
            _contacts.Add(added);
            Changed();
            ShowSuccess(added.DisplayName + " was added.");
        }
    }

    public ObservableCollection<ProblemCard> ProblemCards { get; } = new();
    public ObservableCollection<DuplicateCard> DuplicateCards { get; } = new();
    private readonly HashSet<string> _notSame = new();
    public ObservableCollection<SliceRow> CountryRows { get; } = new();
    public ObservableCollection<SliceRow> KindRows { get; } = new();
    public ObservableCollection<SliceRow> CarrierRows { get; } = new();
    public ObservableCollection<SliceRow> GroupRows { get; } = new();
    public ObservableCollection<CloudRow> CloudVersions { get; } = new();

    private readonly List<Contact> _contacts = new();
    /// <summary>
    /// Each undo entry pairs a label with a full snapshot of the contacts and the file rows.
    /// </summary>
    private readonly Stack<(string Label, List<Contact> Snapshot, List<FileRow> Files)> _undo = new();

    /// <summary>
    /// Built once from the analyzer's region pairs, with each region's calling code added.
    /// </summary>
    public IReadOnlyList<RegionChoice> RegionChoices { get; } = PhoneAnalyzer.Regions
        .Select(r => new RegionChoice(r.Item1, r.Item2, PhoneAnalyzer.CallingCode(r.Item1)))
        .ToList();
    public ObservableCollection<FileRow> Files { get; } = new();

    private List<DuplicateGroup> _duplicates = new();
    private List<Problem> _problems = new();
    /// <summary>
    /// Keyed by instance, so two contacts with identical contents keep separate problem sets.
    /// </summary>
    private Dictionary<Contact, HashSet<ProblemKind>> _problemsByContact = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// Each target carries an id, a glyph, a label, a description, the export format, the vCard
    /// version and the file extension. Non-vCard formats use `VCardVersion.Unknown`.
    /// </summary>
    public IReadOnlyList<ExportTarget> Targets { get; } = new[]
    {
        new ExportTarget("android", "\uE8EA", "Samsung and Android", "vCard 3.0 in UTF-8. Every name in every script imports correctly.", ExportFormat.VCard, VCardVersion.V30, ".vcf"),
        new ExportTarget("iphone",  "\uE8EA", "iPhone and iCloud",   "vCard 3.0, the format Contacts on iPhone and iCloud.com read.", ExportFormat.VCard, VCardVersion.V30, ".vcf"),
        new ExportTarget("google",  "\uE774", "Google Contacts",     "Google's own CSV layout, with labels and groups.", ExportFormat.GoogleCsv, VCardVersion.Unknown, ".csv"),
        new ExportTarget("outlook", "\uE715", "Outlook",             "Outlook's CSV import: Outlook reads only the first contact of a multi-contact vCard.", ExportFormat.OutlookCsv, VCardVersion.Unknown, ".csv"),
        new ExportTarget("excel",   "\uE80A", "Excel",               "One row per contact, one column per field. Edit it and open it here again.", ExportFormat.Excel, VCardVersion.Unknown, ".xlsx"),
        new ExportTarget("csv",     "\uE9F9", "CSV for any program", "The same columns as Excel, as UTF-8 CSV with a byte-order mark.", ExportFormat.StudioCsv, VCardVersion.Unknown, ".csv"),
        new ExportTarget("old",     "\uE8EA", "Older phones",        "vCard 2.1 with quoted-printable, for phones from before about 2012.", ExportFormat.VCard, VCardVersion.V21, ".vcf"),
        new ExportTarget("v4",      "\uE8EA", "vCard 4.0",           "The newest standard (RFC 6350), for programs that ask for it.", ExportFormat.VCard, VCardVersion.V40, ".vcf"),
    };

    public ObservableCollection<NextStep> NextSteps { get; } = new();

    private List<Contact> _homeScope = new();
    /// <summary>
    /// Uses reference equality, like `_selected` below, so equal-looking contacts are tracked
    /// separately.
    /// </summary>
    private HashSet<Contact> _homeScopeSet = new(ReferenceEqualityComparer.Instance);
    private List<Contact> _scopeContacts = new();
    private string _scopeQuery = string.Empty;
    private List<DuplicateGroup> _scopeSure = new();
    private readonly HashSet<Contact> _selected = new(ReferenceEqualityComparer.Instance);

    public ObservableCollection<string> UpdateNotes { get; } = new();

    /// <summary>
    /// The settings are loaded while `_loadingSettings` is true, so code that checks that flag can
    /// tell these startup assignments apart from user changes.
    /// </summary>
    public MainViewModel(DispatcherQueue ui)
    {
        _ui = ui;
        _loadingSettings = true;
        DefaultRegion = PhoneAnalyzer.SystemRegion();
        SendErrorReports = ErrorReporter.Enabled;
        _loadingSettings = false;
    }
}
