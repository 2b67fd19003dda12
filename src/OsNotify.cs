/*
 * Shows a native desktop notification by starting a separate process for each one: a PowerShell
 * toast script on Windows, osascript on macOS and notify-send on other systems. Show applies the
 * on/off switch and the burst limit, then picks the platform path. On Windows, the first toast
 * registers the AppId and writes its icon file once per process. The cached icon path and
 * registration result are shared with ShowWindows. Launch failures are caught and logged, and the
 * started process is never waited on.
 */
using System;
using System.IO;
using System.Text;
using Avalonia.Platform;

namespace TalnoVio.Desktop;

/// <summary>Native desktop notifications — PowerShell toast on Windows (no third-party
/// dependency), notify-send / osascript on macOS / Linux. Fire-and-forget: the popups survive
/// the overlay process closing (they show until clicked or the OS times them out).</summary>
public static class OsNotify
{
    /// <summary>Throttle: this is a status indicator, not a firehose. Beyond a burst of 6
    /// per minute the overlay list is the place to look.</summary>
    private static DateTime _last = DateTime.MinValue;
    private static int _burst;

    /// <summary>Toast header prefix ("THRONE" or "THRONE · LIVE" / "· PAPER").</summary>
    public static string ModeLabel { get; set; } = "";
    public static bool Enabled { get; set; } = true;

