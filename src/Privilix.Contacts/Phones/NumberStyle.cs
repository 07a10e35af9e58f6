namespace Privilix.Contacts.Phones;

/// <summary>How a phone number is written when presented to the user.</summary>
public enum NumberStyle
{
    /// <summary>Exactly as saved.</summary>
    AsSaved,

    /// <summary>International, grouped for reading: (+20) 012 345 6789.</summary>
    International,

    /// <summary>E.164 compact form, as apps and QR codes use it: +201234567890.</summary>
    E164,

    /// <summary>National form for the number's own region: 012 345 6789.</summary>
    National
}
