namespace Privilix.Contacts.Files;

/// <summary>How a list is cut into files.</summary>
public enum SplitMode
{
    /// <summary>
    /// ByCount is zero, so it is what an unset SplitMode means.
    /// </summary>
    ByCount,
    ByGroup,
    ByCountry,
    ByFirstLetter,
    OnePerContact
}
