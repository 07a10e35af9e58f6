/*
 * Code-behind for the home page control. It builds a source picker with numbered export steps and
 * a fixed sample illustration, and it connects the search box and result list to the shared view
 * model. The constructor builds both once, then listens for view-model property changes and tour
 * requests. Keystrokes in the search box run view-model commands and move keyboard focus between
 * the box and the first realized result row. Each realized row gets its matching text emphasized.
 * The picker's state is the single field _phone, and every pick rebuilds both the pill row and the
 * step list from it.
 */
using System.ComponentModel;
using Privilix.Contacts.App.Services;
using Privilix.Contacts.App.ViewModels;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.System;

namespace Privilix.Contacts.App.Views;

/// <summary>The daily starting place. While there are contacts it is a dashboard: the quality ring,
/// the figures, the next steps, a search across name and number, and the files already opened.
/// Without contacts it shows how to get a contacts file off a phone or an account.</summary>
public sealed partial class HomeView : UserControl
{
    /// <summary>
    /// Index into Phones of the source being shown. It starts at 0, so the first entry appears
    /// first, and it is only set from pill clicks, which always pass a valid index.
    /// </summary>
    private int _phone;

    public HomeView()
    {
        InitializeComponent();
        // These builders run after InitializeComponent because they fill ArtRows, PhonePicker and
        // PhoneSteps, which exist only once the markup is loaded.
        BuildArt();
        BuildPhones();
        // The handler acts only when HasHomeQuery changes; every other property change is ignored
        // there.
        ViewModel.PropertyChanged += OnViewModelChanged;
        // The tour overlay lives on this page, so asking for it brings Home up.
        ViewModel.TourRequested += () =>
        {
            ViewModel.Section = Section.Home;
            Motion.Enter(Tour);
        };
    }

    /// <summary>
    /// Returns App.ViewModel on every read, so this control and the rest of the app share one view
    /// model instance.
    /// </summary>
    public MainViewModel ViewModel => App.ViewModel;

    /// <summary>
    /// Every colour on this page goes through this lookup. The cast is direct, so a resource under
    /// that key that is not a Brush throws.
    /// </summary>
    private static Brush Res(string key) => (Brush)Application.Current.Resources[key];

    /// <summary>Step-by-step instructions for getting contacts onto this PC, per source.</summary>
    private static readonly (string Header, string Glyph, string[] Steps)[] Phones =
    [
        ("Samsung", "\uE8EA",
        [
            "On the phone, open Contacts and tap the menu (the three lines).",
            "Tap Manage contacts, then Import or export contacts, then Export.",
            "Choose Internal storage and tap Export. A .vcf file is saved.",
            "Send the file to this PC (USB cable, Quick Share or email to yourself), then press Open my contacts file.",
        ]),
        ("Other Android", "\uE8EA",
        [
            "On the phone, open the Contacts app and tap Fix &amp; manage.",
            "Tap Export to file and choose the account to export.",
            "Save the .vcf file, then send it to this PC.",
            "Press Open my contacts file and choose it.",
        ]),
        ("iPhone", "\uE8EA",
        [
            "On this PC, open icloud.com in a browser and sign in with your Apple ID.",
            "Open Contacts and select them all (Ctrl+A).",
            "Click the settings icon at the bottom and choose Export vCard. The file lands in Downloads.",
            "Press Open my contacts file and choose it.",
        ]),
        ("Google", "\uE774",
        [
            "On this PC, open contacts.google.com and sign in.",
            "Click Export on the left, choose the contacts and vCard (or Google CSV).",
            "The file lands in Downloads.",
            "Press Open my contacts file and choose it.",
        ]),
    ];

