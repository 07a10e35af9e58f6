/*
 * Builds a dialog that shows each column of a parsed file with its header name, up to three sample
 * values and a selector preset from the guessed fields, and returns one field per column. The
 * first entry of rows is taken as the header, and the remaining entries are data rows. The Choices
 * array supplies the selector items and also maps each chosen index back to a field. The result
 * keeps the same column order as the header.
 */
using Privilix.Contacts.Convert;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Privilix.Contacts.App.Views;

/// <summary>
///     The column selector of the Add contacts method. Every column of the file is shown with its
///     first values and a selector, preset to the field the studio recognised for it, so the person
///     can keep the recognised ones and set the rest by hand.
/// </summary>
public static class MappingDialog
{
    /// <summary>
    /// The resource is cast directly, so the key must name a Brush in the application resources.
    /// </summary>
    private static Brush Res(string key) => (Brush)Application.Current.Resources[key];

    /// <summary>
    /// The position of each entry in this array is the selector index, which both the preset and
    /// the result rely on. Index 0, "Leave out", is the fallback in both places.
    /// </summary>
    private static readonly (Field F, string T)[] Choices =
    {
        (Field.Ignore, "Leave out"), (Field.FullName, "Shown name"),
        (Field.FirstName, "First name"), (Field.MiddleName, "Middle name"),
        (Field.LastName, "Last name"), (Field.Prefix, "Title before the name"),
        (Field.Suffix, "After the name"), (Field.Nickname, "Nickname"),
        (Field.Phone, "Phone number"), (Field.PhoneLabel, "Label of the number before"),
        (Field.Email, "Email"), (Field.EmailLabel, "Label of the email before"),
        (Field.Organization, "Organisation"), (Field.Department, "Department"),
        (Field.JobTitle, "Job title"), (Field.Birthday, "Birthday"),
        (Field.Street, "Street"), (Field.City, "City"), (Field.Region, "State or region"),
        (Field.PostalCode, "Postcode"), (Field.Country, "Country"),
        (Field.PoBox, "PO box"), (Field.AddressLine, "Whole address"), (Field.Website, "Website"),
        (Field.Groups, "Groups"), (Field.Notes, "Note"),
    };

    /// <summary>One selector for each column, preset to the guess for that column. Returns the
    /// chosen field of every column, or null when the dialog is cancelled.</summary>
    public static async Task<IReadOnlyList<Field>?> ShowAsync(XamlRoot root, ElementTheme theme,
        string fileName, List<string[]> rows, List<Field> guess)
    {
        // The data row count shown below is rows.Count - 1, so 51 entries read as "50 rows".
        var header = rows[0];
        var panel = new StackPanel { Spacing = 14, Width = 700 };
        panel.Children.Add(new TextBlock
        {
            Text = "What is in each column?", FontSize = 22, FontWeight = FontWeights.SemiBold,
            Foreground = Res("XgInkBrush"),
        });
        panel.Children.Add(new TextBlock
        {
            Text = $"{fileName} has {rows.Count - 1:N0} rows and {header.Length} columns. The studio " +
                   "recognised the columns it could; check them, and choose for the rest. Columns " +
                   "left out are not read.",
            FontSize = 13.5, Foreground = Res("XgInk2Brush"), TextWrapping = TextWrapping.WrapWholeWords,
        });
        // This counts every non-Ignore entry in guess, including any entries beyond the header
        // length.
        var recognised = guess.Count(g => g != Field.Ignore);
        panel.Children.Add(new TextBlock
        {
            Text = $"Recommended: keep what was recognised ({recognised} of {header.Length} columns) " +
                   "and check any column whose first values do not fit.",
            Style = (Style)Application.Current.Resources["XgRecommend"],
        });

        var grid = new Grid { ColumnSpacing = 14, RowSpacing = 8 };
        // The grid has three columns: a fixed-width name, a star-sized sample column, and a
        // fixed-width selector.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
        var boxes = new List<ComboBox>();
        for (var c = 0; c < header.Length; c++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var name = new TextBlock
            {
                Text = header[c].Length > 0 ? header[c] : $"Column {c + 1}", FontWeight = FontWeights.SemiBold,
                Foreground = Res("XgInkBrush"), TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var col = c;
            // Rows shorter than this column yield "", which is filtered out with other empty
            // trimmed values. For example, values "Ann", "", "Bob" and "Cy" show as "Ann  ·  Bob
            // ·  Cy".
            var shown = string.Join("  ·  ", rows.Skip(1).Select(r => col < r.Length ? r[col].Trim() : "")
                .Where(v => v.Length > 0).Take(3));
            var example = new TextBlock
            {
                Text = shown.Length > 0 ? shown : "(empty)",
                FontFamily = (FontFamily)Application.Current.Resources["XgMono"],
                FontSize = 12, Foreground = Res(shown.Length > 0 ? "XgInk2Brush" : "XgInk3Brush"),
                TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
            };
            var box = new ComboBox { ItemsSource = Choices.Select(x => x.T).ToList(), HorizontalAlignment = HorizontalAlignment.Stretch };
            // If guess has no entry for this column, the value 0 of Field is looked up instead.
            // FindIndex returns -1 when no choice matches, and Math.Max turns that into index 0.
            box.SelectedIndex = Math.Max(0, Array.FindIndex(Choices, x => (int)x.F == (c < guess.Count ? (int)guess[c] : 0)));
            // Each header column gets its own grid row, and the name stays in grid column 0 by
            // default.
            Grid.SetRow(name, c); Grid.SetRow(example, c); Grid.SetColumn(example, 1);
            Grid.SetRow(box, c); Grid.SetColumn(box, 2);
            grid.Children.Add(name); grid.Children.Add(example); grid.Children.Add(box); boxes.Add(box);
        }
        panel.Children.Add(grid);

        var dialog = new ContentDialog
        {
            XamlRoot = root, RequestedTheme = theme,
            Content = new ScrollViewer { Content = panel, MaxHeight = 620, Padding = new Thickness(0, 0, 16, 0) },
            PrimaryButtonText = "Read the contacts", CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            PrimaryButtonStyle = (Style)Application.Current.Resources["AccentButtonStyle"],
        };
        // This is set on the dialog's own resources so the 700-wide panel is not clipped by the
        // default maximum dialog width.
        dialog.Resources["ContentDialogMaxWidth"] = 800d;
        // Any result other than the primary button returns null. Otherwise each selector index
        // maps back through Choices, with -1 treated as 0.
        return await dialog.ShowAsync() != ContentDialogResult.Primary
            ? null
            : boxes.Select(b => Choices[Math.Max(0, b.SelectedIndex)].F).ToList();
    }
}
