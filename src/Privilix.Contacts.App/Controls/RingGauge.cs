/*
 * Draws a progress ring: a full ellipse as the track, an open arc for the value, and text on top,
 * all stacked in one Grid. Draw works everything out again from the current size, Value, ValueText
 * and theme resources. It runs on size change, on load, on theme change and whenever either
 * dependency property changes. Stroke thickness and font size scale with the smaller side, and the
 * arc's colour steps through three brushes by value.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;

namespace Privilix.Contacts.App.Controls;

/// <summary>A ring filled clockwise from the top by <see cref="Value"/> (0 to 1), with <see cref="ValueText"/> in the middle.</summary>
public sealed class RingGauge : UserControl
{
    /// <summary>
    /// Both properties share Changed, which only redraws.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(RingGauge), new PropertyMetadata(0d, Changed));
    public static readonly DependencyProperty ValueTextProperty =
        DependencyProperty.Register(nameof(ValueText), typeof(string), typeof(RingGauge), new PropertyMetadata(string.Empty, Changed));

    private readonly Ellipse _track = new();
    private readonly Microsoft.UI.Xaml.Shapes.Path _arc = new() { StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
    private readonly TextBlock _text = new() { FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

    public RingGauge()
    {
        Content = new Grid { Children = { _track, _arc, _text } };
        // The size it takes where a page sets none; a page's Width and Height replace it.
        Width = Height = 120;
        SizeChanged += (_, _) => Draw();
        Loaded += (_, _) => Draw();
        ActualThemeChanged += (_, _) => Draw();
    }

    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public string ValueText { get => (string)GetValue(ValueTextProperty); set => SetValue(ValueTextProperty, value); }

    private static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((RingGauge)d).Draw();

    private void Draw()
    {
        // Before layout, ActualWidth and ActualHeight are 0, so Draw returns early and the Loaded
        // or SizeChanged event draws later.
        var size = Math.Min(ActualWidth, ActualHeight);
        if (size <= 0) return;
        // The stroke is a tenth of the side with a floor of 2, so a side of 120 gives 12.
        var thickness = Math.Max(2, size / 10);
        var value = Math.Clamp(Value, 0, 1);
        _track.Stroke = (Brush)Application.Current.Resources["XgLineBrush"];
        _track.StrokeThickness = thickness;
        // Values of 0.75 or more take the green brush, 0.45 up to 0.75 the indigo one, and
        // anything below that maroon; 0.5 gives indigo.
        _arc.Stroke = (Brush)Application.Current.Resources[value >= 0.75 ? "XgGreenBrush" : value >= 0.45 ? "XgIndigoBrush" : "XgMaroonBrush"];
        _arc.StrokeThickness = thickness;
        _text.Text = ValueText;
        // The text is a quarter of the side with a floor of 8, so a side of 120 gives 30.
        _text.FontSize = Math.Max(8, size / 4);
        _text.Foreground = (Brush)Application.Current.Resources["XgInkBrush"];

        // A full circle cannot be one arc, so a full ring stops just short of the top.
        var radius = (size - thickness) / 2;
        var centre = size / 2;
        // The angle runs clockwise from the top in radians. With a side of 120 the radius is 54
        // and the centre is 60, so a value of 0.25 gives π/2 and the end point (114, 60), at three
        // o'clock.
        var angle = Math.Min(value, 0.9999) * 2 * Math.PI;
        var start = new Point(centre, centre - radius);
        // Sine for x and minus cosine for y are used because screen y grows downward; this puts
        // angle 0 at the top and makes larger angles turn clockwise.
        var end = new Point(centre + radius * Math.Sin(angle), centre - radius * Math.Cos(angle));
        var figure = new PathFigure { StartPoint = start, IsClosed = false };
        figure.Segments.Add(new ArcSegment
        {
            Point = end, Size = new Size(radius, radius), IsLargeArc = angle > Math.PI, SweepDirection = SweepDirection.Clockwise,
        });
        // A value of 0 draws no arc, since its start and end would be the same point.
        _arc.Data = value <= 0 ? null : new PathGeometry { Figures = { figure } };
    }
}
