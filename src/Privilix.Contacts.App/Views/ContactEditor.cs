/*
 * Builds a contact editing dialog in code, shows it, and turns the button the user pressed into an
 * EditOutcome. ShowAsync lays out the controls top to bottom and keeps two lists of phone and
 * email rows: the row builders add to them and each row's remove button takes its own entry out.
 * The header and each number's read-out update live as the user types. Collect reads every
 * control, at the moment it is called, into a clone of the contact; both the QR code button and
 * the primary button use it. The contact passed in is never written to, so Cancel needs no undo.
 */
using Privilix.Contacts.App.Services;
using Privilix.Contacts.App.ViewModels;
using Privilix.Contacts.Model;
using Privilix.Contacts.Phones;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using QRCoder;

namespace Privilix.Contacts.App.Views;

/// <summary>
/// The contact editing dialog. The fields people change are editable; addresses and the other fields the file
/// carried are shown and kept as they are.
///
/// Phone numbers are edited in a text box with a live read-out of what has been typed (country, line type, who
/// first issued the block, whether there is a country code). Emails get a kind each.
///
/// Saving does not touch the contact itself: the entries are read into a copy of it, and the copy is returned.
/// That keeps cancelling free.
///
/// A contact can be turned into a QR code without leaving this dialog, and the code saved as a PNG.
/// </summary>
public static class ContactEditor
{
    /// <summary>
    /// Looks up a brush in the application's resource dictionary by key and casts it, so every
    /// colour in the dialog comes from app resources rather than literals.
    /// </summary>
    static Brush Res(string key)
    { return (Brush) Application.Current.Resources[key]; }

    /// <summary>
    /// Number kinds, in the order the dialog offers them.
    /// </summary>
    static readonly string[] PhoneLabels =
        ["Mobile", "Home", "Work", "Main", "Fax", "Other"];

    /// <summary>
    /// Collect writes index 0 as HOME, 1 as WORK and 2 as OTHER, so "Personal" is stored as HOME.
    /// </summary>
    static readonly string[] EmailLabels = ["Personal", "Work", "Other"];

    /// <summary>
    /// Used for every single-line field: a headed text box that stretches to the width of its
    /// container.
    /// </summary>
    static TextBox Box(string header, string text)
    { return new TextBox { Header = header, Text = text, HorizontalAlignment = HorizontalAlignment.Stretch }; }

