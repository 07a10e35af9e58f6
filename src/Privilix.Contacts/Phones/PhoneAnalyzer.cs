using System.Globalization;
using PhoneNumbers;

namespace Privilix.Contacts.Phones;

/// <summary>Reads a number, names the country behind it, and formats it by a chosen style.</summary>
public static partial class PhoneAnalyzer
{
    private static readonly PhoneNumberUtil Util = PhoneNumberUtil.GetInstance();
    /// <summary>
    /// The carrier mapper is lazy, so its data loads only on the first carrier lookup.
    /// </summary>
    private static readonly Lazy<PhoneNumberToCarrierMapper> Carriers = new(PhoneNumberToCarrierMapper.GetInstance);

    /// <summary>Every supported country, by ISO region code and English name, for the default-region list.</summary>
    public static IReadOnlyList<(string Code, string Name)> Regions { get; } =
        Util.GetSupportedRegions()
             .Select(r => (Code: r, Name: CountryName(r)))
             .Where(r => r.Name.Length > 0)
             .OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase)
             .ToList();

    /// <summary>The English name of an ISO region code; the code itself when unknown.</summary>
    public static string CountryName(string region)
    {
        try
        {
            return region.Length == 2 ? new RegionInfo(region).EnglishName : region;
        }
        catch (ArgumentException)
        {
            return region;
        }
    }

    /// <summary>The country code the region's numbers are filed under; 0 when the region has none.</summary>
    public static int CallingCode(string region) => Util.GetCountryCodeForRegion(region);

    /// <summary>The operating system's own country, when libphonenumber knows it; otherwise the United States.</summary>
    public static string SystemRegion()
    {
        var region = RegionInfo.CurrentRegion.TwoLetterISORegionName;
        return Util.GetSupportedRegions().Contains(region) ? region : "US";
    }

    /// <summary>
    /// Guesses which country a batch of numbers belongs to from the international ones among it:
    /// the country most of them name, with how many numbers were international and how many national.
    /// </summary>
    public static RegionSuggestion SuggestRegion(IEnumerable<string> raws)
    {
        ArgumentNullException.ThrowIfNull(raws);
        var tally = new Dictionary<string, int>(StringComparer.Ordinal);
        var international = 0;
        var national = 0;
        foreach (var raw in raws)
        {
            var number = raw.Trim();
            // A leading "00" is rewritten as "+", so numbers written with an international
            // dialling prefix also vote.
            if (number.StartsWith("00", StringComparison.Ordinal))
            {
                number = "+" + number[2..];
            }
            if (!number.StartsWith('+'))
            {
                // Numbers without a country code are only counted, and then only when they have
                // six or more digits; they never vote for a region.
                if (number.Count(char.IsDigit) >= 6)
                {
                    national++;
                }
                continue;
            }
            try
            {
                // "ZZ" is the unknown region, so parsing succeeds only on the number's own country
                // code.
                var parsed = Util.Parse(number, "ZZ");
                if (!Util.IsValidNumber(parsed))
                {
                    continue;
                }
                var region = Util.GetRegionCodeForNumber(parsed);
                if (region is { Length: 2 })
                {
                    international++;
                    // Numbers whose code covers several regions, such as +1, vote for the single
                    // region libphonenumber assigns to each number.
                    tally[region] = tally.GetValueOrDefault(region) + 1;
                }
            }
            catch (NumberParseException)
            {
                // Left out; the rest still vote.
            }
        }
        // On a tie, the first region in dictionary order wins, which is not guaranteed to be
        // stable. With an empty tally, Key is null and Value is 0.
        var strongest = tally.OrderByDescending(c => c.Value).FirstOrDefault();
        return new RegionSuggestion(strongest.Key ?? string.Empty, strongest.Value, international, national);
    }

    /// <summary>Fills <see cref="Model.PhoneField.Info"/> for every number.</summary>
    public static void AnalyzeAll(IEnumerable<Model.Contact> contacts, string defaultRegion)
    {
        ArgumentNullException.ThrowIfNull(contacts);
        foreach (var contact in contacts)
        {
            foreach (var phone in contact.Phones)
            {
                phone.Info = Analyze(phone.Value, defaultRegion);
            }
        }
    }

    /// <summary>
    /// One number in a chosen form; a number that could not be read as one is left as it was kept
    /// rather than rewritten.
    /// </summary>
    public static string Format(Model.PhoneField phone, NumberStyle style, string defaultRegion)
    {
        ArgumentNullException.ThrowIfNull(phone);
        // Info is computed when missing but not stored, so repeated calls repeat the analysis.
        var info = phone.Info ?? Analyze(phone.Value, defaultRegion);
        // A number that is neither possible nor valid is returned as typed, in every style.
        if (!info.Possible && !info.Valid)
        {
            return phone.Value;
        }
        return style switch
        {
            NumberStyle.International => info.International,
            NumberStyle.E164 => info.E164.Length > 0 ? info.E164 : phone.Value,
            NumberStyle.National => info.National,
            _ => phone.Value,
        };
    }

    private static PhoneKind Kind(PhoneNumberType type) => type switch
    {
        PhoneNumberType.MOBILE => PhoneKind.Mobile,
        PhoneNumberType.FIXED_LINE => PhoneKind.Landline,
        PhoneNumberType.FIXED_LINE_OR_MOBILE => PhoneKind.FixedOrMobile,
        PhoneNumberType.TOLL_FREE => PhoneKind.TollFree,
        PhoneNumberType.PREMIUM_RATE => PhoneKind.Premium,
        PhoneNumberType.VOIP => PhoneKind.Voip,
        PhoneNumberType.PAGER => PhoneKind.Pager,
        PhoneNumberType.UNKNOWN => PhoneKind.Unknown,
        _ => PhoneKind.Other,
    };
}
