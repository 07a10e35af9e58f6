/*
 * Checks how ContactFile loads and saves table files: CSV exports in Google and Outlook column
 * layouts, separator and code-page detection, Excel workbooks, and files told apart by their bytes
 * when the extension says nothing. The round-trip test goes from Contact to rows with
 * ContactTable.ToRows, to disk with SaveCsv or SaveExcel, and back through Load, so all three must
 * agree on the layout. Each helper call makes a new temporary subdirectory, so tests that reuse a
 * file name never share a path.
 */
using System.Text;
using Privilix.Contacts.Convert;
using Privilix.Contacts.Files;
using Privilix.Contacts.Model;

namespace Privilix.Contacts.Tests;

public class SpreadsheetTests
{
    private static string TempFile(string name, byte[] bytes)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("sheet-tests").FullName, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>
    /// Returns a fresh path without creating the file, for tests where the code under test writes
    /// it.
    /// </summary>
    private static string TempPath(string name) => Path.Combine(Directory.CreateTempSubdirectory("sheet-tests").FullName, name);

    [Fact]
    public void Load_reads_a_google_contacts_export()
    {
        // The Labels cell mixes the starred built-in group with Family, and the phone label marks
        // the preferred number with *. The note is a quoted cell holding a CRLF and doubled
        // quotes.
        var csv =
            "First Name,Last Name,Labels,E-mail 1 - Label,E-mail 1 - Value,Phone 1 - Label,Phone 1 - Value,Phone 2 - Label,Phone 2 - Value,Notes\r\n" +
            "Ann,Lee,* myContacts ::: Family,* Home,ann@example.com,Mobile ::: * ,+41 79 123 45 67,Work,+1 201 555 0123,\"Line one\r\nline \"\"two\"\"\"\r\n";

        var result = ContactFile.Load(TempFile("google.csv", Encoding.UTF8.GetBytes(csv)));

        Assert.Equal(FileKind.Csv, result.Kind);
        var ann = Assert.Single(result.Contacts);
        Assert.Equal("Ann Lee", ann.FormattedName);
        // Only Family survives from the Labels cell; the starred group is dropped.
        Assert.Equal(["Family"], ann.Categories);
        Assert.Equal(("+41 79 123 45 67", "CELL", true), (ann.Phones[0].Value, string.Join(",", ann.Phones[0].Types), ann.Phones[0].Pref));
        Assert.Equal(("+1 201 555 0123", "WORK", false), (ann.Phones[1].Value, string.Join(",", ann.Phones[1].Types), ann.Phones[1].Pref));
        Assert.Equal(["HOME"], ann.Emails[0].Types);
        Assert.Equal("Line one\r\nline \"two\"", ann.Note);
        // Index 5 is the Phone 1 - Label column, counting from First Name at 0.
        Assert.Equal(Field.PhoneLabel, result.SuggestedMapping![5]);
    }

    [Fact]
    public void Load_reads_an_outlook_export()
    {
        var csv = "First Name,Last Name,Company,Business Phone,Mobile Phone,E-mail Address,Home Street,Home City\n" +
                  "Bo,Berg,Acme,+1 201 555 0123,+41 79 123 45 67,bo@example.com,1 Main St,Bern\n";

        // Outlook puts the phone kind in the column name, so Business Phone becomes WORK and
        // Mobile Phone becomes CELL. The Home Street and Home City columns join into one HOME
        // address.
        var bo = Assert.Single(ContactFile.Load(TempFile("outlook.csv", Encoding.UTF8.GetBytes(csv))).Contacts);

        Assert.Equal("Acme", bo.Organization);
        Assert.Equal(["WORK"], bo.Phones[0].Types);
        Assert.Equal(["CELL"], bo.Phones[1].Types);
        var home = Assert.Single(bo.Addresses);
        Assert.Equal(("1 Main St", "Bern", "HOME"), (home.Street, home.Locality, string.Join(",", home.Types)));
    }

    [Theory]
    [InlineData("euro.csv", ';')]
    [InlineData("list.tsv", '\t')]
    public void Load_finds_the_separator_and_the_code_page(string name, char separator)
    {
        // GetEncoding(1252) is not available on .NET until this code-pages provider is registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // The accented name is stored as 1252 bytes, not UTF-8, and the city cell is quoted
        // because it contains the separator.
        var text = $"Name{separator}Phone{separator}City\r\nRené Dupré{separator}+33 1 23 45 67 89{separator}\"Paris{separator} Gare de l'Est\"\r\n";

        var result = ContactFile.Load(TempFile(name, Encoding.GetEncoding(1252).GetBytes(text)));

        var rene = Assert.Single(result.Contacts);
        Assert.Equal("René Dupré", rene.FormattedName);
        Assert.Equal($"Paris{separator} Gare de l'Est", rene.Addresses[0].Locality);
        // The data row still has three cells, so the quoted separator did not split the city.
        Assert.Equal(3, result.Table![1].Length);
    }

    private static Contact Sample()
    {
        var c = new Contact { FormattedName = "Ann Lee", Given = "Ann", Family = "Lee", Organization = "Acme" };
        c.Phones.Add(new PhoneField("+41 79 123 45 67", ["CELL"], pref: true));
        c.Phones.Add(new PhoneField("+1 201 555 0123", ["WORK"]));
        c.Emails.Add(new EmailField("ann@example.com", ["HOME"]));
        var address = new AddressField { Street = "1 Main St", Locality = "Bern", PostalCode = "3000", Country = "Switzerland" };
        address.Types.Add("HOME");
        c.Addresses.Add(address);
        c.Categories.AddRange(["Family", "Work"]);
        return c;
    }

