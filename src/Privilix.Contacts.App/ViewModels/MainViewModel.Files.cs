using Privilix.Contacts.App.Services;
using Privilix.Contacts.Convert;
using Privilix.Contacts.Files;
using Privilix.Contacts.Model;
using Privilix.Contacts.Phones;
using CommunityToolkit.Mvvm.Input;

namespace Privilix.Contacts.App.ViewModels;

/// <summary>Opening and closing files.</summary>
public sealed partial class MainViewModel
{
    /// <summary>Asks which field each column of a spreadsheet holds: file name, rows, the guess; null on Cancel.</summary>
    public Func<string, List<string[]>, List<Field>, Task<IReadOnlyList<Field>?>>? MapColumnsAsync { get; set; }

    [RelayCommand]
    private async Task OpenFilesAsync()
    {
        var paths = await Shell.PickOpenAsync();
        if (paths.Count > 0) await OpenPathsAsync(paths);
    }

    /// <summary>
    /// Loads each file, keeps its original, adds its contacts and analyses them again. A file that
    /// fails is named, and the others still open.
    /// </summary>
    public async Task OpenPathsAsync(IReadOnlyList<string> paths)
    {
        var opened = new List<FileRow>();
        var failed = new List<string>();
        IsBusy = true;
        try
        {
            foreach (var path in paths)
            {
                var name = Path.GetFileName(path);
                BusyText = "Reading " + name + "…";
                LoadResult result;
                string kept;
                try
                {
                    result = await Task.Run(() => ContactFile.Load(path));
                    kept = await Task.Run(() => ContactFile.KeepOriginal(path, OriginalsFolder));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
                {
                    failed.Add(name + ": " + ex.Message);
                    continue;
                }

                // A spreadsheet whose header names nothing the studio knows: the user says what each column is.
                if (result.Contacts.Count == 0 && result.Table is { Count: > 1 } table)
                {
                    var mapping = MapColumnsAsync is null ? null : await MapColumnsAsync(name, table, result.SuggestedMapping!);
                    if (mapping is null)
                    {
                        failed.Add(name + ": no column was chosen");
                        continue;
                    }
                    var contacts = ContactTable.FromRows(table, mapping, firstRowIsHeader: true);
                    for (var i = 0; i < contacts.Count; i++) contacts[i].Origin = new ContactOrigin(name, i, VCardVersion.Unknown);
                    result = new LoadResult
                    {
                        Path = result.Path, Kind = result.Kind, Contacts = contacts, Table = table,
                        SuggestedMapping = [.. mapping], Bytes = result.Bytes,
                    };
                }
                opened.Add(new FileRow(result, kept));
            }
        }
        finally
        {
            IsBusy = false;
            BusyText = string.Empty;
        }

        if (opened.Count > 0)
        {
            PushUndo("open " + FileRow.Count(opened.Count, "file", "files"));
            foreach (var row in opened)
            {
                Files.Add(row);
                _contacts.AddRange(row.Result.Contacts);
            }
            await OfferRegionAsync();
            OnFilesChanged();
            Reanalyse();
            Section = Section.Home;
        }

        if (failed.Count > 0)
            ShowProblem((failed.Count == paths.Count ? "Nothing could be opened. " : string.Empty) + string.Join(" ", failed));
        else if (opened.Count > 0)
            ShowSuccess("Opened " + FileRow.Count(opened.Sum(r => r.Result.Contacts.Count), "contact", "contacts")
                + " from " + FileRow.Count(opened.Count, "file", "files") + ". The originals are kept untouched.");
    }

    /// <summary>
    /// Offers the region the file's international numbers point to, once, while the user has not
    /// chosen one: it is how the numbers without a country code are read.
    /// </summary>
    private async Task OfferRegionAsync()
    {
        if (_regionChosen || _askingRegion || ConfirmAsync is null) return;
        // Read afresh: the files just added are not analysed yet.
        var suggestion = SuggestRegion();
        if (!suggestion.IsClear || suggestion.Region == DefaultRegion) return;
        var country = PhoneAnalyzer.CountryName(suggestion.Region);
        _askingRegion = true;
        try
        {
            if (await ConfirmAsync($"Read the numbers as {country} numbers?",
                    $"{FileRow.Count(suggestion.InRegion, "international number is", "international numbers are")} from {country}. "
                    + $"Numbers saved without a country code are then read as {country} numbers, not {RegionName} ones. Settings can change it later.",
                    "Use " + country))
                DefaultRegion = suggestion.Region;
            else
            {
                _regionChosen = true;
                SaveSettings();
            }
        }
        finally { _askingRegion = false; }
    }

    /// <summary>The open files changed: everything that names or counts them is read again.</summary>
    private void OnFilesChanged()
    {
        foreach (var name in new[] { nameof(HasFiles), nameof(HasContacts), nameof(DashboardTitle), nameof(RecommendedTargetText),
            nameof(CloudSaveButtonText), nameof(HomeSearchHint), nameof(ContactsBadge) })
            OnPropertyChanged(name);
        RefreshExport();
    }

    public bool IsVCard21File(FileRow file) => file.Result.Report?.MainVersion == VCardVersion.V21;

    /// <summary>
    /// Closes one file: its contacts still in the list leave with it; Undo brings them back. An edit
    /// or an undo puts copies in the list, which keep the file's own Origin and the Uid.
    /// </summary>
    [RelayCommand]
    private void CloseFile(FileRow? row)
    {
        if (row is null) return;
        var theirs = row.Result.Contacts.ToLookup(c => c.Uid);
        PushUndo("close " + row.Name);
        Files.Remove(row);
        _contacts.RemoveAll(c => theirs[c.Uid].Any(t => ReferenceEquals(t.Origin, c.Origin)));
        OnFilesChanged();
        Changed();
    }

    /// <summary>Closes every file and forgets the list, after asking when changes are not yet exported.</summary>
    [RelayCommand]
    private async Task CloseAllAsync()
    {
        if (HasUnsavedChanges && ConfirmAsync is { } confirm
            && !await confirm("Close every file?", "Changes not yet exported are lost. Your files on disk stay as they are.", "Close them"))
            return;
        Files.Clear();
        _contacts.Clear();
        _selected.Clear();
        _undo.Clear();
        OnUndoChanged();
        HasUnsavedChanges = false;
        OnFilesChanged();
        Reanalyse();
    }
}
