/*
 * Checks the phone number helpers through their public results. PhoneAnalyzer reads numbers with
 * or without a country code and a default region, formats them in each style and votes on a
 * region. The Fixes rewrite a contact's numbers in place, and ContactStats builds carrier slices.
 * Each test builds its input inline and asserts on the returned values only.
 */
using Privilix.Contacts.Analysis;
using Privilix.Contacts.Cleaning;
using Privilix.Contacts.Model;
using Privilix.Contacts.Phones;

namespace Privilix.Contacts.Tests;

public class PhoneTests
{
    [Fact]
    public void Analyze_reads_a_national_number_against_its_region()
    {
        // The leading 0 is the national prefix. With region DE the number gets code 49, and
        // HadCountryCode stays false because the text itself carried no code.
        var info = PhoneAnalyzer.Analyze("0151 23456789", "DE");

        Assert.Equal("+4915123456789", info.E164);
        Assert.Equal("+49 1512 3456789", info.International);
        Assert.Equal("01512 3456789", info.National);
        Assert.Equal(("DE", "Germany", 49), (info.Region, info.CountryName, info.CountryCode));
        Assert.Equal(PhoneKind.Mobile, info.Kind);
        Assert.True(info.Valid && info.Possible);
        Assert.False(info.HadCountryCode);
    }

    [Theory]
    [InlineData("+41 79 123 45 67", null)]
    [InlineData("0041 79 123 45 67", "GB")]
    public void Analyze_reads_an_international_number_by_its_own_code(string raw, string? region)
    {
        var info = PhoneAnalyzer.Analyze(raw, region);

        Assert.Equal("+41791234567", info.E164);
        Assert.Equal("CH", info.Region);
        Assert.True(info.HadCountryCode);
        Assert.True(info.Valid);
        Assert.Equal("Swisscom", info.Carrier);
    }

    [Theory]
    [InlineData("079 123 45 67", null, "0791234567")]
    [InlineData("call me", "US", "")]
    public void Analyze_gives_an_unreadable_number_its_digits_and_no_exception(string raw, string? region, string digits)
    {
        var info = PhoneAnalyzer.Analyze(raw, region);

        Assert.False(info.Valid);
        Assert.False(info.Possible);
        Assert.Equal(string.Empty, info.E164);
        Assert.Equal(digits, info.National);
        Assert.Equal(digits, info.MatchKey);
        Assert.Equal(PhoneKind.Unknown, info.Kind);
        Assert.Equal(string.Empty, info.Carrier);
    }

    /// <summary>
    /// The saved text is already in national form, so AsSaved and National give the same string
    /// here.
    /// </summary>
    [Theory]
    [InlineData(NumberStyle.AsSaved, "01512 3456789")]
    [InlineData(NumberStyle.International, "+49 1512 3456789")]
    [InlineData(NumberStyle.E164, "+4915123456789")]
    [InlineData(NumberStyle.National, "01512 3456789")]
    public void Format_writes_each_style(NumberStyle style, string expected)
    {
        Assert.Equal(expected, PhoneAnalyzer.Format(new PhoneField("01512 3456789"), style, "DE"));
    }

    [Fact]
    public void Format_leaves_an_invalid_number_as_typed()
    {
        // The number is too short to be valid, so it comes back as typed instead of being forced
        // into E.164.
        Assert.Equal("12-34", PhoneAnalyzer.Format(new PhoneField("12-34"), NumberStyle.E164, "US"));
    }

    [Fact]
    public void SuggestRegion_votes_with_the_international_numbers_only()
    {
        // Four entries have a code, and three of them are 20, one written with 00. 010 1234 5678
        // is the one national number, and the two-digit 12 counts on neither side, so 3 of the 4
        // coded numbers carry the winning code.
        var suggestion = PhoneAnalyzer.SuggestRegion(
        [
            "+20 10 12345678", "0020 11 12345678", "+20 12 12345678", "+41 79 123 45 67",
            "010 1234 5678", "12",
        ]);

        Assert.Equal("EG", suggestion.Region);
        Assert.Equal(3, suggestion.InRegion);
        Assert.Equal(4, suggestion.WithCode);
        Assert.Equal(1, suggestion.WithoutCode);
        Assert.True(suggestion.IsClear);
    }

    [Fact]
    public void AddCountryCode_and_FormatNumbers_rewrite_the_contacts_numbers()
    {
        var contact = new Contact { FormattedName = "Anna" };
        contact.Phones.Add(new PhoneField("(201) 555-0123"));
        contact.Phones.Add(new PhoneField("+41 79 123 45 67"));
        contact.Phones.Add(new PhoneField("12-34"));

        // Only the US national number is rewritten. The Swiss one already has a code and 12-34
        // can't be read, so the count is 1, and the rewrite also refreshes Info.
        Assert.Equal(1, Fixes.AddCountryCode([contact], "US"));
        Assert.Equal("+1 201-555-0123", contact.Phones[0].Value);
        Assert.True(contact.Phones[0].Info!.HadCountryCode);
        Assert.Equal("12-34", contact.Phones[2].Value);

        // Both readable numbers change to E.164, hence 2, while the unreadable one keeps its text.
        Assert.Equal(2, Fixes.FormatNumbers([contact], NumberStyle.E164, "US"));
        Assert.Equal(["+12015550123", "+41791234567", "12-34"], contact.Phones.Select(p => p.Value));
    }

    [Fact]
    public void A_carrier_reaches_the_carrier_slices()
    {
        var contact = new Contact { FormattedName = "Anna" };
        contact.Phones.Add(new PhoneField("+41 79 123 45 67"));
        contact.Phones.Add(new PhoneField("+44 20 7946 0018"));

        var stats = ContactStats.Compute([contact], "CH");

        // Only the Swiss number yields a carrier, so there is one slice, and its share is 1 of the
        // 2 numbers, 0.5.
        var slice = Assert.Single(stats.ByCarrier);
        Assert.Equal(("Swisscom", 1, 0.5), (slice.Name, slice.Count, slice.Share));
    }
}
