using PhoneNumbers;

namespace Privilix.Contacts.Phones;

public static partial class PhoneAnalyzer
{
    /// <summary>
    /// Reads one number against the region it was saved in. Without a region only a number that
    /// carries its own country code can be read. A number that cannot be read comes back neither
    /// valid nor possible, with its digits as the national form.
    /// </summary>
    public static PhoneInfo Analyze(string raw, string? defaultRegion)
    {
        var number = (raw ?? string.Empty).Trim();
        // A leading "00" is the international dialling prefix, as in SuggestRegion.
        if (number.StartsWith("00", StringComparison.Ordinal))
        {
            number = "+" + number[2..];
        }
        try
        {
            var region = string.IsNullOrEmpty(defaultRegion) ? "ZZ" : defaultRegion.ToUpperInvariant();
            var parsed = Util.ParseAndKeepRawInput(number, region);
            var numberRegion = Util.GetRegionCodeForNumber(parsed) ?? string.Empty;
            var valid = Util.IsValidNumber(parsed);
            return new PhoneInfo(
                Util.Format(parsed, PhoneNumberFormat.E164),
                Util.Format(parsed, PhoneNumberFormat.INTERNATIONAL),
                Util.Format(parsed, PhoneNumberFormat.NATIONAL),
                numberRegion,
                numberRegion.Length > 0 ? CountryName(numberRegion) : string.Empty,
                parsed.CountryCode,
                Kind(Util.GetNumberType(parsed)),
                valid,
                Util.IsPossibleNumber(parsed),
                parsed.CountryCodeSource != PhoneNumber.Types.CountryCodeSource.FROM_DEFAULT_COUNTRY,
                valid ? Carriers.Value.GetNameForNumber(parsed, Locale.English) : string.Empty);
        }
        catch (NumberParseException)
        {
            var digits = new string(number.Where(char.IsDigit).ToArray());
            return new PhoneInfo(string.Empty, string.Empty, digits, string.Empty, string.Empty, 0,
                PhoneKind.Unknown, false, false, false, string.Empty);
        }
    }
}
