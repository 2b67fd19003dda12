/*
 * The shape that PredictionData gives both sources, one event with its outcomes ranked by
 * probability.
 */
namespace TalnoVio.Desktop;

/// <summary>
/// Only Kalshi outcomes set Ticker; Polymarket's leave it null.
/// </summary>
public sealed record Outcome(string Name, double Prob, string? Ticker = null);

public sealed class PredictionEvent
{
    public string Source { get; init; } = "";   // Kalshi | Polymarket
    public string Title { get; init; } = "";
    public string Category { get; init; } = "Other";
    public List<Outcome> Outcomes { get; init; } = new();
    public double Volume24 { get; init; }      // what each source counts as its unit
    public string VolumeLabel { get; init; } = "";
    public DateTime? Closes { get; init; }
    public string Url { get; init; } = "";
}
