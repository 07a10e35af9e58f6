namespace Privilix.Contacts.Files;

/// <summary>The contact-file formats the app understands.</summary>
public enum FileKind
{
    /// <summary>
    /// Unknown is zero, so an unset FileKind reads as not recognised.
    /// </summary>
    Unknown,

    /// <summary>vCard / .vcf - the contact-card standard.</summary>
    VCard,

    /// <summary>Comma-separated values - the spreadsheet export format.</summary>
    Csv,

    /// <summary>A real spreadsheet workbook (.xlsx).</summary>
    Excel
}
