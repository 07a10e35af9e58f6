/*
 * A Button subclass that builds a three-column row in code (icon tile, title and detail stack,
 * badge pill) and repaints all of it from its dependency properties. Every property change, the
 * Loaded event and theme changes all run one Apply method. Apply looks up brushes in the
 * application resources by key each time, so the visuals are fully recomputed rather than patched.
 * The Tone string picks the colour family, and IsCurrent swaps solid and soft variants across the
 * tile, badge and row background.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Privilix.Contacts.App.Controls;

/// <summary>Sidebar / rail row: leading icon tile, title + a quieter detail line below, a trailing pill for badges. In the current state the row takes the tone's soft colour.</summary>
public sealed class NavButton : Button
{
    /// <summary>
    /// All seven properties share the Changed callback, so setting any one of them reruns the whole
    /// Apply.
    /// </summary>
    public static readonly DependencyProperty GlyphProperty =
        DependencyProperty.Register(nameof(Glyph), typeof(string), typeof(NavButton), new PropertyMetadata(string.Empty, Changed));
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(NavButton), new PropertyMetadata(string.Empty, Changed));
    public static readonly DependencyProperty DetailProperty =
        DependencyProperty.Register(nameof(Detail), typeof(string), typeof(NavButton), new PropertyMetadata(string.Empty, Changed));
    public static readonly DependencyProperty IsCurrentProperty =
        DependencyProperty.Register(nameof(IsCurrent), typeof(bool), typeof(NavButton), new PropertyMetadata(false, Changed));
    public static readonly DependencyProperty IconInkProperty =
        DependencyProperty.Register(nameof(IconInk), typeof(Brush), typeof(NavButton), new PropertyMetadata(null, Changed));
    public static readonly DependencyProperty ToneProperty =
        DependencyProperty.Register(nameof(Tone), typeof(string), typeof(NavButton), new PropertyMetadata("indigo", Changed));
    public static readonly DependencyProperty BadgeProperty =
        DependencyProperty.Register(nameof(Badge), typeof(string), typeof(NavButton), new PropertyMetadata(string.Empty, Changed));

    /// <summary>
    /// The child elements are created once in the constructor; Apply only updates their properties
    /// and never rebuilds the tree.
    /// </summary>
    private readonly Border _tile;
    private readonly FontIcon _icon;
    private readonly TextBlock _title;
    private readonly TextBlock _detail;
    private readonly Border _badge;
    private readonly TextBlock _badgeText;

    public NavButton()
    {
        _tile = new() { Width = 34, Height = 34, CornerRadius = new(10) };
        _icon = new() { FontSize = 16, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        _title = new() { FontSize = 14, FontWeight = FontWeights.SemiBold };
        _detail = new() { FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis };
        _badge = new() { CornerRadius = new(9), Padding = new(7, 1, 7, 2), VerticalAlignment = VerticalAlignment.Center };
        _badgeText = new() { FontSize = 11, FontWeight = FontWeights.Bold };

        HorizontalAlignment = HorizontalAlignment.Stretch;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        Padding = new(8, 7, 10, 7);
        BorderThickness = new(0);
        CornerRadius = new(12);
        _tile.Child = _icon;
        _badge.Child = _badgeText;

        // The star-sized middle column takes the leftover width, which lets the detail line trim
        // with an ellipsis while the tile and badge keep their natural size.
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(_tile);
        var text = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(_title);
        text.Children.Add(_detail);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        Grid.SetColumn(_badge, 2);
        grid.Children.Add(_badge);
        Content = grid;

        // A property left at its default value never fires Changed, so Loaded paints the initial
        // state. The brushes are resolved from the resources at Apply time, so a theme change must
        // reapply them to pick up the new theme's values.
        Loaded += (_, _) => Apply();
        ActualThemeChanged += (_, _) => Apply();
    }

    public string Glyph { get => (string)GetValue(GlyphProperty); set => SetValue(GlyphProperty, value); }
    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public string Detail { get => (string)GetValue(DetailProperty); set => SetValue(DetailProperty, value); }
    public bool IsCurrent { get => (bool)GetValue(IsCurrentProperty); set => SetValue(IsCurrentProperty, value); }
    public Brush? IconInk { get => (Brush?)GetValue(IconInkProperty); set => SetValue(IconInkProperty, value); }
    public string Tone { get => (string)GetValue(ToneProperty); set => SetValue(ToneProperty, value); }
    public string Badge { get => (string)GetValue(BadgeProperty); set => SetValue(BadgeProperty, value); }

    private static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((NavButton)d).Apply();

    /// <summary>
    /// The cast requires every key used here to resolve to a Brush.
    /// </summary>
    private static Brush Res(string key) => (Brush)Application.Current.Resources[key]!;

    /// <summary>
    /// Any tone other than green or maroon, including the default "indigo", falls through to the
    /// indigo brushes; for example, Tone "green" with soft true gives "XgGreenSoftBrush".
    /// </summary>
    private string Key(bool soft) => Tone switch
    {
        "green" => soft ? "XgGreenSoftBrush" : "XgGreenBrush",
        "maroon" => soft ? "XgMaroonSoftBrush" : "XgMaroonBrush",
        _ => soft ? "XgIndigoSoftBrush" : "XgIndigoBrush"
    };

    private void Apply()
    {
        _icon.Glyph = Glyph;
        _title.Text = Title;
        _detail.Text = Detail;
        // Collapsing an empty detail line leaves the title alone, centred vertically in the stack.
        _detail.Visibility = string.IsNullOrEmpty(Detail) ? Visibility.Collapsed : Visibility.Visible;
        // A current row gets a solid tone tile with an on-colour icon. Otherwise the tile is soft
        // and the icon uses IconInk, falling back to the solid tone, so IconInk has no effect
        // while the row is current.
        _tile.Background = IsCurrent ? Res(Key(false)) : Res(Key(true));
        _icon.Foreground = IsCurrent ? Res("XgOnColorBrush") : IconInk ?? Res(Key(false));
        _title.Foreground = Res("XgInkBrush");
        _detail.Foreground = Res("XgInk2Brush");

        _badge.Visibility = string.IsNullOrEmpty(Badge) ? Visibility.Collapsed : Visibility.Visible;
        _badgeText.Text = Badge;
        // The badge inverts the row state: it is solid with on-colour text when current, and soft
        // with tone-coloured text otherwise.
        _badge.Background = Res(Key(!IsCurrent));
        _badgeText.Foreground = IsCurrent ? Res("XgOnColorBrush") : Res(Key(false));

        Background = IsCurrent ? Res(Key(true)) : new SolidColorBrush(Colors.Transparent);
        AutomationProperties.SetName(this, Title);
        // With Title "Inbox" and Detail "3 new", the tooltip reads "Inbox: 3 new"; with an empty
        // detail it is just the title.
        ToolTipService.SetToolTip(this, string.IsNullOrEmpty(Detail) ? Title : $"{Title}: {Detail}");
    }
}
