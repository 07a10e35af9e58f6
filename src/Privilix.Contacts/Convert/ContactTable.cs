using Privilix.Contacts.Model;
using Privilix.Contacts.Phones;
using Privilix.Contacts.VCard;

namespace Privilix.Contacts.Convert;

/// <summary>
/// The flat table form of a contact list - the shape of a CSV/Excel
/// sheet with one column per field, a trio of columns per phone, email
/// and address, and a label column alongside each value that says what
/// it is: "Mobile", "Work", "Home"...
///
/// Two ways in and out. Our own layout writes everything and splits
/// every slot into value and label columns, so reading it back is
/// lossless. And a generic CSV nobody wrote for us: there, the column
/// headers are guessed into fields (see <see cref="FromRows"/>).
///
/// So the table is elastic on both ends: as many phone columns as the
/// widest contact has, extra labelled columns filed under the nearest
/// type, columns we don't understand ignored, values that won't parse
/// kept as text.
/// </summary>
public static class ContactTable
{
    // ---- out -----------------------------------------------------------

    /// <summary>
    /// Renders <paramref name="contacts"/> as rows: a header row first,
    /// then one row per contact. The number of phone, email and address
    /// slots follows the widest contact in the list.
    /// </summary>
    public static List<string[]> ToRows(
        IReadOnlyList<Contact> contacts,
        TableLayout layout,
        NumberStyle numbers = NumberStyle.AsSaved,
        string region = "US")
    {
        // Layouts other than Google and Outlook fall back to the full native layout.
        ArgumentNullException.ThrowIfNull(contacts);
        return layout switch
        {
            TableLayout.Google  => GoogleRows(contacts, numbers, region),
            TableLayout.Outlook => OutlookRows(contacts, numbers, region),
            _                   => StudioRows(contacts, numbers, region)
        };
    }

    /// <summary>
    /// Our own layout: everything, each phone/email/address slot as a
    /// value column with its label(s) beside it, plus the uid. For
    /// contacts - between the apps, for spreadsheets, anywhere you want
    /// the whole record.
    /// </summary>
    private static List<string[]> StudioRows(
        IReadOnlyList<Contact> contacts, NumberStyle numbers, string region)
    {
        // Each kind of slot gets at least one pair of columns, so an empty list, or a list where
        // no contact has phones, still writes a complete header.
        int phoneCols = Math.Max(1, contacts.Count == 0 ? 1 : contacts.Max(c => c.Phones.Count));
        int mailCols = Math.Max(1, contacts.Count == 0 ? 1 : contacts.Max(c => c.Emails.Count));
        int addrCols = Math.Max(1, contacts.Count == 0 ? 1 : contacts.Max(c => c.Addresses.Count));

        var head = new List<string> { "Name", "First name", "Middle name", "Last name",
                                      "Prefix", "Suffix", "Nickname" };
        for (int i = 1; i <= phoneCols; i++) { head.Add($"Phone {i}"); head.Add($"Phone {i} label"); }
        for (int i = 1; i <= mailCols; i++) { head.Add($"Email {i}"); head.Add($"Email {i} label"); }
        head.AddRange(["Organisation", "Department", "Job title", "Birthday"]);
        for (int i = 1; i <= addrCols; i++)
            head.AddRange([$"Address {i} label", $"Address {i} street", $"Address {i} city",
                           $"Address {i} region", $"Address {i} postcode",
                           $"Address {i} country", $"Address {i} PO box"]);
        head.AddRange(["Website", "Groups", "Notes", "ID"]);

        var rows = new List<string[]> { head.ToArray() };
        foreach (var c in contacts)
        {
            var r = new List<string>
            {
                c.DisplayName, c.Given, c.Additional, c.Family,
                c.Prefix, c.Suffix, c.Nickname
            };
            for (int i = 0; i < phoneCols; i++)
            {
                r.Add(i < c.Phones.Count ? PhoneAnalyzer.Format(c.Phones[i], numbers, region) : string.Empty);
                r.Add(i < c.Phones.Count ? LabelOf(c.Phones[i].Types, c.Phones[i].Pref) : string.Empty);
            }
            for (int i = 0; i < mailCols; i++)
            {
                r.Add(i < c.Emails.Count ? c.Emails[i].Value : string.Empty);
                r.Add(i < c.Emails.Count ? LabelOf(c.Emails[i].Types, c.Emails[i].Pref) : string.Empty);
            }
            r.AddRange([c.Organization, c.Department, c.Title, c.Birthday]);
            for (int i = 0; i < addrCols; i++)
            {
                var a = i < c.Addresses.Count ? c.Addresses[i] : null;
                // Empty addresses write exactly seven cells so that later columns stay aligned
                // with the header.
                r.AddRange(a is null
                    ? ["", "", "", "", "", "", ""]
                    : [LabelOf(a.Types, a.Pref), Join(a.Street, a.Extended), a.Locality,
                       a.Region, a.PostalCode, a.Country, a.PoBox]);
            }
            r.AddRange([string.Join("; ", c.Urls), string.Join("; ", c.Categories), c.Note, c.Uid]);
            rows.Add(r.ToArray());
        }
        return rows;
    }

