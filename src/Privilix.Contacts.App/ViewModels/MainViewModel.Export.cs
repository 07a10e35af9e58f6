using System.Globalization;
using Privilix.Contacts.Analysis;
using Privilix.Contacts.Cleaning;
using Privilix.Contacts.Convert;
using Privilix.Contacts.Files;
using Privilix.Contacts.Model;
using Privilix.Contacts.Phones;
using Privilix.Contacts.VCard;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Privilix.Contacts.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private List<(string Part, List<Contact> Contacts)> ExportParts()
    {
        List<Contact> contacts = ExportContacts();
        // A part size below 1 is raised to 1 so splitting by size never asks for parts of zero or
        // fewer contacts.
        double size = Math.Max(1, PartSize);
        // Index 0 and any unknown index keep everything in one part named "all"; only by-size uses
        // the part size.
        return SplitIndex switch
        {
            1 => Splitter.Split(contacts, SplitMode.ByCount, (int)size, DefaultRegion),
            2 => Splitter.Split(contacts, SplitMode.ByCountry, 0, DefaultRegion),
            3 => Splitter.Split(contacts, SplitMode.ByNetwork, 0, DefaultRegion),
            4 => Splitter.Split(contacts, SplitMode.ByFirstLetter, 0, DefaultRegion),
            _ => [("all", contacts)],
        };
    }

    internal void RefreshExport()
    {
        foreach (string property in new[] { "HasTarget", "IsVCardTarget", "IsSplitByCount", "ExportButtonText", "ExportSummary", "RecommendedTargetText", "RecommendedPhotosText" })
        {
            OnPropertyChanged(property);
        }
        ExportPreview = BuildPreview();
    }

    private string BuildPreview()
    {
        if (Target is null || _contacts.Count == 0) return string.Empty;
        // The first contact that is not empty is used as the sample, so the preview never shows a
        // blank card when the list starts with empty entries.
        Contact? sample = ExportContacts().FirstOrDefault(c => !c.IsEmpty);
        if (sample is null) return string.Empty;

        if (Target.Format == ExportFormat.VCard)
        {
            // The writer joins lines with CRLF; splitting on it gives one entry per physical line,
            // so folded values can be found and trimmed.
            List<string> lines = VCardWriter.WriteOne(sample, Options(Target, IncludePhotos)).Split("\r\n").ToList();
            for (int i = 0; i < lines.Count; i++)
                if (lines[i].StartsWith("PHOTO", StringComparison.Ordinal))
                {
                    int end = i + 1;
                    while (end < lines.Count && (lines[end].StartsWith(' ') || lines[end].Length == 0 && Target.Version == VCardVersion.V21)) end++;
                    // The preview keeps at most 48 characters of the PHOTO line and names the
                    // picture's size instead of showing the encoded data. A contact without a
                    // photo shows a size of 0.
                    lines[i] = lines[i].Length > 48 ? lines[i][..48] + "… (" + Bytes(sample.Photo?.Size ?? 0) + " picture)" : lines[i] + "… (" + Bytes(sample.Photo?.Size ?? 0) + " picture)";
                    // Removes the continuation lines only after the first line is rewritten, so
                    // the loop index still points at the shortened PHOTO line and the next pass
                    // starts after it.
                    lines.RemoveRange(i + 1, end - i - 1);
                }
            // The trailing blank line the writer leaves after END is trimmed so the preview box
            // does not end with empty space.
            return string.Join("\n", lines).TrimEnd();
        }

        List<string[]> rows = ContactTable.ToRows([sample], Layout(Target), Style, DefaultRegion);
        // Row 0 holds the column headers and row 1 the sample contact; only the columns with a
        // value are shown, as "Header: value".
        IEnumerable<string> pairs = rows[0].Zip(rows[1]).Where(p => p.Second.Length > 0).Select(p => p.First + ": " + p.Second);
        return string.Join("\n", pairs);
    }

    private WriteOptions Options(ExportTarget target, bool photos) => new(target.Version)
    {
        IncludePhotos = photos,
        Numbers = Style,
        DefaultRegion = DefaultRegion,
    };

    private static TableLayout Layout(ExportTarget target) => target.Format switch
    {
        ExportFormat.GoogleCsv => TableLayout.Google,
        ExportFormat.OutlookCsv => TableLayout.Outlook,
        _ => TableLayout.Studio,
    };

    [RelayCommand]
    private async Task ExportAsync()
    {
        ExportTarget? target = Target;
        if (target is null)
        {
            ShowInfo("Choose where the contacts are going first: a phone, Google, Outlook or Excel.");
            return;
        }

        // Parts with no contacts are dropped so no empty files are written; if none remain,
        // nothing is saved.
        List<(string Part, List<Contact> Contacts)> parts = ExportParts().Where(p => p.Contacts.Count > 0).ToList();
        if (parts.Count == 0)
        {
            ShowInfo("There are no contacts to export with this choice.");
            return;
        }

        // With one imported file its name becomes the stem of the new file; with several, a
        // neutral stem is used.
        string stem = Files.Count == 1 ? Path.GetFileNameWithoutExtension(Files[0].Name) : "Contacts";
        // Paths are compared ignoring case, as Windows does, so a differently cased name of an
        // opened file is still refused.
        HashSet<string> opened = Files.Select(f => f.Result.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        IsBusy = true;
        try
        {
            if (parts.Count == 1)
            {
                // Never suggest the file that was imported: it records the original.
                string? path = await Services.Shell.PickSaveAsync(Path.GetFileName(ContactFile.NextVersionPath(Path.Combine(Path.GetTempPath(), stem + target.Extension), target.Key == "excel" ? "edit" : "clean", target.Extension)), LabelOf(target), target.Extension);
                if (path is null) return;
                // The save picker can still return an opened file's path, so it is checked here as
                // well as avoided in the suggestion.
                if (opened.Contains(path))
                {
                    ShowProblem("That is a file you opened. The studio never overwrites an original: choose a new name.");
                    return;
                }
                BusyText = "Saving…";
                // Writing and the read-back run off the UI thread; the returned text is appended
                // to the success message.
                string confirm = await Task.Run(() => Write(path, parts[0].Contacts, target));
                LastExportPath = path;
                HasUnsavedChanges = false;
                MarkSaved();
                ShowSuccess($"Saved {FileRow.Count(parts[0].Contacts.Count, "contact", "contacts")} to {Path.GetFileName(path)}.{confirm}");
                return;
            }

            string? folder = await Services.Shell.PickFolderAsync();
            if (folder is null) return;
            BusyText = $"Saving {parts.Count} files…";
            List<string> written = await Task.Run(() =>
            {
                List<string> paths = [];
                foreach ((string part, List<Contact> contacts) in parts)
                {
                    string path = Path.Combine(folder, stem + " - " + part + target.Extension);
                    // Counting starts at 2, so clashes become "stem - part (2)", "(3)" and so on,
                    // until the name neither exists on disk nor is an opened file.
                    for (int n = 2; File.Exists(path) || opened.Contains(path); n++) path = Path.Combine(folder, $"{stem} - {part} ({n}){target.Extension}");
                    Write(path, contacts, target);
                    paths.Add(path);
                }
                return paths;
            });
            // With several files, the first one written is the one the "show last export" command
            // opens.
            LastExportPath = written[0];
            HasUnsavedChanges = false;
            MarkSaved();
            ShowSuccess($"Saved {FileRow.Count(written.Count, "file", "files")} with {FileRow.Count(parts.Sum(p => p.Contacts.Count), "contact", "contacts")} to {folder}.");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            ShowProblem("The file could not be saved: " + error.Message);
        }
        finally
        {
            // Runs on every exit, including the early returns after a cancelled picker, so the
            // busy state never sticks.
            IsBusy = false;
            BusyText = string.Empty;
        }
    }

    /// <summary>Writes the file and, for vCard, reads it back: anything unreadable is reported.</summary>
    private string Write(string path, List<Contact> contacts, ExportTarget target)
    {
        switch (target.Format)
        {
            case ExportFormat.VCard:
                byte[] bytes = VCardWriter.WriteBytes(contacts, Options(target, IncludePhotos));
                File.WriteAllBytes(path, bytes);
                // The file is read back from disk rather than from the bytes in memory, so the
                // check covers what was actually written.
                List<Contact> back = VCardReader.Parse(File.ReadAllBytes(path), null, out _);
                // Only the number of contacts is compared: a read-back with the same count but
                // different content passes.
                if (back.Count != contacts.Count)
                {
                    LogProblem($"Export check: wrote {contacts.Count}, read back {back.Count} ({target.Key}).");
                    return $" Reading it back found {back.Count} contacts instead of {contacts.Count}; please tell BelviRa.";
                }
                return " It was read back and checked.";
            case ExportFormat.Excel:
                // Excel always uses the generic layout, whatever the target; CSV targets use their
                // own.
                ContactFile.SaveExcel(path, ContactTable.ToRows(contacts, TableLayout.Studio, Style, DefaultRegion));
                return string.Empty;
            default:
                ContactFile.SaveCsv(path, ContactTable.ToRows(contacts, Layout(target), Style, DefaultRegion), ',');
                return string.Empty;
        }
    }

    private static string LabelOf(ExportTarget target) => target.Format switch
    {
        ExportFormat.VCard => "vCard contacts",
        ExportFormat.Excel => "Excel workbook",
        _ => "CSV file",
    };

    [RelayCommand]
    private void ShowLastExport() { if (LastExportPath is not null) Services.Shell.ShowInFolder(LastExportPath); }

    /// <summary>The vCard text one contact would be saved as, to show as a QR code.</summary>
    public string QrText(Contact contact) => VCardWriter.WriteOne(contact, new(VCardVersion.V30)
    {
        IncludePhotos = false,
        IncludeExtras = false,
        Numbers = NumberStyle.International,
        DefaultRegion = DefaultRegion,
    });

    /// <summary>The part size as the box shows it.</summary>
    public string PartSizeText => ((int)PartSize).ToString("N0", CultureInfo.CurrentCulture);

    // -------------------------------------------------- Home: the next moves

    /// <summary>True when there is something to recommend.</summary>
    public bool HasNextSteps => NextSteps.Count > 0;

    // --------------------------------------------------------------- Guide

    /// <summary>The number on the Contacts card in the guide.</summary>
    public string ContactsBadge => HasContacts ? Compact(_contacts.Count) : string.Empty;

    /// <summary>How many problems there are to clean, on the guide card.</summary>
    public string CleanBadge => Stats is null || ProblemTotal <= 0 ? string.Empty : Compact(ProblemTotal);

    /// <summary>
    /// Below 10,000 the full number is shown with group separators; from there on it is shortened,
    /// for example 12,345 becomes "12.3k".
    /// </summary>
    private static string Compact(int n) => n < 10000 ? n.ToString("N0", CultureInfo.CurrentCulture) : (n / 1000.0).ToString("0.#", CultureInfo.CurrentCulture) + "k";

    /// <summary>Where a first-time user is now, 1 to 4.</summary>
    public int CurrentStep => !HasContacts ? 1 : Section switch
    {
        Section.Analysis => 2,
        Section.Clean => 3,
        Section.Export or Section.Cloud => 4,
        _ => 2,
    };

    /// <summary>The steps already done, as a bit mask.</summary>
    public int DoneSteps =>
        (HasContacts ? 1 : 0) |
        (HasContacts && _checked ? 2 : 0) |
        (HasContacts && Stats is not null && !HasProblems ? 4 : 0) |
        (HasContacts && _saved ? 8 : 0);

    /// <summary>Hidden on the two pages that are not part of the sequence.</summary>
    public bool ShowStepBar => Section is not (Section.Settings or Section.About);

    /// <summary>Whether the guided tour is shown. False once it is closed, then the guide stays.</summary>
    public bool ShowTour => !_tourDone;

    /// <summary>A named verdict for the list, shown under the number.</summary>
    public string HealthVerdict => Stats is null ? string.Empty : Verdict(Stats.Quality);

    /// <summary>The line under the health bar, saying what is left to do.</summary>
    public string HealthLine => Stats is null ? string.Empty
        : HasProblems
            ? (!HasFixable || Stats.QualityAfterFixes <= Stats.Quality ? "What is left needs your eyes: the cards on the right show where to look." : $"One click takes it from {Stats.Quality} to {Stats.QualityAfterFixes}. Undo takes it back.")
            : "Nothing left to fix. Save the list to put it on a phone, or keep a copy in your cloud.";

    /// <summary>Re-reads everything the guide draws from.</summary>
    private void StepStateChanged()
    {
        foreach (string property in new[] { nameof(CurrentStep), nameof(DoneSteps), nameof(ShowStepBar), nameof(HealthVerdict), nameof(HealthLine), nameof(HomeHealthLine), nameof(HomeCanFix), nameof(ContactsBadge), nameof(CleanBadge), nameof(DashboardTitle) })
        {
            OnPropertyChanged(property);
        }
    }

    [RelayCommand]
    private void GoStep(int step) => Section = step switch { 1 => Section.Home, 2 => Section.Analysis, 3 => Section.Clean, _ => Section.Export };

    /// <summary>Closes the guided tour and keeps the step guide on the Home page instead.</summary>
    [RelayCommand]
    private void FinishTour()
    {
        _tourDone = true;
        OnPropertyChanged(nameof(ShowTour));
        SaveSettings();
    }

    /// <summary>Opens the guided tour again, from the Home page.</summary>
    [RelayCommand]
    private void ShowTourAgain()
    {
        _tourDone = false;
        OnPropertyChanged(nameof(ShowTour));
        SaveSettings();
        TourRequested?.Invoke();
    }

    /// <summary>Raised to open the tour again. The page handles it, because the overlay lives there.</summary>
    public event Action? TourRequested;

    /// <summary>Adds the region's calling code to the numbers that lack one.</summary>
    [RelayCommand]
    private void AddCountryCodes()
    {
        ProblemCard? card = ProblemCards.FirstOrDefault(p => p.Kind == ProblemKind.MissingCountryCode);
        if (card is not null) ApplyFixCommand.Execute(card);
    }

    /// <summary>Opens one group of contacts by name, so the user can look at them one by one.</summary>
    [RelayCommand]
    private void ShowFilter(object? filter)
    {
        if (filter is ContactFilter value) { ShowFiltered(value); return; }
        if (filter is string text && Enum.TryParse(text, out ContactFilter parsed)) ShowFiltered(parsed);
    }

    /// <summary>A welcoming line above the contacts: names how many there are.</summary>
    public string DashboardTitle => Files.Count > 1 ? FileRow.Count(_contacts.Count, "contact", "contacts") + " from " + FileRow.Count(Files.Count, "file", "files") : FileRow.Count(_contacts.Count, "contact", "contacts");

    /// <summary>
    /// Works out the moves to recommend from the current list. Shown on Home.
    /// The most user-visible fixes first, and only when they actually apply.
    /// </summary>
    private void RebuildNextSteps()
    {
        NextSteps.Clear();

        // On a filtered page they must be about the contacts on that page: "Add the country
        // code" next to one contact's card is a dead end.
        if (!HasContacts || Stats is null) { OnPropertyChanged(nameof(HasNextSteps)); return; }
        var steps = new List<NextStep>();

        if (IsHomeScoped)
        {
            BuildScopedSteps(steps);
            // A search-scoped Home shows at most three scoped steps and skips the whole-list steps
            // below.
            foreach (NextStep step in steps.Take(3)) NextSteps.Add(step);
            OnPropertyChanged(nameof(HasNextSteps));
            return;
        }

        // Only sure groups count, less any the user marked as not the same person.
        List<DuplicateGroup> sure = _duplicates.Where(g => g.Sure && !_notSame.Contains(Key(g))).ToList();
        if (sure.Count > 0)
        {
            // Each group keeps one entry, so a group of 3 removes 2.
            int removed = sure.Sum(g => g.Members.Count - 1);
            steps.Add(new NextStep("\uE8C8", "Merge " + FileRow.Count(sure.Count, "duplicate", "duplicates"),
                "The same person saved more than once. " + FileRow.Count(removed, "entry goes", "entries go") + "; every number and email stays.",
                "Merge them", MergeAllSureCommand, "indigo"));
        }

        if (Stats.MissingCountryCode > 0)
        {
            steps.Add(new NextStep("\uE774", "Add the country code to " + FileRow.Count(Stats.MissingCountryCode, "number", "numbers"),
                "Then they work from abroad and in WhatsApp. They are read as " + RegionName + " numbers.",
                "Add it", AddCountryCodesCommand, "green"));
        }

        if (Stats.InvalidNumbers > 0)
        {
            steps.Add(new NextStep("\uE7BA", "Check " + FileRow.Count(Stats.InvalidNumbers, "number", "numbers") + " that cannot be dialled",
                "Too short, too long or mistyped. See them and correct or delete them.",
                "Show them", ShowFilterCommand, "maroon", ContactFilter.Invalid));
        }

        if (Stats.NoName + Stats.LostNames > 0)
        {
            steps.Add(new NextStep("\uE8D4", "Name " + FileRow.Count(Stats.NoName + Stats.LostNames, "contact", "contacts"),
                "A number without a name is hard to find on a phone.",
                "Show them", ShowFilterCommand, "indigo", ContactFilter.NoName));
        }

        // Always added, so while fewer than three fixes apply, saving is offered; the cloud step
        // can only show when at most one fix applies.
        steps.Add(new NextStep("\uE74E", "Save the clean list",
            "For Samsung, iPhone, Google, Outlook or Excel. A new file, checked after saving.",
            "Save", GoExportCommand, "green"));

        if (!_saved || !IsCloudSignedIn)
        {
            steps.Add(new NextStep("\uE753", "Keep a safe copy in your cloud",
                "Encrypted on this PC with your password: no one else can read it, not even BelviRa.",
                IsCloudSignedIn ? "Save to my cloud" : "Set it up",
                IsCloudSignedIn ? SaveToCloudCommand : GoCloudCommand, "indigo"));
        }

        // Only the first three steps are shown, in the order added: the most visible fixes first.
        foreach (NextStep step in steps.Take(3)) NextSteps.Add(step);
        OnPropertyChanged(nameof(HasNextSteps));
    }

    /// <summary>Counts the list as checked once it has been looked at on the Contacts or Analysis page.</summary>
    private void MarkChecked()
    {
        // Only set while on the Contacts or Analysis page, and never cleared here once set.
        if (!_checked && HasContacts && Section is (Section.Contacts or Section.Analysis)) _checked = true;
    }

    /// <summary>Records that the list was saved and refreshes the guide and the next moves.</summary>
    internal void MarkSaved()
    {
        _saved = true;
        StepStateChanged();
        RebuildNextSteps();
    }

    // ------------------------------------------- Home: the search box, and what it shows below the count

    [ObservableProperty] public partial string HomeQuery { get; set; } = string.Empty;
    /// <summary>
    /// Can hold fewer rows than HomeMatchCount; HomeHasMore tells the two apart.
    /// </summary>
    [ObservableProperty] public partial IReadOnlyList<ContactRow> HomeResults { get; set; } = [];
    [ObservableProperty] public partial int HomeMatchCount { get; set; }

    /// <summary>True while the box holds something to search for.</summary>
    public bool HasHomeQuery => HomeQuery.Trim().Length > 0;

    /// <summary>True when nothing in the list contains what was typed.</summary>
    public bool HomeNoMatch => HasHomeQuery && HomeMatchCount == 0;

    /// <summary>True when there is at least one result to show.</summary>
    public bool HomeHasMatches => HomeMatchCount > 0;

    /// <summary>True when there are more results than fit on Home: say how many, then offer the rest.</summary>
    public bool HomeHasMore => HomeMatchCount > HomeResults.Count;

    /// <summary>True while the search belongs to the Home page and the list shown is what it found.</summary>
    public bool IsHomeScoped => _homeStats is not null;

    /// <summary>
    /// The dashboard is shown when there are contacts and the search is not the thing standing
    /// empty.
    /// </summary>
    public bool ShowHomeDashboard => HasContacts && !HomeNoMatch;

    private string Query => HomeQuery.Trim();
    private string ScopeCountText => FileRow.Count(_scopeContacts.Count, "contact", "contacts");

    /// <summary>What to type in the search box, named by how much there is to search.</summary>
    public string HomeSearchHint => "Search " + FileRow.Count(_contacts.Count, "contact", "contacts") + ": a name, number, email or group";

    /// <summary>The line above the results: how many matched, and how much the box is showing.</summary>
    public string HomeResultsLine
    {
        get
        {
            return HomeMatchCount switch
            {
                0 => "Nothing matches “" + Query + "”",
                1 => "The one match",
                _ => !HomeHasMore
                    ? "All " + HomeMatchCount.ToString("N0", CultureInfo.CurrentCulture) + " matches"
                    : $"The best {HomeResults.Count} of {HomeMatchCount.ToString("N0", CultureInfo.CurrentCulture)}",
            };
        }
    }

    /// <summary>The button that opens the Contacts page with the same search already applied.</summary>
    public string HomeShowAllText => "Show all " + HomeMatchCount.ToString("N0", CultureInfo.CurrentCulture) + " in Contacts";

    /// <summary>
    /// The numbers the dashboard should read: the match's own while searching, the whole list's
    /// otherwise.
    /// </summary>
    private ContactStats? ShownStats => _homeStats ?? Stats;

    /// <summary>
    /// Above the three tiles: what the dashboard below it is about.
    /// </summary>
    public string HomeEyebrow => IsHomeScoped ? "YOUR SEARCH" : "YOUR CONTACTS";

    /// <summary>
    /// The verb agrees with the count: one contact "matches", several "match".
    /// </summary>
    public string HomeTitle => IsHomeScoped
        ? $"{ScopeCountText} {(_scopeContacts.Count == 1 ? "matches" : "match")} “{_scopeQuery}”"
        : DashboardTitle;

    public string HomeSubtitle => IsHomeScoped
        ? "Everything below is about these " + _scopeContacts.Count.ToString("N0", CultureInfo.CurrentCulture) + " only: the health, the figures and every button. Clear the search to see the whole list again."
        : "Here is how they look, and what to do next. Every change can be undone.";
    /// <summary>
    /// Quality is read as 0 to 100 and turned into a 0 to 1 fraction for the bar; with no stats the
    /// bar is empty.
    /// </summary>
    public double HomeQualityFraction => (ShownStats?.Quality ?? 0) / 100.0;
    public double HomeQualityAfterFraction => (ShownStats?.QualityAfterFixes ?? 0) / 100.0;
}
