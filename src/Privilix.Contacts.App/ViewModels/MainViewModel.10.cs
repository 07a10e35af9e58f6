using Privilix.Contacts.Analysis;
using Privilix.Contacts.App.Services;
using Privilix.Contacts.Cleaning;
using Privilix.Contacts.Cloud;
using Privilix.Contacts.Model;
using Microsoft.UI.Content;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;

namespace Privilix.Contacts.App.ViewModels;

/// <summary>One row in the list of the user's cloud saves.</summary>
public sealed class CloudRow
{
    public CloudRow(CloudEntry entry) => Entry = entry;

    public CloudEntry Entry { get; }

    /// <summary>When the save was made, in the user's own time zone.</summary>
    public string When => Entry.Created.ToLocalTime()
        .ToString("d MMM yyyy, HH:mm", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>The label when it had one, else the time, which is all there is to show.</summary>
    public string Title => Entry.Summary is { Label.Length: > 0 } summary ? summary.Label : When;

    /// <summary>What the save holds, for the detail line, beneath the name.</summary>
    public string Detail
    {
        get
        {
            var parts = new List<string>();
            if (Entry.Summary is { } summary)
            {
                // With a label the title shows the label, so the time moves here; without one the
                // title is already the time.
                if (summary.Label.Length > 0) parts.Add(When);
                // Singular or plural is chosen from the count, so one save reads "1 contact".
                parts.Add(FileRow.Count(summary.Contacts, "contact", "contacts"));
                parts.Add($"quality {summary.Quality}");
                if (summary.Device.Length > 0) parts.Add("from " + summary.Device);
            }

            // The size is always shown, even for a save with no summary, so the line is never
            // empty.
            parts.Add(MainViewModel.Bytes(Entry.Size));
            // The parts are joined with a middle dot, for example "3 Mar 2024, 14:05 · 120
            // contacts · quality 87 · 2 MB".
            return string.Join(" · ", parts);
        }
    }
}

/// <summary>A region offered by the phone-number picker, its code, its name, and the country code it dials with.</summary>
public sealed record RegionChoice(string Code, string Name, int CallingCode)
{
    /// <summary>
    /// Invariant culture keeps the calling code in plain digits whatever the user's locale, for
    /// example "Norway  (+47)".
    /// </summary>
    public string Text => Name + "  (+" + CallingCode.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";
    /// <summary>
    /// The picker shows the item's ToString, so it must match Text.
    /// </summary>
    public override string ToString() => Text;
}

/// <summary>
/// The outcome of an edit: the <see cref="Saved"/> contact (null when nothing changed) and whether the
/// whole contact should be <see cref="Delete"/>d.
/// </summary>
public sealed record EditOutcome(Contact? Saved, bool Delete)
{
    /// <summary>No change and no delete.</summary>
    public static readonly EditOutcome None = new(null, false);
}

/// <summary>The one thing the app thinks the user should do next, and the button that does it.</summary>
public sealed class NextStep
{
    public NextStep(string glyph, string title, string detail, string button, System.Windows.Input.ICommand command,
        string tone, object? parameter = null)
    {
        Glyph = glyph;
        Title = title;
        Detail = detail;
        Button = button;
        Command = command;
        Parameter = parameter;
        Tone = tone;
    }

    public string Glyph { get; }
    public string Title { get; }
    public string Detail { get; }
    public string Button { get; }
    public System.Windows.Input.ICommand Command { get; }
    public object? Parameter { get; }
    public string Tone { get; }

    /// <summary>The tone this step is coloured with; anything that is not "green" or "maroon" stays indigo.</summary>
    public Microsoft.UI.Xaml.Media.Brush Ink => Pick(Tone, soft: false);
    public Microsoft.UI.Xaml.Media.Brush Soft => Pick(Tone, soft: true);

    /// <summary>
    /// Any tone other than "green" or "maroon", an empty one included, falls back to indigo, so a
    /// misspelt tone still draws.
    /// </summary>
    private static Microsoft.UI.Xaml.Media.Brush Pick(string tone, bool soft) => tone switch
    {
        "green" => ViewModels.Ink.Res(soft ? "XgGreenSoftBrush" : "XgGreenBrush"),
        "maroon" => ViewModels.Ink.Res(soft ? "XgMaroonSoftBrush" : "XgMaroonBrush"),
        _ => ViewModels.Ink.Res(soft ? "XgIndigoSoftBrush" : "XgIndigoBrush"),
    };
}

/// <summary>Brushes from the app's resources, by key.</summary>
internal static class Ink
{
    /// <summary>
    /// The cast throws if the key is missing or is not a brush, so every key above must exist as a
    /// brush in the app resources.
    /// </summary>
    public static Microsoft.UI.Xaml.Media.Brush Res(string key) =>
        (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources[key];
}