    /// <summary>
    /// Google Contacts' own CSV export headings - the seventeen fixed
    /// columns Google itself writes, then the numbered slots, so the
    /// file imports straight into people.google.com. Labels are spoken
    /// the way Google says them ("Mobile", "Work"), not as vCard TYPE.
    /// </summary>
    private static List<string[]> GoogleRows(
        IReadOnlyList<Contact> contacts, NumberStyle numbers, string region)
    {
        // As in StudioRows, at least one slot is written for each kind, so the header always has
        // every group of columns.
        int mails = Math.Max(1, contacts.Count == 0 ? 1 : contacts.Max(c => c.Emails.Count));
        int phones = Math.Max(1, contacts.Count == 0 ? 1 : contacts.Max(c => c.Phones.Count));
        int addrs = Math.Max(1, contacts.Count == 0 ? 1 : contacts.Max(c => c.Addresses.Count));

        var head = new List<string>(GoogleHead);
        for (int i = 1; i <= mails; i++) head.AddRange([$"E-mail {i} - Label", $"E-mail {i} - Value"]);
        for (int i = 1; i <= phones; i++) head.AddRange([$"Phone {i} - Label", $"Phone {i} - Value"]);
        for (int i = 1; i <= addrs; i++)
            head.AddRange([$"Address {i} - Label", $"Address {i} - Formatted", $"Address {i} - Street",
                           $"Address {i} - City", $"Address {i} - PO Box", $"Address {i} - Region",
                           $"Address {i} - Postal Code", $"Address {i} - Country",
                           $"Address {i} - Extended Address"]);
        head.AddRange(["Website 1 - Label", "Website 1 - Value"]);

        var rows = new List<string[]> { head.ToArray() };
        foreach (var c in contacts)
        {
            // A contact with no groups is still placed in Google's default system group.
            string memberships = c.Categories.Count == 0
                ? "* myContacts"
                : string.Join(" ::: ", c.Categories.Select(g => "* " + g));

            var r = new List<string>
            {
                c.Given, c.Additional, c.Family,
                string.Empty, string.Empty, string.Empty,          // phonetic name fields
                c.Prefix, c.Suffix, c.Nickname,
                string.Empty,                                       // File As
                c.Organization, c.Title, c.Department, c.Birthday, c.Note,
                string.Empty,                                       // photo
                memberships
            };
            // The email columns come before the phone columns here, matching the header order
            // above. This is the reverse of StudioRows.
            for (int i = 0; i < mails; i++) r.AddRange(i >= c.Emails.Count
                ? [string.Empty, string.Empty]
                : [GoogleLabel(c.Emails[i].Types, c.Emails[i].Pref), c.Emails[i].Value]);
            for (int i = 0; i < phones; i++) r.AddRange(i >= c.Phones.Count
                ? [string.Empty, string.Empty]
                : [GoogleLabel(c.Phones[i].Types, c.Phones[i].Pref),
                   PhoneAnalyzer.Format(c.Phones[i], numbers, region)]);
            for (int i = 0; i < addrs; i++)
            {
                var a = i < c.Addresses.Count ? c.Addresses[i] : null;
                // Nine empty cells match the nine address headings per slot.
                r.AddRange(a is null
                    ? ["", "", "", "", "", "", "", "", ""]
                    : [GoogleLabel(a.Types, a.Pref), a.OneLine, a.Street, a.Locality,
                       a.PoBox, a.Region, a.PostalCode, a.Country, a.Extended]);
            }
            // Only the first URL is exported. Google's layout here has a single website slot.
            r.AddRange(c.Urls.Count > 0 ? ["Website", c.Urls[0]] : [string.Empty, string.Empty]);

            // r[0] is the first-name column. A contact that has only a display name and no name
            // parts still exports a name there.
            if (c.FormattedName.Trim().Length > 0 && c.ComposedName.Length == 0)
                r[0] = c.FormattedName;
            rows.Add(r.ToArray());
        }
        return rows;
    }

