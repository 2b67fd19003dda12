using System;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia;

namespace TalnoVio.Desktop;

internal static class Program
{
    /// <summary>Native message boxes, usable before Avalonia has started.</summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

    [STAThread]
    public static void Main(string[] args)
    {
        var startupLink = args.FirstOrDefault(a =>
            a.StartsWith("throne://", StringComparison.OrdinalIgnoreCase));

        // Uninstall runs OUTSIDE Avalonia (no UI thread yet).
        if (OperatingSystem.IsWindows() && args.Contains("--uninstall"))
        {
            Uninstall(quiet: args.Contains("--quiet"));
            return;
        }

        // Only one THRONE at a time. A deep link while running is handed to the open app; launching
        // again just shows it.
        if (!SingleInstance.TryClaim(args.Contains("--after-install")))
        {
            SingleInstance.Send(startupLink ?? "throne://open");
            return;
        }

        try
        {
            // These hooks must be set before Avalonia starts, since App reads them during startup.
            DesktopStartup.StartupLink = startupLink;
            App.CreateMainWindow = () => new MainWindow();
            App.DesktopStartup = DesktopStartup.Run;

            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            // Released even if Avalonia throws, so a crashed run does not block the next launch or
            // an uninstall.
            SingleInstance.Release();
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    static void Uninstall(bool quiet)
    {
        // If THRONE is open, removing files under a live process makes a half-broken install —
        // ask the user to close it first instead.
        if (!SingleInstance.TryClaim(false))
        {
            if (!quiet) MessageBoxW(IntPtr.Zero,
                "THRONE is running. Close it first, then uninstall again.",
                "Uninstall THRONE", 0x0040 /* MB_OK | MB_ICONINFORMATION */);
            // Returns without removing anything; in quiet mode the refusal is silent.
            return;
        }
        try
        {
            if (!quiet)
            {
                // The result is checked against 6 (IDYES); closing the box or choosing No keeps
                // the install.
                bool yes = MessageBoxW(IntPtr.Zero,
                    "Remove THRONE from this PC?\n\nYour settings, API keys, license and history in Documents\\TalnoVio are kept.",
                    "Uninstall THRONE", 0x0004 | 0x0020 /* YESNO | QUESTION */) == 6; /* IDYES */
                if (!yes) return;
            }
            // Runs only while this process holds the single-instance claim, so the app cannot
            // start mid-removal.
            Installer.Uninstall();
            if (!quiet) MessageBoxW(IntPtr.Zero, "THRONE was uninstalled. 👑",
                "Uninstall THRONE", 0x0040 /* MB_OK | MB_ICONINFORMATION */);
        }
        finally { SingleInstance.Release(); }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
