namespace Privilix.Contacts.Cleaning;

/// <summary>The kind of issue a scan found on one contact.</summary>
public enum ProblemKind
{
    Duplicate,
    /// <summary>
    /// ContactStats counts several of these kinds by how many problems carry them.
    /// </summary>
    MissingCountryCode,
    InvalidNumber,
    RepeatedNumber,
    Empty,
    NoName,
    NoNumber,

    /// <summary>The saved FN names a person that none of the N name parts shares.</summary>
    LostName,

    /// <summary>A problem that an automatic fix resolved; kept visible in the results.</summary>
    Repaired
}