    [Theory]
    [InlineData(TableLayout.Studio, ".csv")]
    [InlineData(TableLayout.Google, ".csv")]
    [InlineData(TableLayout.Outlook, ".csv")]
    [InlineData(TableLayout.Studio, ".xlsx")]
    [InlineData(TableLayout.Google, ".xlsx")]
    [InlineData(TableLayout.Outlook, ".xlsx")]
    public void Saved_tables_load_back_as_the_same_contacts(TableLayout layout, string extension)
    {
        var path = TempPath("out" + extension);
        var rows = ContactTable.ToRows([Sample()], layout);

        if (extension == ".csv") ContactFile.SaveCsv(path, rows);
        else ContactFile.SaveExcel(path, rows);
        var back = Assert.Single(ContactFile.Load(path).Contacts);

        Assert.Equal(("Ann", "Lee", "Acme"), (back.Given, back.Family, back.Organization));
        // Phones are sorted before comparing, so the test does not depend on the column order each
        // layout writes them in.
        Assert.Equal(["+1 201 555 0123", "+41 79 123 45 67"], back.Phones.Select(p => p.Value).Order());
        Assert.Equal(["CELL"], back.Phones.Single(p => p.Value.StartsWith("+41")).Types);
        Assert.Equal(["WORK"], back.Phones.Single(p => p.Value.StartsWith("+1")).Types);
        Assert.Equal("ann@example.com", Assert.Single(back.Emails).Value);
        var address = Assert.Single(back.Addresses);
        Assert.Equal(("1 Main St", "Bern", "3000", "Switzerland"), (address.Street, address.Locality, address.PostalCode, address.Country));
        Assert.Equal(["Family", "Work"], back.Categories);
        // The Outlook layout isn't held to keep the preferred flag or e-mail types, so those
        // checks run only for the other two layouts.
        if (layout != TableLayout.Outlook)
        {
            Assert.True(back.Phones.Single(p => p.Value.StartsWith("+41")).Pref);
            Assert.Equal(["HOME"], back.Emails[0].Types);
        }
    }

    [Fact]
    public void SaveCsv_writes_utf8_with_a_bom_crlf_and_quotes()
    {
        var path = TempPath("out.csv");

        // Cells holding the separator, a quote or a line break are quoted, and inner quotes are
        // doubled. The line break inside a cell stays \n while the row ends in CRLF, and the file
        // starts with a BOM.
        ContactFile.SaveCsv(path, [["a;b", "say \"hi\"", "two\nlines", "plain"]], ';');

        Assert.Equal("\uFEFF\"a;b\";\"say \"\"hi\"\"\";\"two\nlines\";plain\r\n", Encoding.UTF8.GetString(File.ReadAllBytes(path)));
    }

    [Fact]
    public void A_header_that_maps_nothing_keeps_the_table_for_a_mapping_chosen_by_hand()
    {
        // Neither header names a known column, so every column maps to Ignore and no contacts come
        // out, yet the raw table is still returned.
        var path = TempFile("odd.csv", Encoding.UTF8.GetBytes("Col A,Col B\nAnn,+41791234567\nBo,+12015550123\n"));

        var result = ContactFile.Load(path);

        Assert.Empty(result.Contacts);
        Assert.Equal([Field.Ignore, Field.Ignore], result.SuggestedMapping);
        // A mapping chosen by hand is applied to the kept table, and firstRowIsHeader skips the
        // Col A row.
        var contacts = ContactTable.FromRows(result.Table!, [Field.FullName, Field.Phone], firstRowIsHeader: true);
        Assert.Equal(["Ann", "Bo"], contacts.Select(c => c.FormattedName));
        Assert.Equal("+12015550123", contacts[1].Phones[0].Value);
    }

    [Fact]
    public void An_unknown_extension_is_told_apart_by_its_bytes()
    {
        var xlsx = TempPath("book.xlsx");
        ContactFile.SaveExcel(xlsx, [["Name", "Phone"], ["Ann", "+41791234567"]]);

        // The .dat extension gives no hint, so the kind comes from the content: workbook bytes,
        // BEGIN:VCARD text, or otherwise plain delimited text.
        Assert.Equal(FileKind.Excel, ContactFile.Load(TempFile("a.dat", File.ReadAllBytes(xlsx))).Kind);
        Assert.Equal(FileKind.VCard, ContactFile.Load(TempFile("b.dat", "BEGIN:VCARD\nFN:Ann\nEND:VCARD\n"u8.ToArray())).Kind);
        var csv = ContactFile.Load(TempFile("c.dat", "Name,Phone\nAnn,+41791234567\n"u8.ToArray()));
        Assert.Equal(FileKind.Csv, csv.Kind);
        Assert.Equal("Ann", Assert.Single(csv.Contacts).FormattedName);
    }

    [Fact]
    public void A_file_that_is_no_contact_file_is_refused()
    {
        // The bytes begin like a zip archive but hold no workbook, so Load throws with this
        // message instead of reading the file as CSV.
        var error = Assert.Throws<InvalidDataException>(() => ContactFile.Load(TempFile("x.dat", "PK\u0003\u0004 not a workbook"u8.ToArray())));
        Assert.Equal("This is not a vCard (.vcf), CSV or Excel (.xlsx) file.", error.Message);
    }
}
