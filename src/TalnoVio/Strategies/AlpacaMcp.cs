namespace TalnoVio.Strategies;

/// <summary>
/// Long daily histories for the scanner: Alpaca's daily bars where Alpaca serves them (crypto always,
/// stocks with ALPACA_KEY_ID / ALPACA_SECRET_KEY set), and Yahoo's daily history (History) for the
/// years before them or for the whole span. Each candle's Provider names its source.
/// </summary>
public static class AlpacaMcp
{
    public static async Task<List<Candle>> GetBarsFullAsync(string symbol, int daysBack = 2000, CancellationToken ct = default)
    {
        var start = DateTime.UtcNow.Date.AddDays(-daysBack);
        var alpaca = new AlpacaClient(new AlpacaConfig(), live: false, dryRun: true);
        var bars = alpaca.HasKeys || symbol.Contains('/') ? await alpaca.GetBarsAsync(symbol, "1Day", start, ct) : new List<Candle>();
        // Alpaca's history covers the whole span: nothing older is needed.
        if (bars.Count > 0 && bars[0].Time <= start.AddDays(7)) return bars;
        var first = bars.Count > 0 ? bars[0].Time.Date : DateTime.MaxValue;
        var range = daysBack > 3650 ? "max" : daysBack > 1825 ? "10y" : daysBack > 730 ? "5y" : daysBack > 365 ? "2y" : "1y";
        var older = (await History.DailyAsync(symbol, range, ct))
            .Where(c => c.Time >= start && c.Time.Date < first).Select(c => c with { Provider = "Yahoo" });
        return older.Concat(bars).ToList();
    }
}
