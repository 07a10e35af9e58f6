// WHAT: A confirmation for actions that cannot be undone, built natively: a tinted icon tile with
// the title, statistic tiles whose figures count up when the dialog opens, a list of lines (a
// leading '!' marks a warning), a preview of the first files and an optional acknowledgement that
// has to be ticked before the primary button is enabled.
using System.Diagnostics;
using Privilix.Contacts.App.Services;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Privilix.Contacts.App.Views;

public static class ActionConfirm
{
    /// <summary>
    /// Looks the key up in the application-wide resources and casts the result to a Brush, so a
    /// resource under that key that is not a Brush fails the cast.
    /// </summary>
    private static Microsoft.UI.Xaml.Media.Brush Res(string key) =>
        (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources[key];

    /// <summary>Opens the confirmation and resolves true only if its primary button was clicked.</summary>
    public static async Task<bool> ShowAsync(XamlRoot root, ElementTheme theme, ConfirmSpec spec)
    {
        // Only the spec is checked here; root and theme are handed to the dialog as they are.
        ArgumentNullException.ThrowIfNull(spec);

        var column = new StackPanel { Spacing = 18, Width = 480 };

        // The Auto column takes the icon tile's width and the star column gives the title the
        // rest, where it wraps.
        var head = new Grid { ColumnSpacing = 16 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition());

        // The Border and the FontIcon share the tile's single cell, so the icon is drawn on top of
        // the rounded square, which is coloured from the pair that Danger selects.
        var tile = new Grid { Width = 56, Height = 56, VerticalAlignment = VerticalAlignment.Center };
        tile.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(16),
            Background = Res(spec.Danger ? "XgMaroonSoftBrush" : "XgIndigoSoftBrush"),
        });
        tile.Children.Add(new FontIcon
        {
            Glyph = spec.Glyph,
            FontSize = 24,
            Foreground = Res(spec.Danger ? "XgMaroonBrush" : "XgIndigoBrush"),
        });
        head.Children.Add(tile);

        var title = new TextBlock
        {
            Text = spec.Title,
            FontSize = 22,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.WrapWholeWords,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Res("XgInkBrush"),
        };
        Grid.SetColumn(title, 1);
        head.Children.Add(title);
        column.Children.Add(head);

        // Each figure is paired with its stat so that CountUp can rewrite the text after the
        // dialog opens; every figure starts at Format(0), so the count runs up from zero.
        var figures = new List<(TextBlock Figure, ConfirmStat Stat)>();
        var stats = new Grid { ColumnSpacing = 10 };
        // Each stat gets an equal star column. With three stats, each tile takes about a third of
        // the 480 width, less the 10 spacing between tiles.
        for (var i = 0; i < spec.Stats.Count; i++)
        {
            var s = spec.Stats[i];
            stats.ColumnDefinitions.Add(new ColumnDefinition());
            var figure = new TextBlock
            {
                Text = s.Format(0),
                FontSize = 30,
                FontWeight = FontWeights.Bold,
                CharacterSpacing = -20,
                Foreground = Res(s.Tone switch
                {
                    "green" => "XgGreenBrush",
                    "maroon" => "XgMaroonBrush",
                    _ => "XgInkBrush",
                }),
            };
            var tileOfStat = new Border
            {
                Background = Res(s.Tone == "green" ? "XgGreenSoftBrush" : s.Tone == "maroon" ? "XgMaroonSoftBrush" : "XgPageBrush"),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(16, 12, 16, 12),
                Child = new StackPanel
                {
                    Spacing = 2,
                    Children =
                    {
                        figure,
                        new TextBlock
                        {
                            Text = s.Label,
                            FontSize = 12.5,
                            Foreground = Res("XgInk2Brush"),
                        },
                    },
                },
            };
            Grid.SetColumn(tileOfStat, i);
            stats.Children.Add(tileOfStat);
            figures.Add((figure, s));
        }
        // The stats grid is added only when there are stats; when there are none, figures stays
        // empty and CountUp has nothing to write.
        if (spec.Stats.Count > 0) column.Children.Add(stats);

