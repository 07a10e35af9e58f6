namespace Privilix.Contacts.Phones;

/// <summary>What a number is and where it lives, as libphonenumber reads the digits.</summary>
public sealed record PhoneInfo(
    string E164,
    string International,
    string National,
    string Region,
    string CountryName,
    int CountryCode,
    PhoneKind Kind,
    bool Valid,
    bool Possible,
    bool HadCountryCode,
    string Carrier)
{
    /// <summary>The number in one canonical form; the national form when there is no E.164 form.</summary>
    public string MatchKey => E164.Length > 0 ? E164 : National;

    public string KindText => Kind switch
    {
        PhoneKind.Mobile => "Mobile",
        PhoneKind.Landline => "Landline",
        PhoneKind.FixedOrMobile => "Mobile or landline",
        PhoneKind.TollFree => "Toll-free",
        PhoneKind.Premium => "Premium rate",
        PhoneKind.Voip => "VoIP",
        PhoneKind.Pager => "Pager",
        PhoneKind.Other => "Other",
        _ => "Unknown",
    };
}
