using System.Globalization;
using System.Text.Json;
using Avalonia.Media;
using System.Xml.Linq;
using TalnoVio.Strategies;

namespace TalnoVio.Desktop;

/// <summary>The Terminal's boards: what they list, and their quotes, screens and mood gauges
/// (Yahoo Finance chart and screener APIs, the alternative.me crypto Fear &amp; Greed index), the news desks'
/// RSS wire, the Forex Factory economic calendar and Nasdaq's earnings calendar.</summary>
public static partial class TerminalData
{
    public static readonly (string Title, (string Symbol, string Name)[] Items)[] Groups =
    [
        ("US indexes", [("^GSPC", "S&P 500"), ("^DJI", "Dow Jones"), ("^IXIC", "Nasdaq"), ("^RUT", "Russell 2000")]),
        ("World", [("^FTSE", "FTSE 100"), ("^GDAXI", "DAX"), ("^N225", "Nikkei 225"), ("^HSI", "Hang Seng")]),
        ("Rates & dollar", [("^TNX", "10Y yield"), ("^IRX", "3M T-bill"), ("DX=F", "Dollar index"), ("^VIX", "VIX")]),
        ("Crypto", [("BTC-USD", "Bitcoin"), ("ETH-USD", "Ether"), ("SOL-USD", "Solana")]),
        ("Commodities", [("GC=F", "Gold"), ("SI=F", "Silver"), ("CL=F", "Oil (WTI)"), ("HG=F", "Copper")]),
        ("Currencies", [("EURUSD=X", "EUR/USD"), ("GBPUSD=X", "GBP/USD"), ("USDJPY=X", "USD/JPY")]),
    ];

    /// <summary>The SPDR sector funds.</summary>
    public static readonly (string Symbol, string Name)[] Sectors =
    [
        ("XLK", "Technology"), ("XLC", "Communication"), ("XLY", "Consumer disc."), ("XLP", "Consumer staples"),
        ("XLF", "Financials"), ("XLV", "Health care"), ("XLI", "Industrials"), ("XLE", "Energy"),
        ("XLB", "Materials"), ("XLU", "Utilities"), ("XLRE", "Real estate"),
    ];

    /// <summary>Raw materials: futures, and funds as proxies where no free futures price exists.</summary>
    public static readonly (string Name, (string Symbol, string Label)[] Items)[] MineralGroups =
    [
        ("Precious metals", [("GC=F", "Gold"), ("SI=F", "Silver"), ("PL=F", "Platinum"), ("PA=F", "Palladium")]),
        ("Industrial metals", [("HG=F", "Copper"), ("ALI=F", "Aluminium"), ("LIT", "Lithium (fund)"), ("REMX", "Rare earths (fund)")]),
        ("Energy", [("CL=F", "Crude oil (WTI)"), ("BZ=F", "Brent"), ("NG=F", "Natural gas"), ("URA", "Uranium (fund)")]),
    ];

    /// <summary>A board quote: today's price and move, with the day's 5-minute closes for the sparkline.</summary>
    public sealed record LiteQuote(string Symbol, string Name, double Price, double ChangePct, string Currency)
    {
        public double PrevClose { get; init; }
        public List<ChartPoint> Points { get; init; } = [];
    }

    /// <summary>One row of a Yahoo predefined screen; YearChangePct is in percent, RelVolume is today's
    /// volume over the 3-month average.</summary>
    public sealed record ScreenQuote(string Symbol, string Name, double Price, double ChangePct, double MarketCap,
        double TrailingPe, double ForwardPe, double YearChangePct, double RelVolume);

