// Stands in for Yahoo Finance: query1/query2.finance.yahoo.com (v8 chart, v7 quote, v1 predefined
// screeners, v10 quoteSummary (with holders and insider transactions), v6 peer recommendations, v7 options, v1 search (news), and the session cookie from
// fc.yahoo.com with its crumb from v1/test/getcrumb, which quote, quoteSummary and options require),
// plus the per-ticker headline RSS of feeds.finance.yahoo.com. Prices are generated (Prices.cs);
// company facts for a few tickers come from stubs/data/yahoo/companies.json.
using System.Globalization;
using System.Security;
using System.Text;
using System.Text.Json.Nodes;

namespace WebStandIn.Routes;

public static class Yahoo
{
    /// <summary>
    /// One fixed crumb goes to any request with an A3 cookie, whatever that cookie's value; Yahoo
    /// ties each crumb to its own session cookie.
    /// </summary>
    const string Crumb = "Xq4uD7k2bLm";

    public static void Register(Router r)
    {
        r.Add("fc.yahoo.com", "GET", "/.*", (_, _) => new Response(404, "text/html; charset=utf-8", "<html><body>Not found</body></html>"u8.ToArray(),
            new() { ["Set-Cookie"] = "A3=d=AQABBKx7stand_in&S=AQAAAstand; Max-Age=31557600; Domain=.yahoo.com; Path=/; SameSite=None; Secure; HttpOnly" }));
        foreach (var host in new[] { "query1.finance.yahoo.com", "query2.finance.yahoo.com" })
        {
            r.Add(host, "GET", "/v1/test/getcrumb", (q, _) => q.Header("Cookie")?.Contains("A3=") == true ? Response.Text(Crumb) : Response.Text("Unauthorized", status: 401));
            r.Add(host, "GET", "/v8/finance/chart/([^/]+)", (q, m) => Chart(q, m.Groups[1].Value));
            r.Add(host, "GET", "/v7/finance/quote", (q, _) => Guard(q) ?? Quote(q));
            r.Add(host, "GET", "/v1/finance/screener/predefined/saved", (q, _) => Screener(q));
            r.Add(host, "GET", "/v10/finance/quoteSummary/([^/]+)", (q, m) => Guard(q) ?? Summary(q, m.Groups[1].Value));
            r.Add(host, "GET", "/v6/finance/recommendationsbysymbol/([^/]+)", (_, m) => Peers(m.Groups[1].Value));
            r.Add(host, "GET", "/v7/finance/options/([^/]+)", (q, m) => Guard(q) ?? Options(q, m.Groups[1].Value));
            r.Add(host, "GET", "/v1/finance/search", (q, _) => Search(q));
        }
        r.Add("feeds.finance.yahoo.com", "GET", "/rss/2.0/headline", (q, _) => Headlines(q));
    }

    static Response Error(string root, string code, string description, int status) =>
        Response.Json(new JsonObject { [root] = new JsonObject { ["result"] = null, ["error"] = new JsonObject { ["code"] = code, ["description"] = description } } }, status);

    /// <summary>The crumb-protected endpoints answer 401 without the crumb of the session.</summary>
    static Response? Guard(Request q) => q.Q("crumb") == Crumb ? null : Error("finance", "Unauthorized", "Invalid Crumb", 401);

