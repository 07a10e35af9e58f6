/*
 * Checks file and report helpers with small fixed inputs: splitting a contact list, naming the
 * next cleaned copy of a file, and keeping one copy of each distinct original. It also covers
 * scrubbing personal details from error texts and stack traces, sealing and opening bytes with
 * VaultCrypto, reading recovery text back, and rating password strength. File tests work in new
 * temporary folders from Directory.CreateTempSubdirectory.
 */
using System.Security.Cryptography;
using System.Text;
using Privilix.Contacts.Cloud;
using Privilix.Contacts.Files;
using Privilix.Contacts.Model;
using Privilix.Contacts.Reporting;

namespace Privilix.Contacts.Tests;

public class FilesAndReportsTests
{
    /// <summary>
    /// Ann has a Swiss mobile and the group Family. Bob, in lower case, has a US number and no
    /// group. "2nd line" has no number and only a whitespace category.
    /// </summary>
    private static List<Contact> List()
    {
        var ann = new Contact { FormattedName = "Ann" };
        ann.Phones.Add(new PhoneField("+41 79 123 45 67"));
        ann.Categories.Add("Family");
        var bob = new Contact { FormattedName = "bob" };
        bob.Phones.Add(new PhoneField("+1 201 555 0123"));
        var digits = new Contact { FormattedName = "2nd line" };
        digits.Categories.Add("   ");
        return [ann, bob, digits];
    }

    [Fact]
    public void Split_cuts_a_list_in_each_mode()
    {
        // Joins the parts as name:count separated by "|"; the size 2 bears only on ByCount here.
        string Names(SplitMode mode) => string.Join("|", Splitter.Split(List(), mode, 2, "CH").Select(p => $"{p.Name}:{p.Contacts.Count}"));

        // Three contacts at two per part give two in the first part and one in the second.
        Assert.Equal("part 1:2|part 2:1", Names(SplitMode.ByCount));
        // The whitespace-only category yields "untitled", listed first and apart from "No group",
        // which takes bob.
        Assert.Equal("untitled:1|Family:1|No group:1", Names(SplitMode.ByGroup));
        Assert.Equal("Switzerland:1|United States:1|Unknown country:1", Names(SplitMode.ByCountry));
        // A name starting with a digit goes under "#", and lower-case bob goes under "B".
        Assert.Equal("#:1|A:1|B:1", Names(SplitMode.ByFirstLetter));
        Assert.Equal("Ann:1|bob:1|2nd line:1", Names(SplitMode.PerContact));
        // Bob's US number and the contact with no number both land under "Unknown network".
        Assert.Equal("Swisscom:1|Unknown network:2", Names(SplitMode.ByNetwork));
    }

    /// <summary>
    /// Names grow from " (clean)" to " (clean 2)" once the first is taken. A path already ending in
    /// " (clean 2)" gives " (clean 3)" rather than a second suffix. Other parentheses in the name
    /// stay, and extension replaces ".vcf".
    /// </summary>
    [Fact]
    public void NextVersionPath_finds_a_free_name_beside_the_file()
    {
        var folder = Directory.CreateTempSubdirectory("names").FullName;
        var original = Path.Combine(folder, "list.vcf");

        Assert.Equal(Path.Combine(folder, "list (clean).vcf"), ContactFile.NextVersionPath(original));
        File.WriteAllText(Path.Combine(folder, "list (clean).vcf"), "");
        Assert.Equal(Path.Combine(folder, "list (clean 2).vcf"), ContactFile.NextVersionPath(original));
        Assert.Equal(Path.Combine(folder, "list (clean 3).vcf"), ContactFile.NextVersionPath(Path.Combine(folder, "list (clean 2).vcf")));
        Assert.Equal(Path.Combine(folder, "Team (Sales) (clean).csv"), ContactFile.NextVersionPath(Path.Combine(folder, "Team (Sales).vcf"), extension: ".csv"));
    }

    /// <summary>
    /// Two files with equal bytes give one copy path. Once the second file's bytes change, its copy
    /// is a new file, so the folder holds two.
    /// </summary>
    [Fact]
    public void KeepOriginal_keeps_the_same_bytes_once()
    {
        var folder = Directory.CreateTempSubdirectory("originals").FullName;
        var first = Path.Combine(folder, "a.vcf");
        var second = Path.Combine(folder, "b.vcf");
        File.WriteAllText(first, "BEGIN:VCARD\nEND:VCARD\n");
        File.WriteAllText(second, "BEGIN:VCARD\nEND:VCARD\n");
        var kept = Path.Combine(folder, "kept");

        var copy = ContactFile.KeepOriginal(first, kept);

        Assert.Equal(copy, ContactFile.KeepOriginal(second, kept));
        Assert.Equal(File.ReadAllBytes(first), File.ReadAllBytes(copy));
        File.WriteAllText(second, "other");
        Assert.NotEqual(copy, ContactFile.KeepOriginal(second, kept));
        Assert.Equal(2, Directory.GetFiles(kept).Length);
    }