    /// <summary>
    /// "Mobile ::: * " - the Google syntax for a labelled, preferred
    /// value. Same multiple-value separator as memberships.
    /// </summary>
    private static string GoogleLabel(IReadOnlyList<string> types, bool pref)
    {
        var t = types.Select(x => x.ToUpperInvariant()).ToList();
        // The first match wins, so a phone typed both WORK and FAX is labelled "Work". A value
        // with no types at all is labelled "Mobile".
        string label =
            t.Contains("CELL") || t.Contains("MOBILE") ? "Mobile" :
            t.Contains("WORK") ? "Work" :
            t.Contains("HOME") ? "Home" :
            t.Contains("FAX") ? "Work Fax" :
            t.Contains("MAIN") ? "Main" :
            t.Contains("PAGER") ? "Pager" :
            t.Count > 0 ? PhoneLabels.Describe(types) : "Mobile";
        // A preferred mobile becomes "Mobile ::: * ", which TypesFromLabel reads back as CELL with
        // pref set.
        return pref ? label + " ::: * " : label;
    }

    /// <summary>
    /// The Outlook CSV export's own 35 headings in Outlook's own
    /// order - so the file imports straight into outlook.live.com
    /// against Outlook's mapping and Outlook's own export round-trips.
    /// One home and one work address only (Outlook's Standard format
    /// has no third).
    /// </summary>
    private static List<string[]> OutlookRows(
        IReadOnlyList<Contact> contacts, NumberStyle numbers, string region)
    {
        // The header row is the shared static array itself, not a copy.
        var rows = new List<string[]> { OutlookHead };
        foreach (var c in contacts)
        {
            // With no address typed WORK, the second address is used as work. Home is the
            // HOME-typed address, or else the first address that is not the work one.
            var work = c.Addresses.FirstOrDefault(a => a.Types.Contains("WORK"))
                       ?? (c.Addresses.Count > 1 ? c.Addresses[1] : null);
            var home = c.Addresses.FirstOrDefault(a => a.Types.Contains("HOME"))
                       ?? c.Addresses.FirstOrDefault(a => a != work);

            // Phones are claimed in Outlook's own column order, MOBILE
            // first - Outlook's outlook.csv has mobile numbers in
            // Business Phone / Home Phone as often as in Mobile Phone,
            // and the take-all fallback must not steal an unclaimed
            // BUSINESS one into one of those columns.
            var used = new HashSet<PhoneField>();
            string Next(Func<PhoneField, bool> pick)
            {
                // Once a number is claimed by one column, it is never written to another.
                var f = c.Phones.FirstOrDefault(p => !used.Contains(p) && pick(p));
                if (f is null) return string.Empty;
                used.Add(f);
                return PhoneAnalyzer.Format(f, numbers, region);
            }

            string mobile = Next(p => HasType(p, "CELL") || HasType(p, "MOBILE"));
            string biz1 = Next(p => HasType(p, "WORK") && !HasType(p, "FAX"));
            string biz2 = Next(p => HasType(p, "WORK") && !HasType(p, "FAX"));
            string home1 = Next(p => HasType(p, "HOME") && !HasType(p, "FAX"));
            string home2 = Next(p => HasType(p, "HOME") && !HasType(p, "FAX"));
            // A fax that is also WORK is preferred for Business Fax. Any other fax is used only
            // when no work fax exists. Home Fax then takes the next remaining fax.
            string fax = Next(p => HasType(p, "FAX") && HasType(p, "WORK")) is { Length: > 0 } f1 ? f1
                       : Next(p => HasType(p, "FAX"));
            string homeFax = Next(p => HasType(p, "FAX"));
            string pager = Next(p => HasType(p, "PAGER"));
            // Anything still unclaimed - OTHER, MAIN, or a label we
            // never learned - lands in Other Phone, so no number is
            // silently lost in the handoff to Outlook.
            string other = Next(_ => true);
            // A contact whose numbers carry no known type still gets a Mobile Phone entry here, as
            // long as it has at least two numbers.
            if (mobile.Length == 0) mobile = Next(_ => true);

            var r = new List<string>
            {
                c.Given, c.Additional, c.Family, c.Prefix, c.Suffix, c.Nickname,
                c.Organization, c.Department, c.Title,
                work is null ? "" : Join(work.Street, work.Extended),
                work?.Locality ?? "", work?.Region ?? "", work?.PostalCode ?? "",
                work?.Country ?? "",
                home is null ? "" : Join(home.Street, home.Extended),
                home?.Locality ?? "", home?.Region ?? "", home?.PostalCode ?? "",
                home?.Country ?? "",
                biz1, biz2, home1, home2, mobile, fax, homeFax, other, pager,
                c.Birthday,
                c.Emails.ElementAtOrDefault(0)?.Value ?? "",
                c.Emails.ElementAtOrDefault(1)?.Value ?? "",
                c.Emails.ElementAtOrDefault(2)?.Value ?? "",
                c.Note, string.Join(";", c.Categories),
                c.Urls.FirstOrDefault() ?? ""
            };
            // Same rule as in GoogleRows: r[0] is First Name.
            if (c.FormattedName.Trim().Length > 0 && c.ComposedName.Length == 0)
                r[0] = c.FormattedName;
            rows.Add(r.ToArray());
        }
        return rows;
    }

