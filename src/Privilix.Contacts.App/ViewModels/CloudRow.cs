using Privilix.Contacts.Cloud;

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