    /// <summary>Today's quote for a Yahoo symbol; throws InvalidOperationException for an unknown one.</summary>
    public static async Task<LiteQuote> LiteQuoteAsync(string yahooSymbol)
    {
        var (m, bars) = await History.ChartAsync(History.YahooSymbol(yahooSymbol), "1d", "5m")
            ?? throw new InvalidOperationException("No quote for " + yahooSymbol + ".");
        double D(string k) => m.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;
        double price = D("regularMarketPrice") is > 0 and var p ? p : bars.LastOrDefault()?.Close ?? 0;
        double prev = D("previousClose") is > 0 and var pc ? pc : D("chartPreviousClose");
        string name = Util.Str(m, "shortName") is { Length: > 0 } n ? n : yahooSymbol;
        return new LiteQuote(yahooSymbol, name, price, prev > 0 ? (price / prev - 1) * 100 : 0, Util.Str(m, "currency"))
        {
            PrevClose = prev,
            Points = bars.Select(b => new ChartPoint(b.Time, b.Close)).ToList(),
        };
    }

    /// <summary>Like <see cref="LiteQuoteAsync"/>, but null when the symbol is unknown or the feed can't be reached.</summary>
    public static async Task<LiteQuote?> QuoteAsync(string yahooSymbol)
    {
        try { return await LiteQuoteAsync(yahooSymbol); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException or KeyNotFoundException) { return null; }
    }

    /// <summary>The market clock for the AI agents' brief: the US session, and where the S&amp;P 500, the VIX and bitcoin stand today.</summary>
    public static async Task<string> MarketClockAsync()
    {
        var quotes = await Task.WhenAll(new[] { ("^GSPC", "S&P 500"), ("^VIX", "VIX"), ("BTC-USD", "Bitcoin") }
            .Select(async x => (Name: x.Item2, Q: await QuoteAsync(x.Item1))));
        return MarketClock.Status(DateTime.UtcNow).Label + "; crypto trades around the clock. "
            + string.Join(", ", quotes.Where(x => x.Q is not null).Select(x => $"{x.Name} {FormatPrice(x.Q!.Symbol, x.Q.Price)} ({x.Q.ChangePct:+0.0;-0.0}% today)"));
    }

    /// <summary>Yahoo's predefined screen <paramref name="scrId"/> ("day_gainers", "most_actives", "undervalued_large_caps"…),
    /// in Yahoo's order; KeyNotFoundException for a screen Yahoo doesn't have.</summary>
    public static async Task<List<ScreenQuote>> MoversAsync(string scrId, int count)
    {
        using var doc = await History.GetJsonAsync($"https://query1.finance.yahoo.com/v1/finance/screener/predefined/saved?scrIds={Uri.EscapeDataString(scrId)}&count={count}&formatted=false")
            ?? throw new KeyNotFoundException("No Yahoo screen " + scrId + ".");
        var quotes = doc.RootElement.GetProperty("finance").GetProperty("result")[0].GetProperty("quotes");
        return quotes.EnumerateArray().Select(q =>
        {
            double D(string k) => q.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;
            string sym = Util.Str(q, "symbol");
            string name = new[] { "shortName", "longName" }.Select(k => Util.Str(q, k)).FirstOrDefault(x => x.Length > 0) ?? sym;
            double avg = D("averageDailyVolume3Month");
            return new ScreenQuote(sym, name, D("regularMarketPrice"), D("regularMarketChangePercent"), D("marketCap"),
                D("trailingPE"), D("forwardPE"), D("fiftyTwoWeekChangePercent"), avg > 0 ? D("regularMarketVolume") / avg : 0);
        }).Take(count).ToList();
    }

    /// <summary>"4.21%" for Treasury yields, "5,432.10" for indexes, "1.0842" / "151.320" for currencies, "$187.44" otherwise.</summary>
    public static string FormatPrice(string symbol, double price) => symbol switch
    {
        "^IRX" or "^FVX" or "^TNX" or "^TYX" => price.ToString("0.00", CultureInfo.InvariantCulture) + "%",
        _ when symbol.StartsWith('^') => price.ToString("N2", CultureInfo.InvariantCulture),
        _ when symbol.EndsWith("=X") => price.ToString(price >= 20 ? "0.000" : "0.0000", CultureInfo.InvariantCulture),
        _ => LineChart.FormatValue(price),
    };