    // ---- in ------------------------------------------------------------

    /// <summary>
    /// Guesses what a column holds from its header text - "First name"
    /// is a given name, "Phone 2" is a phone, "Mobile phone" is a phone
    /// too and knows so. The same words Google, Outlook and plain CSV
    /// exports use all over the world.
    /// </summary>
    public static Field Guess(string header)
    {
        ArgumentNullException.ThrowIfNull(header);
        // After this step, "E-mail_1 -  Label" reads as "e mail 1 label". Because hyphens become
        // spaces, "e-mail" is matched by "mail", never by "e-mail".
        string h = header.Trim().ToLowerInvariant()
            .Replace("_", " ", StringComparison.Ordinal).Replace("-", " ", StringComparison.Ordinal);
        h = string.Join(' ', h.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (h.Length == 0) return Field.Ignore;

        // This check runs before everything else, so "Phone 1 - Label" becomes a label and not a
        // phone. A label or type header that names none of these channels falls through to the
        // word checks below.
        if (h.Contains("label", StringComparison.Ordinal) || h.Contains("type", StringComparison.Ordinal))
        {
            // ONLY those labels whose header names the channel - Google's
            // "Phone 1 - Label" and "E-mail 1 - Label", "Address 1 -
            // Type". Outlook's "Business Street" and "Home City" are
            // Address fields that merely contain the word "business" or
            // "home", and "Relation 1 Type" is a relation, not a phone.
            if (h.Contains("phone", StringComparison.Ordinal) || h.Contains("tel", StringComparison.Ordinal) || h.Contains("mobile", StringComparison.Ordinal)) return Field.PhoneLabel;
            if (h.Contains("mail", StringComparison.Ordinal)) return Field.EmailLabel;
            if (h.Contains("address", StringComparison.Ordinal) || h.Contains("website", StringComparison.Ordinal) || h.Contains("relation", StringComparison.Ordinal) || h.Contains("event", StringComparison.Ordinal))
                return Field.Ignore;
        }

        // Name forms are checked before the "formatted" and "phonetic" ignores, so "File As" and
        // "Display Name" become the full name.
        if (h is "name" or "full name" or "display name" or "contact name" or "contact" or "file as" or "fn"
            || (h.EndsWith(" name", StringComparison.Ordinal) && h.StartsWith("contact", StringComparison.Ordinal)))
            return Field.FullName;
        // Google's "Address 1 - Formatted" repeats the split address parts. It is ignored here,
        // before the address checks, so that the street does not appear twice.
        if (h.Contains("phonetic", StringComparison.Ordinal) || h.Contains("photo", StringComparison.Ordinal) || h.Contains("formatted", StringComparison.Ordinal)) return Field.Ignore;

        if (h is "first name" or "first" or "given name" or "given" or "forename" or "firstname") return Field.FirstName;
        if (h is "middle name" or "middle" or "additional name" or "middlename") return Field.MiddleName;
        if (h is "last name" or "last" or "family name" or "surname" or "family" or "lastname") return Field.LastName;
        if (h is "name prefix" or "prefix" or "salutation" or "honorific") return Field.Prefix;
        if (h is "name suffix" or "suffix") return Field.Suffix;
        if (h is "nickname" or "nick name" or "nick") return Field.Nickname;

        // Phone words are tested before mail and address words, so "Business Phone" is a phone and
        // not a work address part.
        if (h.Contains("fax", StringComparison.Ordinal) || h.Contains("phone", StringComparison.Ordinal)
            || h.Contains("mobile", StringComparison.Ordinal) || h.Contains("cell", StringComparison.Ordinal)
            || h.StartsWith("tel", StringComparison.Ordinal) || h.Contains("number", StringComparison.Ordinal)
            || h.Contains("whatsapp", StringComparison.Ordinal) || h == "pager")
            return Field.Phone;
        if (h.Contains("mail", StringComparison.Ordinal)) return Field.Email;

        if (h is "organisation" or "organization" or "company" or "org" or "organization name" or "organisation name" or "employer" || h.StartsWith("organization name", StringComparison.Ordinal)) return Field.Organization;
        if (h.Contains("department", StringComparison.Ordinal)) return Field.Department;
        // Reached after Organization and Department, so "Organization Title" is the only
        // organisation header that gets here.
        if (h is "job title" or "title" or "position" or "role" or "organization title" or "job") return Field.JobTitle;
        if (h.Contains("birth", StringComparison.Ordinal) || h == "bday" || h == "dob") return Field.Birthday;

        // PO box is tested before street so that "Address 1 - PO Box" does not fall into the
        // street catch-all.
        if (h.Contains("po box", StringComparison.Ordinal)) return Field.PoBox;
        if (h.Contains("street", StringComparison.Ordinal) || h.Contains("extended address", StringComparison.Ordinal)) return Field.Street;
        if (h.Contains("city", StringComparison.Ordinal) || h.Contains("locality", StringComparison.Ordinal) || h.Contains("town", StringComparison.Ordinal)) return Field.City;
        // Country must be tested before region, because Outlook's "Business Country/Region"
        // contains both words.
        if (h.Contains("country", StringComparison.Ordinal)) return Field.Country;
        if (h.Contains("state", StringComparison.Ordinal) || h.Contains("region", StringComparison.Ordinal) || h.Contains("province", StringComparison.Ordinal)) return Field.Region;
        if (h.Contains("postal", StringComparison.Ordinal) || h.Contains("zip", StringComparison.Ordinal) || h.Contains("postcode", StringComparison.Ordinal) || h.Contains("post code", StringComparison.Ordinal)) return Field.PostalCode;
        // A header that is just "address" holds the whole address in one
        // cell - it is kept as the street line of that address.
        if (h == "address" || (h.StartsWith("address", StringComparison.Ordinal) && !h.Contains("mail", StringComparison.Ordinal))) return Field.AddressLine;

        // Tested after the address checks, so address headers never reach these looser substrings.
        if (h.Contains("web", StringComparison.Ordinal) || h.Contains("url", StringComparison.Ordinal) || h.Contains("site", StringComparison.Ordinal) || h.Contains("homepage", StringComparison.Ordinal)) return Field.Website;
        if (h.Contains("group", StringComparison.Ordinal) || h.Contains("categor", StringComparison.Ordinal) || h == "labels" || h == "tags") return Field.Groups;
        if (h.Contains("note", StringComparison.Ordinal) || h.Contains("comment", StringComparison.Ordinal) || h.Contains("remark", StringComparison.Ordinal)) return Field.Notes;
        return Field.Ignore;
    }

    /// <summary>
    /// Writes rows back as contacts, with <paramref name="mapping"/>
    /// saying what each column holds - everything <see cref="Guess"/>
    /// produces is meant to round-trip exactly.
    ///
    /// The handling rules:
    /// contiguous phone/email/address columns fill successive slots;
    /// a label column fills the type on the value with the same slot
    /// number, or, without a number, on the last value; a label that
    /// comes before its numbered value waits for it; a "work" or
    /// "business" word in an address part's header puts it in the work
    /// address; loose address parts (street, city, postcode...) build
    /// one more address.
    /// </summary>
    public static List<Contact> FromRows(
        IReadOnlyList<string[]> rows, IReadOnlyList<Field> mapping, bool firstRowIsHeader = true)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(mapping);
        var contacts = new List<Contact>();
        // Without a header row, every column gets slot -1 and no header types. Labels then attach
        // only to the value just before them.
        string[] header = firstRowIsHeader && rows.Count > 0 ? rows[0] : Array.Empty<string>();

        foreach (var row in rows.Skip(firstRowIsHeader ? 1 : 0))
        {
            var c = new Contact();
            PhoneField? lastPhone = null;
            EmailField? lastEmail = null;
            // slot number taken off the value column's header ("Phone 2",
            // "E-mail 3", "Address 1 - Street") - a value and its label
            // that carry the same number belong to the same slot, which
            // is what keeps a row made by a different tool (which knows
            // nothing of our order) right, while a trailing column of
            // types with no numbers still reads positionally against the
            // nearest value
            var phoneBySlot = new Dictionary<int, PhoneField>();
            var mailBySlot = new Dictionary<int, EmailField>();
            var pendingPhoneLabel = new Dictionary<int, string>();
            var pendingMailLabel = new Dictionary<int, string>();
            var addr = new Dictionary<int, AddressField>();

            // Cells beyond the mapping are ignored, and a short row simply stops early.
            for (int i = 0; i < mapping.Count && i < row.Length; i++)
            {
                string v = row[i].Trim();
                // An empty label cell is allowed through to the switch here and then does nothing
                // there. Every other empty cell is skipped before the switch is reached.
                bool emptyLabel = v.Length == 0 && (mapping[i] == Field.PhoneLabel || mapping[i] == Field.EmailLabel);
                if (v.Length == 0 && !emptyLabel) continue;
                string columnHeader = i < header.Length ? header[i] : string.Empty;
                switch (mapping[i])
                {
                    case Field.FullName: c.FormattedName = v; break;
                    case Field.FirstName: c.Given = v; break;
                    case Field.MiddleName: c.Additional = v; break;
                    case Field.LastName: c.Family = v; break;
                    case Field.Prefix: c.Prefix = v; break;
                    case Field.Suffix: c.Suffix = v; break;
                    case Field.Nickname: c.Nickname = v; break;
                    case Field.Phone:
                        foreach (string part in SplitMulti(v))
                        {
                            // The header supplies the starting types, so a "Mobile Phone" column
                            // yields CELL even when there is no label column. If a cell holds
                            // several numbers, each one gets the same header types and the same
                            // slot. Only the last of them stays in phoneBySlot and can receive the
                            // slot's label.
                            lastPhone = new PhoneField(part, TypesFromHeader(columnHeader));
                            c.Phones.Add(lastPhone);
                            int slot = Slot(columnHeader);
                            if (slot >= 0)
                            {
                                phoneBySlot[slot] = lastPhone;
                                // Picks up a label that appeared to the left of this value.
                                // Applying it replaces the types taken from the header.
                                if (pendingPhoneLabel.Remove(slot, out string? pl))
                                    Label(lastPhone.Types, pl, p => lastPhone.Pref = p);
                            }
                        }
                        break;
                    case Field.PhoneLabel:
                        if (v.Length == 0) break;
                        {
                            int slot = Slot(columnHeader);
                            // A label header with a slot number only looks at the value that has
                            // the same slot. A label header without a number labels the most
                            // recent value in the row, whatever its slot.
                            var target = slot >= 0 ? phoneBySlot.GetValueOrDefault(slot) : lastPhone;
                            if (target is not null)
                                Label(target.Types, v, p => target.Pref = p);
                            else if (slot >= 0)
                                pendingPhoneLabel[slot] = v;
                        }
                        break;
                    case Field.Email:
                        foreach (string part in SplitMulti(v))
                        {
                            lastEmail = new EmailField(part, TypesFromHeader(columnHeader));
                            c.Emails.Add(lastEmail);
                            int slot = Slot(columnHeader);
                            if (slot >= 0)
                            {
                                mailBySlot[slot] = lastEmail;
                                if (pendingMailLabel.Remove(slot, out string? ml))
                                    Label(lastEmail.Types, ml, p => lastEmail.Pref = p);
                            }
                        }
                        break;
                    case Field.EmailLabel:
                        if (v.Length == 0) break;
                        {
                            int slot = Slot(columnHeader);
                            var target = slot >= 0 ? mailBySlot.GetValueOrDefault(slot) : lastEmail;
                            if (target is not null)
                                Label(target.Types, v, p => target.Pref = p);
                            else if (slot >= 0)
                                pendingMailLabel[slot] = v;
                        }
                        break;
                    case Field.Organization: c.Organization = v; break;
                    case Field.Department: c.Department = v; break;
                    case Field.JobTitle: c.Title = v; break;
                    case Field.Birthday: c.Birthday = VCardReader.NormalizeDate(v); break;
                    // Several street columns for the same address are joined with ", ". For
                    // example, "Street" holding "1 High St" and "Extended Address" holding "Flat
                    // 2" give "1 High St, Flat 2".
                    case Field.Street: Address(addr, columnHeader).Street = Join(Address(addr, columnHeader).Street, v); break;
                    case Field.City: Address(addr, columnHeader).Locality = v; break;
                    case Field.Region: Address(addr, columnHeader).Region = v; break;
                    case Field.PostalCode: Address(addr, columnHeader).PostalCode = v; break;
                    case Field.Country: Address(addr, columnHeader).Country = v; break;
                    case Field.PoBox: Address(addr, columnHeader).PoBox = v; break;
                    case Field.AddressLine: Address(addr, columnHeader).Street = Join(Address(addr, columnHeader).Street, v); break;
                    case Field.Website: c.Urls.AddRange(SplitMulti(v)); break;
                    case Field.Groups:
                        // Google joins memberships with " ::: " and marks
                        // the system groups "* myContacts"/"* Starred" -
                        // structure, not data; plain CSVs use ';', ',' or '|'
                        foreach (string g in v.Split(new[] { ":::", ";", ",", "|" }, StringSplitOptions.RemoveEmptyEntries)
                                              .Select(GoogleGroup).Where(g => g.Length > 0))
                            if (!c.Categories.Contains(g, StringComparer.OrdinalIgnoreCase))
                                c.Categories.Add(g);
                        break;
                    // A second notes column is appended on a new line rather than replacing the
                    // first.
                    case Field.Notes: c.Note = c.Note.Length == 0 ? v : c.Note + "\n" + v; break;
                }
            }

            // The order of the keys decides the order of the addresses. Slot 0 (home or plain)
            // comes first, then 1 (work), then 2 (other), then the numbered slots 10 and above.
            // Addresses whose parts were all empty are dropped.
            foreach (var a in addr.OrderBy(p => p.Key).Select(p => p.Value).Where(a => !a.IsEmpty))
                c.Addresses.Add(a);
            // When the sheet has only name parts, the display name is built from them.
            if (c.FormattedName.Trim().Length == 0 && c.ComposedName.Length > 0)
                c.FormattedName = c.ComposedName;
            // Rows that produce nothing, such as blank lines or rows with only ignored columns,
            // add no contact.
            if (!c.IsEmpty) contacts.Add(c);
        }
        return contacts;
    }