    /// <summary>Picker plus the selected source's numbered steps; rebuilt when a source is picked.</summary>
    private void BuildPhones()
    {
        PhonePicker.Children.Clear();
        for (var i = 0; i < Phones.Length; i++)
        {
            // The loop variable of a for statement is shared across iterations, so a click lambda
            // capturing i would see Phones.Length after the loop ends; this per-iteration copy
            // keeps each pill's own index.
            var index = i;
            var selected = i == _phone;
            var pill = new Button
            {
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children =
                    {
                        new FontIcon { Glyph = Phones[i].Glyph, FontSize = 14 },
                        new TextBlock { Text = Phones[i].Header },
                    },
                },
                CornerRadius = new CornerRadius(18),
                Padding = new Thickness(16, 7, 16, 7),
                Background = Res(selected ? "XgGreenBrush" : "XgCardBrush"),
                Foreground = Res(selected ? "XgOnColorBrush" : "XgInkBrush"),
                BorderBrush = Res(selected ? "XgGreenBrush" : "XgLineBrush"),
            };
            AutomationProperties.SetName(pill, Phones[i].Header);
            // Picking a source stores its index and rebuilds the whole control. The Clear calls at
            // the top discard the old pills and steps, so nothing piles up across clicks.
            pill.Click += (_, _) => { _phone = index; BuildPhones(); };
            PhonePicker.Children.Add(pill);
        }

        PhoneSteps.Children.Clear();
        var steps = Phones[_phone].Steps;
        for (var i = 0; i < steps.Length; i++)
        {
            var dot = new Grid { Width = 30, Height = 30, VerticalAlignment = VerticalAlignment.Top };
            // Only the last step is drawn solid, with on-colour text; earlier steps use the soft
            // fill. With four steps, only i == 3 gets the solid dot.
            dot.Children.Add(new Ellipse { Fill = Res(i == steps.Length - 1 ? "XgGreenBrush" : "XgGreenSoftBrush") });
            dot.Children.Add(new TextBlock
            {
                Text = (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                Foreground = Res(i == steps.Length - 1 ? "XgOnColorBrush" : "XgGreenBrush"),
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            });
            var text = new TextBlock
            {
                Text = steps[i].Replace("&amp;", "&", StringComparison.Ordinal),
                FontSize = 14,
                Foreground = Res("XgInkBrush"),
                TextWrapping = TextWrapping.WrapWholeWords,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var line = new Grid
            {
                ColumnSpacing = 14,
                ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition() },
            };
            line.Children.Add(dot);
            Grid.SetColumn(text, 1);
            line.Children.Add(text);
            PhoneSteps.Children.Add(line);
        }
        Motion.Stagger(PhoneSteps, ms: 60);
    }

    /// <summary>Inverted visibility for the empty-state parts.</summary>
    public static Visibility Not(bool value) => value ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>Visible only when there is text to show.</summary>
    public static Visibility Shown(string value) =>
        string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>Grouped whole number in the user's culture.</summary>
    public static string N(int value) => value.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>Gentle entrance for the whole dashboard, staged top to bottom, with the quality
    /// ring giving a spring pop once it has real data to show.</summary>
    public void PlayEntrance()
    {
        // The dashboard body enters with a 70 ms step. The illustration rows use a 90 ms step with
        // an offset of 200.
        Motion.Stagger(Body, ms: 70);
        Motion.Stagger(ArtRows, ms: 90, offset: 200);
        // The pop plays only when there are contacts, because the ring has no real figures to show
        // otherwise.
        if (ViewModel.HasContacts)
        {
            Motion.Pop(HealthRing);
        }
    }