    [Fact]
    public void Scrub_takes_out_paths_emails_numbers_and_names()
    {
        var text = "Could not open C:\\Users\\anna\\My Documents\\list.vcf for anna@example.com, +41 79 123 45 67 on ANNA-PC.\n" +
                   "Saved to \\\\server\\share\\folder\\ by Anna, annual run 12345";

        Assert.Equal("Could not open <file .vcf> for <email>, <number> on <name>.\nSaved to <folder> by <name>, annual run 12345",
                     ErrorScrubber.Scrub(text, "anna", "ANNA-PC"));
        Assert.Equal("Could not find file '<file .vcf>'.",
                     ErrorScrubber.Scrub(@"Could not find file 'C:\Users\annlee\Documents\Kontakte\Maria Muster.vcf'.", "annlee", "ANN-LAPTOP"));
        Assert.Equal(string.Empty, ErrorScrubber.Scrub(""));
    }

    /// <summary>
    /// Signature keeps the type name and the given number of frames, each cut to "at" plus the
    /// method, dropping the offset and the " in path:line" part. Where skips the System.Linq frame
    /// and gives the first remaining method name without its argument list.
    /// </summary>
    [Fact]
    public void Signature_and_Where_name_the_code_not_the_machine()
    {
        const string stack =
            "   at System.Linq.Enumerable.First[T](IEnumerable`1 source) + 0x1a\n" +
            "   at Privilix.Contacts.Files.ContactFile.Load(String path) in C:\\src\\ContactFile.cs:line 55\n" +
            "   at App.Open() in C:\\src\\App.cs:line 9\n";

        Assert.Equal("System.InvalidOperationException\nat System.Linq.Enumerable.First[T](IEnumerable`1 source)\nat Privilix.Contacts.Files.ContactFile.Load(String path)",
                     ErrorScrubber.Signature("System.InvalidOperationException", stack, frames: 2));
        Assert.Equal("Privilix.Contacts.Files.ContactFile.Load", ErrorScrubber.Where(stack));
        Assert.Equal("App.Open", ErrorScrubber.Where("   at App.Open()\n"));
    }

    /// <summary>
    /// Opening with another random key, another purpose, or one bit flipped in the sealed data must
    /// throw CryptographicException or a subclass, as ThrowsAny allows.
    /// </summary>
    [Fact]
    public void Seal_opens_only_with_its_key_and_purpose()
    {
        var key = RandomNumberGenerator.GetBytes(32);
        var sealed_ = VaultCrypto.Seal(key, "secret"u8, "purpose-a");

        Assert.Equal("secret", Encoding.UTF8.GetString(VaultCrypto.Open(key, sealed_, "purpose-a")));
        Assert.ThrowsAny<CryptographicException>(() => VaultCrypto.Open(RandomNumberGenerator.GetBytes(32), sealed_, "purpose-a"));
        Assert.ThrowsAny<CryptographicException>(() => VaultCrypto.Open(key, sealed_, "purpose-b"));
        sealed_[^1] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => VaultCrypto.Open(key, sealed_, "purpose-a"));
    }

    /// <summary>
    /// The text is eight groups of four capitals or digits joined by dashes. Spaces for dashes,
    /// lower case, "l" for 1 and "O" for 0 still read back to the key. A text one character short,
    /// or one with every copy of its first character changed to "U", reads as null.
    /// </summary>
    [Fact]
    public void Recovery_text_reads_back_forgiving_spaces_dashes_and_lookalikes()
    {
        var key = Enumerable.Range(0, 20).Select(i => (byte)(i * 13)).ToArray();
        var text = VaultCrypto.RecoveryText(key);

        Assert.Matches("^([0-9A-Z]{4}-){7}[0-9A-Z]{4}$", text);
        Assert.Equal(key, VaultCrypto.ParseRecovery(text));
        var typed = text.Replace("-", " ").Replace('1', 'l').Replace('0', 'O').ToLowerInvariant();
        Assert.Equal(key, VaultCrypto.ParseRecovery(typed));
        Assert.Null(VaultCrypto.ParseRecovery(text[..^1]));
        Assert.Null(VaultCrypto.ParseRecovery(text.Replace(text[0], 'U')));
    }

    /// <summary>
    /// Traced from the cases: the empty password and three letters score 0, and a long run of one
    /// letter scores 1. Ten letters and digits score 2, twelve score 3, and the same twelve with
    /// one capital score 4.
    /// </summary>
    [Theory]
    [InlineData("", 0)]
    [InlineData("abc", 0)]
    [InlineData("aaaaaaaaaaaaaaaaaaaa", 1)]
    [InlineData("abcdefgh12", 2)]
    [InlineData("abcdefgh1234", 3)]
    [InlineData("Abcdefgh1234", 4)]
    public void Strength_grows_with_length_and_variety(string password, int level)
    {
        Assert.Equal(level, VaultCrypto.Strength(password).Level);
    }
}
