namespace TalnoVio.Desktop;

// One FX position held in the AI paper book: side, size, entry, stop and
// target, when and why it was opened, and where it lives.
public sealed class AiFxHolding
{
    public string Pair { get; set; } = "";
    public bool Long { get; set; }
    public double Units { get; set; }
    public double Entry { get; set; }
    public double StopLoss { get; set; }
    public double TakeProfit { get; set; }
    public DateTime Opened { get; set; }
    public string Reason { get; set; } = "";
    /// <summary>
    /// Defaults to "sim", so a holding is treated as simulated unless a venue is set.
    /// </summary>
    public string Venue { get; set; } = "sim";
    /// <summary>
    /// Empty until a trade identifier is assigned.
    /// </summary>
    public string TradeId { get; set; } = "";
}
