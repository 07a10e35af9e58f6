/*
 * Exercises the contact-cleaning code on small in-memory lists, all read with region "CH": phone
 * analysis, duplicate grouping, problem listing, statistics, and the Fixes methods that change a
 * list in place. Person builds a contact from a name and raw number strings. Find runs
 * PhoneAnalyzer.AnalyzeAll on a list before DuplicateFinder.Find, the same order the pipeline test
 * spells out step by step. Each test builds its own contacts, so no state carries between tests,
 * while Fixes calls mutate the list that later assertions in the same test read.
 */
using Privilix.Contacts.Analysis;
using Privilix.Contacts.Cleaning;
using Privilix.Contacts.Model;
using Privilix.Contacts.Phones;

namespace Privilix.Contacts.Tests;

public class CleaningTests
{
    /// <summary>
    /// Each string becomes a PhoneField with no types and no preference; with no numbers, the
    /// contact holds only its name.
    /// </summary>
    private static Contact Person(string name, params string[] numbers)
    {
        var c = new Contact { FormattedName = name };
        c.Phones.AddRange(numbers.Select(n => new PhoneField(n)));
        return c;
    }

    /// <summary>
    /// AnalyzeAll's return value is not kept, so only its effect on the contacts reaches
    /// DuplicateFinder.Find, which gets the same list and region.
    /// </summary>
    private static List<DuplicateGroup> Find(List<Contact> contacts)
    {
        PhoneAnalyzer.AnalyzeAll(contacts, "CH");
        return DuplicateFinder.Find(contacts, "CH");
    }

    /// <summary>
    /// Ann and Ann Lee hold one Swiss mobile, written once nationally and once with +41. Bob's "12"
    /// cannot be a full number, and the fourth contact has nothing at all.
    /// </summary>
    [Fact]
    public void The_app_pipeline_finds_fixes_and_scores_a_list()
    {
        var contacts = new List<Contact>
        {
            Person("Ann", "079 123 45 67"),
            Person("Ann Lee", "+41 79 123 45 67"),
            Person("Bob", "12"),
            new Contact(),
        };

        PhoneAnalyzer.AnalyzeAll(contacts, "CH");
        var duplicates = DuplicateFinder.Find(contacts, "CH");
        // ProblemFinder takes the groups already found, and ContactStats takes both the groups and
        // the problems, so the four calls must run in this order.
        var problems = ProblemFinder.Find(contacts, "CH", duplicates);
        var stats = ContactStats.Compute(contacts, "CH", duplicates, problems);

        var group = Assert.Single(duplicates);
        Assert.True(group.Sure);
        // Traced: 4 contacts hold 3 numbers. Both forms of Ann's mobile are valid and "12" is not,
        // and only "079 123 45 67" lacks a country code.
        Assert.Equal((4, 3, 2, 1, 1), (stats.Contacts, stats.Numbers, stats.ValidNumbers, stats.InvalidNumbers, stats.MissingCountryCode));
        // One group of two contacts, and the one contact with no fields counts as empty.
        Assert.Equal((1, 2, 1), (stats.DuplicateGroups, stats.DuplicateContacts, stats.EmptyContacts));
        Assert.Equal(25, stats.Quality);
        Assert.Equal(75, stats.QualityAfterFixes);
        // Both valid numbers are Swiss, so Switzerland's share is 2 of the 3 numbers, checked to
        // six places. No contact has a category, so all 4 fall under "(no group)" with share 1.0.
        Assert.Equal(("Switzerland", 2), (stats.ByCountry[0].Name, stats.ByCountry[0].Count));
        Assert.Equal(2.0 / 3, stats.ByCountry[0].Share, 6);
        Assert.Equal(("Mobile", 2), (stats.ByKind[0].Name, stats.ByKind[0].Count));
        Assert.Equal(("(no group)", 4, 1.0), (stats.ByGroup[0].Name, stats.ByGroup[0].Count, stats.ByGroup[0].Share));

        // ApplyMerge swaps the pair for the group's proposed contact. Only the sum of the next two
        // counts is checked, and the list then ends as Ann Lee and Bob, with the empty contact
        // gone.
        Fixes.ApplyMerge(contacts, group);
        Assert.Equal(1, Fixes.AddCountryCode(contacts, "CH") + Fixes.RemoveEmpty(contacts));
        Assert.Equal(["Ann Lee", "Bob"], contacts.Select(c => c.DisplayName));
    }

