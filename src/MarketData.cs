using System.Text.Json;
using TalnoVio.Strategies;

namespace TalnoVio.Desktop;

/// <summary>Quotes and charts for the screens: Yahoo Finance's chart API, or Alpaca market-data bars
/// when the caller hands in an Alpaca client that has keys.</summary>
public static class MarketData
{
    // chart range → (Yahoo range, Yahoo interval, Alpaca timeframe, days back for Alpaca)
    static readonly Dictionary<string, (string Range, string Interval, string Tf, int Days)> Ranges = new()
    {
        ["1D"] = ("1d", "5m", "5Min", 1), ["1W"] = ("5d", "15m", "1Hour", 7), ["1M"] = ("1mo", "1h", "1Hour", 31),
        ["3M"] = ("3mo", "1d", "1Day", 92), ["1Y"] = ("1y", "1d", "1Day", 366), ["5Y"] = ("5y", "1wk", "1Day", 1830),
    };

    /// <summary>"BTC/USD", "ETH-USD" and "SOLUSD" are crypto; no stock ticker has six letters.</summary>
    public static bool IsCrypto(string symbol)
    {
        var s = symbol.Trim().ToUpperInvariant();
        return s.Contains('/') || s.EndsWith("-USD") || (s.Length >= 6 && s.EndsWith("USD") && s.All(char.IsLetter));
    }

    /// <summary>Alpaca's spelling: " btc-usd" → "BTC/USD", "brk-b" → "BRK.B"; "^VIX", "GC=F", "EURUSD=X" stay.</summary>
    public static string Normalize(string symbol)
    {
        var s = symbol.Trim().ToUpperInvariant();
        if (s.Length == 0) return "";
        if (IsCrypto(s)) return Util.ToPair(s);
        return Util.IsTicker(s.Replace('-', '.')) ? s.Replace('-', '.') : s;
    }

    /// <summary>Latest price, day figures and the chart points of <paramref name="range"/> (1D, 1W, 1M, 3M, 1Y, 5Y).
    /// An unknown symbol throws InvalidOperationException, a network failure HttpRequestException.</summary>
    public static async Task<Quote> GetAsync(string symbol, string range, AlpacaClient? alpaca = null)
    {
        var r = Ranges.GetValueOrDefault(range, Ranges["1D"]);
        if (alpaca is { HasKeys: true }) return await FromAlpacaAsync(symbol, r.Tf, r.Days, alpaca);
        var (m, bars) = await History.ChartAsync(History.YahooSymbol(symbol), r.Range, r.Interval)
            ?? throw new InvalidOperationException("No data for " + symbol + ".");
        double D(string k) => m.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;
        string S(params string[] keys) => keys.Select(k => Util.Str(m, k)).FirstOrDefault(x => x.Length > 0) ?? "";
        return new Quote
        {
            Symbol = symbol, Name = S("longName", "shortName", "symbol"), Exchange = S("fullExchangeName", "exchangeName"), IsCrypto = IsCrypto(symbol),
            Price = D("regularMarketPrice") is > 0 and var p ? p : bars.LastOrDefault()?.Close ?? 0,
            // previousClose comes with the 1-day range; chartPreviousClose is the close before the first bar.
            PrevClose = D("previousClose") is > 0 and var pc ? pc : D("chartPreviousClose"),
            DayHigh = D("regularMarketDayHigh"), DayLow = D("regularMarketDayLow"), Volume = D("regularMarketVolume"),
            High52 = D("fiftyTwoWeekHigh"), Low52 = D("fiftyTwoWeekLow"),
            Points = bars.Select(Point).ToList(),
        };
    }

    static ChartPoint Point(Candle c) => new(c.Time, c.Close, c.Open, c.High, c.Low, c.Volume);