    static long Epoch(DateTime utc) => new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)).ToUnixTimeSeconds();
    static double R(double v) => Math.Round(v, Math.Abs(v) >= 10 ? 4 : 6);
    static JsonObject Raw(double? v, string fmt = "0.00") => v is double d
        ? new JsonObject { ["raw"] = R(d), ["fmt"] = d.ToString(fmt, CultureInfo.InvariantCulture) } : new JsonObject();
    static string FullExchange(string x) => x switch
    {
        "NMS" => "NasdaqGS", "NGM" => "NasdaqGM", "NYQ" => "NYSE", "PCX" => "NYSEArca", "SNP" => "SNP", "DJI" => "DJI", "NIM" => "Nasdaq GIDS",
        "WCB" => "Cboe Indices", "CCC" => "CCC", "CCY" => "CCY", "CMX" => "COMEX", "NYM" => "NY Mercantile", "NYB" => "ICE Futures",
        "NAS" => "Nasdaq", "FGI" => "FTSE Index", "GER" => "XETRA", "OSA" => "Osaka", "HKG" => "HKSE", _ => x,
    };

    // ---- v8 chart
    static Response Chart(Request q, string symbol)
    {
        if (Prices.Find(symbol) is not { } i) return Error("chart", "Not Found", "No data found, symbol may be delisted", 404);
        string range = q.Q("range", "1mo"), interval = q.Q("interval", "1d");
        if (Prices.Chart(i, range, interval) is not var (bars, prev, s))
            return Error("chart", "Unprocessable Entity", $"Invalid input - range {range} or interval {interval}", 422);
        // The timezone is always EST for instruments that don't trade all day, even on foreign
        // exchanges or in summer; Yahoo gives the exchange's current abbreviation.
        var meta = new JsonObject
        {
            ["currency"] = i.Currency, ["symbol"] = i.Symbol, ["exchangeName"] = i.Exchange, ["fullExchangeName"] = FullExchange(i.Exchange),
            ["instrumentType"] = i.Type, ["firstTradeDate"] = Epoch(new DateTime(i.Since, 1, 2)), ["regularMarketTime"] = Epoch(DateTime.UtcNow),
            ["hasPrePostMarketData"] = false, ["gmtoffset"] = Prices.GmtOffset(i), ["timezone"] = i.AllDay ? "UTC" : "EST",
            ["exchangeTimezoneName"] = i.Zone.Id, ["regularMarketPrice"] = R(s.Price),
            ["fiftyTwoWeekHigh"] = R(s.High52), ["fiftyTwoWeekLow"] = R(s.Low52), ["regularMarketDayHigh"] = R(s.Day.High),
            ["regularMarketDayLow"] = R(s.Day.Low), ["regularMarketVolume"] = s.Day.Volume, ["longName"] = i.Name, ["shortName"] = i.Name,
            ["chartPreviousClose"] = R(prev), ["priceHint"] = 2, ["dataGranularity"] = interval, ["range"] = range,
        };
        if (range == "1d") meta["previousClose"] = R(prev);
        var quote = new JsonObject
        {
            ["open"] = new JsonArray(bars.Select(b => (JsonNode)R(b.Open)).ToArray()), ["high"] = new JsonArray(bars.Select(b => (JsonNode)R(b.High)).ToArray()),
            ["low"] = new JsonArray(bars.Select(b => (JsonNode)R(b.Low)).ToArray()), ["close"] = new JsonArray(bars.Select(b => (JsonNode)R(b.Close)).ToArray()),
            ["volume"] = new JsonArray(bars.Select(b => (JsonNode)b.Volume).ToArray()),
        };
        // The indicators hold only quote here; Yahoo also sends an adjclose series for daily and
        // longer bars.
        var result = new JsonObject
        {
            ["meta"] = meta, ["timestamp"] = new JsonArray(bars.Select(b => (JsonNode)Epoch(b.Utc)).ToArray()),
            ["indicators"] = new JsonObject { ["quote"] = new JsonArray(quote) },
        };
        return Response.Json(new JsonObject { ["chart"] = new JsonObject { ["result"] = new JsonArray(result), ["error"] = null } });
    }

    // ---- v7 quote and the screeners' rows
    static JsonObject QuoteRow(Snap s)
    {
        var i = s.I;
        var o = new JsonObject
        {
            ["language"] = "en-US", ["region"] = "US", ["quoteType"] = i.Type, ["currency"] = i.Currency, ["exchange"] = i.Exchange,
            ["fullExchangeName"] = FullExchange(i.Exchange), ["shortName"] = i.Name, ["longName"] = i.Name, ["symbol"] = i.Symbol,
            ["regularMarketPrice"] = R(s.Price), ["regularMarketChange"] = R(s.Price - s.PrevClose), ["regularMarketChangePercent"] = R(s.ChangePct),
            ["regularMarketPreviousClose"] = R(s.PrevClose), ["regularMarketOpen"] = R(s.Day.Open), ["regularMarketDayHigh"] = R(s.Day.High),
            ["regularMarketDayLow"] = R(s.Day.Low), ["regularMarketVolume"] = s.Day.Volume, ["averageDailyVolume3Month"] = Math.Round(s.AvgVolume3M),
            ["fiftyTwoWeekHigh"] = R(s.High52), ["fiftyTwoWeekLow"] = R(s.Low52), ["fiftyTwoWeekChangePercent"] = R(s.Change52wPct),
            ["regularMarketTime"] = Epoch(DateTime.UtcNow),
        };
        if (i.MarketCapB > 0) o["marketCap"] = Math.Round(i.MarketCapB * 1e9 * (i.Type == "EQUITY" ? s.Price / i.Price : 1));
        if (i.Pe is double pe) o["trailingPE"] = R(pe * s.Price / i.Price);
        if (i.Fpe is double fpe) o["forwardPE"] = R(fpe * s.Price / i.Price);
        if (i.Div is double div) { o["dividendRate"] = div; o["dividendYield"] = R(div / s.Price * 100); }
        return o;
    }

    static Response Quote(Request q)
    {
        var rows = q.Q("symbols").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(Prices.Find).OfType<Inst>().DistinctBy(i => i.Symbol).Select(i => (JsonNode)QuoteRow(Prices.Snapshot(i))).ToArray();
        return Response.Json(new JsonObject { ["quoteResponse"] = new JsonObject { ["result"] = new JsonArray(rows), ["error"] = null } });
    }

    // id → (title, which instruments, order); every screen is cut to the count asked for.
    static readonly Dictionary<string, (string Title, Func<Snap, bool> Keep, Func<Snap, double> Order)> Screens = new()
    {
        ["day_gainers"] = ("Day Gainers", s => IsEquity(s) && s.ChangePct > 0, s => -s.ChangePct),
        ["day_losers"] = ("Day Losers", s => IsEquity(s) && s.ChangePct < 0, s => s.ChangePct),
        ["most_actives"] = ("Most Actives", IsEquity, s => -s.Day.Volume * s.Price),
        ["undervalued_growth_stocks"] = ("Undervalued Growth Stocks", s => IsEquity(s) && s.I.Fpe is > 0 and < 25 && s.I.Fpe < s.I.Pe, s => s.I.Fpe ?? 0),
        ["growth_technology_stocks"] = ("Growth Technology Stocks", s => IsEquity(s) && s.I.Sector == "Technology", s => -s.Change52wPct),
        ["undervalued_large_caps"] = ("Undervalued Large Caps", s => IsEquity(s) && s.I.MarketCapB >= 100 && s.I.Pe is > 0 and < 20, s => s.I.Pe ?? 0),
        ["aggressive_small_caps"] = ("Aggressive Small Caps", s => IsEquity(s) && s.I.MarketCapB < 60, s => -s.Change52wPct),
        ["small_cap_gainers"] = ("Small Cap Gainers", s => IsEquity(s) && s.I.MarketCapB < 60 && s.ChangePct > 0, s => -s.ChangePct),
        ["most_shorted_stocks"] = ("Most Shorted Stocks", IsEquity, s => -Prices.U(s.I.Symbol + "short")),
        ["fifty_two_wk_gainers"] = ("52 Week Gainers", s => IsEquity(s) && s.Price >= s.High52 * 0.9, s => -s.Change52wPct),
        ["fifty_two_wk_losers"] = ("52 Week Losers", s => IsEquity(s) && s.Price <= s.Low52 * 1.15, s => s.Change52wPct),
        ["high_yield_high_return"] = ("High Yield High Return", s => IsEquity(s) && s.I.Div / s.Price >= 0.025, s => -(s.I.Div ?? 0) / s.Price),
        ["most_watched_tickers"] = ("Most Watched Tickers", IsEquity, s => -s.I.MarketCapB),
        ["top_etfs_us"] = ("Top ETFs US", s => s.I.Type == "ETF", s => -s.Change52wPct),
        ["top_mutual_funds"] = ("Top Mutual Funds", s => s.I.Type == "MUTUALFUND", s => -s.Change52wPct),
        ["all_cryptocurrencies_us"] = ("All Cryptocurrencies", s => s.I.Crypto, s => -s.I.MarketCapB),
    };
    static bool IsEquity(Snap s) => s.I.Type == "EQUITY";

    static Response Screener(Request q)
    {
        string id = q.Q("scrIds");
        if (!Screens.TryGetValue(id, out var scr)) return Error("finance", "Not Found", "No screener found for scrIds " + id, 404);
        int count = Math.Clamp(q.QInt("count", 25), 1, 250);
        var all = Prices.All.Select(Prices.Snapshot).Where(scr.Keep).OrderBy(scr.Order).ToList();
        var result = new JsonObject
        {
            ["id"] = id, ["title"] = scr.Title, ["count"] = Math.Min(count, all.Count), ["start"] = 0, ["total"] = all.Count,
            ["quotes"] = new JsonArray(all.Take(count).Select(s => (JsonNode)QuoteRow(s)).ToArray()),
        };
        return Response.Json(new JsonObject { ["finance"] = new JsonObject { ["result"] = new JsonArray(result), ["error"] = null } });
    }

    // ---- v10 quoteSummary
    static JsonNode? Company(string symbol) => Data.Json("yahoo", "companies.json")[symbol.ToUpperInvariant()];

    static Response Summary(Request q, string symbol)
    {
        if (Prices.Find(symbol) is not { } i) return Error("quoteSummary", "Not Found", "Quote not found for symbol: " + symbol, 404);
        var s = Prices.Snapshot(i);
        var co = Company(i.Symbol);
        var fin = co?["fin"];
        double F(string k) => (double?)fin?[k] ?? 0;
        double scale = s.Price / i.Price, cap = i.MarketCapB * 1e9 * (i.Type == "EQUITY" ? scale : 1);
        var today = DateTime.UtcNow.Date;
        var modules = new Dictionary<string, Func<JsonNode>>
        {
            ["price"] = () => new JsonObject
            {
                ["symbol"] = i.Symbol, ["shortName"] = i.Name, ["longName"] = i.Name, ["quoteType"] = i.Type, ["currency"] = i.Currency,
                ["exchangeName"] = FullExchange(i.Exchange), ["regularMarketPrice"] = Raw(s.Price), ["regularMarketChangePercent"] = Raw(s.ChangePct / 100, "0.00%"),
                ["marketCap"] = Raw(cap > 0 ? cap : null, "N0"),
            },
            ["summaryDetail"] = () => new JsonObject
            {
                ["previousClose"] = Raw(s.PrevClose), ["open"] = Raw(s.Day.Open), ["dayLow"] = Raw(s.Day.Low), ["dayHigh"] = Raw(s.Day.High),
                ["volume"] = Raw(s.Day.Volume, "N0"), ["averageVolume"] = Raw(s.AvgVolume3M, "N0"), ["marketCap"] = Raw(cap > 0 ? cap : null, "N0"),
                ["beta"] = Raw(i.Beta), ["trailingPE"] = Raw(i.Pe * scale), ["forwardPE"] = Raw(i.Fpe * scale),
                ["dividendRate"] = Raw(i.Div), ["dividendYield"] = Raw(i.Div / s.Price, "0.00%"),
                ["fiftyTwoWeekLow"] = Raw(s.Low52), ["fiftyTwoWeekHigh"] = Raw(s.High52), ["currency"] = i.Currency,
            },
            ["defaultKeyStatistics"] = () => new JsonObject
            {
                ["sharesOutstanding"] = Raw(i.Type == "EQUITY" ? i.MarketCapB * 1e9 / i.Price : null, "N0"), ["52WeekChange"] = Raw(s.Change52wPct / 100, "0.00%"),
                ["beta"] = Raw(i.Beta), ["forwardPE"] = Raw(i.Fpe * scale), ["pegRatio"] = Raw((double?)fin?["peg"]),
                ["priceToBook"] = Raw((double?)fin?["pb"] * scale), ["enterpriseToEbitda"] = Raw((double?)fin?["evEbitda"] * scale),
            },
            ["assetProfile"] = () => new JsonObject
            {
                ["sector"] = i.Sector, ["industry"] = (string?)co?["industry"] ?? "", ["longBusinessSummary"] = (string?)co?["summary"] ?? i.Name + ".",
                ["fullTimeEmployees"] = (int?)co?["employees"], ["website"] = (string?)co?["website"], ["city"] = (string?)co?["city"], ["country"] = (string?)co?["country"],
                ["companyOfficers"] = new JsonArray((co?["officers"]?.AsArray() ?? []).Select(o => (JsonNode)new JsonObject
                    { ["name"] = (string?)o![0], ["title"] = (string?)o[1], ["totalPay"] = Raw((double?)o[2] is > 0 and var p ? p : null, "N0") }).ToArray()),
            },
        };
        if (fin != null)
        {
            modules["financialData"] = () => new JsonObject
            {
                ["currentPrice"] = Raw(s.Price), ["targetMeanPrice"] = Raw(i.Price * (double)fin["target"]![0]!), ["targetLowPrice"] = Raw(i.Price * (double)fin["target"]![1]!),
                ["targetHighPrice"] = Raw(i.Price * (double)fin["target"]![2]!), ["recommendationKey"] = (string?)fin["rec"], ["recommendationMean"] = Raw(F("recMean")),
                ["numberOfAnalystOpinions"] = Raw(F("analysts"), "0"), ["revenueGrowth"] = Raw(F("revGrowth"), "0.00%"), ["earningsGrowth"] = Raw(F("epsGrowth"), "0.00%"),
                ["grossMargins"] = Raw(F("gross"), "0.00%"), ["operatingMargins"] = Raw(F("op"), "0.00%"), ["profitMargins"] = Raw(F("profit"), "0.00%"),
                ["returnOnEquity"] = Raw(F("roe"), "0.00%"), ["debtToEquity"] = Raw(F("de")), ["freeCashflow"] = Raw(F("fcf"), "N0"),
                ["totalCash"] = Raw(F("cash"), "N0"), ["totalDebt"] = Raw(F("debt"), "N0"), ["financialCurrency"] = "USD",
            };
            modules["calendarEvents"] = () => new JsonObject { ["earnings"] = new JsonObject { ["earningsDate"] = new JsonArray(Raw(Epoch(today.AddDays((int)co!["earnDays"]!)), "0")) } };
            // The last four calendar quarters that have ended, oldest first.
            var quarterEnd = new DateTime(today.Year, (today.Month - 1) / 3 * 3 + 1, 1).AddDays(-1);
            modules["earningsHistory"] = () => new JsonObject { ["history"] = new JsonArray(co!["eps"]!.AsArray().Select((e, n) =>
            {
                double est = (double)e![0]!, act = (double)e[1]!;
                var qd = new DateTime(quarterEnd.AddMonths(-3 * (3 - n)).Year, quarterEnd.AddMonths(-3 * (3 - n)).Month, 1).AddMonths(1).AddDays(-1);
                return (JsonNode)new JsonObject { ["quarter"] = Raw(Epoch(qd), "0"), ["epsEstimate"] = Raw(est), ["epsActual"] = Raw(act),
                    ["surprisePercent"] = Raw((act - est) / est, "0.00%"), ["period"] = $"-{4 - n}q" };
            }).ToArray()) };
            modules["upgradeDowngradeHistory"] = () => new JsonObject { ["history"] = new JsonArray(co!["grades"]!.AsArray().Select(g => (JsonNode)new JsonObject
            {
                ["epochGradeDate"] = Epoch(today.AddDays((int)g![0]!)), ["firm"] = (string?)g[1], ["toGrade"] = (string?)g[2], ["fromGrade"] = (string?)g[3], ["action"] = (string?)g[4],
            }).ToArray()) };
            var t = co!["trend"]!.AsArray();
            modules["recommendationTrend"] = () => new JsonObject { ["trend"] = new JsonArray(new JsonObject
            {
                ["period"] = "0m", ["strongBuy"] = (int)t[0]!, ["buy"] = (int)t[1]!, ["hold"] = (int)t[2]!, ["sell"] = (int)t[3]!, ["strongSell"] = (int)t[4]!,
            }) };
            modules["incomeStatementHistory"] = () => new JsonObject { ["incomeStatementHistory"] = new JsonArray(co!["income"]!.AsArray().Select((y, n) => (JsonNode)new JsonObject
            {
                ["endDate"] = Raw(Epoch(new DateTime(today.Year - 4 + n, 12, 31)), "0"), ["totalRevenue"] = Raw((double)y![0]! * 1e9, "N0"), ["netIncome"] = Raw((double)y[1]! * 1e9, "N0"),
            }).Reverse().ToArray()) };
        }
        if (i.Type == "EQUITY") Owners(modules, i, s, co, today);
        var result = new JsonObject();
        foreach (var m in q.Q("modules").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (modules.TryGetValue(m, out var make)) result[m] = make();
        return Response.Json(new JsonObject { ["quoteSummary"] = new JsonObject { ["result"] = new JsonArray(result), ["error"] = null } });
    }

    /// <summary>institutionOwnership and fundOwnership from data/yahoo/holders.csv (each holder's share varied per
    /// symbol, as of the last quarter's end), insiderTransactions of the officers in companies.json over 90 days.</summary>
    static void Owners(Dictionary<string, Func<JsonNode>> modules, Inst i, Snap s, JsonNode? co, DateTime today)
    {
        var reported = new DateTime(today.Year, (today.Month - 1) / 3 * 3 + 1, 1).AddDays(-1);
        double shares = i.MarketCapB * 1e9 / i.Price;
        JsonNode List(string kind) => new JsonObject { ["ownershipList"] = new JsonArray(Data.Csv("yahoo", "holders.csv").Where(h => h["kind"] == kind)
            .Select(h => (Name: h["name"], Pct: double.Parse(h["pct"], CultureInfo.InvariantCulture) * (0.8 + 0.4 * Prices.U(i.Symbol + h["name"]))))
            .OrderByDescending(h => h.Pct).Select(h => (JsonNode)new JsonObject
            {
                ["maxAge"] = 1, ["reportDate"] = Raw(Epoch(reported), "0"), ["organization"] = h.Name, ["pctHeld"] = Raw(h.Pct, "0.00%"),
                ["position"] = Raw(Math.Round(h.Pct * shares), "N0"), ["value"] = Raw(Math.Round(h.Pct * shares * s.Price), "N0"),
                ["pctChange"] = Raw((Prices.U(i.Symbol + h.Name + "chg") - 0.5) * 0.1, "0.00%"),
            }).ToArray()) };
        modules["institutionOwnership"] = () => List("inst");
        modules["fundOwnership"] = () => List("fund");
        modules["insiderTransactions"] = () => new JsonObject { ["transactions"] = new JsonArray((co?["officers"]?.AsArray() ?? []).SelectMany((o, n) => Enumerable.Range(0, 2).Select(k =>
        {
            string key = i.Symbol + n + k, name = System.Text.RegularExpressions.Regex.Replace((string)o![0]!, @"^(Mr|Ms|Mrs|Dr)\.\s+", "");
            var parts = name.Replace(".", "").Split(' ');
            double qty = Math.Round(5000 + 95000 * Prices.U(key)), px = s.Price * (0.95 + 0.1 * Prices.U(key + "p"));
            bool gift = Prices.U(key + "g") < 0.2;
            return (Day: today.AddDays(-Math.Floor(90 * Prices.U(key + "d"))), Row: new JsonObject
            {
                ["maxAge"] = 1, ["shares"] = Raw(qty, "N0"), ["value"] = gift ? Raw(0, "N0") : Raw(Math.Round(qty * px), "N0"), ["filerUrl"] = "",
                ["transactionText"] = gift ? "" : $"Sale at price {px:0.00} per share.", ["filerName"] = string.Join(' ', parts[^1..].Concat(parts[..^1])).ToUpperInvariant(),
                ["filerRelation"] = (string?)o[1], ["moneyText"] = "", ["ownership"] = "D",
            });
        })).OrderByDescending(x => x.Day).Select(x => { x.Row["startDate"] = Raw(Epoch(x.Day), "0"); return (JsonNode)x.Row; }).ToArray()) };
    }

    // ---- v1 search: the symbol's (or a name match's) quote and its news stories
    static Response Search(Request q)
    {
        string text = q.Q("q").Trim();
        var hits = (Prices.Find(text) is { } f ? [f] : Prices.All.Where(p => text.Length > 1 && p.Name.Contains(text, StringComparison.OrdinalIgnoreCase)))
            .Take(Math.Max(0, q.QInt("quotesCount", 6))).ToList();
        var about = Prices.Find(text) ?? hits.FirstOrDefault();
        var news = about == null ? [] : GoogleNews.Items([about.Name.Replace(" Inc.", "").Replace(" Corporation", ""), about.Symbol], about.Symbol + "|search", q.QInt("newsCount", 8), 10)
            .OrderByDescending(x => x.Utc).Select(x => (JsonNode)new JsonObject
            {
                ["uuid"] = x.Id, ["title"] = x.Title, ["publisher"] = x.Source, ["link"] = $"https://finance.yahoo.com/news/{x.Id}.html",
                ["providerPublishTime"] = Epoch(x.Utc), ["type"] = "STORY", ["relatedTickers"] = new JsonArray(about.Symbol),
            }).ToArray();
        return Response.Json(new JsonObject
        {
            ["explains"] = new JsonArray(), ["count"] = hits.Count + news.Length,
            ["quotes"] = new JsonArray(hits.Select(h => (JsonNode)new JsonObject { ["exchange"] = h.Exchange, ["shortname"] = h.Name, ["longname"] = h.Name, ["quoteType"] = h.Type, ["symbol"] = h.Symbol, ["isYahooFinance"] = true }).ToArray()),
            ["news"] = new JsonArray(news), ["nav"] = new JsonArray(), ["lists"] = new JsonArray(), ["researchReports"] = new JsonArray(),
        });
    }

    // ---- v6 peers: the same sector (or kind of fund), nearest in size first
    static Response Peers(string symbol)
    {
        if (Prices.Find(symbol) is not { } i) return Error("finance", "Not Found", "No recommendations for " + symbol, 404);
        var peers = Prices.All.Where(p => p.Symbol != i.Symbol && p.Type == i.Type && p.Sector == i.Sector && p.MarketCapB > 0)
            .OrderBy(p => Math.Abs(Math.Log(p.MarketCapB / Math.Max(i.MarketCapB, 0.1)))).Take(5)
            .Select((p, n) => (JsonNode)new JsonObject { ["symbol"] = p.Symbol, ["score"] = Math.Round(0.3 - n * 0.02, 4) }).ToArray();
        var result = new JsonObject { ["symbol"] = i.Symbol, ["recommendedSymbols"] = new JsonArray(peers) };
        return Response.Json(new JsonObject { ["finance"] = new JsonObject { ["result"] = new JsonArray(result), ["error"] = null } });
    }

    // ---- v7 options, priced with Black-Scholes off the generated price and volatility
    static double Cdf(double x)
    {
        double t = 1 / (1 + 0.3275911 * Math.Abs(x) / Math.Sqrt(2));
        double e = 1 - ((((1.061405429 * t - 1.453152027) * t + 1.421413741) * t - 0.284496736) * t + 0.254829592) * t * Math.Exp(-x * x / 2);
        return x >= 0 ? (1 + e) / 2 : (1 - e) / 2;
    }

    static Response Options(Request q, string symbol)
    {
        var i = Prices.Find(symbol);
        if (i == null) return Response.Json(new JsonObject { ["optionChain"] = new JsonObject { ["result"] = new JsonArray(), ["error"] = null } });
        var s = Prices.Snapshot(i);
        var quote = QuoteRow(s);
        // Listed options: the ETFs and the tickers with company facts.
        if (i.Type != "ETF" && Company(i.Symbol) == null)
            return Response.Json(new JsonObject { ["optionChain"] = new JsonObject { ["result"] = new JsonArray(new JsonObject
                { ["underlyingSymbol"] = i.Symbol, ["expirationDates"] = new JsonArray(), ["strikes"] = new JsonArray(), ["quote"] = quote, ["options"] = new JsonArray() }), ["error"] = null } });
        var today = DateTime.UtcNow.Date;
        var fridays = Enumerable.Range(1, 120).Select(n => today.AddDays(n)).Where(d => d.DayOfWeek == DayOfWeek.Friday).ToList();
        var expiries = fridays.Take(6).Concat(fridays.Where(d => d.Day is >= 15 and <= 21)).Distinct().Order().Take(9).ToList();
        long want = long.TryParse(q.Q("date"), out var w) ? w : Epoch(expiries[0]);
        var exp = expiries.FirstOrDefault(d => Epoch(d) >= want, expiries[^1]);
        double S = s.Price, T = ((exp - today).TotalDays + 0.5) / 365, rate = 0.043;
        double step = S < 25 ? 1 : S < 100 ? 2.5 : S < 250 ? 5 : S < 1000 ? 10 : 50;
        var strikes = Enumerable.Range((int)Math.Ceiling(S * 0.7 / step), (int)(S * 0.6 / step) + 1).Select(n => n * step).ToList();
        JsonNode Contract(double k, bool call)
        {
            double m = Math.Log(k / S), iv = i.Vol * (1 + 0.8 * m * m - 0.1 * m), sd = iv * Math.Sqrt(T);
            double d1 = (-m + (rate + iv * iv / 2) * T) / sd, d2 = d1 - sd;
            double mid = call ? S * Cdf(d1) - k * Math.Exp(-rate * T) * Cdf(d2) : k * Math.Exp(-rate * T) * Cdf(-d2) - S * Cdf(-d1);
            double spread = Math.Max(0.01, mid * 0.04 + 0.02);
            string key = $"{i.Symbol}{exp:yyMMdd}{(call ? 'C' : 'P')}{k * 1000:00000000}";
            // The change and percentChange fields are always 0 here, while Yahoo reports each
            // contract's move since the last close.
            return new JsonObject
            {
                ["contractSymbol"] = key, ["strike"] = k, ["currency"] = "USD", ["lastPrice"] = Math.Round(Math.Max(0.01, mid * (1 + 0.03 * Prices.Z(key))), 2),
                ["change"] = 0, ["percentChange"] = 0, ["volume"] = Math.Round(3000 * Math.Exp(-8 * m * m) * Prices.U(key + "v")),
                ["openInterest"] = Math.Round(25000 * Math.Exp(-6 * m * m) * (0.5 + Prices.U(key + "oi"))), ["bid"] = Math.Round(Math.Max(0, mid - spread / 2), 2),
                ["ask"] = Math.Round(mid + spread / 2, 2), ["contractSize"] = "REGULAR", ["expiration"] = Epoch(exp), ["lastTradeDate"] = Epoch(DateTime.UtcNow.AddMinutes(-15)),
                ["impliedVolatility"] = Math.Round(iv, 5), ["inTheMoney"] = call ? k < S : k > S,
            };
        }
        var result = new JsonObject
        {
            ["underlyingSymbol"] = i.Symbol, ["expirationDates"] = new JsonArray(expiries.Select(d => (JsonNode)Epoch(d)).ToArray()),
            ["strikes"] = new JsonArray(strikes.Select(k => (JsonNode)k).ToArray()), ["hasMiniOptions"] = false, ["quote"] = quote,
            ["options"] = new JsonArray(new JsonObject
            {
                ["expirationDate"] = Epoch(exp), ["hasMiniOptions"] = false,
                ["calls"] = new JsonArray(strikes.Select(k => Contract(k, true)).ToArray()), ["puts"] = new JsonArray(strikes.Select(k => Contract(k, false)).ToArray()),
            }),
        };
        return Response.Json(new JsonObject { ["optionChain"] = new JsonObject { ["result"] = new JsonArray(result), ["error"] = null } });
    }

    // ---- per-ticker headline RSS
    static Response Headlines(Request q)
    {
        var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<rss version=\"2.0\"><channel><title>Yahoo! Finance: ")
            .Append(SecurityElement.Escape(q.Q("s"))).Append(" News</title><link>https://finance.yahoo.com/</link><language>en-US</language>");
        var items = q.Q("s").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(Prices.Find).OfType<Inst>()
            .SelectMany(i => GoogleNews.Items([i.Name.Replace(" Inc.", "").Replace(" Corporation", ""), i.Symbol], i.Symbol, 8, 10)).OrderByDescending(x => x.Utc);
        foreach (var (title, _, utc, id) in items)
            sb.Append("<item><title>").Append(SecurityElement.Escape(title)).Append("</title><link>https://finance.yahoo.com/news/").Append(id)
              .Append(".html</link><guid isPermaLink=\"false\">").Append(id).Append("</guid><pubDate>").Append(utc.ToString("r", CultureInfo.InvariantCulture))
              .Append("</pubDate><description></description></item>");
        return Response.Xml(sb.Append("</channel></rss>").ToString());
    }
}
