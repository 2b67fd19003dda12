namespace TalnoVio.Desktop;

/// <summary>One reading on a chart. Value is what the line is drawn from (an equity, or
/// a percent). Open/High/Low/Volume are there when it's a price bar, so the chart can
/// light up green or red to match the market rather than showing one flat colour.</summary>
/// <param name="Time">Timestamp of this point.</param>
/// <param name="Value">Value the line is drawn from.</param>
/// <param name="Open">Open price for OHLC bars, 0 if not provided.</param>
/// <param name="High">High price for OHLC bars, 0 if not provided.</param>
/// <param name="Low">Low price for OHLC bars, 0 if not provided.</param>
/// <param name="Volume">Bar volume, 0 if not provided.</param>
public readonly record struct ChartPoint(DateTime Time, double Value, double Open = 0, double High = 0, double Low = 0, double Volume = 0)
{
    /// <summary>
    /// Open, High and Low all default to 0, so a point counts as a price bar only when all three
    /// are positive.
    /// </summary>
    public bool HasOhlc => Open > 0 && High > 0 && Low > 0;
}