    static async Task<Quote> FromAlpacaAsync(string symbol, string tf, int days, AlpacaClient alpaca)
    {
        // A year of daily bars gives the day figures and the 52-week range; the 1Y chart reuses it.
        var daily = await alpaca.GetBarsAsync(symbol, "1Day", DateTime.UtcNow.AddDays(-366));
        var bars = tf == "1Day" && days == 366 ? daily : await alpaca.GetBarsAsync(symbol, tf, DateTime.UtcNow.AddDays(-days));
        if (daily.Count == 0 && bars.Count == 0) throw new InvalidOperationException("No data for " + symbol + ".");
        var day = daily.LastOrDefault();
        return new Quote
        {
            Symbol = symbol, Name = symbol, IsCrypto = IsCrypto(symbol),
            Price = bars.Count > 0 ? bars[^1].Close : day!.Close, PrevClose = daily.Count >= 2 ? daily[^2].Close : 0,
            DayHigh = day?.High ?? 0, DayLow = day?.Low ?? 0, Volume = day?.Volume ?? 0,
            High52 = daily.Count > 0 ? daily.Max(b => b.High) : 0, Low52 = daily.Count > 0 ? daily.Min(b => b.Low) : 0,
            Points = bars.Select(Point).ToList(),
        };
    }

    /// <summary>Monthly bars for two years, oldest first; empty for an unknown symbol.</summary>
    public static async Task<List<Candle>> MonthlyAsync(string symbol) =>
        (await History.ChartAsync(History.YahooSymbol(symbol), "2y", "1mo"))?.Bars ?? [];

    static string RangeFor(int days) => days <= 365 ? "1y" : days <= 730 ? "2y" : days <= 1826 ? "5y" : days <= 3652 ? "10y" : "max";

    /// <summary>Growth of one dollar put into <paramref name="symbol"/> <paramref name="days"/> days ago, day by day.</summary>
    public static async Task<List<HistoryBar>> GetHistoryAsync(string symbol, int days)
    {
        var from = DateTime.Today.AddDays(-days);
        var bars = (await History.DailyAsync(symbol, RangeFor(days))).Where(b => b.Time.Date >= from).ToList();
        return bars.Select(b => new HistoryBar(b.Time.Date, (decimal)(b.Close / bars[0].Close))).ToList();
    }

    /// <summary>Growth of one dollar split evenly over <paramref name="tickers"/>; each member is rebased on
    /// its own first day and holds its last close on days it has none.</summary>
    public static async Task<List<HistoryBar>> GetPlaylistHistoryAsync(IEnumerable<string> tickers, int days)
    {
        var series = (await Task.WhenAll(tickers.Distinct().Select(t => GetHistoryAsync(t, days))))
            .Where(s => s.Count > 0).Select(s => s.ToDictionary(b => b.Time, b => b.Equity)).ToList();
        var last = series.Select(_ => 1m).ToArray();
        return series.SelectMany(s => s.Keys).Distinct().Order().Select(d =>
        {
            for (int i = 0; i < series.Count; i++)
                if (series[i].TryGetValue(d, out var e)) last[i] = e;
            return new HistoryBar(d, last.Average());
        }).ToList();
    }

    /// <summary>Profit or loss per dollar put into <paramref name="symbol"/> at <paramref name="since"/>, or
    /// <paramref name="ago"/> ("5 years ago"), held to the latest close; null without prices that far back.</summary>
    public static async Task<decimal?> GetPnlAsync(string symbol, DateTimeOffset? since, string? ago)
    {
        int years = int.TryParse((ago ?? "").Split(' ')[0], out var y) ? y : 1;
        var from = since?.Date ?? DateTime.Today.AddYears(-years);
        var bars = await History.DailyAsync(symbol, RangeFor((int)(DateTime.Today - from).TotalDays + 7));
        var first = bars.FirstOrDefault(b => b.Time.Date >= from);
        // A first bar more than a week after the start date means the symbol didn't trade then.
        if (first == null || first.Time.Date > from.AddDays(7) || first.Close <= 0) return null;
        return (decimal)(bars[^1].Close / first.Close - 1);
    }
}