    /// <summary>
    /// Both columns are equal star widths. The first element stays in column 0 by default, and only
    /// the second is moved to column 1.
    /// </summary>
    static Grid Pair(FrameworkElement a, FrameworkElement b)
    {
        Grid row = new() { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.Children.Add(a);
        Grid.SetColumn(b, 1);
        row.Children.Add(b);
        return row;
    }

    /// <summary>
    /// The negative bottom margin pulls the following field up against the 18-pixel spacing of the
    /// body panel, so a caption sits close to what it labels.
    /// </summary>
    static TextBlock Section(string text)
    { return new TextBlock { Text = text, Style =
        (Style) Application.Current.Resources["XgEyebrow"], Margin = new Thickness(0, 6, 0, -6) }; }

    // Every Add button carries a plus to the left of its label.
    static Button AddButton(string text, Action onClick)
    {
        // The click only calls the passed action, so each caller decides which row builder runs.
        Button button = new() { Content = Labelled("\uE710", text), HorizontalAlignment = HorizontalAlignment.Left };
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// Button content used by the add, show-QR and save-QR buttons: an icon glyph followed by a
    /// label, 8 pixels apart.
    /// </summary>
    static StackPanel Labelled(string glyph, string text)
    {
        StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(new FontIcon { Glyph = glyph, FontSize = 13 });
        row.Children.Add(new TextBlock { Text = text });
        return row;
    }

    /// <summary>
    /// Shows the editor over a contact and returns what the user chose.
    /// </summary>
    public static async Task<EditOutcome> ShowAsync(XamlRoot root, ElementTheme theme, Contact contact,
        bool isNew, MainViewModel vm)
    {
        // Checked first because every control below is seeded from the contact.
        ArgumentNullException.ThrowIfNull(contact);

        // Read once and passed to every placeholder and every number analysis in this dialog.
        string region = vm.DefaultRegion;

        // The dialog header: a disc of the contact's initials (or their picture), their name, and the file the
        // contact came from.
        StackPanel body = new() { Spacing = 18, Width = 640 };
        // The disc's children share one grid cell, so a photo ellipse added after the initials
        // draws over them.
        Grid heading = new() { Width = 64, Height = 64, VerticalAlignment = VerticalAlignment.Top };
        heading.Children.Add(new Ellipse { Fill = Res("XgIndigoSoftBrush") });
        TextBlock initials = new()
        {
            FontSize = 22,
            FontWeight = FontWeights.Bold,
            Foreground = Res("XgIndigoBrush"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        heading.Children.Add(initials);
        // Only a photo with bytes is tried. It is decoded at 128 pixels wide, twice the 64-pixel
        // disc, rather than at full size.
        if (contact.Photo?.Data is { Length: > 0 } pic)
        {
            try
            {
                BitmapImage source = new() { DecodePixelWidth = 128 };
                using MemoryStream stream = new(pic);
                source.SetSource(stream.AsRandomAccessStream());
                heading.Children.Add(new Ellipse
                {
                    Fill = new ImageBrush { ImageSource = source, Stretch = Stretch.UniformToFill },
                });
            }
            catch (Exception)
            {
                // A picture that will not decode leaves the monogram where it was.
            }
        }

        TextBlock title = new() { FontSize = 24, FontWeight = FontWeights.Bold,
            Foreground = Res("XgInkBrush"), TextWrapping = TextWrapping.WrapWholeWords };
        // New contacts read "A new contact". Otherwise the subtitle is empty when no file is
        // recorded, or "From" plus the file name. When the version is not the default, it is split
        // into tens and units, so a value of 30 reads "vCard 3.0".
        TextBlock subtitle = new()
        {
            FontSize = 12.5,
            Foreground = Res("XgInk2Brush"),
            TextWrapping = TextWrapping.WrapWholeWords,
            Text = isNew ? "A new contact" : contact.Origin.File is null ? string.Empty : "From " + contact.Origin.File
                + (contact.Origin.Version == default ? string.Empty
                    : " · vCard " + ((int) contact.Origin.Version / 10) + "." + ((int) contact.Origin.Version % 10)),
        };
        StackPanel titles = new() { Spacing = 3, VerticalAlignment = VerticalAlignment.Center,
            Children = { title, subtitle } };

        // Up to three of the repairs made while the file was read, under the name; one that lost something is
        // shown in the warning colour.
        foreach (string line in contact.Repairs.Distinct().Take(3))
        {
            // Distinct drops repeated repair messages before three are taken. The "lost" test is
            // ordinal and case-sensitive, so a message containing only "Lost" shows in green.
            titles.Children.Add(new TextBlock
            {
                Text = line,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = Res(line.Contains("lost", StringComparison.Ordinal) ? "XgMaroonBrush" : "XgGreenBrush"),
                TextWrapping = TextWrapping.WrapWholeWords,
            });
        }

        // The auto column fits the 64-pixel disc, and the star column gives the rest of the width
        // to the titles.
        Grid banner = new() { ColumnSpacing = 16 };
        banner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        banner.ColumnDefinitions.Add(new ColumnDefinition());
        banner.Children.Add(heading);
        Grid.SetColumn(titles, 1);
        banner.Children.Add(titles);

        body.Children.Add(banner);

        // The fields, in the order a card reads: the name, the numbers, the email, then the detail.
        TextBox shown = Box("Shown name", contact.FormattedName);
        TextBox given = Box("First name", contact.Given);
        TextBox family = Box("Last name", contact.Family);
        TextBox org = Box("Organisation", contact.Organization);
        TextBox job = Box("Job title", contact.Title);

        // Recomputes the title and the initials from the three name boxes. It runs once while the
        // dialog is built and then on every keystroke in any of them.
        void RefreshBanner()
        {
            // The shown name wins when it is not blank. Otherwise first and last names are joined,
            // and the outer Trim removes the joining space when one of them is blank.
            string name = shown.Text.Trim().Length > 0 ? shown.Text.Trim()
                : (given.Text.Trim() + " " + family.Text.Trim()).Trim();
            title.Text = name.Length > 0 ? name : isNew ? "New contact" : "(no name)";
            // Words that do not start with a letter still appear in the title but give no initial;
            // RemoveEmptyEntries guarantees word[0] exists. For example, "Anna de Vries" gives
            // "AV", "42 Vries" gives "V", and a name with no letter-led word gives "#".
            // GetNextTextElement takes a whole text element, so a letter with a combining accent
            // stays together.
            List<string> words = [.. name.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Where(word => char.IsLetter(word[0]))];
            initials.Text = words.Count == 0 ? "#"
                : (System.Globalization.StringInfo.GetNextTextElement(words[0])
                    + (words.Count > 1 ? System.Globalization.StringInfo.GetNextTextElement(words[^1]) : string.Empty)).ToUpperInvariant();
        }

        // All three boxes are hooked because any of them can change the name RefreshBanner picks.
        shown.TextChanged += (_, _) => RefreshBanner();
        given.TextChanged += (_, _) => RefreshBanner();
        family.TextChanged += (_, _) => RefreshBanner();
        RefreshBanner();
        body.Children.Add(Section("NAME"));
        body.Children.Add(Pair(given, family));
        body.Children.Add(shown);
        body.Children.Add(Pair(org, job));

        body.Children.Add(Section("PHONE NUMBERS"));
        StackPanel phoneRows = new() { Spacing = 10 };
        // Each row's box, its kind combo and the cloned field it started from. Collect walks this
        // list, so numbers are saved in the order their rows were added.
        List<(TextBox Value, ComboBox Kind, PhoneField Source)> phones = [];

        void AddPhone(PhoneField source)
        {
            // The placeholder shows the default region's calling code as a hint of the
            // international form.
            TextBox value = new()
            {
                Text = source.Value,
                PlaceholderText = $"+{PhoneAnalyzer.CallingCode(region)} …",
                FontFamily = (FontFamily) Application.Current.Resources["XgMono"],
            };

            // LabelIndex chooses the starting kind from the types the number already carries.
            ComboBox kind = new() { ItemsSource = PhoneLabels, Width = 130,
                SelectedIndex = LabelIndex(source.Types) };
            TextBlock info = new() { FontSize = 12, TextWrapping = TextWrapping.WrapWholeWords };
            // Refreshes the read-out under the box. A blank box clears it. Otherwise the colour is
            // green for a valid number with a country code, indigo for a valid one without, and
            // maroon for an invalid one.
            void Analyse()
            {
                string number = value.Text.Trim();
                if (number.Length == 0)
                {
                    info.Text = string.Empty;
                    return;
                }
                PhoneInfo pi = PhoneAnalyzer.Analyze(number, region);
                info.Foreground = Res(pi.Valid ? pi.HadCountryCode ? "XgGreenBrush" : "XgIndigoBrush"
                    : "XgMaroonBrush");
                // The issuer part is added only when a carrier name is known. The international
                // form is shown only when the typed number lacked a country code.
                info.Text = pi.Valid
                    ? $"{pi.CountryName} · {pi.KindText}{(pi.Carrier.Length > 0 ? " · first issued by " + pi.Carrier : string.Empty)}{(pi.HadCountryCode ? string.Empty : " · no country code: " + pi.International)}"
                    : "Not a valid number for its country";
            }
            // Runs on each keystroke; the immediate call fills the read-out for numbers loaded
            // from the file.
            value.TextChanged += (_, _) => Analyse();
            Analyse();

            // Aligned to the top so the button stays level with the box when the read-out wraps
            // onto the row below.
            Button remove = new() { Content = new FontIcon { Glyph = "\uE74D", FontSize = 13 },
                Padding = new Thickness(10, 7, 10, 7), VerticalAlignment = VerticalAlignment.Top };
            ToolTipService.SetToolTip(remove, "Remove this number");

            // The top row holds the box, the combo and the remove button. The read-out sits below
            // the box in the first column.
            Grid row = new() { ColumnSpacing = 8, RowSpacing = 4 };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            row.Children.Add(value);
            Grid.SetColumn(kind, 1);
            row.Children.Add(kind);
            Grid.SetColumn(remove, 2);
            row.Children.Add(remove);
            Grid.SetRow(info, 1);
            row.Children.Add(info);

            // The click handler captures this exact tuple. List.Remove compares the three
            // references, so it removes this row's entry and no other.
            var entry = (value, kind, source);
            phones.Add(entry);
            remove.Click += (_, _) =>
            {
                phones.Remove(entry);
                phoneRows.Children.Remove(row);
            };
            phoneRows.Children.Add(row);
        }

        foreach (PhoneField phone in contact.Phones)
        {
            // Rows hold clones, so nothing a row keeps refers into the original contact.
            AddPhone(phone.Clone());
        }
        // A contact with no numbers gets one empty Mobile row to type into. Collect skips blank
        // rows, so leaving it untouched adds nothing.
        if (contact.Phones.Count == 0)
        {
            AddPhone(new PhoneField(string.Empty, ["CELL"]));
        }

        body.Children.Add(phoneRows);
        // A new row starts with CELL, which LabelIndex maps to Mobile.
        body.Children.Add(AddButton("Add a number", () => AddPhone(new PhoneField(string.Empty, ["CELL"]))));

        body.Children.Add(Section("EMAIL"));
        StackPanel emailRows = new() { Spacing = 10 };
        // Same shape and role as the phone list; Collect walks it in row order.
        List<(TextBox Value, ComboBox Kind, EmailField Source)> emails = [];

        void AddEmail(EmailField source)
        {
            TextBox value = new()
            {
                Text = source.Value,
                PlaceholderText = "name@example.com",
                InputScope = new Microsoft.UI.Xaml.Input.InputScope { Names =
                    { new Microsoft.UI.Xaml.Input.InputScopeName(Microsoft.UI.Xaml.Input.InputScopeNameValue.EmailSmtpAddress) } },
            };
            // WORK maps to 1 and OTHER to 2, with WORK winning when both are present. A HOME or
            // untyped email shows as Personal.
            ComboBox kind = new() { ItemsSource = EmailLabels, Width = 130,
                SelectedIndex = source.Types.Contains("WORK") ? 1 : source.Types.Contains("OTHER") ? 2 : 0 };
            Button remove = new() { Content = new FontIcon { Glyph = "\uE74D", FontSize = 13 },
                Padding = new Thickness(10, 7, 10, 7) };
            ToolTipService.SetToolTip(remove, "Remove this email");

            Grid row = new() { ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(value);
            Grid.SetColumn(kind, 1);
            row.Children.Add(kind);
            Grid.SetColumn(remove, 2);
            row.Children.Add(remove);

            var entry = (value, kind, source);
            emails.Add(entry);
            remove.Click += (_, _) =>
            {
                emails.Remove(entry);
                emailRows.Children.Remove(row);
            };
            emailRows.Children.Add(row);
        }

        // Unlike phones, a contact without emails gets no empty row.
        foreach (EmailField email in contact.Emails)
        {
            AddEmail(email.Clone());
        }

        body.Children.Add(emailRows);
        body.Children.Add(AddButton("Add an email", () => AddEmail(new EmailField(string.Empty))));

        body.Children.Add(Section("MORE"));
        // The birthday is kept as plain text; nothing here parses or checks it.
        TextBox birthday = Box("Birthday (year-month-day)", contact.Birthday);
        birthday.PlaceholderText = "1990-05-20";
        // Groups are joined with ", " for editing, and Collect splits them back on commas.
        TextBox groups = Box("Groups (separated by commas)", string.Join(", ", contact.Categories));
        body.Children.Add(Pair(birthday, groups));
        TextBox note = Box("Note", contact.Note);
        note.AcceptsReturn = true;
        note.TextWrapping = TextWrapping.Wrap;
        note.MinHeight = 70;
        body.Children.Add(note);

        // Addresses are read-only here. Collect's clone carries them over unchanged.
        if (contact.Addresses.Count > 0)
        {
            body.Children.Add(new TextBlock
            {
                Text = "Addresses: " + string.Join("  ·  ", contact.Addresses.Select(static a => a.OneLine)),
                FontSize = 12.5,
                Foreground = Res("XgInk2Brush"),
                TextWrapping = TextWrapping.WrapWholeWords,
            });
        }
        if (contact.Extras.Count > 0)
        {
            // The count includes every extra, but only up to six distinct names are listed. For
            // example, nine extras under four names read "9 more fields" followed by four names.
            body.Children.Add(new TextBlock
            {
                Text = $"{contact.Extras.Count} more fields from the phone (kept as they are): "
                    + string.Join(", ", contact.Extras.Select(static x => x.Name).Distinct().Take(6)),
                FontSize = 12,
                Foreground = Res("XgInk3Brush"),
                TextWrapping = TextWrapping.WrapWholeWords,
            });
        }

        // The QR code for this contact, made from the entries as they stand, unsaved edits included.
        Image qrImage = new() { Width = 220, Height = 220, Visibility = Visibility.Collapsed,
            HorizontalAlignment = HorizontalAlignment.Left };
        TextBlock qrNote = new() { FontSize = 12, Foreground = Res("XgInk2Brush"), TextWrapping = TextWrapping.WrapWholeWords,
            Visibility = Visibility.Collapsed };
        // Holds the PNG of the last code made successfully. It stays null until then, which is
        // what SaveQrAsync checks.
        byte[]? qrPng = null;
        Button showQr = new() { Content = Labelled("\uED14", "Show a QR code") };
        // Hidden until a code exists, so there is nothing to save before the first successful
        // MakeQrCode.
        Button saveQr = new() { Content = Labelled("\uE74E", "Save the QR code…"), Visibility = Visibility.Collapsed };

        void MakeQrCode()
        {
            // Collect can be called here before its declaration because it is a local function. It
            // reads the controls as they are now, so unsaved edits go into the code.
            Contact forReading = Collect();
            string payload = vm.QrText(forReading);
            try
            {
                using QRCodeData code = new QRCodeGenerator().CreateQrCode(payload, QRCodeGenerator.ECCLevel.M, forceUtf8: true);
                // Eight pixels per module. The first array colours the dark modules and the second
                // the light ones, each as four RGBA bytes.
                qrPng = new PngByteQRCode(code).GetGraphic(8,
                    new byte[] { 30, 27, 75, 255 }, new byte[] { 255, 255, 255, 255 });
                BitmapImage shown = new();
                // The stream is disposed as soon as SetSource returns.
                using (MemoryStream stream = new(qrPng))
                {
                    shown.SetSource(stream.AsRandomAccessStream());
                }
                qrImage.Source = shown;
                qrImage.Visibility = Visibility.Visible;
                saveQr.Visibility = Visibility.Visible;
                qrNote.Text = "Point a phone camera at it to add this contact (name, numbers, emails, work; no photo).";
                qrNote.Visibility = Visibility.Visible;
                Motion.Enter(qrImage, 0, 16);
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or QRCoder.Exceptions.DataTooLongException)
            {
                // Too many numbers and notes for one code: say so rather than fall over.
                qrNote.Text = "This contact holds too much for one QR code. Remove the note or some numbers and try again.";
                // A failure leaves any earlier code, its save button and qrPng as they were; only
                // the note changes.
                qrNote.Visibility = Visibility.Visible;
            }
        }

        // Declared async void so the click handler can start it. The write failures it expects are
        // caught inside, so nothing it reports escapes to the caller.
        async void SaveQrAsync()
        {
            if (qrPng is null) return;
            // The suggested file name comes from the current title, for example "Anna de Vries
            // QR.png".
            string? file = await Shell.PickSaveAsync((title.Text.Length > 0 ? title.Text : "contact") + " QR.png",
                "PNG picture", ".png");
            // A null path means no file was chosen, and nothing changes.
            if (file is not null)
            {
                try
                {
                    // Only IO and access errors are reported in the note; any other exception is
                    // not caught here.
                    await File.WriteAllBytesAsync(file, qrPng);
                    qrNote.Text = "Saved to " + file + ".";
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    qrNote.Text = "The picture could not be saved: " + ex.Message;
                }
            }
        }

        showQr.Click += (_, _) => MakeQrCode();
        // SaveQrAsync is async void, so a failure while writing the file is caught inside it.
        saveQr.Click += (_, _) => { SaveQrAsync(); };
        body.Children.Add(Section("QR CODE"));
        body.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            Children = { showQr, saveQr } });
        body.Children.Add(qrImage);
        body.Children.Add(qrNote);

        ContentDialog dialog = new()
        {
            XamlRoot = root,
            // The dialog is drawn in the app's own theme.
            RequestedTheme = theme,
            Content = new ScrollViewer { Content = body, MaxHeight = 640, Padding = new Thickness(0, 0, 16, 0) },
            PrimaryButtonText = isNew ? "Add" : "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            PrimaryButtonStyle = (Style) Application.Current.Resources["AccentButtonStyle"],
        };
        // Raising the dialog's maximum width lets the 640-pixel body and the scroll viewer's
        // 16-pixel right padding fit.
        dialog.Resources["ContentDialogMaxWidth"] = 760.0;
        // Delete is offered only for existing contacts, so a Secondary result can only come from
        // one.
        if (!isNew)
        {
            dialog.SecondaryButtonText = "Delete";
        }
        // The fields enter in turn once the dialog is open.
        dialog.Opened += (_, _) => Motion.Stagger(body, 25, 0);

        // Waits until the dialog closes. The QR buttons keep working while it is open because
        // their handlers run in the meantime.
        ContentDialogResult result = await dialog.ShowAsync();

        Contact Collect()
        {
            // Every edit goes into a clone, so the caller's contact stays as it was until it takes
            // the returned copy. Text fields are trimmed at both ends.
            Contact edited = contact.Clone();
            edited.FormattedName = shown.Text.Trim();
            edited.Given = given.Text.Trim();
            edited.Family = family.Text.Trim();
            edited.Organization = org.Text.Trim();
            edited.Title = job.Text.Trim();
            edited.Birthday = birthday.Text.Trim();
            // Carriage returns become line feeds and the ends are trimmed; inner lines are kept.
            edited.Note = note.Text.Replace("\r", "\n", StringComparison.Ordinal).Trim();

            // The numbers are rebuilt from the rows. A removed row's number is dropped, and a
            // blank row is skipped.
            edited.Phones.Clear();
            foreach (var (value, kind, source) in phones)
            {
                string text = value.Text.Trim();
                if (text.Length == 0)
                {
                    continue;
                }
                // The standard kinds are regenerated from the combo; anything else the file carried (a pager, a
                // custom label) travels with the number as it was, so picking a kind here never throws the rest away.
                List<string> kept = source.Types.Where(static t => !IsLabelType(t)).ToList();
                // labels is the same list object as kept, so the insert puts the chosen kind first
                // in the list handed to PhoneField. For example, types ["WORK","VOICE"] with Home
                // picked become ["HOME","VOICE"].
                List<string> labels = kept;
                labels.Insert(0, kind.SelectedIndex switch
                {
                    1 => "HOME",
                    2 => "WORK",
                    3 => "MAIN",
                    4 => "FAX",
                    5 => "OTHER",
                    _ => "CELL",
                });
                // The preference carried by the original field is passed through unchanged.
                edited.Phones.Add(new PhoneField(text, kept, source.Pref));
            }
            edited.Emails.Clear();
            foreach (var (value, kind, source) in emails)
            {
                string text = value.Text.Trim();
                if (text.Length == 0)
                {
                    continue;
                }
                // For emails only HOME, WORK and OTHER are replaced; every other type stays.
                // Picking Personal writes HOME.
                List<string> kept = source.Types.Where(static t => t is not ("HOME" or "WORK" or "OTHER")).ToList();
                List<string> labels = kept;
                labels.Insert(0, kind.SelectedIndex switch
                {
                    1 => "WORK",
                    2 => "OTHER",
                    _ => "HOME",
                });
                edited.Emails.Add(new EmailField(text, kept, source.Pref));
            }
            edited.Categories.Clear();
            // Entries are trimmed, empty ones dropped, and duplicates removed ignoring case,
            // keeping the first spelling. For example, "Family, friends, family, ," becomes
            // ["Family","friends"].
            edited.Categories.AddRange(groups.Text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Distinct(StringComparer.OrdinalIgnoreCase));
            // When the shown name is blank but a name can be composed from its parts, the composed
            // one is used.
            if (edited.FormattedName.Length == 0 && edited.ComposedName.Length > 0)
            {
                edited.FormattedName = edited.ComposedName;
            }
            return edited;
        }

        // Primary returns the edited copy, Delete returns only the deletion flag, and any other
        // close returns EditOutcome.None.
        return result switch
        {
            ContentDialogResult.Primary => new EditOutcome(Collect(), false),
            ContentDialogResult.Secondary => new EditOutcome(null, true),
            _ => EditOutcome.None,
        };
    }

    /// <summary>
    /// True for the types that say what kind a phone number is. Every other type in the file is kept.
    /// </summary>
    static bool IsLabelType(string t)
    {
        // MOBILE and IPHONE also count as kinds, so Collect replaces them with the combo's choice.
        // For example, IPHONE with Mobile selected is saved as CELL.
        return t is "CELL" or "HOME" or "WORK" or "MAIN" or "MOBILE" or "IPHONE" or "FAX" or "OTHER";
    }

    /// <summary>
    /// The combo index for a number's kinds: a fax first, then a mobile, then the rest in the list's order.
    /// </summary>
    static int LabelIndex(IReadOnlyList<string> types)
    {
        // Checks run in a fixed order, so ["HOME","FAX"] gives Fax (4) and ["WORK","CELL"] gives
        // Mobile (0). A list with none of these types, or an empty one, also gives Mobile.
        if (types.Contains("FAX"))
        {
            return 4;
        }
        if (types.Contains("CELL") || types.Contains("MOBILE") || types.Contains("IPHONE"))
        {
            return 0;
        }
        if (types.Contains("HOME"))
        {
            return 1;
        }
        if (types.Contains("WORK"))
        {
            return 2;
        }
        if (types.Contains("MAIN"))
        {
            return 3;
        }
        return types.Contains("OTHER") ? 5 : 0;
    }
}
