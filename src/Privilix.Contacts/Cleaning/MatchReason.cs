namespace Privilix.Contacts.Cleaning;

/// <summary>Why two contacts were considered the same person.</summary>
public enum MatchReason
{
    /// <summary>
    /// Each value names the field the two contacts had in common.
    /// </summary>
    SameNumber,
    SameEmail,
    SameName
}