    /// <summary>
    /// Three pairs, each joined by one signal: one number in two forms, one email differing only in
    /// case and surrounding spaces, and an uncommon name written first-last and last-comma-first.
    /// Only the name pair is an unsure match, and it is expected last in the result.
    /// </summary>
    [Fact]
    public void Duplicates_are_found_by_number_email_and_unusual_name()
    {
        var email1 = new Contact { FormattedName = "Cy" };
        email1.Emails.Add(new EmailField("cy@example.com"));
        var email2 = new Contact { FormattedName = "Cyrus" };
        email2.Emails.Add(new EmailField(" CY@example.com "));
        var contacts = new List<Contact>
        {
            Person("Ann Lee", "+41 79 123 45 67"), Person("Ann", "079 123 45 67"),
            email1, email2,
            Person("Bartholomew Quigley"), Person("Quigley, Bartholomew"),
        };

        var groups = Find(contacts);

        Assert.Equal(3, groups.Count);
        // SetEquals requires exactly this one reason, so a pair also joined for a second reason
        // would fail here.
        Assert.Contains(groups, g => g.Reasons.SetEquals([MatchReason.SameNumber]) && g.Members.Contains(contacts[0]) && g.Members.Contains(contacts[1]));
        Assert.Contains(groups, g => g.Reasons.SetEquals([MatchReason.SameEmail]) && g.Members.Contains(email1) && g.Members.Contains(email2));
        var byName = Assert.Single(groups, g => !g.Sure);
        Assert.Equal("same name", byName.ReasonText);
        Assert.Same(groups[^1], byName);
    }

    /// <summary>
    /// Both pairs share one landline in two forms. Different first names under one surname stay
    /// apart, while "Anna Smith" and "Anna Maria Smith" join with the same number as the only
    /// reason.
    /// </summary>
    [Fact]
    public void A_shared_landline_joins_only_names_that_fit()
    {
        var household = new List<Contact> { Person("Anna Smith", "044 668 18 00"), Person("Peter Smith", "+41 44 668 18 00") };
        var oneWoman = new List<Contact> { Person("Anna Smith", "044 668 18 00"), Person("Anna Maria Smith", "+41 44 668 18 00") };

        Assert.Empty(Find(household));
        Assert.Equal(MatchReason.SameNumber, Assert.Single(Assert.Single(Find(oneWoman)).Reasons));
    }

    /// <summary>
    /// Three different names on one number give no group, and neither do four contacts named "John
    /// Smith" with different numbers. Three of them still make one group, so in these lists the
    /// name stops counting as a signal between three and four holders.
    /// </summary>
    [Fact]
    public void Shared_numbers_and_common_names_join_nobody()
    {
        var sharedNumber = new List<Contact> { Person("Ann", "+41 79 123 45 67"), Person("Bob", "+41 79 123 45 67"), Person("Cy", "+41 79 123 45 67") };
        var commonName = Enumerable.Range(0, 4).Select(i => Person("John Smith", $"+41 79 123 45 6{i}")).ToList();

        Assert.Empty(Find(sharedNumber));
        Assert.Empty(Find(commonName));
        Assert.Single(Find(commonName.Take(3).ToList()));
    }

    /// <summary>
    /// Poor and rich hold the same mobile and the same email in different forms. The proposal keeps
    /// rich's Uid and name and each number and email once. It takes the international number with
    /// the CELL type that only poor had, and poor's lower-case email with the HOME type that only
    /// rich had.
    /// </summary>
    [Fact]
    public void The_proposed_merge_keeps_everything_once_in_its_best_form()
    {
        var poor = Person("Ann", "079 123 45 67");
        poor.Phones[0].Types.Add("CELL");
        poor.Emails.Add(new EmailField("ann@example.com"));
        var rich = Person("Ann Lee", "+41 79 123 45 67", "+41 44 668 18 00");
        rich.Emails.Add(new EmailField("ANN@example.com", ["HOME"]));
        rich.Emails.Add(new EmailField("lee@example.com"));

        var group = Assert.Single(Find([poor, rich]));
        var merged = group.Proposed;

        Assert.Equal(rich.Uid, merged.Uid);
        Assert.Equal("Ann Lee", merged.FormattedName);
        Assert.Equal(["+41 79 123 45 67", "+41 44 668 18 00"], merged.Phones.Select(p => p.Value));
        Assert.Equal(["CELL"], merged.Phones[0].Types);
        Assert.Equal(["ann@example.com", "lee@example.com"], merged.Emails.Select(e => e.Value));
        Assert.Equal(["HOME"], merged.Emails[0].Types);
    }