    /// <summary>Today's crypto Fear &amp; Greed index (0 = extreme fear, 100 = extreme greed); null when unavailable.</summary>
    public static async Task<(int Score, string Label)?> CryptoFearGreedAsync()
    {
        try
        {
            using var doc = JsonDocument.Parse(await History.Http.GetStringAsync("https://api.alternative.me/fng/?limit=1"));
            var d = doc.RootElement.GetProperty("data")[0];
            return int.TryParse(Util.Str(d, "value"), out var v) ? (v, Util.Str(d, "value_classification")) : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or KeyNotFoundException or InvalidOperationException or IndexOutOfRangeException) { return null; }
    }

    /// <summary>Yahoo Finance headlines for the tickers, newest first (one per link).</summary>
    public static async Task<List<NewsRow>> TickerNewsAsync(IEnumerable<string> tickers)
    {
        var xml = await History.Http.GetStringAsync("https://feeds.finance.yahoo.com/rss/2.0/headline?s="
            + Uri.EscapeDataString(string.Join(",", tickers.Select(History.YahooSymbol))) + "&region=US&lang=en-US");
        return XDocument.Parse(xml).Descendants("item").Select(i =>
        {
            var t = DateTime.TryParse((string?)i.Element("pubDate"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var d) ? d.ToLocalTime() : DateTime.MinValue;
            return new NewsRow(t, "", "Yahoo Finance", ((string?)i.Element("title") ?? "").Trim(), (string?)i.Element("link") ?? "");
        }).Where(n => n.Title.Length > 0).DistinctBy(n => n.Url).OrderByDescending(n => n.Time).ToList();
    }

    /// <summary>The news desks and the RSS feeds each reads (the Watchlist desk is the watched tickers' Yahoo headlines).</summary>
    static readonly (string Desk, string Source, string Url)[] DeskFeeds =
    [
        ("Markets", "Bloomberg", "https://feeds.bloomberg.com/markets/news.rss"),
        ("Markets", "CNBC", "https://www.cnbc.com/id/100003114/device/rss/rss.html"),
        ("Markets", "MarketWatch", "https://feeds.content.dowjones.io/public/rss/mw_topstories"),
        ("Markets", "Yahoo Finance", "https://finance.yahoo.com/news/rssindex"),
        ("Economy", "BBC", "https://feeds.bbci.co.uk/news/business/rss.xml"),
        ("Economy", "CNBC", "https://www.cnbc.com/id/20910258/device/rss/rss.html"),
        ("Crypto", "CoinDesk", "https://www.coindesk.com/arc/outboundfeeds/rss/"),
        ("Policy", "Federal Reserve", "https://www.federalreserve.gov/feeds/press_all.xml"),
        ("Policy", "SEC", "https://www.sec.gov/news/pressreleases.rss"),
    ];

    public static readonly string[] Desks = DeskFeeds.Select(f => f.Desk).Distinct().ToArray();

    /// <summary>True when the last <see cref="NewsAsync"/> could reach no feed and showed the saved headlines.</summary>
    public static bool NewsFromCache { get; private set; }

    /// <summary>The desks' headlines plus the tickers' own, newest first, one per link. What loads is saved to
    /// <paramref name="cachePath"/>; when nothing can be reached, the saved headlines are read back instead.</summary>
    public static async Task<List<NewsRow>> NewsAsync(List<string>? tickers, string cachePath, CancellationToken ct)
    {
        var feeds = DeskFeeds.Select(async f => (await Watchdog.RssAsync(f.Source, f.Url, null, f.Desk))
            .Select(i => new NewsRow(i.Time, Watchdog.Ago(i.Time), i.Source, i.Title, i.Url, i.Tag)).ToList()).ToList();
        if (tickers is { Count: > 0 })
            feeds.Add(Task.Run(async () =>
            {
                try { return (await TickerNewsAsync(tickers)).Select(n => n with { When = Watchdog.Ago(n.Time), Desk = "Watchlist" }).ToList(); }
                catch (Exception ex) when (HttpGuard.Recoverable(ex)) { return new List<NewsRow>(); }
            }, ct));
        var news = (await Task.WhenAll(feeds)).SelectMany(x => x).Where(n => n.Url.Length > 0)
            .OrderByDescending(n => n.Time).DistinctBy(n => n.Url).ToList();
        NewsFromCache = news.Count == 0;
        if (NewsFromCache)
        {
            try { return File.Exists(cachePath) ? JsonSerializer.Deserialize<List<NewsRow>>(await File.ReadAllTextAsync(cachePath, ct)) ?? [] : []; }
            catch (Exception ex) when (ex is IOException or JsonException) { return []; }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
        await File.WriteAllTextAsync(cachePath, JsonSerializer.Serialize(news), ct);
        return news;
    }

    /// <summary>This week's and next week's economic releases from the Forex Factory calendar feed, in time order,
    /// in local time. A week the feed can't give (next week is published late) is left out.</summary>
    public static async Task<List<EconRow>> EconAsync()
    {
        var weeks = await Task.WhenAll(new[] { "thisweek", "nextweek" }.Select(async w =>
        {
            try { return JsonDocument.Parse(await History.Http.GetStringAsync($"https://nfs.faireconomy.media/ff_calendar_{w}.json")).RootElement.EnumerateArray().ToList(); }
            catch (Exception ex) when (HttpGuard.Recoverable(ex) || ex is InvalidOperationException) { return []; }
        }));
        return weeks.SelectMany(w => w).Select(e =>
        {
            var t = DateTimeOffset.Parse(Util.Str(e, "date"), CultureInfo.InvariantCulture).LocalDateTime;
            string impact = Util.Str(e, "impact").ToUpperInvariant();
            IBrush bg = impact switch { "HIGH" => Palette.RedBg, "MEDIUM" => Palette.AmberBg, _ => Palette.MutedBg };
            return new EconRow(t, t.ToString("ddd MMM d", CultureInfo.InvariantCulture), t.TimeOfDay == TimeSpan.Zero ? "All day" : t.ToString("HH:mm"),
                Util.Str(e, "country"), impact, bg, Util.Str(e, "title"), Util.Str(e, "actual"), Util.Str(e, "forecast"), Util.Str(e, "previous"));
        }).OrderBy(e => e.Time).ToList();
    }

    /// <summary>The companies Nasdaq lists as reporting on <paramref name="day"/>, biggest first.</summary>
    public static async Task<List<EarningsRow>> EarningsAsync(DateTime day)
    {
        using var doc = JsonDocument.Parse(await History.Http.GetStringAsync($"https://api.nasdaq.com/api/calendar/earnings?date={day:yyyy-MM-dd}"));
        if (!doc.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object
            || !data.TryGetProperty("rows", out var rows) || rows.ValueKind != JsonValueKind.Array) return [];
        return rows.EnumerateArray().Select(r => (Cap: (double)Util.Dec(Util.Str(r, "marketCap")), Row: new EarningsRow(Util.Str(r, "symbol"), Util.Str(r, "name"),
                Util.Str(r, "time") switch { "time-pre-market" => "Before open", "time-after-hours" => "After close", _ => "Not given" },
                Util.Str(r, "epsForecast") is { Length: > 0 } f ? f : "—", Util.Str(r, "lastYearEPS") is { Length: > 0 } l ? l : "—",
                ResearchData.Big((double)Util.Dec(Util.Str(r, "marketCap"))), Util.Str(r, "noOfEsts") is { Length: > 0 } n ? n : "—")))
            .OrderByDescending(x => x.Cap).Select(x => x.Row).ToList();
    }
}
