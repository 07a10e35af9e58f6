namespace Privilix.Contacts.App.ViewModels;

/// <summary>What the export screen is set to write out.</summary>
public enum ExportFormat
{
    /// <summary>The contacts file a phone understands.</summary>
    VCard,
    /// <summary>Comma-separated, Google's columns.</summary>
    GoogleCsv,
    /// <summary>Comma-separated, Outlook's columns.</summary>
    OutlookCsv,
    /// <summary>Comma-separated, our own columns.</summary>
    StudioCsv,
    /// <summary>A spreadsheet.</summary>
    Excel,
}
