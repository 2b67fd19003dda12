namespace TalnoVio.Desktop;

/// <summary>One open position in an Arena agent's paper account (arena.json).</summary>
public sealed class ArenaPos
{
    public string Symbol { get; set; } = "";
    public double Qty { get; set; }
    public double AvgPrice { get; set; }
    public DateTime Opened { get; set; }
    public string Reason { get; set; } = "";
}
