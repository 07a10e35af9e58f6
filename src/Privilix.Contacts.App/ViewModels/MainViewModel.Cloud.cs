/*
 * Handles the duplicate and fix-everything commands, the Snapshot chart rows and quality figures,
 * and the encrypted cloud screen of the main view model. Commands that edit the contact list push
 * an undo step first, change `_contacts`, then call `Changed` or `Reanalyse`. Many properties here
 * are computed, with no notification of their own, so `RebuildCharts` and `NotifyCloud` raise them
 * by name whenever the state behind them moves. Cloud commands hand their work to `RunCloudAsync`
 * with a busy message, and most finish with `LoadCloudListAsync` so the version list and usage
 * text match the server. `CloudMode` picks the form: 0 signs in, 1 creates a cloud, 2 recovers
 * with the recovery key.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Privilix.Contacts.Analysis;
using Privilix.Contacts.Cleaning;
using Privilix.Contacts.Cloud;
using Privilix.Contacts.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Privilix.Contacts.Files;
using Privilix.Contacts.Model;

namespace Privilix.Contacts.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    [RelayCommand]
    private void MergeOne(DuplicateCard card)
    {
        if (card == null) return;
        // The undo step is pushed before `ApplyMerge` edits `_contacts`, so Undo returns the list
        // to how it was before the merge.
        PushUndo("merge " + card.Title);
        Fixes.ApplyMerge(_contacts, card.Group);
        Changed();
        ShowSuccess($"{card.Title}: {card.Group.Members.Count} entries became one.");
    }

    [RelayCommand]
    private void NotSame(DuplicateCard card)
    {
        if (card == null) return;
        // The group's key is recorded in `_notSame` before its card leaves the list;
        // `RebuildClean` then refreshes the clean-up view.
        _notSame.Add(Key(card.Group));
        DuplicateCards.Remove(card);
        RebuildClean();
    }

    [RelayCommand]
    private void FixEverything()
    {
        // Returns without pushing an undo step when there is nothing to fix.
        if (!HasProblems) return;
        // One undo step covers all four passes below, which is why the message can promise that
        // Undo takes it all back at once.
        PushUndo("fix everything");
        var merged = 0;
        // Only the groups from `SureGroups` are merged here, and `merged` counts groups, not
        // contacts.
        foreach (var g in SureGroups()) { Fixes.ApplyMerge(_contacts, g); merged++; }
        // Each pass returns how many items it changed, and those counts feed the summary message.
        int code = Fixes.AddCountryCode(_contacts, DefaultRegion);
        int dupes = Fixes.RemoveRepeatedNumbers(_contacts, DefaultRegion);
        int empties = Fixes.RemoveEmpty(_contacts);
        Changed();
        var says = new List<string>();
        // Only non-zero counts get a phrase. For example, 2 merges and 3 repeated numbers give "2
        // groups merged, 3 repeated numbers removed", assuming `FileRow.Count` joins the number
        // and the right word.
        if (merged > 0) says.Add(FileRow.Count(merged, "group", "groups") + " merged");
        if (code > 0) says.Add(FileRow.Count(code, "country code", "country codes") + " added");
        if (dupes > 0) says.Add(FileRow.Count(dupes, "repeated number", "repeated numbers") + " removed");
        if (empties > 0) says.Add(FileRow.Count(empties, "empty contact", "empty contacts") + " removed");
        ShowSuccess(says.Count == 0 ? "Nothing had a fix to apply; what is left needs your eye." : string.Join(", ", says) + ". Undo takes it all back in one step.");
    }

    public bool HasCarriers => CarrierRows.Count > 0;

    // Whether the groups chart has anything to show: a lone "(no group)" row
    // does not count.
    public bool HasGroups => GroupRows.Count > 1
        || (GroupRows.Count == 1 && GroupRows[0].Name != "(no group)");

    /// <summary>
    /// The score is read as 0 to 100. A score of 82 gives 0.82, and a missing `Stats` gives 0.
    /// </summary>
    public double QualityFraction => (Stats?.Quality ?? 0) / 100.0;
    public double QualityAfterFraction => (Stats?.QualityAfterFixes ?? 0) / 100.0;
    public string QualityText => Stats?.Quality.ToString(CultureInfo.CurrentCulture) ?? "–";
    public string QualityAfterText =>
        Stats is { } s ? $"{s.QualityAfterFixes} after the fixes" : string.Empty;

    /// <summary>A plain-words verdict on the quality score.</summary>
    public string QualityVerdict =>
        Stats is not { } s ? string.Empty :
        s.Quality >= 90 ? "In very good shape" :
        s.Quality >= 75 ? "Good, with a little to tidy" :
        s.Quality >= 55 ? "Worth a clean-up" : "Needs a clean-up";

    /// <summary>
    /// The pattern needs `Numbers` to be non-zero, so there is never a division by zero. For
    /// example, 45 valid of 60 gives 0.75, formatted as a whole percent in the current culture.
    /// </summary>
    public string ValidShare => Stats is { Numbers: not 0 } s
        ? ((double)s.ValidNumbers / s.Numbers).ToString("P0", CultureInfo.CurrentCulture) : "–";

    // The Snapshot chart rows, rebuilt with the report. Showing at most `max`
    // rows keeps a country with dozens of carriers from turning the panel
    // into a wall; the rest fold into one "N more" row so no number is
    // hidden, only redistributed.
    private void RebuildCharts()
    {
        // Kinds show at most 6 rows; the other charts show 8.
        Fill(CountryRows, Stats?.ByCountry, 8, "XgIndigoBrush");
        Fill(KindRows, Stats?.ByKind, 6, "XgGreenBrush");
        Fill(CarrierRows, Stats?.ByCarrier, 8, "XgIndigoBrush");
        Fill(GroupRows, Stats?.ByGroup, 8, "XgMaroonBrush");
        // These properties are computed from `Stats`, so they raise no change of their own. A new
        // `Stats`-based property must have its name added to this list, or the UI will not refresh
        // it.
        foreach (var name in new[] { "HasCarriers", "HasGroups",
            "QualityFraction", "QualityAfterFraction", "QualityText",
            "QualityAfterText", "QualityVerdict", "ValidShare" })
            OnPropertyChanged(name);
    }

    private static void Fill(ObservableCollection<SliceRow> target,
        IReadOnlyList<Slice>? slices, int max, string ink)
    {
        // Cleared first, so a null or empty slice list leaves the chart empty.
        target.Clear();
        if (slices == null || slices.Count == 0) return;

        // The first `max` slices keep their input order. For example, 11 slices with `max` 8 show
        // 8 rows plus a "3 more" row that sums the count and share of the other three.
        var shown = slices.Take(max).ToList();
        var rest = slices.Skip(max).ToList();
        if (rest.Count > 0)
            shown.Add(new Slice(
                $"{rest.Count} more",
                rest.Sum(r => r.Count), rest.Sum(r => r.Share)));

        // Bar lengths are scaled to the largest shown count, so the longest row is 1.0. Counts 40
        // and 10 give 1.0 and 0.25. The "N more" row can itself be the largest. `Math.Max(1, …)`
        // keeps an all-zero chart from dividing by zero.
        var peak = Math.Max(1, shown.Max(s => s.Count));
        foreach (var s in shown)
            target.Add(new SliceRow(s.Name, s.Count, s.Share,
                (double)s.Count / peak, ink));
    }

    /// <summary>
    /// These read live from `CloudStore.Client`, so the UI only sees a sign-in change after
    /// `NotifyCloud` raises them.
    /// </summary>
    public bool IsCloudSignedIn => CloudStore.Client.IsSignedIn;
    public bool IsCloudSignedOut => !IsCloudSignedIn;
    public string CloudAccount => CloudStore.Client.Email;
    public bool HasCloudVersions => CloudVersions.Count > 0;
    public bool ShowCloudRecoveryKey => CloudRecoveryKey.Length > 0;
    public bool HasCloudProblem => CloudProblem.Length > 0;
    public bool IsCloudSignIn => CloudMode == 0;
    public bool IsCloudCreate => CloudMode == 1;
    public bool IsCloudRecover => CloudMode == 2;
    public bool ShowCloudNewPassword => CloudMode is 1 or 2;
    /// <summary>
    /// The strength check runs once for the level and again for the text.
    /// </summary>
    public int CloudStrength => VaultCrypto.Strength(CloudPassword).Level;
    public string CloudStrengthText => CloudPassword.Length == 0
        ? "Recommended: 12 characters or more, mixing words, numbers and a symbol."
        : VaultCrypto.Strength(CloudPassword).Text;
    public string CloudNavDetail => !IsCloudSignedIn
        ? "Private, encrypted copies"
        : LastCloudSave.Length > 0 ? LastCloudSave : "Signed in";
    public string CloudSaveButtonText => HasContacts
        ? "Save " + FileRow.Count(_contacts.Count, "contact", "contacts")
        : "Open contacts to save them";

    [RelayCommand] private void GoCloud()
    {
        Section = Section.Cloud;
        // The version list is fetched only when signed in and still empty. The task is not
        // awaited.
        if (IsCloudSignedIn && CloudVersions.Count == 0) _ = RefreshCloudAsync();
    }

    [RelayCommand]
    private void SetCloudMode(string mode) =>
        CloudMode = int.Parse(mode, CultureInfo.InvariantCulture);

    /// <summary>Restores a remembered cloud sign-in and reads its list of
    /// saved versions.</summary>
    public void RestoreCloud()
    {
        // When there is no remembered sign-in, nothing changes and the signed-out state stays.
        if (!CloudStore.Restore()) return;
        NotifyCloud();
        _ = RefreshCloudAsync();
    }

    private void NotifyCloud()
    {
        foreach (var name in new[] { nameof(IsCloudSignedIn), nameof(IsCloudSignedOut),
            nameof(CloudAccount), nameof(CloudNavDetail), nameof(HasCloudVersions),
            nameof(CloudSaveButtonText) })
            OnPropertyChanged(name);
    }

    /// <summary>Checks a new password: a weak one gets a help line, and the
    /// two typed copies must match.</summary>
    private string? CheckNewPassword()
    {
        var strength = VaultCrypto.Strength(CloudPassword);
        // Below level 2 the password is refused, and the strength text is added to the help line.
        if (strength.Level < 2)
            return "Choose a stronger password: 12 characters or more works best. "
                + strength.Text;
        // A null return means the password passed both checks.
        return CloudPassword != CloudPasswordAgain
            ? "The two passwords are not the same." : null;
    }

    [RelayCommand]
    private async Task CloudSubmitAsync()
    {
        // Cleared first, so an old message does not linger after a corrected submit.
        CloudProblem = string.Empty;
        // A loose check: the address must contain '@' and be at least 5 characters long once
        // trimmed.
        if (!CloudEmail.Contains('@') || CloudEmail.Trim().Length < 5)
        {
            CloudProblem = "Type your email address.";
            return;
        }
        // Recover mode skips this check; its new password goes through `CheckNewPassword` just
        // below.
        if (CloudMode != 2 && CloudPassword.Length == 0)
        {
            CloudProblem = "Type your password.";
            return;
        }
        // Create and recover both set a new password, so strength and match are checked. Sign-in
        // only needs a password that is not empty.
        if (CloudMode is 1 or 2)
        {
            var weak = CheckNewPassword();
            if (weak != null) { CloudProblem = weak; return; }
        }

        var busy = CloudMode switch
        {
            1 => "Creating your cloud…",
            2 => "Opening your cloud with the recovery key…",
            _ => "Signing in…",
        };
        await RunCloudAsync(busy, async () =>
        {
            switch (CloudMode)
            {
                case 1:
                    // The returned recovery key stays in `CloudRecoveryKey` until
                    // `CloudRecoveryKeySaved` clears it.
                    CloudRecoveryKey = await CloudStore.Client.CreateAsync(
                        CloudEmail, CloudPassword, CancellationToken.None);
                    ShowSuccess("Your cloud is ready. Write down the recovery key now: it is shown only this once.");
                    break;
                case 2:
                    await CloudStore.Client.RecoverAsync(CloudEmail,
                        CloudRecoveryInput, CloudPassword, CancellationToken.None);
                    ShowSuccess("Your new password is set, and you are signed in.");
                    break;
                default:
                    await CloudStore.Client.SignInAsync(CloudEmail, CloudPassword, CancellationToken.None);
                    ShowSuccess("Signed in to your cloud as " + CloudStore.Client.Email + ".");
                    break;
            }
            // The typed secrets are cleared only on success. If a client call throws, these lines
            // are skipped and the fields keep what was typed.
            CloudPassword = string.Empty;
            CloudPasswordAgain = string.Empty;
            CloudRecoveryInput = string.Empty;
            // The sign-in is remembered before the properties are raised and the list loads, so a
            // later `RestoreCloud` can find it.
            CloudStore.Remember();
            NotifyCloud();
            await LoadCloudListAsync();
        });
    }

    /// <summary>Called once the user confirms they wrote down the recovery
    /// key; after this it can only leave the screen, never come back.</summary>
    [RelayCommand]
    private void CloudRecoveryKeySaved() => CloudRecoveryKey = string.Empty;

    [RelayCommand]
    private void CopyCloudRecoveryKey()
    {
        // The copied text names the account's email before the key.
        var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
        package.SetText("BelviRa Contacts Studio recovery key for "
            + CloudStore.Client.Email + ": " + CloudRecoveryKey);
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
        ShowInfo("The recovery key is copied. Paste it somewhere safe that is not on this PC, or print it.");
    }

    [RelayCommand]
    private async Task RefreshCloudAsync() =>
        await RunCloudAsync("Reading your cloud…", LoadCloudListAsync);

    private async Task LoadCloudListAsync()
    {
        var listing = await CloudStore.Client.ListAsync(CancellationToken.None);
        // The list is cleared and refilled from the listing, so deleted versions disappear.
        CloudVersions.Clear();
        foreach (var entry in listing.Versions) CloudVersions.Add(new CloudRow(entry));
        // Capped at 1 when usage passes the quota, and 0 when the quota is 0. For example, 30 used
        // of 100 gives 0.3.
        CloudUsedFraction = listing.Quota > 0
            ? Math.Min(1, (double)listing.Used / listing.Quota) : 0;
        CloudUsedText = $"{Bytes(listing.Used)} of {Bytes(listing.Quota)} used · "
            + FileRow.Count(listing.Versions.Count, "version", "versions")
            + $" of {listing.MaxVersions} kept";
        // The first listed version is taken as the newest. It is only used when `LastCloudSave` is
        // empty, so a save made in this session is not overwritten.
        if (listing.Versions.FirstOrDefault() is { } newest && LastCloudSave.Length == 0)
            LastCloudSave = "Last saved " + new CloudRow(newest).When;
        OnPropertyChanged(nameof(HasCloudVersions));
    }

    /// <summary>Backs the open contacts up to the cloud, encrypted on this
    /// PC first.</summary>
    [RelayCommand]
    private async Task SaveToCloudAsync()
    {
        if (!HasContacts)
        {
            ShowInfo("Open your contacts first; then they can be saved to your cloud.");
            return;
        }
        // When signed out, the user is moved to the cloud section so they can sign in.
        if (!IsCloudSignedIn)
        {
            Section = Section.Cloud;
            ShowInfo("Sign in to your cloud, or create it, first. It takes a minute.");
            return;
        }
        var label = CloudLabel.Trim();
        // The summary is built from the current state: the contact count, the total phone numbers,
        // the quality (or 0), the file names, the app version, the machine name and the trimmed
        // label.
        var summary = new CloudSummary(_contacts.Count,
            _contacts.Sum(c => c.Phones.Count), Stats?.Quality ?? 0,
            [.. Files.Select(f => f.Name)], Updater.Current.ToString(),
            Environment.MachineName, label);
        await RunCloudAsync("Encrypting and saving…", async () =>
        {
            // The list is copied, so the contacts sent and the count in the message do not change
            // if `_contacts` changes during the await.
            var contacts = _contacts.ToList();
            var entry = await CloudStore.Client.SaveAsync(
                contacts, summary, new Progress<double>(p => CloudProgress = p), CancellationToken.None);

            // Set before the list reloads, so the empty check in `LoadCloudListAsync` does not
            // replace it with an older entry.
            LastCloudSave = "Last saved " + new CloudRow(entry).When;
            CloudLabel = string.Empty;
            await LoadCloudListAsync();

            ShowSuccess("Saved to your cloud and checked: " + FileRow.Count(contacts.Count, "contact", "contacts") + ", encrypted on this PC.");
            MarkSaved();
            CloudSavedAnimation?.Invoke();
        });
    }

    /// <summary>Lets the UI play the "my contacts are safe now" signature
    /// animation once a cloud save finishes.</summary>
    public Action? CloudSavedAnimation { get; set; }

    [RelayCommand]
    private async Task OpenFromCloudAsync(CloudRow? row)
    {
        if (row == null) return;
        // The question is asked only when there are unsaved changes and a confirm callback is set.
        // Declining stops the command; without a callback, it goes ahead.
        if (HasUnsavedChanges && ConfirmAsync is not null
            && !await ConfirmAsync("Add these contacts to the open list?",
            "The saved version joins the contacts open now. Changes not yet exported stay; Undo takes this back.",
            "Add them")) return;
        await RunCloudAsync("Downloading and decrypting…", async () =>
        {
            var contacts = await CloudStore.Client.OpenAsync(
                row.Entry.Id, new Progress<double>(p => CloudProgress = p), CancellationToken.None);

            // The version title becomes a file-like name, with ':' turned to '.' and '/' turned to
            // '-'. For example, "Backup 10:30" gives "My cloud · Backup 10.30.vcf".
            var name = ("My cloud · " + row.Title + ".vcf").Replace(':', '.').Replace('/', '-');
            foreach (var contact in contacts)
            {
                // The index and version of each origin are kept; only the source name changes to
                // the cloud name.
                contact.Origin = new ContactOrigin(name, contact.Origin.Index, contact.Origin.Version);
            }

            // The undo step is pushed after the download, so a failed download leaves no undo step
            // behind.
            PushUndo("open " + row.Title + " from your cloud");
            // The version appears as a vCard file row whose size is the saved entry's size.
            Files.Add(new FileRow(new LoadResult { Path = name, Kind = FileKind.VCard, Contacts = contacts, Bytes = row.Entry.Size }, null));
            _contacts.AddRange(contacts);
            OnFilesChanged();
            Reanalyse();

            ShowSuccess("Opened " + FileRow.Count(contacts.Count, "contact", "contacts") + " from your cloud.");
            Section = Section.Home;
        });
    }

    [RelayCommand]
    private async Task DeleteCloudVersionAsync(CloudRow? row)
    {
        // A null row or a declined confirm stops here. With no confirm callback set, the delete
        // happens at once.
        if (row == null
            || (ConfirmAsync is not null && !await ConfirmAsync(
                "Delete this saved version?",
                row.Title + " (" + row.Detail + ") is deleted from your cloud for good. Other versions stay.",
                "Delete it"))) return;
        await RunCloudAsync("Deleting…", async () =>
        {
            await CloudStore.Client.DeleteVersionAsync(row.Entry.Id, CancellationToken.None);
            // The list is reloaded so the deleted version and the usage figures update.
            await LoadCloudListAsync();
            ShowInfo("That version was deleted from your cloud.");
        });
    }
}
