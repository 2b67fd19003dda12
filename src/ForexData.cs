/*
 * Prices a fixed set of currency pairs and gold from a batch quote feed, converts price moves, pip
 * values and margin into dollars, and judges market hours from New York and session-local clocks.
 * Conversions read a caller-supplied map of mid prices keyed by pair name such as "EUR/USD", so
 * the same map drives profit, margin and sizing. A paper account is kept as JSON in the user data
 * folder, and SimOpen, SimClose and SimCheckStops each change it in memory and save it at once.
 * SimCheckStops expects quotes fetched just before. The nested Oanda class sends requests to the
 * broker's REST API using a token and account id from a separately saved settings file.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TalnoVio.Desktop;

/// <summary>Currency pairs (and gold): quotes from the public feed, the market-hours clock, and the paper bank on disk.</summary>
public static class ForexData
{
    /// <summary>
    /// QuotesAsync filters this list rather than the feed's reply, so this order is the order
    /// quotes come back in.
    /// </summary>
    public static readonly List<FxPair> Pairs =
    [
        new("EUR/USD", "Majors", 0.8), new("USD/JPY", "Majors", 1.0), new("GBP/USD", "Majors", 1.2),
        new("USD/CHF", "Majors", 1.5), new("AUD/USD", "Majors", 1.0), new("USD/CAD", "Majors", 1.5), new("NZD/USD", "Majors", 1.6),
        new("EUR/GBP", "Minors", 1.5), new("EUR/JPY", "Minors", 1.8), new("GBP/JPY", "Minors", 2.5), new("EUR/CHF", "Minors", 2.0),
        new("AUD/JPY", "Minors", 2.0), new("EUR/AUD", "Minors", 2.5), new("GBP/CHF", "Minors", 3.0), new("CAD/JPY", "Minors", 2.2),
        new("USD/MXN", "Exotics", 40), new("USD/ZAR", "Exotics", 80), new("USD/TRY", "Exotics", 150), new("USD/SGD", "Exotics", 4.0),
        new("USD/SEK", "Exotics", 30), new("USD/NOK", "Exotics", 30), new("USD/CNH", "Exotics", 10),
        new("XAU/USD", "Metals", 3.5),
    ];

    /// <summary>
    /// Linear search on the exact, case-sensitive name; null when the pair is not listed.
    /// </summary>
    public static FxPair? Find(string name) => Pairs.FirstOrDefault(p => p.Name == name);

    /// <summary>
    /// Bid and Ask are synthetic, spread evenly around the feed's mid rather than taken from a real
    /// book.
    /// </summary>
    public sealed record FxQuote(FxPair Pair, double Mid, double ChangePct, double Bid, double Ask);

    public static async Task<List<FxQuote>> QuotesAsync()
    {
        // One batch request covers every pair, using each pair's feed symbol.
        List<ResearchData.BatchQuote> raw = await ResearchData.QuotesAsync(Pairs.Select(p => p.Yahoo));
        // Symbols are matched case-insensitively and expected to be unique, because ToDictionary
        // throws on a repeated key.
        Dictionary<string, ResearchData.BatchQuote> map = raw.ToDictionary(x => x.Symbol, x => x, StringComparer.OrdinalIgnoreCase);
        // Pairs with no reply or a non-positive price are dropped. Half the typical spread is
        // placed on each side of the mid. For example, if Pip is 0.0001, a 0.8-pip spread gives a
        // half of 0.00004, so a mid of 1.1000 yields 1.09996 / 1.10004.
        return Pairs.Where(p => map.ContainsKey(p.Yahoo) && map[p.Yahoo].Price > 0)
            .Select(p => { ResearchData.BatchQuote q = map[p.Yahoo]; double half = p.TypicalSpreadPips * p.Pip / 2; return new FxQuote(p, q.Price, q.ChangePct, q.Price - half, q.Price + half); })
            .ToList();
    }

    // ---------------- conversion: everything to dollars ----------------

    /// <summary>USD value of one unit of <paramref name="currency"/>; NaN when there's no live rate.</summary>
    public static double UsdPer(string currency, IReadOnlyDictionary<string, double> mids)
    {
        // Lookup tries direct then inverted quoting. For example, with EUR/USD at 1.08 the EUR
        // value is 1.08. With USD/JPY at 150 the JPY value is 1/150 ≈ 0.00667.
        if (currency == "USD")
        {
            return 1;
        }

        if (mids.TryGetValue(currency + "/USD", out double a) && a > 0)
        {
            return a;
        }

        if (mids.TryGetValue("USD/" + currency, out double b) && b > 0)
        {
            return 1 / b;
        }

        // xau is a commodity, but it trades USish
        return currency == "XAU" && mids.TryGetValue("XAU/USD", out double x) ? x : double.NaN;
    }

    /// <summary>
    /// The move is earned in the quote currency and then converted to dollars. For example, long
    /// 10,000 EUR/USD from 1.1000 to 1.1050 is 50 USD. Short 10,000 USD/JPY from 150 to 149 is
    /// 10,000 JPY, which at a mid of 149 is about $67.
    /// </summary>
    public static double PnlUsd(FxPair p, bool isLong, double units, double entry, double price, IReadOnlyDictionary<string, double> mids)
    {
        double quoteMove = (price - entry) * units * (isLong ? 1 : -1);
        double conv = UsdPer(p.Quote, mids);
        // Without a USD rate, dividing by price restates the quote-currency move in base-currency
        // units instead.
        return double.IsNaN(conv) ? quoteMove / price : quoteMove * conv;   // no rate → at least be in the right ballpark
    }

    /// <summary>Dollars per one pip, for <paramref name="units"/>.</summary>
    public static double PipValueUsd(FxPair p, double units, IReadOnlyDictionary<string, double> mids)
    {
        double conv = UsdPer(p.Quote, mids);
        // A missing rate treats the quote currency as if it were dollars.
        return p.Pip * units * (double.IsNaN(conv) ? 1 : conv);
    }

    public static double MarginUsd(FxPair p, double units, IReadOnlyDictionary<string, double> mids)
    {
        double conv = UsdPer(p.Base, mids);
        // Notional is priced in the base currency, converted to dollars, and divided by leverage.
        // A missing rate treats one base unit as one dollar.
        return units * (double.IsNaN(conv) ? 1 : conv) / p.Leverage;
    }

    /// <summary>How many units to buy so a stop <paramref name="stopPips"/> away costs <paramref name="riskUsd"/> — floored to a whole hundredth of a lot.</summary>
    public static double UnitsForRisk(FxPair p, double riskUsd, double stopPips, IReadOnlyDictionary<string, double> mids)
    {
        // A zero or negative stop distance gives no size, which also avoids dividing by zero.
        if (stopPips <= 0)
        {
            return 0;
        }

        double pipValPerUnit = PipValueUsd(p, 1, mids);
        double step = p.LotSize / 100;
        // The result is rounded down to a multiple of a hundredth of LotSize, so the risk is never
        // exceeded by rounding. For example, if a unit's pip value is $0.0001, $50 risk with a
        // 25-pip stop gives 20,000 units. With a LotSize of 100,000 the step is 1,000, so it stays
        // 20,000.
        return pipValPerUnit <= 0 ? 0 : Math.Floor(riskUsd / (stopPips * pipValPerUnit) / step) * step;
    }

    // ---------------- market hours ----------------

    private static TimeZoneInfo Tz(string iana, string windows)
    {
        // The IANA id is tried before the Windows id, so whichever form the host recognises is
        // used. If neither is found the zone silently falls back to UTC.
        foreach (string id in (string[])[iana, windows])
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(id);
            }
            catch (TimeZoneNotFoundException)
            {
            }
        }

        return TimeZoneInfo.Utc;
    }

    public sealed record Session(string Name, string Flag, bool Open, string Note);

    /// <summary>
    ///     The four FX sessions, flagged by whether each one is *trading* right now (its local hours, and not the weekend).
    ///     Nobody quotes on the exact hours of course — the weekly close is the firm rule; the rest is the honest "this is
    ///     when that book is busiest".
    /// </summary>
    public static List<Session> Sessions(DateTime utc)
    {
        DateTime ny = TimeZoneInfo.ConvertTimeFromUtc(utc, Tz("America/New_York", "Eastern Standard Time"));
        // && binds tighter than ||, so this reads as Saturday, or Sunday before 17:00, or Friday
        // from 17:00, all in New York time.
        bool weekClosed = ny.DayOfWeek == DayOfWeek.Saturday || ny.DayOfWeek == DayOfWeek.Sunday && ny.Hour < 17 || ny.DayOfWeek == DayOfWeek.Friday && ny.Hour >= 17;

        // Each session is open on local weekdays for hours in [openH, closeH). With closeH 17,
        // 16:59 counts as open and 17:00 as closed, and the weekly New York close overrides
        // everything.
        Session S(string name, string flag, string iana, string win, int openH, int closeH)
        {
            DateTime local = TimeZoneInfo.ConvertTimeFromUtc(utc, Tz(iana, win));
            bool open = !weekClosed
                && local.DayOfWeek != DayOfWeek.Saturday
                && local.DayOfWeek != DayOfWeek.Sunday
                && local.Hour >= openH && local.Hour < closeH;
            // The note shows the session's current local time next to its fixed window.
            return new Session(name, flag, open, $"{local:HH:mm} local · {openH:00}:00–{closeH:00}:00");
        }

        return
        [
            S("Sydney", "🇦🇺", "Australia/Sydney", "AUS Eastern Standard Time", 7, 16),
            S("Tokyo", "🇯🇵", "Asia/Tokyo", "Tokyo Standard Time", 9, 18),
            S("London", "🇬🇧", "Europe/London", "GMT Standard Time", 8, 17),
            S("New York", "🇺🇸", "America/New_York", "Eastern Standard Time", 8, 17),
        ];
    }

    /// <summary>Whether the week's even open right now (Sun ~5pm → Fri ~5pm New York).</summary>
    public static bool WeekOpen(DateTime utc)
    {
        DateTime ny = TimeZoneInfo.ConvertTimeFromUtc(utc, Tz("America/New_York", "Eastern Standard Time"));
        // Same weekly rule as in Sessions, negated; SimOpen uses it to refuse orders at the
        // weekend.
        return !(ny.DayOfWeek == DayOfWeek.Saturday || ny.DayOfWeek == DayOfWeek.Sunday && ny.Hour < 17 || ny.DayOfWeek == DayOfWeek.Friday && ny.Hour >= 17);
    }

    // ---------------- accounts on disk ----------------

    private static string SimPath => Path.Combine(BotHost.UserDataDir, "fx-sim.json");
    private static string OandaPath => Path.Combine(BotHost.UserDataDir, "fx-oanda.json");

    public static FxSimAccount LoadSim()
    {
        try
        {
            // A missing file or unreadable JSON yields a fresh default account, and a JSON null
            // does the same.
            return File.Exists(SimPath) ? JsonSerializer.Deserialize<FxSimAccount>(File.ReadAllText(SimPath)) ?? new() : new();
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return new();
        }
    }

    public static void SaveSim(FxSimAccount a)
    {
        // Only the newest 500 closed trades are kept. The trim changes the caller's account object
        // before it is written.
        if (a.History.Count > 500)
        {
            a.History.RemoveRange(0, a.History.Count - 500);
        }

        try
        {
            Directory.CreateDirectory(BotHost.UserDataDir);
            // Write errors of type IOException are ignored, so the in-memory account can run ahead
            // of the file.
            File.WriteAllText(SimPath, JsonSerializer.Serialize(a, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (IOException)
        {
        }
    }

    public static OandaSettings LoadOanda()
    {
        try
        {
            return File.Exists(OandaPath) ? JsonSerializer.Deserialize<OandaSettings>(File.ReadAllText(OandaPath)) ?? new() : new();
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return new();
        }
    }

    public static void SaveOanda(OandaSettings s)
    {
        try
        {
            Directory.CreateDirectory(BotHost.UserDataDir);
            // Written without indentation, unlike the paper account.
            File.WriteAllText(OandaPath, JsonSerializer.Serialize(s));
        }
        catch (IOException)
        {
        }
    }

    // ---------------- the paper broker (also the fallback "practice") ----------------

    /// <summary>Open a paper position — returns empty string, or the reason it can't.</summary>
    public static string SimOpen(FxSimAccount a, FxQuote q, bool isLong, double units, double? sl, double? tp, IReadOnlyDictionary<string, double> mids)
    {
        // The weekend check uses the current clock, not the quote time.
        if (!WeekOpen(DateTime.UtcNow))
        {
            return "The forex market is closed for the weekend (opens Sunday 5pm New York time).";
        }

        // free margin = equity − margin already tied up
        double usedMargin = a.Positions.Sum(p => ForexData.Find(p.Pair) is { } fp ? MarginUsd(fp, p.Units, mids) : 0);
        double need = MarginUsd(q.Pair, units, mids);
        // Equity adds open profit only for positions whose pair has a mid. Positions without one
        // count as zero.
        double equity = a.Balance + a.Positions.Sum(p => ForexData.Find(p.Pair) is { } fp && mids.TryGetValue(p.Pair, out double px) ? PnlUsd(fp, p.Long, p.Units, p.Entry, px, mids) : 0);
        // Free margin is equity minus margin already used. For example, with $1,000 equity, $300
        // used and $800 needed, the order is refused with $700 free.
        if (need > equity - usedMargin)
        {
            return $"Not enough free margin: needs ${need:N2}, you have ${equity - usedMargin:N2} free.";
        }

        double fill = isLong ? q.Ask : q.Bid;   // cross the spread
        // Stop and target are stored as given, in price terms, and are acted on later by
        // SimCheckStops.
        a.Positions.Add(new FxPosition { Pair = q.Pair.Name, Long = isLong, Units = units, Entry = fill, StopLoss = sl, TakeProfit = tp, Opened = DateTime.Now });
        SaveSim(a);
        return "";
    }

    public static FxClosed SimClose(FxSimAccount a, FxPosition p, FxQuote q, string why, IReadOnlyDictionary<string, double> mids)
    {
        // Exits cross the spread the other way from entry: longs sell at the bid and shorts buy
        // back at the ask.
        double exit = p.Long ? q.Bid : q.Ask;
        double pnl = PnlUsd(q.Pair, p.Long, p.Units, p.Entry, exit, mids);
        // p is expected to be one of a.Positions. The balance, history and saved file are all
        // updated in this one call.
        a.Balance += pnl;
        a.Positions.Remove(p);
        FxClosed done = new() { Pair = p.Pair, Long = p.Long, Units = p.Units, Entry = p.Entry, Exit = exit, PnlUsd = pnl, Why = why, Closed = DateTime.Now };
        a.History.Add(done);
        SaveSim(a);
        return done;
    }

    /// <summary>Close anything that's hit its stop or target. The caller refreshes the quotes first.</summary>
    public static List<FxClosed> SimCheckStops(FxSimAccount a, IReadOnlyList<FxQuote> quotes, IReadOnlyDictionary<string, double> mids)
    {
        List<FxClosed> fired = [];
        // Iterates over a copy because SimClose removes positions from a.Positions during the
        // loop.
        foreach (FxPosition p in a.Positions.ToList())
        {
            FxQuote? q = quotes.FirstOrDefault(q => q.Pair.Name == p.Pair);
            if (q == null)
            {
                continue;
            }

            // Prices are checked on the side a close would fill at. The stop takes priority if
            // both levels are crossed.
            double px = p.Long ? q.Bid : q.Ask;
            if (p.StopLoss is { } sl && (p.Long ? px <= sl : px >= sl))
            {
                fired.Add(SimClose(a, p, q, "stop-loss", mids));
            }
            else if (p.TakeProfit is { } tp && (p.Long ? px >= tp : px <= tp))
            {
                fired.Add(SimClose(a, p, q, "take-profit", mids));
            }
        }

        return fired;
    }

    // ---------------- OANDA's practice (and live, if you pick it) API ----------------

    public sealed class Oanda
    {
        private readonly HttpClient _http;
        private readonly OandaSettings _s;

        public Oanda(OandaSettings s)
        {
            _s = s;
            // Live decides between the live and practice hosts. Each instance owns its own client,
            // with a 20-second timeout.
            _http = new HttpClient { BaseAddress = new Uri(s.Live ? "https://api-fxtrade.oanda.com" : "https://api-fxpractice.oanda.com"), Timeout = TimeSpan.FromSeconds(20) };
            _http.DefaultRequestHeaders.Authorization = new("Bearer", s.Token);
        }

        private async Task<JsonNode> Get(string path)
        {
            using HttpResponseMessage r = await _http.GetAsync(path);
            string body = await r.Content.ReadAsStringAsync();
            // Failures throw with the status code and the API's errorMessage when present,
            // otherwise with the raw body.
            return !r.IsSuccessStatusCode
                ? throw new InvalidOperationException($"OANDA: {(int)r.StatusCode} {JsonNode.Parse(body)?["errorMessage"] ?? body}")
                : JsonNode.Parse(body);
        }

        public async Task<string> FirstAccountAsync()
        {
            JsonNode j = await Get("/v3/accounts");
            // Picks the first account listed for the token and throws when there is none.
            return j["accounts"]?[0]?["id"]?.ToString()
                ?? throw new InvalidOperationException("No OANDA account on this token.");
        }

        public async Task<(double Balance, double Equity, double Upl, double MarginUsed, string Ccy)> SummaryAsync()
        {
            // AccountId must already be set in the settings, for example from FirstAccountAsync.
            JsonNode acct = (await Get("/v3/accounts/" + _s.AccountId + "/summary"))["account"]!;
            // Numbers come back as strings and are parsed with invariant culture. A missing or bad
            // value becomes 0.
            double D(string k) => double.TryParse(acct[k]?.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v) ? v : 0;
            // NAV is returned as equity, and the currency defaults to USD when absent.
            return (D("balance"), D("NAV"), D("unrealizedPL"), D("marginUsed"), acct["currency"]?.ToString() ?? "USD");
        }

        public async Task<List<(string Id, string Pair, double Units, double Entry, double Pnl)>> TradesAsync()
        {
            JsonArray arr = (await Get("/v3/accounts/" + _s.AccountId + "/openTrades"))["trades"]?.AsArray() ?? [];
            return arr.Select(x =>
            {
                double D(string k) => double.TryParse(x?[k]?.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v) ? v : 0;
                // Instrument names use underscores, which are turned into slashes so they match
                // pair names here.
                return (x?["id"]?.ToString() ?? "", (x?["instrument"]?.ToString() ?? "").Replace('_', '/'), D("currentUnits"), D("price"), D("unrealizedPL"));
            }).ToList();
        }

        public async Task<string> MarketOrderAsync(FxPair p, long units, double? sl, double? tp)
        {
            JsonObject order = new()
            {
                ["type"] = "MARKET",
                ["instrument"] = p.Oanda,
                ["units"] = units.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["timeInForce"] = "FOK",
                ["positionFill"] = "DEFAULT",
            };
            if (sl is { } s)
            {
                // Price levels are formatted by the pair so their precision suits that instrument.
                order["stopLossOnFill"] = new JsonObject { ["price"] = p.Format(s) };
            }

            if (tp is { } t)
            {
                order["takeProfitOnFill"] = new JsonObject { ["price"] = p.Format(t) };
            }

            using HttpResponseMessage r = await _http.PostAsync("/v3/accounts/" + _s.AccountId + "/orders", new StringContent(new JsonObject { ["order"] = order }.ToJsonString(), System.Text.Encoding.UTF8, "application/json"));
            string body = await r.Content.ReadAsStringAsync();
            JsonNode j = JsonNode.Parse(body);
            // A successful status that still carries an order cancel transaction is treated as a
            // rejection. Success is signalled by an empty string, matching SimOpen.
            return !r.IsSuccessStatusCode || j?["orderCancelTransaction"] != null
                ? $"OANDA rejected the order: {j?["errorMessage"] ?? j?["orderCancelTransaction"]?["reason"] ?? body}"
                : "";
        }

        public async Task CloseTradeAsync(string id)
        {
            using HttpResponseMessage r = await _http.PutAsync($"/v3/accounts/{_s.AccountId}/trades/{id}/close", new StringContent("{}", System.Text.Encoding.UTF8, "application/json"));
            if (!r.IsSuccessStatusCode)
            {
                string body = await r.Content.ReadAsStringAsync();
                throw new InvalidOperationException("OANDA couldn't close the trade: " + body);
            }
        }
    }
}
