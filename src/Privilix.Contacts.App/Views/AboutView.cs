/*
 * Builds the About page in code from the AboutInfo that AboutContent.Create returns for the app's
 * view model. The constructor lays out, in order, a header with icon, product and version, the
 * tagline, an update check, the What's new and privacy sections, a details block, the component
 * list and an optional licence text. The details block is filled on every Loaded event, so it
 * shows the settings of that moment.
 */
using BelviRa.Shared;
using Privilix.Contacts.App.Services;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Privilix.Contacts.App.Views;

/// <summary>The About page: what <see cref="AboutContent"/> says of the app, and a check for updates.</summary>
public sealed class AboutView : UserControl
{
    /// <summary>
    /// Created once per view; Details, Licence and CheckForUpdates are delegates that are called
    /// later, not read here.
    /// </summary>
    private readonly AboutInfo _info = AboutContent.Create(App.ViewModel);
    private readonly TextBlock _updateText = new() { TextWrapping = TextWrapping.Wrap };
    private readonly StackPanel _details = new() { Spacing = 2 };

    public AboutView()
    {
        var body = new StackPanel { Spacing = 20, Padding = new Thickness(32), MaxWidth = 900 };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        // The icon path in AboutInfo is relative and is resolved against the app's base directory.
        head.Children.Add(new Image { Width = 64, Height = 64, Source = new BitmapImage(new Uri(Path.Combine(AppContext.BaseDirectory, _info.IconPath))) });
        head.Children.Add(new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock { Text = _info.Product, FontSize = 24, FontWeight = FontWeights.SemiBold, Foreground = Res("XgInkBrush") },
                new TextBlock { Text = "Version " + _info.Version, Foreground = Res("XgInk2Brush") },
            },
        });
        body.Children.Add(head);
        body.Children.Add(new TextBlock { Text = _info.Tagline, FontSize = 16, TextWrapping = TextWrapping.Wrap, Foreground = Res("XgInkBrush") });

        var check = new Button { Content = "Check for updates" };
        check.Click += async (_, _) =>
        {
            // The button stays disabled while the check runs, so a second click cannot start a
            // second check; finally enables it again even after a failure.
            check.IsEnabled = false;
            // A missing CheckForUpdates delegate, or a null answer from it, clears the text.
            try { _updateText.Text = _info.CheckForUpdates is { } run ? await run() ?? string.Empty : string.Empty; }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
            {
                _updateText.Text = "Could not reach the update server just now.";
            }
            finally { check.IsEnabled = true; }
        };
        body.Children.Add(new StackPanel { Spacing = 6, Children = { check, _updateText } });

        Section(body, "WHAT'S NEW", _info.WhatsNew);
        Section(body, "YOUR PRIVACY", _info.Privacy);
        // Added empty here to keep its place in the layout; FillDetails fills it.
        body.Children.Add(_details);
        Section(body, "BUILT WITH", _info.Components.Select(c => $"{c.Name} ({c.Licence}): {c.Use}. {c.Url}"));
        if (_info.Licence is { } licence) body.Children.Add(new TextBlock { Text = licence(), TextWrapping = TextWrapping.Wrap, Foreground = Res("XgInk2Brush") });

        Content = new ScrollViewer { Content = body };
        // The details describe the settings of the moment, so they are read each time the page shows.
        Loaded += (_, _) => FillDetails();
    }

    private void FillDetails()
    {
        // Clearing first stops lines from doubling when the page loads again; a missing Details
        // delegate leaves the block empty.
        _details.Children.Clear();
        foreach (var line in _info.Details?.Invoke() ?? [])
            _details.Children.Add(new TextBlock { Text = line, Style = (Style)Application.Current.Resources["XgMonoText"], TextWrapping = TextWrapping.Wrap });
    }

    private static Brush Res(string key) => (Brush)Application.Current.Resources[key];

    /// <summary>
    /// Adds the title even when lines is empty, then one bulleted, wrapping line for each entry.
    /// </summary>
    private static void Section(StackPanel body, string title, IEnumerable<string> lines)
    {
        var list = new StackPanel { Spacing = 6 };
        list.Children.Add(new TextBlock { Text = title, Style = (Style)Application.Current.Resources["XgEyebrow"] });
        foreach (var line in lines)
            list.Children.Add(new TextBlock { Text = "• " + line, TextWrapping = TextWrapping.Wrap, Foreground = Res("XgInkBrush") });
        body.Children.Add(list);
    }
}
