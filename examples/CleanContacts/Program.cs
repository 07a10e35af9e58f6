// Cleans contact files in one go, as the app's Home does: load, read the numbers, find
// duplicates and problems, apply "Fix everything", and save vCard 3.0 beside the first file.
// Usage: dotnet run --project examples/CleanContacts -- [--region XX] FILE...
using Privilix.Contacts.Analysis;
using Privilix.Contacts.Cleaning;
using Privilix.Contacts.Files;
using Privilix.Contacts.Model;
using Privilix.Contacts.Phones;
using Privilix.Contacts.VCard;

// The region defaults to the system's own; "--region de" replaces it with "DE", since the value is
// upper-cased.
var region = PhoneAnalyzer.SystemRegion();
var files = new List<string>();
for (var i = 0; i < args.Length; i++)
{
    // The ++i consumes the value so it is not also taken as a file name; a trailing "--region"
    // with nothing after it fails the bounds check and is added to the files instead.
    if (args[i] == "--region" && i + 1 < args.Length) region = args[++i].ToUpperInvariant();
    else files.Add(args[i]);
}
// Exit code 2 means no file was given; a finished run returns 0.
if (files.Count == 0)
{
    Console.Error.WriteLine("Usage: CleanContacts [--region XX] FILE...");
    return 2;
}

var contacts = new List<Contact>();
foreach (var file in files)
{
    var loaded = ContactFile.Load(file);
    // A table file whose suggested mapping sets every column to Ignore adds none of its contacts;
    // the ! assumes a suggested mapping always comes with a table.
    if (loaded.Table is not null && loaded.SuggestedMapping!.All(f => f == Privilix.Contacts.Convert.Field.Ignore))
    {
        Console.WriteLine($"{Path.GetFileName(file)}: no column could be matched to a contact field; skipped.");
        continue;
    }
    Console.WriteLine($"{Path.GetFileName(file)}: {loaded.Contacts.Count} contacts");
    contacts.AddRange(loaded.Contacts);
}

// The order matters: numbers are analysed first, duplicate groups are passed on to the problem
// search, and the stats take both.
PhoneAnalyzer.AnalyzeAll(contacts, region);
var duplicates = DuplicateFinder.Find(contacts, region);
var problems = ProblemFinder.Find(contacts, region, duplicates);
var stats = ContactStats.Compute(contacts, region, duplicates, problems);
Console.WriteLine($"Region {region}: {stats.Contacts} contacts, {stats.Numbers} numbers, {duplicates.Count} duplicate groups, {problems.Count} problems");
Console.WriteLine($"Quality {stats.Quality}, {stats.QualityAfterFixes} after the fixes");

var merged = 0;
// Only groups marked Sure are merged, and merged counts groups, not contacts.
foreach (var group in duplicates.Where(g => g.Sure)) { Fixes.ApplyMerge(contacts, group); merged++; }
var codes = Fixes.AddCountryCode(contacts, region);
var repeated = Fixes.RemoveRepeatedNumbers(contacts, region);
var empty = Fixes.RemoveEmpty(contacts);
Console.WriteLine($"Fixed: {merged} groups merged, {codes} country codes added, {repeated} repeated numbers removed, {empty} empty contacts removed");

// The output name comes from the first file even when several were loaded, and the same region is
// passed as DefaultRegion.
var output = ContactFile.NextVersionPath(files[0], extension: ".vcf");
ContactFile.SaveVCard(output, contacts, new WriteOptions(VCardVersion.V30) { DefaultRegion = region });
Console.WriteLine($"Saved {contacts.Count} contacts to {output}");
return 0;