    /// <summary>
    /// One contact per problem kind. Find gets no duplicate groups here, yet the Ann pair is still
    /// expected to be reported as a duplicate.
    /// </summary>
    [Fact]
    public void ProblemFinder_reports_each_kind_with_its_texts()
    {
        var lost = Person("????", "+41 79 111 22 33");
        lost.Repairs.Add("Name: lost before export (only question marks remain)");
        var repaired = Person("Ali", "+41 79 222 33 44");
        repaired.Repairs.Add("Name: garbled text repaired");
        var contacts = new List<Contact>
        {
            Person("Ann Lee", "+41 79 123 45 67"), Person("Ann", "079 123 45 67"),
            Person("Bob", "+41 79 765 43 21", "079 765 43 21"),
            Person("Cy", "12"),
            new Contact(),
            Person("", "+41 79 333 44 55"),
            new Contact { FormattedName = "Dee" },
            lost, repaired,
        };

        var problems = ProblemFinder.Find(contacts, "CH");

        // Lists one contact's problem kinds in the order Find returned them, which the array
        // comparisons below depend on.
        ProblemKind[] Kinds(Contact c) => problems.Where(p => p.Contact == c).Select(p => p.Kind).ToArray();
        Assert.Equal([ProblemKind.Duplicate], Kinds(contacts[0]));
        Assert.Equal([ProblemKind.Duplicate, ProblemKind.MissingCountryCode], Kinds(contacts[1]));
        // Bob's mobile appears in both forms. The repeated entry is reported with its national
        // form as the detail, and that same national form also lacks a country code.
        Assert.Equal([ProblemKind.RepeatedNumber, ProblemKind.MissingCountryCode], Kinds(contacts[2]));
        Assert.Equal("079 765 43 21", problems.First(p => p.Kind == ProblemKind.RepeatedNumber).Detail);
        Assert.Equal([ProblemKind.InvalidNumber], Kinds(contacts[3]));
        Assert.Equal([ProblemKind.Empty], Kinds(contacts[4]));
        Assert.Equal([ProblemKind.NoName], Kinds(contacts[5]));
        Assert.Equal([ProblemKind.NoNumber], Kinds(contacts[6]));
        Assert.Equal([ProblemKind.LostName], Kinds(lost));
        Assert.Equal([ProblemKind.Repaired], Kinds(repaired));

        // Every kind needs a title other than its enum name and a non-empty explanation, so a new
        // kind without texts fails here.
        foreach (var kind in Enum.GetValues<ProblemKind>())
        {
            Assert.NotEqual(kind.ToString(), Problem.Title(kind));
            Assert.NotEmpty(Problem.Explain(kind, "CH"));
        }
        Assert.Contains("Switzerland", Problem.Explain(ProblemKind.MissingCountryCode, "CH"));
        Assert.Equal("Add +41 to them all", Problem.FixLabel(ProblemKind.MissingCountryCode, "CH"));
        // Only these four kinds offer a one-step action, listed in enum order.
        Assert.Equal([ProblemKind.Duplicate, ProblemKind.MissingCountryCode, ProblemKind.RepeatedNumber, ProblemKind.Empty],
                     Enum.GetValues<ProblemKind>().Where(k => Problem.FixLabel(k, "CH") is not null));
    }

    /// <summary>
    /// The first two numbers are the same mobile: CELL sits on the national form, while WORK and
    /// the preference sit on the international one. One entry is removed, and the kept entry is in
    /// international form at the first position, with both labels and the preference.
    /// </summary>
    [Fact]
    public void RemoveRepeatedNumbers_keeps_one_number_with_all_its_labels()
    {
        var bob = Person("Bob", "079 765 43 21", "+41 79 765 43 21", "+41 44 668 18 00");
        bob.Phones[0].Types.Add("CELL");
        bob.Phones[1].Types.Add("WORK");
        bob.Phones[1].Pref = true;

        Assert.Equal(1, Fixes.RemoveRepeatedNumbers([bob], "CH"));

        Assert.Equal(["+41 79 765 43 21", "+41 44 668 18 00"], bob.Phones.Select(p => p.Value));
        Assert.Equal(["CELL", "WORK"], bob.Phones[0].Types);
        Assert.True(bob.Phones[0].Pref);
    }

    /// <summary>
    /// Ann at index 1 and Ann Lee at index 3 are the sure pair. The proposed contact takes index 1
    /// and index 3 disappears, leaving the nameless empty contact, shown with an empty display
    /// name, for RemoveEmpty.
    /// </summary>
    [Fact]
    public void ApplyMerge_puts_the_merged_contact_where_the_first_member_stood()
    {
        var contacts = new List<Contact> { Person("Zed"), Person("Ann", "079 123 45 67"), Person("Bob"), Person("Ann Lee", "+41 79 123 45 67"), new Contact() };
        var group = Assert.Single(Find(contacts), g => g.Sure);

        Fixes.ApplyMerge(contacts, group);

        Assert.Equal(["Zed", "Ann Lee", "Bob", ""], contacts.Select(c => c.DisplayName));
        Assert.Same(group.Proposed, contacts[1]);
        Assert.Equal(1, Fixes.RemoveEmpty(contacts));
        Assert.Equal(3, contacts.Count);
    }
}
