using Privilix.Contacts.Cleaning;
using Privilix.Contacts.Model;
using Privilix.Contacts.Phones;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Privilix.Contacts.App.ViewModels;

/// <summary>
/// One contact, worked out once, for the list and for the grid.
///
/// The list shows every one — thousands of them — so everything XAML asks of a
/// row is worked out here, once, instead of binding out through two or three
/// objects on every frame.
/// </summary>
public sealed class ContactRow
{
	// One per avatar tone, so a hundred rows do not each build their own.
	static readonly string[] Tints = { "XgIndigoSoftBrush", "XgGreenSoftBrush", "XgMaroonSoftBrush" };
	static readonly string[] Inks = { "XgIndigoBrush", "XgGreenBrush", "XgMaroonBrush" };

	BitmapImage? _picture;

	public ContactRow(Contact contact, IReadOnlySet<ProblemKind> problems)
	{
		Contact = contact;
		Problems = problems;
	}

	public Contact Contact { get; }

	public override String ToString() => Contact.Phones.Count > 0 ? Name + ", " + Contact.Phones[0].Value : Name;
	public IReadOnlySet<ProblemKind> Problems { get; }

	// ── what a row is said to say ──────────────────────────────────────────
	public String Name => Contact.DisplayName.Length > 0 ? Contact.DisplayName : "(no name)";

	public String Initials
	{
		get
		{
			// Words that start with a digit or mark are dropped, so "2 Ana Lee" gives "AL" and a
			// name with no letter-led word gives "#".
			List<String> s = Contact.DisplayName.Split(' ', StringSplitOptions.RemoveEmptyEntries)
				.Where(w => Char.IsLetter(w[0])).ToList();
			if(s.Count == 0)
				return "#";
			// A text element, not a UTF-16 unit, so a letter made of a
			// surrogate pair stays whole.
			String first = System.Globalization.StringInfo.GetNextTextElement(s[0]);
			String last = s.Count > 1 ? System.Globalization.StringInfo.GetNextTextElement(s[s.Count - 1]) : String.Empty;
			return (first + last).ToUpper(System.Globalization.CultureInfo.CurrentCulture);
		}
	}

	// The tone bank says there are three colours and no more — a list is the
	// place a rainbow stops being decoration and starts being noise.
	// Taken from the id, so a name keeps its colour when the list is sorted.
	int Hue => Math.Abs(Contact.Uid.GetHashCode(StringComparison.Ordinal)) % 3;
	public Brush AvatarBack => Ink.Res(Tints[Hue]);
	public Brush AvatarInk => Ink.Res(Inks[Hue]);

	// Decoded once, 80 pixels wide.
	public ImageSource? Picture
	{
		get
		{
			// A photo that fails to decode leaves the field null, so the next read tries the
			// decode again.
			if(_picture == null)
			{
				byte[]? bytes = Contact.Photo?.Data;
				if(bytes != null && bytes.Length > 0)
				{
					try
					{
						// Decoding at 80 logical pixels keeps a large photo from being held in
						// memory at full size.
						_picture = new BitmapImage { DecodePixelWidth = 80, DecodePixelType = DecodePixelType.Logical };
						using MemoryStream ms = new MemoryStream(bytes);
						_picture.SetSource(ms.AsRandomAccessStream());
					}
					catch(Exception) { _picture = null; }
				}
			}
			return _picture;
		}
	}

	// Whether this person has a photo on the card.
	public Visibility PictureVisibility => Contact.Photo?.Data is { Length: > 0 } ? Visibility.Visible : Visibility.Collapsed;

