namespace TalnoVio.Desktop;

/// <summary>One notification in the bell inbox (notifications.json).</summary>
public sealed class AlertItem
{
    public DateTime Time { get; set; }
    public AlertKind Kind { get; set; }
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    /// <summary>A throne:// link to the tab or symbol that explains it.</summary>
    public string Link { get; set; } = "";
    public bool Read { get; set; }
}
