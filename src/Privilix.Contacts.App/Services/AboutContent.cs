/*
 * Builds the data for the About page from fixed text plus two callbacks that read live state when
 * they run. The version shown comes from Updater.Current. The list fields and component credits
 * are fixed. The two callbacks both capture the given view model. CheckForUpdates asks the updater
 * and, when a newer version exists, hands off to the view model's own update command. Details is
 * rebuilt on every call, so it shows the current region and cloud sign-in state rather than the
 * state at creation.
 */
using BelviRa.Shared;
using Privilix.Contacts.App.ViewModels;

namespace Privilix.Contacts.App.Services;

/// <summary>The One About page, filled in with what this app has and does.</summary>
public static class AboutContent
{
    /// <summary>
    /// Each call returns a new AboutInfo. The view model is held by the callbacks below, not
    /// copied, so they see its state at the moment they are invoked.
    /// </summary>
    public static AboutInfo Create(MainViewModel viewModel) => new()
    {
        Product = "BelviRa Contacts Studio",
        Version = Updater.Current.ToString(),
        Tagline = "Every contact file, readable and clean, back on any phone.",
        IconPath = Path.Combine("Assets", "SelteVio-256.png"),
        Accent = Windows.UI.Color.FromArgb(255, 0x15, 0x80, 0x3D),
        AccentOnDark = Windows.UI.Color.FromArgb(255, 0x6C, 0xCB, 0x5F),
        WhatsNew =
        [
            "Home's health card shows the right fixes again as soon as a file opens, and its Fix everything button works.",
            "The update window now fits every screen, with its buttons always in view.",
            "Search from Home: the best matches appear as you type, and all of Home (the health, the figures and every button) is then about the matches only: merge their duplicates, add their country codes, tick them all or save only them.",
            "A new look made for everyone: four clear steps (Open, Check, Fix, Save), a Home that says what to do next, and a short welcome tour.",
            "Select contacts in the list (click, Shift+click, Ctrl+A) and act on them together: delete, merge, add the country code, groups, export or copy.",
            "My cloud: save your finished contacts in a private vault, encrypted on this PC with your password. Open them again on any PC.",
            "Sharper duplicate finding: a shared office or family number no longer joins different people.",
            "A new icon, a new setup window, and this About page."
        ],
        Privacy =
        [
            "Your contact files are only read, and only on this PC. Saving always makes a new file.",
            "Numbers are checked with data built into the app; no number is ever looked up online.",
            "My cloud is optional. What you save there is encrypted on this PC with your password before it leaves, so BelviRa cannot read it.",
            "If something goes wrong, the app tells BelviRa what failed, with names, numbers, emails and file names taken out first. Settings › Error reports switches it off."
        ],
        Components =
        [
            new("libphonenumber-csharp (Google's phone number data)", "Apache-2.0", "https://github.com/twcclegg/libphonenumber-csharp", "Country, kind, validity and operator of every number, offline"),
            new("QRCoder", "MIT", "https://github.com/codebude/QRCoder", "The QR code that puts one contact on a phone"),
            new(".NET", "MIT", "https://github.com/dotnet/runtime", "The runtime the app is built on"),
            new("Windows App SDK (WinUI 3)", "MIT", "https://github.com/microsoft/WindowsAppSDK", "The windows, buttons and animations"),
            new("CommunityToolkit.Mvvm", "MIT", "https://github.com/CommunityToolkit/dotnet", "How screens and data stay in step")
        ],
        CheckForUpdates = async () =>
        {
            // The check uses CancellationToken.None, so closing the About page does not stop it. A
            // null result means no newer version was found.
            UpdateManifest? found = await Updater.CheckAsync(CancellationToken.None);
            if (found is null)
            {
                // The version comes from Updater.Current, the same source as the Version field
                // above, so both always agree.
                return $"Version {Updater.Current} is the newest. Checked just now.";
            }
            // The update itself is not started here. Running the view model's command with no
            // parameter brings up its update card, which the returned text points to.
            viewModel.CheckUpdatesNowCommand.Execute(null);
            return $"Version {found.Version} is out. The update card shows what is new.";
        },
        Details = () =>
        [
            $"Default country: {viewModel.RegionName}",
            $"My cloud: {(viewModel.IsCloudSignedIn ? "signed in" : "not set up")}",
            $"Data folder: {MainViewModel.DataFolder}"
        ]
    };
}
