using System.Diagnostics;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace TalnoVio.Desktop;

/// <summary>
/// The Windows per-user install (no admin rights): the app folder copied to
/// %LOCALAPPDATA%\Programs\THRONE, a Start-menu and an optional desktop shortcut, the throne:// link
/// protocol and an Apps &amp; features entry that runs <c>--uninstall</c>, all under HKCU. The user's data
/// (BotHost.UserDataDir) is never touched. Elsewhere nothing is installed.
/// </summary>
public static class Installer
{
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\THRONE";
    const string ProtocolKey = @"Software\Classes\throne";

    public static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "THRONE");
    static string Exe => Path.Combine(Dir, typeof(Installer).Assembly.GetName().Name + ".exe");
    static string DeclinedPath => Path.Combine(BotHost.UserDataDir, "install-declined.txt");
    static string[] Shortcuts =>
    [
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "THRONE.url"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "THRONE.url"),
    ];

    public static bool IsInstalled => OperatingSystem.IsWindows() && File.Exists(Exe);
    /// <summary>The user chose "Not now" on the install offer.</summary>
    public static bool Declined => File.Exists(DeclinedPath);

    [SupportedOSPlatform("windows")]
    public static void Install(bool desktopShortcut)
    {
        var from = Path.GetFullPath(AppContext.BaseDirectory);
        if (!string.Equals(from.TrimEnd('\\'), Dir, StringComparison.OrdinalIgnoreCase))
            foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                var to = Path.Combine(Dir, Path.GetRelativePath(from, f));
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                File.Copy(f, to, overwrite: true);
            }
        // Internet-shortcut files: plain text that Start and the desktop show like any shortcut.
        var link = $"[InternetShortcut]\r\nURL={new Uri(Exe).AbsoluteUri}\r\nIconFile={Exe}\r\nIconIndex=0\r\n";
        File.WriteAllText(Shortcuts[0], link);
        if (desktopShortcut) File.WriteAllText(Shortcuts[1], link);

        using (var proto = Registry.CurrentUser.CreateSubKey(ProtocolKey))
        {
            proto.SetValue("", "URL:THRONE");
            proto.SetValue("URL Protocol", "");
            using var icon = proto.CreateSubKey("DefaultIcon");
            icon.SetValue("", $"\"{Exe}\",0");
            using var open = proto.CreateSubKey(@"shell\open\command");
            open.SetValue("", $"\"{Exe}\" \"%1\"");
        }
        using var app = Registry.CurrentUser.CreateSubKey(UninstallKey);
        app.SetValue("DisplayName", "THRONE");
        app.SetValue("DisplayVersion", AppInfo.Version);
        app.SetValue("DisplayIcon", Exe);
        app.SetValue("InstallLocation", Dir);
        app.SetValue("UninstallString", $"\"{Exe}\" --uninstall");
        app.SetValue("QuietUninstallString", $"\"{Exe}\" --uninstall --quiet");
        app.SetValue("NoModify", 1, RegistryValueKind.DWord);
        app.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }

    [SupportedOSPlatform("windows")]
    public static void Uninstall()
    {
        Registry.CurrentUser.DeleteSubKeyTree(ProtocolKey, false);
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        foreach (var s in Shortcuts) File.Delete(s);
        if (!Directory.Exists(Dir)) return;
        // A running program can't delete its own folder: a hidden cmd waits a moment for it to exit.
        if (Path.GetFullPath(AppContext.BaseDirectory).StartsWith(Dir, StringComparison.OrdinalIgnoreCase))
            Process.Start(new ProcessStartInfo("cmd.exe", $"/c ping -n 4 127.0.0.1 >nul & rmdir /s /q \"{Dir}\"")
                { CreateNoWindow = true, UseShellExecute = false });
        else Directory.Delete(Dir, true);
    }

    [SupportedOSPlatform("windows")]
    public static void Decline()
    {
        Directory.CreateDirectory(BotHost.UserDataDir);
        File.WriteAllText(DeclinedPath, DateTime.Now.ToString("yyyy-MM-dd"));
    }

    /// <summary>Starts the installed copy; it waits for this one to close (--after-install).</summary>
    [SupportedOSPlatform("windows")]
    public static void LaunchInstalled() =>
        Process.Start(new ProcessStartInfo(Exe, "--after-install") { UseShellExecute = false, WorkingDirectory = Dir });
}