	public String Line
	{
		get
		{
			if(Contact.Phones.Count == 0)
				return Contact.Emails.Count > 0 ? Contact.Emails[0].Value : Contact.Organization;
			PhoneField p = Contact.Phones[0];
			// Mobile needs no kind text, so only other kinds add one; a number with no info adds
			// nothing at all.
			String region = p.Info is { Valid: true } i
				? "  ·  " + i.CountryName + (i.Kind == PhoneKind.Mobile ? String.Empty : ", " + i.KindText.ToLower(System.Globalization.CultureInfo.CurrentCulture))
				: p.Info is { Valid: false } ? "  ·  not a valid number" : String.Empty;
			// The count excludes the number shown, so three numbers read "+2".
			String more = Contact.Phones.Count > 1 ? $"  +{Contact.Phones.Count - 1}" : String.Empty;
			return p.Value + more + region;
		}
	}

	public String Organisation => Contact.Organization.Length > 0
		? Contact.Organization + (Contact.Title.Length > 0 ? " · " + Contact.Title : String.Empty)
		: Contact.Title;

	// The first problem a row has, in the order of the kinds, gets its name on
	// the row.
	public String Tag => Problems.Count == 0 ? String.Empty :
		Problems.Min() switch
		{
			ProblemKind.Duplicate => "Duplicate",
			ProblemKind.MissingCountryCode => "No country code",
			ProblemKind.InvalidNumber => "Invalid number",
			ProblemKind.RepeatedNumber => "Number twice",
			ProblemKind.Empty => "Empty",
			ProblemKind.NoName => "No name",
			ProblemKind.NoNumber => "No number",
			ProblemKind.LostName => "Name lost",
			ProblemKind.Repaired => "Repaired",
			_ => String.Empty,
		};

	public Visibility TagVisibility => Tag.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

	public Brush TagBack => Ink.Res(TagTone switch { 1 => "XgGreenSoftBrush", 2 => "XgMaroonSoftBrush", _ => "XgIndigoSoftBrush" });
	public Brush TagInk => Ink.Res(TagTone switch { 1 => "XgGreenBrush", 2 => "XgMaroonBrush", _ => "XgIndigoBrush" });
	/// <summary>
	/// These maroon and green choices must agree with Badge.Tone and ProblemCard, or a row and its
	/// badge disagree.
	/// </summary>
	int TagTone => Problems.Count == 0 ? 0 : Problems.Min() switch { ProblemKind.Repaired => 1,
		ProblemKind.LostName or ProblemKind.Empty or ProblemKind.InvalidNumber => 2, _ => 0 };

	// The grid's columns, each a string the row already knew.
	public String Groups => String.Join(", ", Contact.Categories);
	public String Number => Contact.Phones.Count == 0
		? (Contact.Emails.Count > 0 ? Contact.Emails[0].Value : "No number")
		: Contact.Phones[0].Value + (Contact.Phones.Count > 1 ? $"   +{Contact.Phones.Count - 1}" : String.Empty);
	public String Where
	{
		get
		{
			PhoneInfo? i = Contact.Phones.FirstOrDefault()?.Info;
			// No phone, or a phone not yet checked, gives an empty text and hides the pill.
			return i == null ? String.Empty : i.Valid ? i.CountryName + " · " + i.KindText : "Cannot be dialled";
		}
	}
	public Visibility WhereVisibility => Where.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
	public Brush WhereBack => Ink.Res(Contact.Phones.FirstOrDefault()?.Info is { Valid: false } ? "XgMaroonSoftBrush" : "XgIndigoSoftBrush");
	public Brush WhereInk => Ink.Res(Contact.Phones.FirstOrDefault()?.Info is { Valid: false } ? "XgMaroonBrush" : "XgIndigoBrush");

	// Up to two, one per problem, in the order of the kinds.
	public IReadOnlyList<Badge> Badges =>
		Problems.Order().Take(2).Select(k => new Badge(k)).ToList();

	// The letter a contact is filed under.
	public String Letter
	{
		get
		{
			String s = Contact.DisplayName.TrimStart();
			if(s.Length == 0)
				return "#";
			String l = System.Globalization.StringInfo.GetNextTextElement(s).ToUpper(System.Globalization.CultureInfo.CurrentCulture);
			// A name that opens with a digit or symbol is filed under "#".
			return Char.IsLetter(l[0]) ? l : "#";
		}
	}
}
