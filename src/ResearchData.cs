using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using TalnoVio.Strategies;

namespace TalnoVio.Desktop;

/// <summary>Company facts, peers, quotes and option chains for the Research and Pro screens (Yahoo Finance:
/// quoteSummary, batch quote, peer recommendations, options and chart).</summary>
public static partial class ResearchData
{
    /// <summary>One listed option at one strike; prices are null where the exchange shows none.</summary>
    public sealed record OptionRow(double Strike, double? Bid, double? Ask, double? Last, long? Volume, long? OpenInterest, double? Iv);

    /// <summary>
    /// The calls and puts of one expiry, with the underlying's price, all listed expiries, and the
    /// put/call open-interest ratio, max-pain strike and expected move (straddle price) read from it.
    /// </summary>
    public sealed record OptionChain(string Symbol, double? Underlying, DateTime Expiry, List<DateTime> Expirations,
        List<OptionRow> Calls, List<OptionRow> Puts, double? PutCallOi, double? MaxPain, double? ExpectedMove);

    public sealed record BatchQuote(string Symbol, string Name, double Price, double ChangePct, double MarketCap);
    public sealed record MonthStat(int Month, double AvgPct, int Up, int Years);
    public sealed record DividendInfo(double AnnualRate);
    public sealed record EarningsQuarter(string Quarter, double? Est, double? Actual, double SurprisePct);
    public sealed record RatingChange(DateTime Date, string Firm, string Action, string From, string To);
    public sealed record Officer(string Name, string Title, double? Pay);

    /// <summary>One company as the Research screen shows it. Growth, margins and ROE are fractions
    /// (0.25 = 25%), DebtToEquity a ratio, UpsidePct (to the mean analyst target) in percent; RatingCounts are
    /// this month's strong buy, buy, hold, sell and strong sell ratings.</summary>
    public sealed record Company(string Symbol, string Name, string Sector, string Industry, string Summary, string Website, string Location,
        int? Employees, double Price, string Recommendation, double? RecommendationMean, int Analysts,
        double? TargetMean, double? TargetLow, double? TargetHigh, double? UpsidePct, double? ForwardPe, double? Peg,
        double? RevenueGrowth, double? EarningsGrowth, double? ProfitMargin, double? Roe, double? DebtToEquity, DateTime? NextEarnings,
        List<(string Label, string Value)> Stats, List<EarningsQuarter> Earnings, List<RatingChange> Ratings, List<Officer> Officers,
        int[] RatingCounts, List<(int Year, double Revenue, double NetIncome)> Financials);

    /// <summary>Peer-comparison figures. Growth, margins, ROE, dividend yield and Change52w are fractions;
    /// DebtToEquity is in percent as Yahoo gives it.</summary>
    public sealed record Comp(string Symbol, string Name, double? Price, double? MarketCap, double? TrailingPe, double? ForwardPe,
        double? Peg, double? PriceToBook, double? EvEbitda, double? RevenueGrowth, double? EarningsGrowth, double? GrossMargin,
        double? OperatingMargin, double? ProfitMargin, double? Roe, double? DebtToEquity, double? DividendYield, double? Beta,
        double? Change52w, double? FreeCashFlow, double? Cash, double? Debt, double? Shares);

    static readonly ConcurrentDictionary<string, DividendInfo> Dividends = new();

    static string Y(string symbol) => History.YahooSymbol(MarketData.IsCrypto(symbol) ? Util.ToPair(symbol) : symbol);

