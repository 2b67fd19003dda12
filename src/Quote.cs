/*
 * One symbol's price snapshot and day and 52-week ranges, with the chart points drawn for it.
 */
namespace TalnoVio.Desktop;

public sealed class Quote
{
    public string Symbol { get; init; } = "";
    public string Name { get; init; } = "";
    public string Exchange { get; init; } = "";
    public bool IsCrypto { get; init; }
    public double Price { get; init; }
    public double PrevClose { get; init; }
    public double ChangePct
    {
        get
        {
            // Price 105 against PrevClose 100 gives 5.0; a PrevClose of 0 or less gives 0 instead
            // of dividing by it.
            return PrevClose > 0 ? (Price - PrevClose) / PrevClose * 100.0 : 0.0;
        }
    }

    public double DayHigh { get; init; }
    public double DayLow { get; init; }
    public double Volume { get; init; }
    public double High52 { get; init; }
    public double Low52 { get; init; }
    public List<ChartPoint> Points { get; init; } = new List<ChartPoint>();
}
