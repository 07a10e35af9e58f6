using System.Diagnostics;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Privilix.Contacts.App.Services;

/// <summary>The Windows pickers, tied to the app's window, and Explorer.</summary>
public static class Shell
{
    /// <summary>The contact files the app opens.</summary>
    public static readonly string[] OpenTypes = [".vcf", ".vcs", ".vcard", ".csv", ".tsv", ".txt", ".xlsx", ".xlsm"];

    /// <summary>The files chosen to open; empty when the picker is cancelled.</summary>
    public static async Task<IReadOnlyList<string>> PickOpenAsync()
    {
        var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
        foreach (var type in OpenTypes) picker.FileTypeFilter.Add(type);
        InitializeWithWindow.Initialize(picker, App.WindowHandle);
        var files = await picker.PickMultipleFilesAsync();
        return files is null ? [] : files.Select(f => f.Path).ToList();
    }

    /// <summary>Where to save a new file, suggested as <paramref name="name"/>; null when cancelled.</summary>
    public static async Task<string?> PickSaveAsync(string name, string label, string extension)
    {
        var picker = new FileSavePicker
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
            SuggestedFileName = Path.GetFileNameWithoutExtension(name),
        };
        picker.FileTypeChoices.Add(label, [extension]);
        InitializeWithWindow.Initialize(picker, App.WindowHandle);
        return (await picker.PickSaveFileAsync())?.Path;
    }

    /// <summary>A folder to save several files in; null when cancelled.</summary>
    public static async Task<string?> PickFolderAsync()
    {
        var picker = new FolderPicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
        picker.FileTypeFilter.Add("*");
        InitializeWithWindow.Initialize(picker, App.WindowHandle);
        return (await picker.PickSingleFolderAsync())?.Path;
    }

    /// <summary>Opens Explorer on the file's folder with the file selected.</summary>
    public static void ShowInFolder(string path) =>
        Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true })?.Dispose();

    /// <summary>Opens a file or folder as Windows would on a double click.</summary>
    public static void Open(string path) =>
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
}