    // ---- labels & columns ---------------------------------------------

    /// <summary>"Phone 2", "Mobile phone 1", "E-mail" - the number in a value-column header names its slot, so row data written by anything but our own writer still lands in the right pair of columns.</summary>
    private static int Slot(string header)
    {
        // Takes the first run of digits anywhere in the header, so "Address 1 - Street" gives 1
        // and "Mobile phone 12" gives 12. A run of four or more digits, or no digits at all, gives
        // -1, and the column is then matched by position rather than by slot.
        string digits = new(header.SkipWhile(ch => !char.IsDigit(ch)).TakeWhile(char.IsDigit).ToArray());
        return digits.Length is > 0 and < 4 ? int.Parse(digits, System.Globalization.CultureInfo.InvariantCulture) : -1;
    }

    private static void Label(List<string> types, string label, Action<bool> setPref)
    {
        types.Clear();
        types.AddRange(TypesFromLabel(label, out bool pref));
        setPref(pref);
    }

    /// <summary>
    /// The address a loose part belongs to - by the role words in its
    /// header ("Business ...", "Work ...", "Other ..."). Anything else,
    /// "Home ..." or a plain "Address", shares slot 0; a header with a
    /// digit ("Address 2", "Work 2") gets slot 10 plus that digit.
    /// </summary>
    private static AddressField Address(Dictionary<int, AddressField> addr, string header)
    {
        string h = header.ToLowerInvariant();
        int slot = 0;
        // "Business" and "work" both map to slot 1, and "other" maps to slot 2. Any other header,
        // including "Home ...", shares slot 0.
        if (h.Contains("business", StringComparison.Ordinal) || h.Contains("work", StringComparison.Ordinal)) slot = 1;
        else if (h.Contains("other", StringComparison.Ordinal)) slot = 2;
        char num = h.FirstOrDefault(char.IsDigit);
        // Only the first digit character is read, and a digit overrides the role word. "Address 2
        // City" goes to slot 12 and "Business 3 Street" goes to slot 13, so the WORK type below is
        // added only when no digit is present. "Address 12" also lands in slot 11.
        if (num != '\0') slot = (num - '0') + 10;

        if (!addr.TryGetValue(slot, out var a))
        {
            a = new AddressField();
            // The type is set only when the address is first created, so the header of the first
            // part seen for a slot decides whether it is HOME.
            if (slot == 1) a.Types.Add("WORK");
            else if (h.Contains("home", StringComparison.Ordinal)) a.Types.Add("HOME");
            addr[slot] = a;
        }
        return a;
    }

