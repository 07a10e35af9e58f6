using Privilix.Contacts.App.Services;
using Privilix.Contacts.Cloud;
using Privilix.Contacts.Files;
using Privilix.Contacts.Model;
using Microsoft.UI.Xaml.Controls;

namespace Privilix.Contacts.App.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>Saves every contact to the user's cloud, then refreshes the list of saves.</summary>
    private async Task SaveToCloudAsync(CloudSummary summary)
    {
        // A snapshot is taken so the save does not see contacts added or removed while it uploads.
        var contacts = _contacts.ToList();
        var entry = await CloudStore.Client.SaveAsync(
            contacts, summary, new Progress<double>(p => CloudProgress = p), CancellationToken.None);

        LastCloudSave = "Last saved " + new CloudRow(entry).When;
        CloudLabel = string.Empty;
        await LoadCloudListAsync();

        ShowSuccess("Saved to your cloud and checked: " + FileRow.Count(contacts.Count, "contact", "contacts") + ", encrypted on this PC.");
        MarkSaved();
        CloudSavedAnimation?.Invoke();
    }

    /// <summary>Opens one cloud save as if it were a file, next to whatever is already open.</summary>
    private async Task OpenFromCloudAsync(CloudRow row)
    {
        var contacts = await CloudStore.Client.OpenAsync(
            row.Entry.Id, new Progress<double>(p => CloudProgress = p), CancellationToken.None);

        // Colons and slashes from the time in the title are swapped out so the name reads as a
        // plain file name.
        var name = ("My cloud · " + row.Title + ".vcf").Replace(':', '.').Replace('/', '-');
        foreach (var contact in contacts)
        {
            // Only the file name changes; each contact keeps its index and version from the save.
            contact.Origin = new ContactOrigin(name, contact.Origin.Index, contact.Origin.Version);
        }

        // Undo is pushed before anything changes, so undoing returns to the state before the open.
        PushUndo("open " + row.Title + " from your cloud");
        Files.Add(new FileRow(new LoadResult { Path = name, Kind = FileKind.VCard, Contacts = contacts, Bytes = row.Entry.Size }, null));
        _contacts.AddRange(contacts);
        OnFilesChanged();
        Reanalyse();

        ShowSuccess("Opened " + FileRow.Count(contacts.Count, "contact", "contacts") + " from your cloud.");
        Section = Section.Home;
    }

    /// <summary>Shows a notice; anything but an error closes itself after a few seconds.</summary>
    private void ShowNotice(string text, InfoBarSeverity severity)
    {
        _ui.TryEnqueue(() =>
        {
            InfoText = text;
            InfoSeverity = severity;
            // Closing first makes the bar reopen and show again even when it was already open.
            IsInfoOpen = false;
            IsInfoOpen = true;

            // Each notice gets a new number, so a timer only closes the notice it was started for.
            var version = ++_noticeVersion;
            if (severity != InfoBarSeverity.Error)
            {
                _ = CloseLaterAsync(version);
            }
        });

        async Task CloseLaterAsync(int version)
        {
            await Task.Delay(TimeSpan.FromSeconds(7));
            // A newer notice bumps the number, and this old timer then leaves it open.
            if (version == _noticeVersion)
            {
                IsInfoOpen = false;
            }
        }
    }

    /// <summary>Checks for a newer release now and then, for as long as the app runs.</summary>
    private async Task WatchForUpdatesAsync()
    {
        while (true)
        {
            if (CheckForUpdates)
            {
                // The setting is read on every pass, so switching it off stops checks without
                // ending the loop.
                await CheckUpdatesAsync(true);
            }

            await Task.Delay(CheckEvery);
        }
    }
}