    /// <summary>
    /// Keyboard focus state is used so that the focus visuals appear. OnResultKey calls this to
    /// return from the results.
    /// </summary>
    public void FocusSearch() => Search.Focus(FocusState.Keyboard);

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a change to true plays the entrance; when the query empties, nothing animates here.
        if (e.PropertyName == nameof(MainViewModel.HasHomeQuery) && ViewModel.HasHomeQuery)
        {
            // Results land gently rather than popping in.
            Motion.Enter(ResultsCard, y: 10);
        }
    }

    /// <summary>Focus ring for the search card: a thicker accent border while the box has focus,
    /// with the padding trimmed so the content does not shift.</summary>
    private void OnSearchFocus(object sender, RoutedEventArgs e)
    {
        // The state is read rather than the event type, so one handler can serve both gaining and
        // losing focus.
        var focused = Search.FocusState != FocusState.Unfocused;
        SearchCard.BorderBrush = Res(focused ? "XgIndigoBrush" : "XgLineBrush");
        SearchCard.BorderThickness = new(focused ? 2 : 1);
        // The focused border is 1 pixel thicker on every side, so each padding side loses exactly
        // 1 (20→19, 6→5, 8→7, 6→5) and the content stays in place.
        SearchCard.Padding = new(focused ? 19 : 20, focused ? 5 : 6, focused ? 7 : 8, focused ? 5 : 6);
    }

    /// <summary>Enter shows the matches, Down moves the keyboard to the first result, and Escape
    /// clears the query.</summary>
    private void OnSearchKey(object sender, KeyRoutedEventArgs e)
    {
        switch (e.Key)
        {
            case VirtualKey.Enter:
                // Marked handled so the key does not go on to other handlers.
                e.Handled = true;
                ViewModel.ShowHomeMatchesCommand.Execute(null);
                break;
            // Escape is claimed only while there is a query; with an empty box it stays unhandled
            // for other handlers.
            case VirtualKey.Escape when ViewModel.HasHomeQuery:
                e.Handled = true;
                ViewModel.HomeQuery = string.Empty;
                break;
            // TryGetElement(0) gives no Control when no first row is realized, so Down then falls
            // through and does nothing here.
            case VirtualKey.Down when Results.TryGetElement(0) is Control first:
                e.Handled = true;
                first.Focus(FocusState.Keyboard);
                break;
        }
    }

    private void OnResultKey(object sender, KeyRoutedEventArgs e)
    {
        // Up goes back to the search box only from the first row; from the other rows it is left
        // to normal navigation.
        var up = sender == Results.TryGetElement(0);
        if (e.Key == VirtualKey.Escape || (e.Key == VirtualKey.Up && up))
        {
            e.Handled = true;
            FocusSearch();
        }
    }

    /// <summary>Opens the chosen match through the view model's command.</summary>
    private void OnOpenResult(object sender, RoutedEventArgs e)
    {
        // Only elements whose Tag holds a ContactRow open anything; other senders are ignored.
        if (sender is FrameworkElement { Tag: ContactRow row })
        {
            ViewModel.OpenHomeMatchCommand.Execute(row);
        }
    }

    /// <summary>When a result row is realized: names it for UI Automation, highlights the query in
    /// its name and number, and eases it in.</summary>
    private void OnResultPrepared(ItemsRepeater sender, ItemsRepeaterElementPreparedEventArgs args)
    {
        // Expects the row template's shape, a Button whose Content is a Grid and whose Tag is a
        // ContactRow. Any other element is left untouched, with no name, highlight or animation.
        if (args.Element is not Button button || button.Content is not Grid body ||
            button.Tag is not ContactRow row)
        {
            return;
        }
        AutomationProperties.SetName(button, row.ToString());
        // Trimmed so that spaces around the query do not stop a match in the highlight.
        var query = ViewModel.HomeQuery.Trim();
        // Expects the grid's second child to be a StackPanel holding exactly two TextBlocks, name
        // then number. Otherwise the row still gets its automation name and entrance but no
        // highlight.
        if (body.Children[1] is StackPanel stack && stack.Children is { Count: 2 } texts &&
            texts[0] is TextBlock name && texts[1] is TextBlock number)
        {
            Highlight(name, row.Name, query);
            Highlight(number, row.Number, query);
        }
        // Staggered per row, capped so later rows don't wait long.
        Motion.Enter(button, delay: Math.Min(args.Index, 6) * 28, y: 6);
    }

    /// <summary>Bold accent ink on the query's span, matched ignoring case and accents.</summary>
    private static void Highlight(TextBlock block, string text, string query)
    {
        // Cleared first because realized elements can be reused, and old runs would otherwise
        // stay.
        block.Inlines.Clear();
        var start = -1;
        var length = 0;
        if (query.Length > 0)
        {
            // Culture-aware search reports the matched length in the text itself, which can differ
            // from the query length once accents are ignored. For example, the query "jose" in
            // "José" gives start 0 and length 4.
            start = System.Globalization.CultureInfo.CurrentCulture.CompareInfo.IndexOf(
                text.AsSpan(), query.AsSpan(),
                System.Globalization.CompareOptions.IgnoreCase |
                System.Globalization.CompareOptions.IgnoreNonSpace, out length);
        }
        // An empty query, no match or a zero-length match leaves the whole text as one plain run.
        if (start < 0 || length == 0)
        {
            block.Inlines.Add(new Run { Text = text });
            return;
        }
        // Only the first occurrence is emphasized. For "Anna Lee" and the query "lee", start is 5
        // and length is 3, giving "Anna " and a bold "Lee" with no trailing run, since 5 + 3
        // equals the length of 8.
        if (start > 0)
        {
            block.Inlines.Add(new Run { Text = text[..start] });
        }
        block.Inlines.Add(new Run { Text = text.Substring(start, length), FontWeight = FontWeights.Bold, Foreground = Res("XgIndigoBrush") });
        if (start + length < text.Length)
        {
            block.Inlines.Add(new Run { Text = text[(start + length)..] });
        }
    }
    private void OnCloseFile(object sender, RoutedEventArgs e)
    {
        // Only elements tagged with a FileRow close a file; the view model's command does the
        // work.
        if (sender is FrameworkElement { Tag: FileRow row })
        {
            ViewModel.CloseFileCommand.Execute(row);
        }
    }

    /// <summary>Illustration: one sample contact written three untidy ways, then once cleaned
    /// and verified.</summary>
    private void BuildArt()
    {
        (string Glyph, string Detail, string Soft, string Ink)[] items =
        [
            ("AA", "+974 5555 1234", "XgIndigoSoftBrush", "XgIndigoBrush"),
            ("A.", "0097455551234", "XgMaroonSoftBrush", "XgMaroonBrush"),
            ("Ah", "55551234", "XgIndigoSoftBrush", "XgIndigoBrush"),
            ("\uE73E", "+974 5555 1234", "XgGreenSoftBrush", "XgGreenBrush"),
        ];
        // Four sample cards, the first three untidy and the last one verified.
        for (var i = 0; i < items.Length; i++)
        {
            var (glyph, detail, soft, ink) = items[i];
            // The last item's glyph is an icon character, so it is drawn with a FontIcon; the
            // others are short initials in bold text.
            var verified = i == items.Length - 1;
            var avatar = new Grid { Width = 36, Height = 36 };
            avatar.Children.Add(new Ellipse { Fill = Res(soft) });
            avatar.Children.Add(verified
                ? new FontIcon { Glyph = glyph, FontSize = 15, Foreground = Res(ink) }
                : new TextBlock
                {
                    Text = glyph, FontSize = 13, FontWeight = FontWeights.Bold, Foreground = Res(ink),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                });
            var text = new StackPanel
            {
                Spacing = 2,
                Children =
                {
                    new TextBlock { Text = "Ahmed Al-Ali", FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Res("XgInkBrush") },
                    new TextBlock { Text = detail, FontSize = 12, FontFamily = (FontFamily)Application.Current.Resources["XgMono"], Foreground = Res("XgInk2Brush") },
                },
            };
            text.VerticalAlignment = VerticalAlignment.Center;
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = { avatar, text } };
            // Untidy cards are inset 8 on each side. The verified card spans the full width, with
            // an 8-pixel gap above it.
            ArtRows.Children.Add(new Border
            {
                Padding = new Thickness(12, 10, 12, 10),
                CornerRadius = new CornerRadius(12),
                Background = Res(verified ? "XgGreenSoftBrush" : "XgPageBrush"),
                BorderBrush = Res(verified ? "XgGreenBrush" : "XgLineBrush"),
                BorderThickness = new(verified ? 2 : 1),
                Margin = new(verified ? 0 : 8, verified ? 8 : 0, verified ? 0 : 8, 0),
                Child = row,
            });
            // With four items this fires at i == 2, placing the arrow icon between the third card
            // and the verified one, so ArtRows ends with five children.
            if (i == items.Length - 2)
            {
                ArtRows.Children.Add(new FontIcon
                {
                    Glyph = "\uE74B", FontSize = 16, Foreground = Res("XgGreenBrush"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                });
            }
        }
    }

}