    // Only ';', '|' and newlines separate multiple values inside one
    // cell - never ',', which is VALUE grammar (the org hierarchy
    // "Org,Department,Unit" is ONE value alongside "Org2,Dept2")
    private static IEnumerable<string> SplitMulti(string value) =>
        value.Split(new[] { ';', '|', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
             .Where(v => v.Length > 0);

    /// <summary>A column header is itself a label - "Work phone", "Phone 2 (mobile)".</summary>
    private static List<string> TypesFromHeader(string header)
    {
        string h = header.ToLowerInvariant();
        var types = new List<string>();
        // Several words can apply at once. "Home fax" yields HOME and FAX, and "Work mobile"
        // yields CELL and WORK.
        if (h.Contains("mobile", StringComparison.Ordinal) || h.Contains("cell", StringComparison.Ordinal)) types.Add("CELL");
        if (h.Contains("home", StringComparison.Ordinal)) types.Add("HOME");
        if (h.Contains("business", StringComparison.Ordinal) || h.Contains("work", StringComparison.Ordinal) || h.Contains("office", StringComparison.Ordinal)) types.Add("WORK");
        if (h.Contains("fax", StringComparison.Ordinal)) types.Add("FAX");
        if (h.Contains("pager", StringComparison.Ordinal)) types.Add("PAGER");
        return types;
    }

    /// <summary>
    /// Google's own labels, both export styles: "Mobile", "Home", "Work",
    /// "Work Fax", "Main" - and the vCard TYPEs they stand for. Starred
    /// ("* ...") means preferred.
    /// </summary>
    internal static List<string> TypesFromLabel(string label, out bool pref)
    {
        // Any of three spellings sets the flag: a "* " star, a trailing "*" after ":::", or the
        // word "pref" in any case. For example, "Business, pref" gives WORK with pref set.
        pref = label.Contains("* ", StringComparison.Ordinal) || (label.Contains(":::", StringComparison.Ordinal) && label.TrimEnd().EndsWith('*'))
            || label.Contains("pref", StringComparison.OrdinalIgnoreCase);
        // Google joins multiple labels with " ::: " - the FIRST is the
        // value's label ("Mobile ::: * " is mobile, preferred; the "*"
        // is the preferred marker, not a type word)
        string s = label.Split(":::", StringSplitOptions.None)[0].Trim().ToUpperInvariant();
        var types = new List<string>();
        // ',' and '/' separate type WORDS in labels like "WORK, VOICE" -
        // but a trailing ", pref" is the set-the-flag marker (Outlook's
        // "Business, pref"), not a third type
        foreach (string word in s.Split(new[] { ' ', ',', '/', '(', ')' }, StringSplitOptions.RemoveEmptyEntries))
        {
            switch (word)
            {
                case "PREF": case "*": case "PREFERRED": continue;
                case "MOBILE": case "IPHONE": case "CELL": types.Add("CELL"); break;
                case "HOME": case "WORK": case "MAIN": case "FAX": case "PAGER": case "OTHER": types.Add(word); break;
                case "OFFICE": case "BUSINESS": case "COMPANY": types.Add("WORK"); break;
                // Unknown words are kept as types, but single characters are dropped.
                default: if (word.Length > 1) types.Add(word); break;
            }
        }
        // Synonyms collapse here, so "Mobile cell" yields a single CELL.
        return types.Distinct().ToList();
    }

    /// <summary>
    /// One membership: "* myContacts" and "* Starred" are Google's
    /// structural system groups, "* Dogs" is just "Dogs" - the star is
    /// Google's own system-group marker, not part of the name.
    /// </summary>
    private static string GoogleGroup(string g)
    {
        // Leading stars are removed, and the two system groups become empty strings, which the
        // caller filters out.
        string t = g.Trim().TrimStart('*').Trim();
        return t.Equals("myContacts", StringComparison.OrdinalIgnoreCase)
            || t.Equals("starred", StringComparison.OrdinalIgnoreCase) ? string.Empty : t;
    }

    private static string LabelOf(IReadOnlyList<string> types, bool pref)
    {
        string label = PhoneLabels.Describe(types);
        // A preferred value with no describable type is still marked, as "Preferred".
        return pref ? (label.Length > 0 ? label + " (preferred)" : "Preferred") : label;
    }

    /// <summary>
    /// Empty parts are dropped so that no stray comma appears. For example, ("", "Flat 2") gives
    /// "Flat 2", and ("1 High St", "Flat 2") gives "1 High St, Flat 2".
    /// </summary>
    private static string Join(string a, string b) =>
        a.Trim().Length == 0 ? b.Trim() : b.Trim().Length == 0 ? a.Trim() : a.Trim() + ", " + b.Trim();

    internal static bool HasType(PhoneField p, string t) => p.Types.Contains(t);

    private static readonly string[] GoogleHead = ["First Name", "Middle Name", "Last Name",
        "Phonetic First Name", "Phonetic Middle Name", "Phonetic Last Name",
        "Name Prefix", "Name Suffix", "Nickname", "File As",
        "Organization Name", "Organization Title", "Organization Department",
        "Birthday", "Notes", "Photo", "Labels"];

    private static readonly string[] OutlookHead =
        ["First Name", "Middle Name", "Last Name", "Title", "Suffix", "Nickname",
         "Company", "Department", "Job Title",
         "Business Street", "Business City", "Business State", "Business Postal Code", "Business Country/Region",
         "Home Street", "Home City", "Home State", "Home Postal Code", "Home Country/Region",
         "Business Phone", "Business Phone 2", "Home Phone", "Home Phone 2", "Mobile Phone",
         "Business Fax", "Home Fax", "Other Phone", "Pager",
         "Birthday", "E-mail Address", "E-mail 2 Address", "E-mail 3 Address",
         "Notes", "Categories", "Web Page"];
}
