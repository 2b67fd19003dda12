using Avalonia;
using Avalonia.Markup.Xaml;
using System;
using System.IO;

namespace TalnoVio.Desktop;

public class App : Application
{
    public override void Initialize()
    {
        // Loads the shared brushes and styles before any screen that refers to them is built.
        AvaloniaXamlLoader.Load(this);
    }

    // The host project builds its own main window and passes it in here.
    public static Func<Avalonia.Controls.Window>? CreateMainWindow { get; set; }

    // Optional classic-desktop startup hook; when set it is used instead of
    // CreateMainWindow.
    public static Action<Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime>? DesktopStartup { get; set; }

    public override void OnFrameworkInitializationCompleted()
    {
        // Last-resort safety net: a stray exception (e.g. on a background
        // task) is logged and swallowed instead of killing the whole app.
        Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            Log.Error("Something went wrong: " + e.Exception.Message);
            WriteCrashReport(e.Exception);
            // Marking the exception handled keeps the UI thread and app running after logging;
            // without it the exception ends the app.
            e.Handled = true;
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            WriteCrashReport(e.Exception);
            // Marking the exception observed stops it being treated as unhandled once the task is
            // collected.
            e.SetObserved();
        };
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // This handler cannot stop the process from ending; it only gets the report written
            // first. Non-Exception throw objects are not logged.
            if (e.ExceptionObject is Exception ex) WriteCrashReport(ex);
        };

        // If the lifetime is neither desktop nor single-view, no window or view is set.
        if (ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Desktop build: the startup hook runs if present; otherwise a plain window.
            if (DesktopStartup != null) DesktopStartup(desktop);
            else desktop.MainWindow = CreateMainWindow?.Invoke();
        }
        else if (ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.ISingleViewApplicationLifetime mobile)
        {
            // Phone build: the whole app is the mobile shell (its own screens,
            // no desktop Window chrome).
            mobile.MainView = new MobileShell();
        }
        base.OnFrameworkInitializationCompleted();
    }

    private static void WriteCrashReport(Exception ex)
    {
        // Relative to the user data root (BotHost.UserDataDir).
        try
        {
            var dir = Path.Combine(BotHost.UserDataDir, "logs");
            Directory.CreateDirectory(dir);
            // Appends, so reports from every run pile up in one file, stamped in local time.
            File.AppendAllText(Path.Combine(dir, "errors.log"),
                $"==== {DateTime.Now:yyyy-MM-dd HH:mm:ss}{Environment.NewLine}{ex}{Environment.NewLine}");
        }
        catch (IOException) { /* never let error logging itself crash */ }
    }
}