        var lines = new StackPanel { Spacing = 8 };
        foreach (var line in spec.Lines)
        {
            var row = new Grid { ColumnSpacing = 10 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            // Only the first character is stripped, so "!Cannot undo" shows "Cannot undo" with the
            // warning icon and "!!x" shows "!x". An empty line has no '!' and takes the plain
            // icon.
            var bad = line.StartsWith('!');
            row.Children.Add(new FontIcon
            {
                Glyph = bad ? "\uE7BA" : "\uE73E",
                FontSize = 14,
                Foreground = Res(bad ? "XgMaroonBrush" : "XgGreenBrush"),
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 2, 0, 0),
            });
            var text = new TextBlock
            {
                Text = bad ? line[1..] : line,
                FontSize = 13.5,
                TextWrapping = TextWrapping.WrapWholeWords,
                Foreground = Res("XgInkBrush"),
            };
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            lines.Children.Add(row);
        }
        column.Children.Add(lines);

        if (spec.Preview.Count > 0)
        {
            var files = new StackPanel { Spacing = 3 };
            files.Children.Add(new TextBlock
            {
                Text = "THE FIRST FILES",
                Style = (Style)Application.Current.Resources["XgEyebrow"],
                Margin = new Thickness(0, 0, 0, 4),
            });
            foreach (var file in spec.Preview)
            {
                files.Children.Add(new TextBlock
                {
                    Text = file,
                    Style = (Style)Application.Current.Resources["XgMonoText"],
                    FontSize = 12.5,
                });
            }
            // The remainder line is added only for a positive count. It uses the current culture's
            // group separators, so 1234 reads as "and 1,234 more" in English.
            if (spec.More > 0)
            {
                files.Children.Add(new TextBlock
                {
                    Text = $"and {spec.More:N0} more",
                    FontSize = 12.5,
                    Foreground = Res("XgInk3Brush"),
                });
            }
            column.Children.Add(new Border
            {
                BorderBrush = Res("XgLineBrush"),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(0, 14, 0, 0),
                Child = files,
            });
        }

        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Content = column,
            CloseButtonText = spec.Close,
            DefaultButton = spec.Danger || spec.Primary is null ? ContentDialogButton.Close : ContentDialogButton.Primary,
            RequestedTheme = theme,
        };
        // With no Primary text the dialog shows no primary button, so the result can't be Primary
        // and the method returns false.
        if (spec.Primary is not null)
        {
            dialog.PrimaryButtonText = spec.Primary;
            dialog.PrimaryButtonStyle = (Style)Application.Current.Resources[spec.Danger ? "XgDangerButton" : "AccentButtonStyle"];
        }

        // The checkbox goes last, below the preview. The primary button stays disabled until it is
        // ticked and is disabled again if it is unticked.
        if (spec.Acknowledge is not null)
        {
            var check = new CheckBox { Content = spec.Acknowledge, FontWeight = FontWeights.SemiBold };
            dialog.IsPrimaryButtonEnabled = false;
            check.Checked += (_, _) => dialog.IsPrimaryButtonEnabled = true;
            check.Unchecked += (_, _) => dialog.IsPrimaryButtonEnabled = false;
            column.Children.Add(check);
        }

        // The stagger and the count-up start on Opened, so they run while the content is on
        // screen.
        dialog.Opened += (_, _) =>
        {
            Motion.Stagger(stats, 70, 60);
            CountUp(dialog, figures);
        };

        // Close, or any other dismissal, yields a result other than Primary, so it returns false.
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>Ease out cubic, 460ms, and under reduced motion the figure simply reads at once.</summary>
    private static void CountUp(ContentDialog dialog, List<(TextBlock Figure, ConfirmStat Stat)> figures)
    {
        // Under reduced motion each figure is given its final value in a single pass, with no
        // timer.
        if (!Motion.Enabled)
        {
            foreach (var (figure, stat) in figures) figure.Text = stat.Format(stat.Value);
            return;
        }
        // The timer runs on the dialog's dispatcher queue, so each tick can set TextBlock.Text. At
        // 16 ms it ticks roughly 60 times a second.
        var timer = dialog.DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(16);
        var clock = Stopwatch.StartNew();
        timer.Tick += (_, _) =>
        {
            // Progress comes from the stopwatch rather than a count of ticks, so late ticks do not
            // stretch the 460 ms, and it is clamped at 1. At 230 ms, t is 0.5 and eased is 1 −
            // 0.5³ = 0.875, so a Value of 1000 shows 875.
            var t = Math.Min(1, clock.Elapsed.TotalMilliseconds / 460);
            var eased = 1 - Math.Pow(1 - t, 3);
            foreach (var (figure, stat) in figures)
                figure.Text = stat.Format(t >= 1 ? stat.Value : (long)Math.Round(stat.Value * eased));
            // The timer stops only after the final values are written, so every figure ends at its
            // Value once t reaches 1.
            if (t >= 1) timer.Stop();
        };
        timer.Start();
    }
}