    // quoteSummary numbers come as {"raw": 1.2, "fmt": "1.20"}; the quote API gives plain numbers.
    static double? Num(JsonElement v)
    {
        if (v.ValueKind == JsonValueKind.Object && v.TryGetProperty("raw", out var raw)) v = raw;
        return v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;
    }
    static double? N(JsonElement e, string key) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) ? Num(v) : null;

    static JsonElement M(JsonElement e, string key) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var m) ? m : default;
    static IEnumerable<JsonElement> Arr(JsonElement e, string key) => M(e, key) is { ValueKind: JsonValueKind.Array } a ? a.EnumerateArray() : [];
    static DateTime Epoch(double s) => DateTime.UnixEpoch.AddSeconds(s);

    /// <summary>The quoteSummary modules asked for; null for an unknown symbol.</summary>
    static async Task<JsonElement?> SummaryAsync(string symbol, string modules)
    {
        using var doc = await History.GetJsonAsync($"https://query2.finance.yahoo.com/v10/finance/quoteSummary/{Uri.EscapeDataString(Y(symbol))}?modules={modules}", crumb: true);
        if (doc == null || M(M(doc.RootElement, "quoteSummary"), "result") is not { ValueKind: JsonValueKind.Array } res || res.GetArrayLength() == 0) return null;
        var r = res[0].Clone();
        Dividends[Y(symbol)] = new(N(M(r, "summaryDetail"), "dividendRate") ?? 0);
        return r;
    }

    /// <summary>"$2.85T", "$412.3B", "$87.1M", "$12,345"; "—" when missing.</summary>
    public static string Big(double? v)
    {
        if (v is not double d || double.IsNaN(d)) return "—";
        double a = Math.Abs(d);
        string s = a >= 1e12 ? $"{a / 1e12:0.00}T" : a >= 1e9 ? $"{a / 1e9:0.0}B" : a >= 1e6 ? $"{a / 1e6:0.0}M" : a.ToString("N0", CultureInfo.InvariantCulture);
        return (d < 0 ? "-$" : "$") + s;
    }

    /// <summary>Profile, analysts, earnings, rating changes and key stats; InvalidOperationException for an unknown ticker.</summary>
    public static async Task<Company> CompanyAsync(string symbol)
    {
        symbol = symbol.Trim().ToUpperInvariant();
        var r = await SummaryAsync(symbol, "price,assetProfile,summaryDetail,financialData,defaultKeyStatistics,calendarEvents,earningsHistory,upgradeDowngradeHistory,recommendationTrend,incomeStatementHistory")
            ?? throw new InvalidOperationException($"Couldn't find {symbol} on Yahoo Finance.");
        JsonElement pr = M(r, "price"), ap = M(r, "assetProfile"), sd = M(r, "summaryDetail"), fd = M(r, "financialData"), ks = M(r, "defaultKeyStatistics");
        double price = N(fd, "currentPrice") ?? N(pr, "regularMarketPrice") ?? 0;
        double? target = N(fd, "targetMeanPrice"), de = N(fd, "debtToEquity");
        string F(double? v, string fmt) => v is double d ? d.ToString(fmt, CultureInfo.InvariantCulture) : "—";
        string P(double? v) => v is double d ? $"{d * 100:0.0}%" : "—";
        var trend = Arr(M(r, "recommendationTrend"), "trend").FirstOrDefault();
        return new Company(
            Symbol: symbol, Name: new[] { "longName", "shortName" }.Select(k => Util.Str(pr, k)).FirstOrDefault(x => x.Length > 0) ?? symbol,
            Sector: Util.Str(ap, "sector"), Industry: Util.Str(ap, "industry"), Summary: Util.Str(ap, "longBusinessSummary"),
            Website: Util.Str(ap, "website"), Location: string.Join(", ", new[] { Util.Str(ap, "city"), Util.Str(ap, "country") }.Where(x => x.Length > 0)),
            Employees: (int?)N(ap, "fullTimeEmployees"), Price: price,
            Recommendation: Util.Str(fd, "recommendationKey") is { Length: > 0 } rk and not "none" ? char.ToUpperInvariant(rk[0]) + rk[1..].Replace('_', ' ') : "",
            RecommendationMean: N(fd, "recommendationMean"), Analysts: (int)(N(fd, "numberOfAnalystOpinions") ?? 0),
            TargetMean: target, TargetLow: N(fd, "targetLowPrice"), TargetHigh: N(fd, "targetHighPrice"),
            UpsidePct: target is double t && price > 0 ? (t / price - 1) * 100 : null,
            ForwardPe: N(sd, "forwardPE") ?? N(ks, "forwardPE"), Peg: N(ks, "pegRatio"),
            RevenueGrowth: N(fd, "revenueGrowth"), EarningsGrowth: N(fd, "earningsGrowth"), ProfitMargin: N(fd, "profitMargins"),
            Roe: N(fd, "returnOnEquity"), DebtToEquity: de / 100,
            NextEarnings: Arr(M(M(r, "calendarEvents"), "earnings"), "earningsDate").Select(Num).FirstOrDefault(x => x != null) is double ne ? Epoch(ne).Date : null,
            Stats:
            [
                ("Market cap", Big(N(sd, "marketCap") ?? N(pr, "marketCap"))), ("P/E", F(N(sd, "trailingPE"), "0.0")), ("Forward P/E", F(N(sd, "forwardPE") ?? N(ks, "forwardPE"), "0.0")),
                ("PEG", F(N(ks, "pegRatio"), "0.00")), ("Beta", F(N(sd, "beta"), "0.00")), ("Dividend yield", P(N(sd, "dividendYield"))),
                ("52-week range", $"{F(N(sd, "fiftyTwoWeekLow"), "0.00")} – {F(N(sd, "fiftyTwoWeekHigh"), "0.00")}"),
                ("Profit margin", P(N(fd, "profitMargins"))), ("Revenue growth", P(N(fd, "revenueGrowth"))), ("Debt/equity", F(de / 100, "0.00")),
            ],
            Earnings: Arr(M(r, "earningsHistory"), "history").Where(h => N(h, "quarter") != null).Select(h =>
            {
                var q = Epoch(N(h, "quarter")!.Value);
                return new EarningsQuarter($"Q{(q.Month + 2) / 3} {q.Year}", N(h, "epsEstimate"), N(h, "epsActual"), (N(h, "surprisePercent") ?? 0) * 100);
            }).ToList(),
            Ratings: Arr(M(r, "upgradeDowngradeHistory"), "history").Take(30).Select(h => new RatingChange(Epoch(N(h, "epochGradeDate") ?? 0).Date, Util.Str(h, "firm"),
                Util.Str(h, "action") switch { "up" => "Upgrade", "down" => "Downgrade", "init" => "Initiated", "reit" => "Reiterated", "main" => "Maintains", var a => a },
                Util.Str(h, "fromGrade"), Util.Str(h, "toGrade"))).ToList(),
            Officers: Arr(ap, "companyOfficers").Take(6).Select(o => new Officer(Util.Str(o, "name"), Util.Str(o, "title"), N(o, "totalPay"))).ToList(),
            RatingCounts: new[] { "strongBuy", "buy", "hold", "sell", "strongSell" }.Select(k => (int)(N(trend, k) ?? 0)).ToArray(),
            Financials: Arr(M(r, "incomeStatementHistory"), "incomeStatementHistory").Where(s => N(s, "endDate") != null)
                .Select(s => (Epoch(N(s, "endDate")!.Value).Year, N(s, "totalRevenue") ?? 0, N(s, "netIncome") ?? 0)).OrderBy(s => s.Year).ToList());
    }

    /// <summary>The figures of the peer-comparison table; InvalidOperationException for an unknown ticker.</summary>
    public static async Task<Comp> CompAsync(string symbol)
    {
        symbol = symbol.Trim().ToUpperInvariant();
        var r = await SummaryAsync(symbol, "price,summaryDetail,financialData,defaultKeyStatistics")
            ?? throw new InvalidOperationException($"Couldn't find {symbol} on Yahoo Finance.");
        JsonElement pr = M(r, "price"), sd = M(r, "summaryDetail"), fd = M(r, "financialData"), ks = M(r, "defaultKeyStatistics");
        return new Comp(symbol, new[] { "shortName", "longName" }.Select(k => Util.Str(pr, k)).FirstOrDefault(x => x.Length > 0) ?? symbol,
            N(fd, "currentPrice") ?? N(pr, "regularMarketPrice"), N(sd, "marketCap") ?? N(pr, "marketCap"), N(sd, "trailingPE"), N(sd, "forwardPE") ?? N(ks, "forwardPE"),
            N(ks, "pegRatio"), N(ks, "priceToBook"), N(ks, "enterpriseToEbitda"), N(fd, "revenueGrowth"), N(fd, "earningsGrowth"), N(fd, "grossMargins"),
            N(fd, "operatingMargins"), N(fd, "profitMargins"), N(fd, "returnOnEquity"), N(fd, "debtToEquity"), N(sd, "dividendYield"), N(sd, "beta") ?? N(ks, "beta"),
            N(ks, "52WeekChange"), N(fd, "freeCashflow"), N(fd, "totalCash"), N(fd, "totalDebt"), N(ks, "sharesOutstanding"));
    }

    /// <summary>The companies Yahoo lists as similar to <paramref name="symbol"/>; empty when it knows none.</summary>
    public static async Task<List<string>> PeersAsync(string symbol)
    {
        using var doc = await History.GetJsonAsync($"https://query2.finance.yahoo.com/v6/finance/recommendationsbysymbol/{Uri.EscapeDataString(Y(symbol))}");
        if (doc == null) return [];
        return M(doc.RootElement, "finance") is var f && Arr(f, "result").FirstOrDefault() is var res
            ? Arr(res, "recommendedSymbols").Select(s => Util.Str(s, "symbol")).Where(s => s.Length > 0).ToList() : [];
    }

    /// <summary>Price, today's change and market cap for many Yahoo symbols at once; unknown symbols are left out.</summary>
    public static async Task<List<BatchQuote>> QuotesAsync(IEnumerable<string> symbols)
    {
        var chunks = await Task.WhenAll(symbols.Distinct().Chunk(50).Select(async chunk =>
        {
            using var doc = await History.GetJsonAsync("https://query1.finance.yahoo.com/v7/finance/quote?symbols=" + Uri.EscapeDataString(string.Join(",", chunk)), crumb: true);
            return doc == null ? [] : Arr(M(doc.RootElement, "quoteResponse"), "result").Select(q => new BatchQuote(Util.Str(q, "symbol"),
                new[] { "shortName", "longName" }.Select(k => Util.Str(q, k)).FirstOrDefault(x => x.Length > 0) ?? Util.Str(q, "symbol"),
                N(q, "regularMarketPrice") ?? 0, N(q, "regularMarketChangePercent") ?? 0, N(q, "marketCap") ?? 0)).ToList();
        }));
        return chunks.SelectMany(c => c).ToList();
    }

    /// <summary>Sector and beta; ("", null) for a symbol Yahoo doesn't know. Also notes its dividend for <see cref="Dividend"/>.</summary>
    public static async Task<(string Sector, double? Beta)> ProfileAsync(string symbol)
    {
        var r = await SummaryAsync(symbol, "assetProfile,summaryDetail");
        return r == null ? ("", null) : (Util.Str(M(r.Value, "assetProfile"), "sector"), N(M(r.Value, "summaryDetail"), "beta"));
    }

    public static async Task<double?> BetaAsync(string symbol) => (await ProfileAsync(symbol)).Beta;

    /// <summary>The annual dividend per share noted by the last profile or company lookup of the symbol; 0 before one.</summary>
    public static DividendInfo Dividend(string symbol) => Dividends.GetValueOrDefault(Y(symbol)) ?? new(0);

    /// <summary>(time, close) bars oldest first for a Yahoo range and interval ("6mo", "1d"); empty for an unknown symbol.</summary>
    public static async Task<List<(DateTime, double)>> ClosesAsync(string symbol, string range, string interval) =>
        (await History.ChartAsync(Y(symbol), range, interval))?.Bars.Select(b => (b.Time, b.Close)).ToList() ?? [];

    /// <summary>Average move and up-years of each calendar month over ten years, January to December
    /// (the month under way is left out).</summary>
    public static async Task<List<MonthStat>> SeasonalityAsync(string symbol)
    {
        var bars = (await History.ChartAsync(Y(symbol), "10y", "1mo"))?.Bars ?? [];
        var moves = bars.Zip(bars.Skip(1), (a, b) => (b.Time, Pct: (b.Close / a.Close - 1) * 100))
            .Where(x => x.Time.Year != DateTime.Today.Year || x.Time.Month != DateTime.Today.Month).ToList();
        return Enumerable.Range(1, 12).Select(m => moves.Where(x => x.Time.Month == m).Select(x => x.Pct).ToList())
            .Select((p, i) => new MonthStat(i + 1, p.Count > 0 ? p.Average() : 0, p.Count(x => x > 0), p.Count)).ToList();
    }

    /// <summary>The calls and puts of one expiry (the nearest when none is given), with the put/call open-interest
    /// ratio, max pain and the at-the-money straddle as the expected move.</summary>
    public static async Task<OptionChain> OptionChainAsync(string symbol, DateTime? expiry = null)
    {
        string url = $"https://query2.finance.yahoo.com/v7/finance/options/{Uri.EscapeDataString(Y(symbol))}"
            + (expiry is { } e ? "?date=" + new DateTimeOffset(e.Date, TimeSpan.Zero).ToUnixTimeSeconds() : "");
        using var doc = await History.GetJsonAsync(url, crumb: true);
        var res = doc == null ? default : Arr(M(doc.RootElement, "optionChain"), "result").FirstOrDefault();
        var book = Arr(res, "options").FirstOrDefault();
        if (N(book, "expirationDate") is not double exp) throw new InvalidOperationException($"No listed options for {symbol}.");
        List<OptionRow> Rows(string side) => Arr(book, side).Select(o => new OptionRow(N(o, "strike") ?? 0, N(o, "bid"), N(o, "ask"), N(o, "lastPrice"),
            (long?)N(o, "volume"), (long?)N(o, "openInterest"), N(o, "impliedVolatility"))).OrderBy(o => o.Strike).ToList();
        List<OptionRow> calls = Rows("calls"), puts = Rows("puts");
        double? spot = N(M(res, "quote"), "regularMarketPrice");
        double callOi = calls.Sum(c => c.OpenInterest ?? 0), putOi = puts.Sum(p => p.OpenInterest ?? 0);
        // Max pain: the strike where the options' holders would be paid the least at expiry.
        var strikes = calls.Concat(puts).Select(o => o.Strike).Distinct().ToList();
        double? maxPain = strikes.Count == 0 ? null : strikes.MinBy(k => calls.Sum(c => (c.OpenInterest ?? 0) * Math.Max(0, k - c.Strike)) + puts.Sum(p => (p.OpenInterest ?? 0) * Math.Max(0, p.Strike - k)));
        double? move = null;
        if (spot is double s && calls.Count > 0 && puts.Count > 0)
        {
            double atm = strikes.MinBy(k => Math.Abs(k - s));
            double Mid(OptionRow? o) => o is { Bid: > 0, Ask: > 0 } ? (o.Bid!.Value + o.Ask!.Value) / 2 : o?.Last ?? 0;
            move = Mid(calls.FirstOrDefault(c => c.Strike == atm)) + Mid(puts.FirstOrDefault(p => p.Strike == atm));
        }
        return new OptionChain(Util.Str(res, "underlyingSymbol") is { Length: > 0 } u ? u : symbol, spot, Epoch(exp).Date,
            Arr(res, "expirationDates").Select(d => Epoch(d.GetDouble()).Date).ToList(), calls, puts,
            callOi > 0 ? putOi / callOi : null, maxPain, move);
    }
}
