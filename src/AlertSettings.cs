namespace TalnoVio.Desktop;

/// <summary>Which kinds of notification are recorded, sound, and the quiet window (alert-settings.json).</summary>
public sealed class AlertSettings
{
    /// <summary>Kind name → on/off; a kind not listed is on.</summary>
    public Dictionary<string, bool> Enabled { get; set; } = new();
    public bool Sound { get; set; } = true;
    public bool QuietHours { get; set; }
    public string QuietFrom { get; set; } = "22:00";
    public string QuietTo { get; set; } = "07:00";
    /// <summary>Trades still show an OS notification during quiet hours.</summary>
    public bool TradesIgnoreQuiet { get; set; } = true;

    public bool IsOn(AlertKind kind) => !Enabled.TryGetValue(kind.ToString(), out var on) || on;
}
