/*
 * Checks reading and writing vCards in versions 2.1, 3.0 and 4.0 with VCardReader.Parse on raw
 * bytes, VCardWriter.Write to text, and ContactFile.Load and SaveVCard around them. Inputs cover
 * quoted-printable text with soft breaks, line folding, embedded base64 photos, grouped and
 * unknown properties, mislabelled or garbled text, and each version's form of the TYPE and PREF
 * parameters. The write-then-read tests build one rich contact and require every field to come
 * back equal. The parse report's counters and warnings are checked against the input.
 */
using System.Text;
using Privilix.Contacts.Files;
using Privilix.Contacts.Model;
using Privilix.Contacts.VCard;

namespace Privilix.Contacts.Tests;

public class VCardTests
{
    /// <summary>
    /// Fixed bytes used as photo data in the cards and compared byte for byte after reading.
    /// </summary>
    private static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3, 4, 5, 6, 7, 8];

    private static string TempFile(string name, byte[] bytes)
    {
        var folder = Directory.CreateTempSubdirectory("vcard-tests").FullName;
        var path = Path.Combine(folder, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public void Load_opens_a_vcard_21_file_with_its_encodings()
    {
        var photo = System.Convert.ToBase64String(Png);
        // The N value splits a quoted-printable byte pair across a soft line break, and the NOTE
        // continuation begins with two spaces. The photo's base64 runs over two folded lines ended
        // by a blank line.
        var text =
            "BEGIN:VCARD\r\nVERSION:2.1\r\n" +
            "N;CHARSET=UTF-8;ENCODING=QUOTED-PRINTABLE:M=C3=BCller;J=C3=\r\n=BCrgen;;;\r\n" +
            "FN;CHARSET=UTF-8;ENCODING=QUOTED-PRINTABLE:J=C3=BCrgen M=C3=BCller\r\n" +
            "TEL;HOME;CELL;PREF:+41 79 123 45 67\r\n" +
            "EMAIL;INTERNET:juergen@example.com\r\n" +
            "NOTE:A note that is folded\r\n  over two lines\r\n" +
            "X-CUSTOM-FIELD:kept\r\n" +
            "PHOTO;ENCODING=BASE64;PNG:\r\n " + photo[..12] + "\r\n " + photo[12..] + "\r\n\r\n" +
            "END:VCARD\r\n" +
            "BEGIN:VCARD\r\nVERSION:2.1\r\nFN:Second\r\nNO COLON HERE\r\nTEL:12345678\r\n" +
            "TITLE;CHARSET=ISO-8859-1;ENCODING=QUOTED-PRINTABLE:Gesch=C3=A4ftsf=C3=BChrer\r\n" +
            "NOTE;ENCODING=QUOTED-PRINTABLE:Ring after =\r\nsix, not on Sun\r\n days\r\nEND:VCARD\r\n";

        var result = ContactFile.Load(TempFile("phone.vcf", Encoding.ASCII.GetBytes(text)));

        Assert.Equal(FileKind.VCard, result.Kind);
        Assert.Equal(2, result.Contacts.Count);
        var c = result.Contacts[0];
        Assert.Equal("Jürgen Müller", c.FormattedName);
        Assert.Equal(("Müller", "Jürgen"), (c.Family, c.Given));
        var phone = Assert.Single(c.Phones);
        // HOME and CELL stay as types, while PREF becomes the Pref flag.
        Assert.Equal(["HOME", "CELL"], phone.Types);
        Assert.True(phone.Pref);
        var email = Assert.Single(c.Emails);
        // INTERNET is dropped, which leaves the e-mail with no types.
        Assert.Empty(email.Types);
        // Unfolding removes one leading space of the continuation line, so of its two spaces one
        // remains between folded and over.
        Assert.Equal("A note that is folded over two lines", c.Note);
        Assert.Equal(Png, c.Photo!.Data);
        Assert.Equal("image/png", c.Photo.MediaType);
        var extra = Assert.Single(c.Extras);
        Assert.Equal(("X-CUSTOM-FIELD", "kept"), (extra.Name, extra.Value));
        Assert.Equal(("phone.vcf", 0, VCardVersion.V21), (c.Origin.File, c.Origin.Index, c.Origin.Version));
        var second = result.Contacts[1];
        Assert.Equal("Geschäftsführer", second.Title);
        Assert.Equal("Title: Text declared as iso-8859-1 was really UTF-8", Assert.Single(second.Repairs));
        // The soft break joins after and six with no gap, and the folded line loses its single
        // leading space, so Sun and days become Sundays.
        Assert.Equal("Ring after six, not on Sundays", second.Note);

        var report = result.Report!;
        Assert.Equal(2, report.Contacts);
        Assert.Equal(1, report.Photos);
        // Only X-CUSTOM-FIELD is unknown; it is counted here and also kept as an extra.
        Assert.Equal(1, report.UnknownProperties);
        Assert.Equal(3, report.Decoded);
        Assert.Equal(2, report.DecodedContacts);
        Assert.Equal(VCardVersion.V21, report.MainVersion);
        Assert.Equal("Line 19 has no ':' and was skipped.", Assert.Single(report.Warnings));
    }

    [Fact]
    public void Parse_reads_30_and_40_cards()
    {
        var photo = System.Convert.ToBase64String(Png);
        // item1 groups the phone with its X-ABLabel. The 4.0 card gives its phone as a tel: URI
        // with a quoted TYPE list and PREF=1.
        var text =
            "BEGIN:VCARD\nVERSION:3.0\nFN:Ann Lee\nN:Lee;Ann;;;\n" +
            "item1.TEL;TYPE=work,voice,pref:+1 201 555 0123\nitem1.X-ABLabel:Desk\n" +
            "EMAIL;TYPE=INTERNET,HOME:ann@example.com\nEND:VCARD\n" +
            "BEGIN:VCARD\nVERSION:4.0\nFN:Bo\n" +
            "TEL;VALUE=uri;PREF=1;TYPE=\"voice,home\":tel:+41-79-123-45-67\n" +
            "EMAIL:mailto:bo@example.com\n" +
            "PHOTO:data:image/png;base64," + photo + "\nEND:VCARD\n";

        var contacts = VCardReader.Parse(Encoding.UTF8.GetBytes(text), "mixed.vcf", out var report);

        var ann = contacts[0];
        // pref inside the 3.0 TYPE list becomes the flag rather than a type, and the type names
        // come back upper-cased.
        Assert.Equal(["WORK", "VOICE"], ann.Phones[0].Types);
        Assert.True(ann.Phones[0].Pref);
        Assert.Equal(["HOME"], ann.Emails[0].Types);
        // The X-ABLabel line is kept as an extra together with its group name.
        Assert.Equal("item1", Assert.Single(ann.Extras).Group);

        var bo = contacts[1];
        // The tel: and mailto: prefixes are stripped, and the photo is decoded from its data: URI.
        Assert.Equal("+41-79-123-45-67", bo.Phones[0].Value);
        Assert.Equal(["VOICE", "HOME"], bo.Phones[0].Types);
        Assert.True(bo.Phones[0].Pref);
        Assert.Equal("bo@example.com", bo.Emails[0].Value);
        Assert.Equal(Png, bo.Photo!.Data);
        // The report counts cards per version.
        Assert.Equal(1, report.Versions[VCardVersion.V30]);
        Assert.Equal(1, report.Versions[VCardVersion.V40]);
    }

    private static Contact Rich()
    {
        // The values hold characters that need escaping or encoding: a semicolon in the
        // organization, a comma inside a category, a newline in the note and non-ASCII letters in
        // the names. One extra also names QUOTED-PRINTABLE encoding.
        var c = new Contact
        {
            FormattedName = "Zoë Ångström", Given = "Zoë", Family = "Ångström", Prefix = "Dr.",
            Organization = "Acme; Inc", Department = "Research", Title = "Lead",
            Birthday = "1985-04-15", Note = "First line\nSecond line",
            Photo = new Photo(Png, "image/png", null),
        };
        c.Phones.Add(new PhoneField("+41 79 123 45 67", ["HOME", "CELL"], pref: true));
        c.Phones.Add(new PhoneField("+1 201 555 0123", ["WORK"]));
        c.Emails.Add(new EmailField("zoe@example.com", ["WORK"], pref: true));
        var address = new AddressField { Street = "1 Main St", Locality = "Zürich", PostalCode = "8000", Country = "Switzerland" };
        address.Types.Add("HOME");
        c.Addresses.Add(address);
        c.Categories.AddRange(["Friends, close", "Work"]);
        c.Extras.Add(new RawProperty(null, "X-SOCIAL", [], "zoe"));
        c.Extras.Add(new RawProperty(null, "X-GREETING", [new("ENCODING", "QUOTED-PRINTABLE")], "Grüezi"));
        return c;
    }

    [Theory]
    [InlineData(VCardVersion.V21)]
    [InlineData(VCardVersion.V30)]
    [InlineData(VCardVersion.V40)]
    public void Write_then_read_gives_the_same_contact(VCardVersion version)
    {
        var original = Rich();

        // Each version is written and parsed back from its UTF-8 bytes, so any escaping the writer
        // adds must be undone by the reader.
        var text = VCardWriter.Write([original], new WriteOptions(version));
        var back = Assert.Single(VCardReader.Parse(Encoding.UTF8.GetBytes(text), "x.vcf", out _));

        Assert.Equal((original.FormattedName, original.Given, original.Family, original.Prefix),
                     (back.FormattedName, back.Given, back.Family, back.Prefix));
        Assert.Equal(original.Phones.Select(p => (p.Value, string.Join(",", p.Types), p.Pref)),
                     back.Phones.Select(p => (p.Value, string.Join(",", p.Types), p.Pref)));
        Assert.Equal(original.Emails.Select(e => (e.Value, string.Join(",", e.Types), e.Pref)),
                     back.Emails.Select(e => (e.Value, string.Join(",", e.Types), e.Pref)));
        var address = Assert.Single(back.Addresses);
        Assert.Equal(("1 Main St", "Zürich", "8000", "Switzerland", "HOME"),
                     (address.Street, address.Locality, address.PostalCode, address.Country, string.Join(",", address.Types)));
        Assert.Equal(("Acme; Inc", "Research", "Lead"), (back.Organization, back.Department, back.Title));
        Assert.Equal("1985-04-15", back.Birthday);
        Assert.Equal("First line\nSecond line", back.Note);
        Assert.Equal(["Friends, close", "Work"], back.Categories);
        Assert.Equal(Png, back.Photo!.Data);
        Assert.Equal("zoe", Assert.Single(back.Extras, e => e.Name == "X-SOCIAL").Value);
        Assert.Equal("Grüezi", Assert.Single(back.Extras, e => e.Name == "X-GREETING").Value);
        // The UID is compared too, so it has to survive the round trip.
        Assert.Equal(original.Uid, back.Uid);
        if (version == VCardVersion.V21)
        {
            // In 2.1, non-ASCII text is written as UTF-8 quoted-printable, so =C3=AB is the ë of
            // the name, and types are bare parameters.
            Assert.Contains("FN;CHARSET=UTF-8;ENCODING=QUOTED-PRINTABLE:Zo=C3=AB", text);
            Assert.Contains("TEL;HOME;CELL;PREF:", text);
        }
    }

    [Fact]
    public void Type_parameters_take_each_versions_form()
    {
        var c = new Contact { FormattedName = "Ann" };
        c.Phones.Add(new PhoneField("+41791234567", ["HOME", "CELL"], pref: true));
        c.Emails.Add(new EmailField("ann@example.com", [], pref: true));

        // 3.0 lists PREF among the types. 4.0 quotes the type list and writes PREF=1 as its own
        // parameter, and an e-mail with no types gets only the preference.
        Assert.Contains("TEL;TYPE=HOME,CELL,PREF:", VCardWriter.Write([c], new WriteOptions(VCardVersion.V30)));
        Assert.Contains("EMAIL;TYPE=PREF:", VCardWriter.Write([c], new WriteOptions(VCardVersion.V30)));
        var v4 = VCardWriter.Write([c], new WriteOptions(VCardVersion.V40));
        Assert.Contains("TEL;TYPE=\"HOME,CELL\";PREF=1:", v4);
        Assert.Contains("EMAIL;PREF=1:", v4);
    }

    [Fact]
    public void SaveVCard_then_Load_round_trips_with_a_bom()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("vcard-tests").FullName, "out.vcf");

        // Bom makes SaveVCard start the file with the three UTF-8 BOM bytes, and Load then names
        // the encoding it detected.
        ContactFile.SaveVCard(path, [Rich()], new WriteOptions(VCardVersion.V30) { Bom = true });

        Assert.Equal([0xEF, 0xBB, 0xBF], File.ReadAllBytes(path)[..3]);
        var result = ContactFile.Load(path);
        Assert.Equal("Zoë Ångström", Assert.Single(result.Contacts).FormattedName);
        Assert.Equal("UTF-8 with BOM", result.Report!.SourceEncoding);
    }

    [Fact]
    public void Garbled_text_is_repaired_and_a_lost_name_is_flagged()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // Reading the UTF-8 bytes back as code page 1252 produces garbled text, which is then
        // placed in the card and encoded as UTF-8.
        var garbled = Encoding.GetEncoding(1252).GetString(Encoding.UTF8.GetBytes("محمد علي"));
        // The second card's name is only question marks, which can't be repaired and is flagged as
        // lost instead.
        var text = "BEGIN:VCARD\r\nVERSION:3.0\r\nFN:" + garbled + "\r\nTEL:+201012345678\r\nEND:VCARD\r\n" +
                   "BEGIN:VCARD\r\nVERSION:3.0\r\nFN:???? ???\r\nTEL:+201112345678\r\nEND:VCARD\r\n";

        var contacts = VCardReader.Parse(Encoding.UTF8.GetBytes(text), "old.vcf", out var report);

        Assert.Equal("محمد علي", contacts[0].FormattedName);
        // Repaired and Lost each count one contact here, matching the repair notes on the two
        // cards.
        Assert.Equal(1, report.Repaired);
        Assert.Contains("Name: garbled text repaired", contacts[0].Repairs);
        Assert.Equal(1, report.Lost);
        Assert.Contains(contacts[1].Repairs, r => r.Contains("lost before export", StringComparison.Ordinal));
    }
}