    public static void Show(string title, string body, AlertKind? kind = null, string? link = null, bool silent = false)
    {
        if (!Enabled) return;
        // The counter resets only after more than 60 seconds have passed since the last toast that
        // was actually shown. Dropped calls do not move _last, so seven calls inside a minute show
        // six, and the seventh waits for that gap.
        if ((DateTime.Now - _last).TotalSeconds > 60) _burst = 0;
        if (++_burst > 6) return;
        _last = DateTime.Now;
        try
        {
            if (OperatingSystem.IsWindows()) ShowWindows(title, body, kind, link, silent);
            else if (OperatingSystem.IsMacOS())
                Run("osascript", "-e",
                    $"display notification \"{Esc(body)}\" with title \"THRONE\" subtitle \"{Esc(title)}\"{(silent ? "" : " sound name \"Glass\"")}");
            else Run("notify-send", "-a", AppId, "THRONE — " + title, body);
        }
        catch (Exception ex) { Log.Warn("Desktop notification failed: " + ex.Message); }
    }

    /// <summary>
    /// Escapes for an AppleScript double-quoted string literal. Backslashes are doubled first so
    /// that the backslashes added before quotes are not doubled again.
    /// </summary>
    private static string Esc(string s) => s.Replace("\\", "\\\\").Replace("\"", "\\\"");

    public const string AppId = "THRONE";
    /// <summary>Registration result, cached so registration runs once per process.</summary>
    private static bool? _registered;
    private static string _iconPath = "";

    /// <summary>Make toasts attributable to THRONE instead of PowerShell: the AppId is
    /// registered under HKCU with a display name and icon. Icon:
    /// %LOCALAPPDATA%\THRONE\notify-icon.png, extracted from our assembly on first use.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static bool EnsureRegistered()
    {
        // Caches a failed result too, so a failure is not retried. Exceptions outside the filter
        // below leave the cache null, escape to Show's catch, and are retried on the next toast.
        if (_registered is { } ok) return ok;
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppId);
            Directory.CreateDirectory(dir);
            _iconPath = Path.Combine(dir, "notify-icon.png");
            // An existing icon file is kept as it is, so the asset is copied out only when the
            // file is missing.
            if (!File.Exists(_iconPath))
            {
                using var res = AssetLoader.Open(new Uri($"avares://{typeof(OsNotify).Assembly.GetName().Name}/Assets/icon.png"))!;
                using var f = File.Create(_iconPath);
                res.CopyTo(f);
            }
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey($@"Software\Classes\AppUserModelId\{AppId}");
            key.SetValue("DisplayName", AppId);
            key.SetValue("IconUri", _iconPath);
            key.SetValue("IconBackgroundColor", "FF0D1117");
            key.SetValue("ShowInSettings", 1, Microsoft.Win32.RegistryValueKind.DWord);
            _registered = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or InvalidOperationException)
        { Log.Warn("Couldn't register THRONE for notifications: " + ex.Message); _registered = false; }
        return _registered.Value;
    }

    private static void ShowWindows(string title, string body, AlertKind? kind, string? link, bool silent)
    {
        // Escapes for XML and then for a single-quoted PowerShell string, where a quote is written
        // twice. The typographic single quotes would also end a PowerShell single-quoted string,
        // so they become XML character references that LoadXml turns back into the same
        // characters.
        static string X(string s) => (System.Security.SecurityElement.Escape(s) ?? "").Replace("'", "''")
            .Replace("\u2018", "&#x2018;").Replace("\u2019", "&#x2019;").Replace("\u201A", "&#x201A;").Replace("\u201B", "&#x201B;");
        // The IsWindows check satisfies the platform attribute on EnsureRegistered. If
        // registration fails, toasts are sent under the fixed fallback id below instead of AppId.
        var haveApp = OperatingSystem.IsWindows() && EnsureRegistered();
        var aumid = haveApp ? AppId : @"{1AC14E77-02E7-4E5D-B744-2EB1AE5198B7}\WindowsPowerShell\v1.0\powershell.exe";
        var info = kind is { } k ? Alerts.Info[k] : null;
        // The link comes from the explicit argument first, then the alert kind's own link, then
        // the app's generic open link.
        var launchLink = link ?? info?.Link ?? "throne://open";
        var sound = info?.Sound ?? "Notification.Default";
        var attr = ModeLabel.Length > 0 ? "THRONE · " + ModeLabel : AppId;
        // The logo image is added only when the registered icon file exists, passed as a file URI.
        var hero = haveApp && File.Exists(_iconPath)
            ? $"<image placement=\"appLogoOverride\" hint-crop=\"circle\" src=\"{X(new Uri(_iconPath).AbsoluteUri)}\"/>" : "";
        var btn = launchLink.StartsWith("throne://symbol/") ? "📈 Open chart" : "Open THRONE";
        // Scenario only while time-critical (due/fill): reminder toasts stay up until dismissed.
        var xml = $"<toast launch=\"{X(launchLink)}\" activationType=\"protocol\"{(kind is AlertKind.Due or AlertKind.Fill ? " scenario=\"reminder\"" : "")}>" +
            $"<visual><binding template=\"ToastGeneric\">{hero}<text>{X(title)}</text><text>{X(body)}</text><text placement=\"attribution\">{X(attr)}</text></binding></visual>" +
            $"<actions><action content=\"{X(btn)}\" activationType=\"protocol\" arguments=\"{X(launchLink)}\"/><action content=\"Dismiss\" activationType=\"system\" arguments=\"dismiss\"/></actions>" +
            $"<audio src=\"ms-winsoundevent:{sound}\"{(silent ? " silent=\"true\"" : "")}/></toast>";
        var ps = "[Windows.UI.Notifications.ToastNotificationManager, Windows.UI.Notifications, ContentType = WindowsRuntime] > $null\n" +
                 "[Windows.Data.Xml.Dom.XmlDocument, Windows.Data.Xml.Dom.XmlDocument, ContentType = WindowsRuntime] > $null\n" +
                 "$xml = New-Object Windows.Data.Xml.Dom.XmlDocument\n" +
                 $"$xml.LoadXml('{xml}')\n" +
                 $"$toast = [Windows.UI.Notifications.ToastNotification]::new($xml)\n$toast.Group = '{X(kind?.ToString() ?? "general")}'\n" +
                 $"[Windows.UI.Notifications.ToastNotificationManager]::CreateToastNotifier('{aumid}').Show($toast)";
        // Setting this variable to a file path writes the generated script there before it runs.
        if (Environment.GetEnvironmentVariable("THRONE_TOAST_DEBUG") is { Length: > 0 } dbg) File.WriteAllText(dbg, ps);
        // -EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode produces. This
        // avoids quoting the multi-line script on the command line.
        var enc = Convert.ToBase64String(Encoding.Unicode.GetBytes(ps));
        Run("powershell.exe", "-NoProfile", "-NonInteractive", "-WindowStyle", "Hidden", "-EncodedCommand", enc);
    }

    private static void Run(string exe, params string[] args)
    {
        // ArgumentList passes each argument separately, so titles with spaces or quotes need no
        // manual command-line quoting.
        var psi = new System.Diagnostics.ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        // Only the Process handle is disposed; the child keeps running and its exit is not
        // awaited.
        System.Diagnostics.Process.Start(psi)?.Dispose();
    }
}
