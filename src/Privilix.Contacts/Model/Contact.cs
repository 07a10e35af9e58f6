namespace Privilix.Contacts.Model;

/// <summary>
/// One person's address card, in the shape the formats share.
/// </summary>
/// <remarks>
/// The fields here are the ones a contact manager keeps; everything else stays in
/// <see cref="Extras"/> as raw properties, so a read-then-write round trip never loses
/// data the app does not understand.
/// </remarks>
public sealed class Contact
{
    /// <summary>
    /// The contact's UID, generated on creation.
    /// </summary>
    public string Uid { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// The name as it should be displayed (FN).
    /// </summary>
    public string FormattedName { get; set; } = string.Empty;

    /// <summary>
    /// The family name (N).
    /// </summary>
    public string Family { get; set; } = string.Empty;

    /// <summary>
    /// The given name (N).
    /// </summary>
    public string Given { get; set; } = string.Empty;

    /// <summary>
    /// Additional names (N), such as middle names.
    /// </summary>
    public string Additional { get; set; } = string.Empty;

    /// <summary>
    /// Honorific prefixes (N), such as "Dr." or "Ing.".
    /// </summary>
    public string Prefix { get; set; } = string.Empty;

    /// <summary>
    /// Honorific suffixes (N), such as "Jr." or "CSc.".
    /// </summary>
    public string Suffix { get; set; } = string.Empty;

    /// <summary>
    /// The nickname.
    /// </summary>
    public string Nickname { get; set; } = string.Empty;

    /// <summary>
    /// All telephone numbers, in file order (TEL).
    /// </summary>
    public List<PhoneField> Phones { get; } = new();

    /// <summary>
    /// All e-mail addresses, in file order (EMAIL).
    /// </summary>
    public List<EmailField> Emails { get; } = new();

    /// <summary>
    /// All postal addresses, in file order (ADR).
    /// </summary>
    public List<AddressField> Addresses { get; } = new();

    /// <summary>
    /// The organization name (ORG, first component).
    /// </summary>
    public string Organization { get; set; } = string.Empty;

    /// <summary>
    /// The department within the organization (ORG, second component).
    /// </summary>
    public string Department { get; set; } = string.Empty;

    /// <summary>
    /// The title or job position (TITLE).
    /// </summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// The free-text note (NOTE).
    /// </summary>
    public string Note { get; set; } = string.Empty;

    /// <summary>
    /// The birthday, or empty when the file has none.
    /// </summary>
    public string Birthday { get; set; } = string.Empty;

    /// <summary>
    /// A photo, embedded or linked; <c>null</c> when the contact carries none.
    /// </summary>
    public Photo? Photo { get; set; }

    /// <summary>
    /// Web addresses (URL), in file order.
    /// </summary>
    public List<string> Urls { get; } = new();

    /// <summary>
    /// Categories or tags (CATEGORIES), if the file uses them.
    /// </summary>
    public List<string> Categories { get; } = new();

    /// <summary>
    /// Properties the app does not model, kept verbatim so export can emit them back.
    /// </summary>
    public List<RawProperty> Extras { get; } = new();

    /// <summary>
    /// Where this contact came from: the source file and the entry's ordinal within it.
    /// </summary>
    public ContactOrigin Origin { get; set; } = ContactOrigin.None;

    /// <summary>
    /// Repairs, dropped fields and conversion notes produced while this contact was
    /// brought in.
    /// </summary>
    public List<string> Repairs { get; } = new();

    /// <summary>
    /// The name to display for this contact.
    /// </summary>
    public string DisplayName
    {
        // The first non-empty source wins, in this order: FN, the composed N parts, ORG, the first
        // phone, then the first e-mail. A card with none of these shows as an empty string.
        get
        {
            // FN counts only if something other than whitespace is left after trimming, and the
            // trimmed text is what gets displayed.
            if (FormattedName.Trim().Length > 0)
            {
                return FormattedName.Trim();
            }

            string composed = ComposedName;
            if (composed.Length > 0)
            {
                return composed;
            }

            if (Organization.Trim().Length > 0)
            {
                return Organization.Trim();
            }

            if (Phones.Count > 0)
            {
                // Phones[0] is the first number in file order, shown raw as written, not formatted
                // from Info.
                return Phones[0].Value;
            }

            return Emails.Count > 0 ? Emails[0].Value : string.Empty;
        }
    }

    /// <summary>
    /// The name assembled from the N components, in display order.
    /// </summary>
    public string ComposedName
    {
        get
        {
            // The parts come out as prefix, given, additional, family, suffix, with single spaces
            // between them. For example "Dr.", "Jan", "", "Novák", "CSc." gives "Dr. Jan Novák
            // CSc.".
            System.Text.StringBuilder builder = new();

            foreach (string part in new[] { Prefix, Given, Additional, Family, Suffix })
            {
                string segment = part.Trim();
                // A blank or whitespace-only component is skipped, so no double space appears. If
                // every part is blank the result is empty.
                if (segment.Length == 0)
                {
                    continue;
                }

                if (builder.Length > 0)
                {
                    builder.Append(' ');
                }

                builder.Append(segment);
            }

            return builder.ToString();
        }
    }

    /// <summary>
    /// Whether the contact carries any name at all.
    /// </summary>
    public bool HasName => FormattedName.Trim().Length > 0 || ComposedName.Length > 0;

    /// <summary>
    /// Whether the contact carries no name, phone, e-mail or organization.
    /// </summary>
    public bool IsEmpty => !HasName && Phones.Count == 0 && Emails.Count == 0 && Organization.Trim().Length == 0;

    /// <summary>
    /// A deep copy, so an edit session can revert to the file's values.
    /// </summary>
    public Contact Clone()
    {
        // Photo, Origin and the Extras entries are records and are shared by reference. Only the
        // mutable field objects are cloned. The Photo's byte array is the same array in both
        // contacts.
        Contact copy = new()
        {
            Uid = Uid,
            FormattedName = FormattedName,
            Family = Family,
            Given = Given,
            Additional = Additional,
            Prefix = Prefix,
            Suffix = Suffix,
            Nickname = Nickname,
            Organization = Organization,
            Department = Department,
            Title = Title,
            Note = Note,
            Birthday = Birthday,
            Photo = Photo,
            Origin = Origin,
        };

        // Each entry is cloned so that editing a phone, e-mail or address on the copy leaves the
        // original card's values untouched for a revert.
        copy.Phones.AddRange(Phones.Select(p => p.Clone()));
        copy.Emails.AddRange(Emails.Select(e => e.Clone()));
        copy.Addresses.AddRange(Addresses.Select(a => a.Clone()));
        // These lists hold strings and records, so a shallow copy of the list is enough to keep
        // both contacts' lists independent.
        copy.Urls.AddRange(Urls);
        copy.Categories.AddRange(Categories);
        copy.Extras.AddRange(Extras);
        copy.Repairs.AddRange(Repairs);

        return copy;
    }

    /// <inheritdoc />
    public override string ToString()
    {
        return DisplayName;
    }
}
