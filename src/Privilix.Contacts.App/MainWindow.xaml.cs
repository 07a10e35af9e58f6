/*
 * Joins the shared view model to the window's UI. It gives the view model delegates that open
 * dialogs on this window's XamlRoot. It follows the view model's Section property to swap the page
 * shown, and it adds Ctrl+F and start-up and close work. Pages are made on the first visit to a
 * section and kept in _pages, so each later visit shows the same instance. Each switch also marks
 * the matching sidebar button and plays the page's entrance animation when it has one. Work that
 * needs a loaded XamlRoot waits for Root.Loaded.
 */
using System.ComponentModel;
using Privilix.Contacts.App.Controls;
using Privilix.Contacts.App.Services;
using Privilix.Contacts.App.ViewModels;
using Privilix.Contacts.App.Views;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace Privilix.Contacts.App;

/// <summary>The window: the sidebar, the step bar, notices, the update banner and the page of the current section.</summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Holds one page per section, added on the first visit and never removed.
    /// </summary>
    private readonly Dictionary<Section, FrameworkElement> _pages = [];

    public MainWindow()
    {
        InitializeComponent();
        Title = "Contacts Studio";
        ViewModel.LoadSettingsNow();

        // The view model asks its questions through the window, which owns the XAML root.
        ViewModel.Editor = (contact, isNew) => ContactEditor.ShowAsync(Root.XamlRoot, Root.ActualTheme, contact, isNew, ViewModel);
        ViewModel.ConfirmAsync = (title, text, primary) => ActionConfirm.ShowAsync(Root.XamlRoot, Root.ActualTheme,
            new ConfirmSpec("\uE946", title, [], [text], primary));
        ViewModel.AskTextAsync = AskTextAsync;
        ViewModel.MapColumnsAsync = (name, rows, guess) => MappingDialog.ShowAsync(Root.XamlRoot, Root.ActualTheme, name, rows, guess);
        ViewModel.CloudSavedAnimation = () => Motion.Pop(NavCloud);

        ViewModel.PropertyChanged += OnViewModelChanged;
        // A step-bar click goes to the view model's GoStepCommand rather than changing the page
        // here.
        Steps.StepClicked += step => ViewModel.GoStepCommand.Execute(step);
        // Ctrl+F puts the caret in the search box of the page that has one.
        var find = new KeyboardAccelerator { Key = VirtualKey.F, Modifiers = VirtualKeyModifiers.Control };
        // e.Handled is set only when a page with a search box took the focus; otherwise the key is
        // left for others.
        find.Invoked += (_, e) =>
        {
            if (Page.Content is HomeView home) home.FocusSearch();
            else if (Page.Content is ContactsView contacts) contacts.FocusSearch();
            else return;
            e.Handled = true;
        };
        Root.KeyboardAccelerators.Add(find);
        // The reporter's send is started and not awaited, so loading does not wait on the network.
        Root.Loaded += (_, _) =>
        {
            ViewModel.RestoreCloud();
            ViewModel.CheckLastRun();
            ViewModel.StartUpdateCheck();
            _ = ErrorReporter.SendAsync();
        };
        // On close, the view model gets to start its pending install, and the run note is ended.
        Closed += (_, _) =>
        {
            ViewModel.InstallOnClose();
            MainViewModel.EndRunNote();
        };
        // Shows the page for the starting Section, since OnViewModelChanged reacts only to later
        // changes.
        ShowSection();
    }

    public MainViewModel ViewModel => App.ViewModel;

    /// <summary>Opens the files named on the command line once the window is up: their dialogs need Root's XamlRoot, set when Root has loaded.</summary>
    public void OpenAtStart(List<string> paths) => Root.Loaded += (_, _) => _ = ViewModel.OpenPathsAsync(paths);

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Changes to any other property are ignored here.
        if (e.PropertyName == nameof(MainViewModel.Section)) ShowSection();
    }

    /// <summary>Puts the current section's page up, made once and kept, and marks its sidebar button.</summary>
    private void ShowSection()
    {
        var section = ViewModel.Section;
        if (!_pages.TryGetValue(section, out var page))
        {
            // Any section not listed here, Home included, gets a HomeView.
            page = section switch
            {
                Section.Contacts => new ContactsView(),
                Section.Analysis => new AnalysisView(),
                Section.Clean => new CleanView(),
                Section.Export => new ExportView(),
                Section.Cloud => new CloudView(),
                Section.Settings => new SettingsView(),
                Section.About => new AboutView(),
                _ => new HomeView(),
            };
            _pages[section] = page;
        }
        Page.Content = page;
        // Exactly one button ends up current: the one whose section equals the section being
        // shown.
        foreach (var (button, at) in new (NavButton, Section)[]
        {
            (NavHome, Section.Home), (NavContacts, Section.Contacts), (NavAnalysis, Section.Analysis), (NavClean, Section.Clean),
            (NavExport, Section.Export), (NavCloud, Section.Cloud), (NavSettings, Section.Settings), (NavAbout, Section.About),
        })
            button.IsCurrent = at == section;

        // Cloud and About pages have no case here, so they appear without an entrance animation.
        switch (page)
        {
            case HomeView home: home.PlayEntrance(); break;
            case ContactsView contacts: contacts.PlayEntrance(); break;
            case AnalysisView analysis: analysis.PlayEntrance(); break;
            case CleanView clean: clean.PlayEntrance(); break;
            case ExportView export: export.PlayEntrance(); break;
            case SettingsView settings: settings.PlayEntrance(); break;
        }
    }

    /// <summary>One short question with a typed answer, offering the given choices; null on Cancel.</summary>
    private async Task<string?> AskTextAsync(string title, string prompt, string placeholder, IReadOnlyList<string> choices)
    {
        // The editable box lets the user pick one of the choices or type freely; in both cases the
        // answer is read from box.Text.
        var box = new ComboBox { IsEditable = true, PlaceholderText = placeholder, ItemsSource = choices, HorizontalAlignment = HorizontalAlignment.Stretch };
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            RequestedTheme = Root.ActualTheme,
            Title = title,
            Content = new StackPanel { Spacing = 8, Children = { new TextBlock { Text = prompt, TextWrapping = TextWrapping.Wrap }, box } },
            PrimaryButtonText = "OK",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        // Only the OK button returns text; Cancel, or closing the dialog any other way, gives a
        // result other than Primary and so returns null.
        return await dialog.ShowAsync() == ContentDialogResult.Primary ? box.Text : null;
    }
}
