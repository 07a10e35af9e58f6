using Microsoft.UI.Xaml.Controls;

namespace Privilix.Contacts.App.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>Shows a notice; anything but an error closes itself after a few seconds.</summary>
    private void ShowNow(string text, InfoBarSeverity severity)
    {
        _ui.TryEnqueue(() =>
        {
            InfoText = text;
            InfoSeverity = severity;
            // Closing first makes the bar reopen and show again even when it was already open.
            IsInfoOpen = false;
            IsInfoOpen = true;

            // Each notice gets a new number, so a timer only closes the notice it was started for.
            var version = ++_noticeVersion;
            if (severity != InfoBarSeverity.Error)
            {
                _ = CloseLaterAsync(version);
            }
        });

        async Task CloseLaterAsync(int version)
        {
            await Task.Delay(TimeSpan.FromSeconds(7));
            // A newer notice bumps the number, and this old timer then leaves it open.
            if (version == _noticeVersion)
            {
                IsInfoOpen = false;
            }
        }
    }

    /// <summary>Checks for a newer release now and then, for as long as the app runs.</summary>
    private async Task KeepCheckingAsync()
    {
        while (true)
        {
            if (CheckForUpdates)
            {
                // The setting is read on every pass, so switching it off stops checks without
                // ending the loop.
                await CheckUpdatesAsync(true);
            }

            await Task.Delay(CheckEvery);
        }
    }
}
