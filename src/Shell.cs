using System.Diagnostics;

namespace TalnoVio.Desktop;

// Open a URL / local folder in the OS.
public static class Shell
{
    // Test seam: when set, Open() just records the target instead of launching it.
    public static Action<string>? Opener { get; set; }

    public static void Open(string target)
    {
        // A set Opener bypasses launching entirely.
        if (Opener is not null) { Opener(target); return; }
        try
        {
            // Windows resolves URLs and folders through shell execute; other platforms go through
            // their desktop opener command.
            if (OperatingSystem.IsWindows())
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            else
            {
                string cmd = OperatingSystem.IsMacOS() ? "open" : "xdg-open";
                // ArgumentList passes the target as a single argument with no shell parsing, so
                // spaces or quotes in a path or URL stay intact.
                Process.Start(new ProcessStartInfo(cmd) { ArgumentList = { target } });
            }
        }
        catch (Exception ex) { Log.Warn($"Could not open {target}: {ex.Message}"); }
    }
}
