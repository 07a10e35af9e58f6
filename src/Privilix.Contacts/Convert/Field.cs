namespace Privilix.Contacts.Convert;

/// <summary>
/// What one table column means on the way into the contact model.
/// </summary>
public enum Field
{
    /// <summary>
    /// Ignore drops the column; being first, it is also what an unset Field holds.
    /// </summary>
    Ignore,
    FullName,
    FirstName,
    MiddleName,
    LastName,
    Prefix,
    Suffix,
    Nickname,
    Phone,
    PhoneLabel,
    Email,
    EmailLabel,
    Organization,
    Department,
    JobTitle,
    Birthday,
    Street,
    City,
    Region,
    PostalCode,
    Country,
    PoBox,
    AddressLine,
    Website,
    Groups,
    Notes
}
