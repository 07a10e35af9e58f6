/*
 * Draws a clickable four-step progress rail and rebuilds it from scratch on load, on each theme
 * change and whenever Current or Done changes. Current is the 1-based number of the highlighted
 * step. Done is a bit mask where bit i marks step i+1 as finished. Each step becomes a button
 * holding a circle and two labels, with a connecting bar between neighbouring steps. Clicks report
 * the step number through StepClicked.
 */
using System.Globalization;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
namespace Privilix.Contacts.App.Controls;

/// <summary>
/// The rail that shows where the user is: Open, Check, Fix, Save.
/// Each step shows its number (or a check mark once done), its name and
/// what it does; clicking a step raises <see cref="StepClicked"/>.
/// </summary>
public sealed class StepBar : UserControl
{
    /// <summary>
    /// The order here sets the step numbers and the grid layout, and bit i of Done refers to entry
    /// i.
    /// </summary>
    private static readonly (string Label, string Sub)[] Steps =
    {
        ("Open", "Your contacts file"),
        ("Check", "What is in it"),
        ("Fix", "Duplicates and numbers"),
        ("Save", "Back to a phone"),
    };

    /// <summary>
    /// Current defaults to 1, so the first step is highlighted. Any value outside 1 to 4 leaves no
    /// step highlighted.
    /// </summary>
    public static readonly DependencyProperty CurrentProperty =
        DependencyProperty.Register(nameof(Current), typeof(int), typeof(StepBar),
            new PropertyMetadata(1, Changed));

    /// <summary>
    /// Done is a bit mask, not a count. For example, 5 (binary 101) marks Open and Fix as done.
    /// </summary>
    public static readonly DependencyProperty DoneProperty =
        DependencyProperty.Register(nameof(Done), typeof(int), typeof(StepBar),
            new PropertyMetadata(0, Changed));

    private readonly Grid _grid = new() { ColumnSpacing = 0 };

    public StepBar()
    {
        Content = _grid;
        Loaded += (_, _) => Build();
        // Rebuilding on a theme change makes every brush be looked up again through Res, so the
        // colours follow the new theme.
        ActualThemeChanged += (_, _) => Build();
    }

    public int Current { get => (int)GetValue(CurrentProperty); set => SetValue(CurrentProperty, value); }
    public int Done { get => (int)GetValue(DoneProperty); set => SetValue(DoneProperty, value); }

    public event Action<int>? StepClicked;

    /// <summary>
    /// Shared callback for both properties. Any change throws away and rebuilds the whole rail.
    /// </summary>
    private static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((StepBar)d).Build();

    private static Brush Res(string key)
    {
        // The resource under this key must be a Brush, or the cast fails.
        return (Brush)Application.Current.Resources[key];
    }

    private void Build()
    {
        // Both children and columns are cleared, so repeated builds do not stack controls or
        // columns.
        _grid.Children.Clear();
        _grid.ColumnDefinitions.Clear();
        // Makes an auto-width column per step and a stretching column of at least 24 pixels
        // between each pair, giving 7 columns for 4 steps.
        for (var c = 0; c < Steps.Length; c++)
        {
            _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            if (c < Steps.Length - 1)
                _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 24 });
        }

        for (var i = 0; i < Steps.Length; i++)
        {
            var step = i + 1;
            // Tests bit i. For i = 2 and Done = 5, 5 & 4 is 4, so Fix counts as done.
            var isDone = (Done & (1 << i)) != 0;
            var isCurrent = step == Current;
            var (label, sub) = Steps[i];

            // the numbered circle
            var circle = new Grid { Width = 32, Height = 32 };
            // Current wins over done for the fill, so a finished current step stays indigo. Only
            // steps that are neither current nor done get an outline.
            circle.Children.Add(new Ellipse
            {
                Fill = isCurrent ? Res("XgIndigoBrush") :
                       isDone ? Res("XgGreenBrush") : Res("XgCardBrush"),
                Stroke = isCurrent || isDone ? null : Res("XgLineBrush"),
                StrokeThickness = 2,
            });
            UIElement inner;
            // The check mark appears only on a done step that is not current. The current step
            // keeps its number.
            if (isDone && !isCurrent)
            {
                inner = new FontIcon
                {
                    // Segoe MDL2 Assets "CheckMark"
                    Glyph = "\uE73E",
                    FontSize = 14,
                    Foreground = Res("XgOnColorBrush"),
                };
            }
            else
            {
                inner = new TextBlock
                {
                    Text = step.ToString(CultureInfo.InvariantCulture),
                    FontWeight = FontWeights.Bold,
                    FontSize = 14,
                    Foreground = isCurrent ? Res("XgOnColorBrush") : Res("XgInk2Brush"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
            }
            circle.Children.Add(inner);

            var labels = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            labels.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = isCurrent ? Res("XgIndigoBrush") : Res("XgInkBrush"),
            });
            labels.Children.Add(new TextBlock
            {
                Text = sub,
                FontSize = 11.5,
                Foreground = Res("XgInk3Brush"),
            });

            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
            };
            content.Children.Add(circle);
            content.Children.Add(labels);

            var button = new Button
            {
                Content = content,
                Padding = new Thickness(8, 6, 14, 6),
                Background = isCurrent ? Res("XgIndigoSoftBrush") : new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(20),
            };
            // Unlike the circle, the spoken name and tooltip put done before current.
            AutomationProperties.SetName(button,
                $"Step {step}: {label}{(isDone ? ", done" : isCurrent ? ", you are here" : string.Empty)}");
            ToolTipService.SetToolTip(button,
                isDone ? $"{label}: done" : isCurrent ? $"{label}: you are here" : $"Go to {label}");
            // step is declared inside the loop, so each handler reports its own number rather than
            // the final loop value.
            button.Click += (_, _) => StepClicked?.Invoke(step);
            // Steps take even columns and bars take odd ones. Step 3 (i = 2) goes in column 4 and
            // its bar in column 5.
            Grid.SetColumn(button, i * 2);
            _grid.Children.Add(button);

            if (i < Steps.Length - 1)
            {
                var rule = new Rectangle
                {
                    Height = 3,
                    RadiusX = 1.5,
                    RadiusY = 1.5,
                    Margin = new Thickness(6, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Fill = isDone ? Res("XgGreenBrush") : Res("XgLineBrush"),
                };
                Grid.SetColumn(rule, i * 2 + 1);
                _grid.Children.Add(rule);
            }
        }
    }
}
