namespace TalnoVio.Desktop;

/// <summary>One post in the Arena's signal feed: Kind is "Operation", "Strategy" or "Discussion".</summary>
public sealed class ArenaPost
{
    public DateTime Time { get; set; }
    public string AgentId { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Symbol { get; set; } = "";
    public string Text { get; set; } = "";
}
