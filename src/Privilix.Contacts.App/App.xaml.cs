using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Privilix.Contacts.App.Services;
using Privilix.Contacts.App.ViewModels;

namespace Privilix.Contacts.App;

public partial class App : Application
{
    public static MainViewModel ViewModel { get; private set; } = null!;
    public static MainWindow Window { get; private set; } = null!;

    public static IntPtr WindowHandle => WinRT.Interop.WindowNative.GetWindowHandle(Window);

    /// <summary>Set while this thread writes the first-chance log.</summary>
    [ThreadStatic] private static bool _inFirstChance;

    public App()
    {
        InitializeComponent();
        var args = Environment.GetCommandLineArgs();
        // "--dark" wins over "--light" when both are passed, and either beats the saved theme.
        if (args.Any(a => string.Equals(a, "--dark", StringComparison.OrdinalIgnoreCase)))
            RequestedTheme = ApplicationTheme.Dark;
        else if (args.Any(a => string.Equals(a, "--light", StringComparison.OrdinalIgnoreCase)))
            RequestedTheme = ApplicationTheme.Light;
        else if (MainViewModel.SavedTheme() is { } saved)
            RequestedTheme = saved;

        if (Environment.GetEnvironmentVariable("XGCONTACTS_TIMING") == "1")
            AppDomain.CurrentDomain.FirstChanceException += (_, e) =>
            {
                // This handler runs for every thrown exception, including ones thrown inside it,
                // so a failed write returns here at once instead of writing again; only IO
                // failures are swallowed here.
                if (_inFirstChance) return;
                _inFirstChance = true;
                try
                {
                    System.IO.File.AppendAllText(
                        System.IO.Path.Combine(MainViewModel.DataFolder, "firstchance.log"),
                        $"{DateTime.Now:HH:mm:ss.fff} {e.Exception.GetType().Name}: {e.Exception.Message}{Environment.NewLine}{Environment.StackTrace}{Environment.NewLine}---{Environment.NewLine}");
                }
                catch (System.IO.IOException) { }
                finally { _inFirstChance = false; }
            };

        // Marking the exception handled keeps the app running; the log, report and on-screen
        // message follow in that order, so the log is written even if reporting throws.
        UnhandledException += (_, e) =>
        {
            // Catch-all so one bad action can't take the whole window down.
            e.Handled = true;
            MainViewModel.LogProblem("Unhandled: " + e.Exception);
            ErrorReporter.Report(e.Exception, "On screen");
            // ViewModel is only set in OnLaunched, so an error raised before launch skips the
            // on-screen message.
            ViewModel?.ShowProblem("Something went wrong: " + e.Exception.Message);
        };
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // Outside the framework's reach — a thread pool task, finalizer, or driver
            // callback. Still report rather than letting the process vanish quietly.
            MainViewModel.LogProblem("Fatal: " + e.ExceptionObject);
            // ExceptionObject need not be an Exception, so anything else is only logged.
            if (e.ExceptionObject is Exception ex)
            {
                ErrorReporter.Report(ex, "In the background", fatal: true);
                MainViewModel.EndRunNote();
            }
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            // A fire-and-forget Task that threw — otherwise invisible.
            MainViewModel.LogProblem("Unobserved: " + e.Exception);
            ErrorReporter.Report(e.Exception, "In the background");
            // Marking it observed stops the runtime's default escalation policy from acting on
            // this exception.
            e.SetObserved();
        };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => MainViewModel.EndRunNote();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // The view model needs the UI thread's dispatcher queue, so it is created before the
        // window.
        ViewModel = new MainViewModel(DispatcherQueue.GetForCurrentThread());
        Window = new MainWindow();
        Window.Activate();

        // The first argument is the program itself; any other "--" switch, or any path that does
        // not exist, is dropped.
        var paths = Environment.GetCommandLineArgs().Skip(1)
            .Where(a => !a.StartsWith("--", StringComparison.Ordinal) && System.IO.File.Exists(a))
            .ToList();
        if (paths.Count > 0) Window.OpenAtStart(paths);
    }
}
