namespace Privilix.Contacts.Phones;

/// <summary>The kind of line a number belongs to.</summary>
public enum PhoneKind
{
    /// <summary>
    /// Unknown is zero, the value an unset PhoneKind holds.
    /// </summary>
    Unknown,
    Mobile,
    Landline,

    /// <summary>Ranges that do not tell fixed from mobile apart.</summary>
    FixedOrMobile,
    TollFree,

    /// <summary>Premium-rate lines.</summary>
    Premium,
    Voip,
    Pager,
    Other
}
