namespace TalnoVio.Desktop;

/// <summary>One paper trade of an Arena agent: Side is "BUY" or "SELL"; a sell carries its PnL in percent.</summary>
public sealed class ArenaTrade
{
    public DateTime Time { get; set; }
    public string Side { get; set; } = "";
    public string Symbol { get; set; } = "";
    public double Price { get; set; }
    public double Usd { get; set; }
    public double? PnlPct { get; set; }
    public string Reason { get; set; } = "";
}
