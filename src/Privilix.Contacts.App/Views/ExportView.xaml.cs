using Privilix.Contacts.App.Services;
using Privilix.Contacts.App.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Privilix.Contacts.App.Views;

/// <summary>The Share hub. Picks where you'll take the file, keeps the other
/// targets one click away, can save to disk or to the cloud, splits big
/// contact lists into several files, and offers to reopen the last export.</summary>
public sealed partial class ExportView : UserControl
{
    /// <summary>
    /// Every target card this view has painted, so a change of target can repaint them all; a card
    /// is added once and never removed.
    /// </summary>
    private readonly List<Button> _targets = new();

    public ExportView()
    {
        InitializeComponent();
        // Subscribes to the shared App.ViewModel and never unsubscribes.
        ViewModel.PropertyChanged += OnViewModelChanged;
    }

    public MainViewModel ViewModel => App.ViewModel;

    public void PlayEntrance() => Motion.Stagger(Body, 70);

    /// <summary>"350 contacts per file" — the break-up slider's header, so you
    /// read the actual setting rather than a bare number.</summary>
    public static string PartHeader(double size) =>
        $"{((int)size).ToString("N0")} contacts per file";

    private void OnTarget(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: ExportTarget target })
        {
            ViewModel.ChooseTargetCommand.Execute(target);
        }
    }

    /// <summary>Paints a target card as selected or not the first time it loads.</summary>
    private void OnTargetLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is Button button)
        {
            // Loaded can fire again for the same button, so the check keeps it from being listed
            // twice.
            if (!_targets.Contains(button))
            {
                _targets.Add(button);
                Paint(button);
            }
        }
    }

    private void OnViewModelChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.Target))
        {
            // Repaints every card rather than just the old and new ones, since the previous target
            // is not kept.
            foreach (Button button in _targets)
            {
                Paint(button);
            }
        }
    }

    private static Microsoft.UI.Xaml.Media.Brush Res(string key) =>
        (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources[key];

    private void Paint(Button b)
    {
        // A card whose Tag is not an ExportTarget always paints as unselected.
        bool selected = b.Tag is ExportTarget t && t == ViewModel.Target;
        b.Background = Res(selected ? "XgIndigoSoftBrush" : "XgCardBrush");
        b.BorderBrush = Res(selected ? "XgIndigoBrush" : "XgLineBrush");
        b.BorderThickness = new Microsoft.UI.Xaml.Thickness(selected ? 2 : 1);
    }
}
