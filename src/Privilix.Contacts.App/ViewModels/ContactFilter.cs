namespace Privilix.Contacts.App.ViewModels;

/// <summary>The file's views over its people (Contacts screen picker).</summary>
public enum ContactFilter
{
    /// <summary>Everyone there is.</summary>
    All,
    /// <summary>Anyone who needs attention.</summary>
    Problems,
    /// <summary>People listed more than once.</summary>
    Duplicates,
    /// <summary>
    /// Member order sets the underlying values, so reordering changes any filter kept as a number.
    /// </summary>
    MissingCode,
    Invalid,
    /// <summary>People with no name at all.</summary>
    NoName,
    /// <summary>People whose number was put right.</summary>
    Repaired,
    /// <summary>People with a photo.</summary>
    WithPhoto,
}
