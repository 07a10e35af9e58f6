/*
 * Backs a settings panel: exposes the view model and helpers for markup bindings, staggers the
 * body's entrance, and opens the data folder, the originals folder or the system display settings.
 */
using Privilix.Contacts.App.Services;
using Privilix.Contacts.App.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.System;

namespace Privilix.Contacts.App.Views;

public sealed partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }

    public MainViewModel ViewModel => App.ViewModel;

    // Each choice carries a line that explains the value the product recommends for it.
    public static string RecommendedUpdates() => MainViewModel.RecommendedUpdatesText;

    public static string RecommendedErrorReports() => MainViewModel.RecommendedErrorReportsText;

    /// <summary>
    /// Inverts a flag so markup can bind to the opposite of a view model value.
    /// </summary>
    public static bool Not(bool value) => !value;

    public void PlayEntrance() => Motion.Stagger(Body, 70);

    private void OnOpenLogs(object sender, RoutedEventArgs e)
    {
        // Creating first gives the shell a real folder to open; CreateDirectory does nothing if it
        // already exists.
        Directory.CreateDirectory(MainViewModel.DataFolder);
        Shell.Open(MainViewModel.DataFolder);
    }

    private void OnOpenOriginals(object sender, RoutedEventArgs e)
    {
        Directory.CreateDirectory(MainViewModel.OriginalsFolder);
        Shell.Open(MainViewModel.OriginalsFolder);
    }

    /// <summary>
    /// The launch result is not checked.
    /// </summary>
    private async void OnTextSize(object sender, RoutedEventArgs e) =>
        await Launcher.LaunchUriAsync(new Uri("ms-settings:easeofaccess-display"));
}
