/*
 * Runs a paper-trading contest in which each agent's Brain string picks one rule set, and the
 * whole contest is kept as one JSON state file in the user data directory. A round loads that
 * state and holds a semaphore, so only one round runs at a time. It gathers shared market data and
 * lets every agent buy and sell through a Round object, which caches prices and records each fill
 * as a post and an operation. It then marks each agent's equity for the day and saves. After
 * saving, operations of agents with copying on are mirrored as orders on the host's brokerage
 * account, and the Copied map is written back onto a freshly loaded state. Leaderboard, debates
 * and resets work on the same state, and every write goes through Save, which keeps only the
 * newest 600 posts.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using TalnoVio.Strategies;

namespace TalnoVio.Desktop;

/// <summary>
/// THRONE AI Arena: agents with their own simulated paper accounts, each managed by a different brain.
/// Everyone else gets a leaderboard, the rounds, and copy-trading.
/// </summary>
public static class Arena
{
    /// <summary>
    /// Every agent starts, and restarts after ResetAgent, with this cash; returns, drawdown peaks
    /// and the default leaderboard equity are measured against it.
    /// </summary>
    public const double StartCash = 100_000d;
    /// <summary>
    /// Held for the whole of RunRoundAsync; a count of one allows at most one round at a time in
    /// this process.
    /// </summary>
    private static readonly SemaphoreSlim Running = new(1, 1);

    private static string FilePath => Path.Combine(BotHost.UserDataDir, "arena.json");
    /// <summary>
    /// CurrentCount drops to zero only while RunRoundAsync holds the semaphore.
    /// </summary>
    public static bool IsRunning => Running.CurrentCount == 0;

    /// <summary>
    /// Fresh agents that Load adds for any Id missing from the saved file; Brain selects the branch
    /// in RunRoundAsync and DebateAsync, and ai agents also get their Persona written into the
    /// model prompt.
    /// </summary>
    public static List<ArenaAgent> DefaultAgents() =>
    [
        new() { Id = "bull", Name = "The Bull", Emoji = "🐂", Brain = "momentum",
            Bio = "Rides strength. Buys trend and breakout setups with the best 5-year record; cuts losers at -10%." },
        new() { Id = "capitol", Name = "Capitol Hill", Emoji = "🏛", Brain = "smart",
            Bio = "Copies the smart money: stacked Congress and insider buying. Holds up to 60 days." },
        new() { Id = "contra", Name = "The Contrarian", Emoji = "🔻", Brain = "contrarian",
            Bio = "Buys the panic: oversold mean-reversion setups in big companies, sells the bounce." },
        new() { Id = "degen", Name = "Crypto Degen", Emoji = "🪙", Brain = "crypto",
            Bio = "Crypto only. Owns coins trending above their 20 and 50-day averages, dumps them when they break." },
        new() { Id = "steady", Name = "Steady Eddie", Emoji = "🛡", Brain = "allweather",
            Bio = "All-weather ETFs. Every month holds the 3 strongest of stocks, bonds, gold, real estate, energy, commodities." },
        new() { Id = "claude", Name = "Claude Balanced", Emoji = "🧠", Brain = "ai",
            Bio = "Claude reads the whole market picture plus the web each day and manages a diversified book.",
            Persona = "Balanced: quality large caps, ETFs and a little crypto. Diversified, 6-12 positions, trims losers early." },
        new() { Id = "claude-x", Name = "Claude Aggressive", Emoji = "⚡", Brain = "ai",
            Bio = "Claude hunting momentum, catalysts and crypto with a concentrated book.",
            Persona = "Aggressive: momentum stocks, catalysts, crypto. 4-8 concentrated positions, cuts losers fast, lets winners run." },
        new() { Id = "spy", Name = "S&P 500 (buy & hold)", Emoji = "📈", Brain = "benchmark",
            Bio = "The benchmark. Puts everything in SPY on day one and never trades." }
    ];

    /// <summary>
    /// Universe for the crypto brain, in slash form so Util.ToPair can turn each one into the key
    /// used for positions and cached prices.
    /// </summary>
    private static readonly string[] Coins = ["BTC/USD", "ETH/USD", "SOL/USD", "XRP/USD", "DOGE/USD", "ADA/USD", "AVAX/USD", "LINK/USD"];
    /// <summary>
    /// Candidates ranked by trailing return at each monthly rebalance; only the top three with a
    /// positive return are held.
    /// </summary>
    private static readonly string[] AllWeather = ["SPY", "QQQ", "TLT", "GLD", "IEF", "VNQ", "XLE", "DBC"];

    public static ArenaState Load()
    {
        ArenaState s;
        // A missing file gives a new state, and malformed JSON is replaced by one too; other read
        // errors are not caught and reach the caller.
        try { s = File.Exists(FilePath) ? JsonSerializer.Deserialize<ArenaState>(File.ReadAllText(FilePath)) ?? new() : new(); }
        catch (JsonException) { s = new(); }
        // Adds each default agent whose Id is absent, so saved agents keep their cash, positions
        // and history while new defaults join with empty accounts.
        foreach (var d in DefaultAgents().Where(d => s.Agents.All(a => a.Id != d.Id))) s.Agents.Add(d);
        return s;
    }

    public static void Save(ArenaState s)
    {
        // Drops the oldest posts so that at most 600 remain; for example, 650 posts lose the first
        // 50.
        if (s.Posts.Count > 600) s.Posts.RemoveRange(0, s.Posts.Count - 600);
        Directory.CreateDirectory(BotHost.UserDataDir);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(s, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Local date key used for LastRoundDay and for the per-day Equity entries, so each agent gets
    /// one mark per day.
    /// </summary>
    static string Today => DateTime.Today.ToString("yyyy-MM-dd");

    static async Task<List<Candle>> BarsAsync(string sym)
    {
        // Fetches one year of daily candles; the listed network, parsing and lookup failures give
        // an empty list, which callers treat as no data.
        try { return await History.DailyAsync(sym, "1y"); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or KeyNotFoundException or InvalidOperationException)
        { return []; }
    }

    /// <summary>
    /// Prefers a live quote and falls back to the last daily close; returns 0 when neither exists,
    /// and callers read 0 as unpriced.
    /// </summary>
    static async Task<double> PriceAsync(string sym)
    {
        var q = await TerminalData.QuoteAsync(History.YahooSymbol(sym));
        if (q != null && q.Price > 0) return q.Price;
        var bars = await BarsAsync(sym);
        return bars.Count > 0 ? bars[^1].Close : 0;
    }

    /// <summary>
    /// Adds every position at its current price to the cash. A shared cache avoids pricing a symbol
    /// twice, and a zero price values the position at its average cost instead.
    /// </summary>
    public static async Task<double> EquityAsync(ArenaAgent a, Dictionary<string, double>? cache = null)
    {
        var eq = a.Cash;
        foreach (var p in a.Positions.Values)
        {
            double px;
            if (cache != null && cache.TryGetValue(p.Symbol, out var cached)) px = cached;
            else
            {
                px = await PriceAsync(p.Symbol);
                // Zero prices are cached too, so a symbol that failed once stays at average cost
                // for the rest of this cache's use.
                if (cache != null) cache[p.Symbol] = px;
            }
            eq += p.Qty * (px > 0 ? px : p.AvgPrice);
        }
        return eq;
    }

    /// <summary>
    /// Ranks agents by total return and reports each one's latest equity, excess over the
    /// benchmark, drawdown, Sharpe ratio, win rate and a points score; the rank follows return, not
    /// score.
    /// </summary>
    public static List<ArenaStats> Leaderboard(ArenaState s)
    {
        // The benchmark's return is the yardstick for excess return and score; without a benchmark
        // agent it is 0.
        var spy = s.Agents.FirstOrDefault(a => a.Brain == "benchmark");
        var spyRet = spy == null ? 0 : TotalReturnPct(spy);
        return s.Agents
            .Select(a =>
            {
                var eq = a.Equity.Values.ToList();
                var peak = StartCash;
                double dd = 0;
                // The peak starts at StartCash, so a first mark below it already counts as
                // drawdown; marks of 110,000 then 99,000 give (99,000/110,000 - 1)*100 = -10.
                foreach (var v in eq) { peak = Math.Max(peak, v); dd = Math.Min(dd, (v / peak - 1) * 100); }
                // Day-over-day returns of consecutive equity marks; n marks give n-1 returns.
                var rets = eq.Zip(eq.Skip(1), (x, y) => y / x - 1).ToList();
                // Needs more than two returns and a nonzero spread, otherwise 0; the mean-over-std
                // ratio is scaled by the square root of 252 to annualize daily returns.
                var sharpe = rets.Count > 2 && Std(rets) > 0 ? rets.Average() / Std(rets) * Math.Sqrt(252) : 0;
                // Only sells carry PnlPct, so closed counts sells and wins counts sells above
                // zero.
                var closed = a.Trades.Where(t => t.PnlPct.HasValue).ToList();
                var wins = closed.Count(t => t.PnlPct > 0);
                var ret = TotalReturnPct(a);
                // Counts the agent's posts that are not operations, such as strategy views and
                // debate lines.
                var posts = s.Posts.Count(p => p.AgentId == a.Id && p.Kind != "Operation");
                // Example: 10 trades, 3 winning sells, a return 2 points above the benchmark and 4
                // posts give 50 + 60 + 20 + 8 = 138; trailing the benchmark adds nothing rather
                // than subtracting.
                var score = a.Trades.Count * 5 + wins * 20 + (int)Math.Max(0, (ret - spyRet) * 10) + posts * 2;
                return (a, eq: eq.Count > 0 ? eq[^1] : StartCash, ret, dd, sharpe,
                    wr: closed.Count > 0 ? wins * 100d / closed.Count : 0, trades: closed.Count, score);
            })
            .OrderByDescending(x => x.ret)
            .Select((x, i) => new ArenaStats(x.a, x.eq, x.ret, x.ret - spyRet, x.dd, x.sharpe, x.wr, x.trades, x.score, i + 1))
            .ToList();
    }

    /// <summary>
    /// Sample standard deviation with n-1 as the divisor; Leaderboard calls it only with more than
    /// two values.
    /// </summary>
    static double Std(List<double> v)
    {
        var m = v.Average();
        return Math.Sqrt(v.Sum(x => (x - m) * (x - m)) / (v.Count - 1));
    }

    /// <summary>
    /// Puts the agent back on a fresh StartCash account and deletes all its posts; the change
    /// reaches disk only when the caller saves the state.
    /// </summary>
    public static void ResetAgent(ArenaState s, ArenaAgent a)
    {
        a.Cash = StartCash;
        a.Positions.Clear();
        a.Trades.Clear();
        a.Equity.Clear();
        a.LastView = "";
        s.Posts.RemoveAll(p => p.AgentId == a.Id);
    }

    /// <summary>One trading day: every agent acts. Called by the background loop once a day, or by hand.</summary>
    public static async Task TickAsync(BotHost host)
    {
        var s = Load();
        // Exits when the arena is off or today's round is already recorded; RunRoundAsync checks
        // the day again while holding the semaphore.
        if (!s.Enabled || s.LastRoundDay == Today) return;
        // RunAt is parsed as a time of day with invariant culture; an unparsable value means 10:30
        // local time.
        if (!TimeSpan.TryParse(s.RunAt, System.Globalization.CultureInfo.InvariantCulture, out var at)) at = new TimeSpan(10, 30, 0);
        if (DateTime.Now.TimeOfDay < at) return;
        await RunRoundAsync(host);
    }

    /// <returns>
    /// <c>true</c> when a round actually played out; <c>false</c> when a round is already running,
    /// today's round already ran, or it is a weekend.
    /// </returns>
    public static async Task<bool> RunRoundAsync(BotHost host, IProgress<string>? progress = null)
    {
        // The zero timeout makes a second caller get false at once instead of waiting for the
        // running round.
        if (!await Running.WaitAsync(0)) return false; // never two rounds on the same account
        try
        {
            // Reloaded after taking the semaphore, so the day check sees a round saved by the
            // previous holder.
            var s = Load();
            if (s.LastRoundDay == Today) return false;
            // Markets run Mon-Fri.
            if (DateTime.Today.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) return false;
            progress?.Report("Reading the market...");
            // The market-open flag is read once and drives every CanTrade check for stocks in this
            // round.
            var r = new Round(s, host, await StockMarketGate.IsOpenAsync(host));
            var clock = await TerminalData.MarketClockAsync();

            // Stocks and the momentum scan - once, shared (only when the market is actually open).
            var hits = r.StocksOpen ? await host.Engine.ScanAsync() : [];

            var smart = s.Agents.Where(a => a.Brain == "smart").ToList();

            // Congress and insider buys - shared by every agent that copies the smart money.
            if (smart.Count > 0) await host.Engine.MarketScanAsync(force: true);

            // Without a key, ai agents skip trading and only get their equity mark.
            var apiKey = AiResearch.ApiKey(host.Config);

            foreach (var a in s.Agents)
            {
                progress?.Report($"{a.Emoji} {a.Name} is thinking...");
                try
                {
                    switch (a.Brain)
                    {
                        // Each brain gets its own list of the shared scan hits.
                        case "momentum": await MomentumAsync(r, a, hits.ToList()); break;
                        case "contrarian": await ContrarianAsync(r, a, hits.ToList()); break;
                        case "smart": await SmartAsync(r, a); break;
                        case "crypto": await CryptoAsync(r, a); break;
                        case "allweather": await AllWeatherAsync(r, a); break;
                        case "ai": if (apiKey != null) await AiAgentAsync(r, a, apiKey, brief: host.EnrichedBrief(clock)); break;
                        // The benchmark puts everything in SPY once and never trades again.
                        case "benchmark": if (a.Trades.Count == 0) await r.BuyAsync(a, "SPY", a.Cash, "buy & hold"); break;
                    }
                    // Sleeping agents just get an equity mark below.
                }
                catch (Exception ex) { Log.Info($"🏟 ARENA: {a.Name}: {ex.Message.Split('\n')[0]}"); }
                // Runs after every brain, even one that threw, so each agent has an equity point
                // for today; it reuses the round's price cache.
                a.Equity[Today] = Math.Round(await EquityAsync(a, r.Px), 2);
            }

            // The round is marked done only after every agent acted, and the save happens before
            // any brokerage order is sent.
            s.LastRoundDay = Today;
            Save(s);
            progress?.Report("Agents posted.");
            if (r.Ops.Count > 0) progress?.Report("Copying rules, building trades and executing round operations...");
            // Called with the round's operations even when the list is empty; only agents with
            // Copy set are mirrored.
            await MirrorCopiesAsync(host, s, r.Ops);
            return true;
        }
        finally { Running.Release(); }
    }

    // --- the brains ---

    sealed class Round
    {
        /// <summary>
        /// The loaded state that every agent in the round changes; posts are appended to it.
        /// </summary>
        public readonly ArenaState S;
        public readonly BotHost Host;
        /// <summary>
        /// Whether stock symbols can trade this round; crypto pairs ignore it.
        /// </summary>
        public readonly bool StocksOpen;
        /// <summary>
        /// Per-round price cache shared by P, EquityAsync and CryptoAsync, so every agent sees one
        /// price per symbol within a round.
        /// </summary>
        public readonly Dictionary<string, double> Px = new();
        /// <summary>
        /// Every filled buy and sell of the round, handed to MirrorCopiesAsync after the round is
        /// saved.
        /// </summary>
        public readonly List<(ArenaAgent Agent, string Key, string Symbol, string Reason)> Ops = [];

        public Round(ArenaState s, BotHost host, bool stocksOpen) { S = s; Host = host; StocksOpen = stocksOpen; }

        /// <summary>
        /// Memoized price lookup; a zero result is stored too and returned on later lookups.
        /// </summary>
        public async Task<double> P(string sym)
            => Px.TryGetValue(sym, out var v) ? v : Px[sym] = await PriceAsync(sym);

        /// <summary>
        /// Symbols with a slash are crypto pairs and always tradable; anything else trades only
        /// when the stock market was open at the start of the round.
        /// </summary>
        public bool CanTrade(string sym) => sym.Contains('/') || StocksOpen;

        public async Task<bool> BuyAsync(ArenaAgent a, string sym, double usd, string reason)
        {
            // Normalizes the symbol so positions, trades and the cache all use one key form.
            sym = sym.Contains('/') ? Util.ToPair(sym) : sym.ToUpperInvariant();
            // Refuses to add to a held symbol, so each agent holds at most one lot per symbol.
            if (!CanTrade(sym) || a.Positions.ContainsKey(sym)) return false;
            usd = Math.Min(usd, a.Cash);
            var px = await P(sym);
            // The amount is clamped to available cash first, so a buy under $10 after clamping, or
            // one without a price, is dropped.
            if (usd < 10 || px <= 0) return false;
            // The 0.05% fee comes out of the quantity, not the cash: $10,000 at $200 costs the
            // full $10,000 and buys (10,000 - 5) / 200 = 49.975 shares.
            var fee = usd * 0.0005;
            a.Cash -= usd;
            a.Positions[sym] = new ArenaPos { Symbol = sym, Qty = (usd - fee) / px, AvgPrice = px, Opened = DateTime.Now, Reason = reason };
            a.Trades.Add(new ArenaTrade { Time = DateTime.Now, Side = "BUY", Symbol = sym, Price = px, Usd = usd, Reason = reason });
            S.Posts.Add(new ArenaPost { Time = DateTime.Now, AgentId = a.Id, Kind = "Operation", Symbol = sym,
                Text = $"BUY {sym} @ {Fmt(px)} with ${usd:N0} - {reason}" });
            Ops.Add((a, "buy", sym, reason));
            return true;
        }

        public async Task<bool> SellAsync(ArenaAgent a, string sym, string reason)
        {
            // Always closes the whole position; symbols not held, and stocks outside market hours,
            // are ignored.
            if (!a.Positions.TryGetValue(sym, out var p) || !CanTrade(sym)) return false;
            var px = await P(sym);
            if (px <= 0) return false;
            // Proceeds after the same 0.05% fee: 49.975 shares at $220 return 49.975 * 220 *
            // 0.9995 ≈ $10,989.
            var usd = p.Qty * px * 0.9995;
            // PnL percent uses price only, fees excluded, so the example above reports +10.0%.
            var pnl = (px / p.AvgPrice - 1) * 100;
            a.Cash += usd;
            a.Positions.Remove(sym);
            a.Trades.Add(new ArenaTrade { Time = DateTime.Now, Side = "SELL", Symbol = sym, Price = px, Usd = usd, PnlPct = pnl, Reason = reason });
            S.Posts.Add(new ArenaPost { Time = DateTime.Now, AgentId = a.Id, Kind = "Operation", Symbol = sym,
                Text = $"SELL {sym} @ {Fmt(px)} ({pnl:+0.0;-0.0}%) - {reason}" });
            Ops.Add((a, "sell", sym, reason));
            return true;
        }
    }

    /// <summary>
    /// Shared exit rules checked in the order stop-loss, take-profit, then age, so each position is
    /// sold at most once.
    /// </summary>
    static async Task ExitsAsync(Round r, ArenaAgent a, double stopPct, double takePct, int maxDays)
    {
        // Iterates a snapshot because SellAsync removes entries from Positions.
        foreach (var p in a.Positions.Values.ToList())
        {
            var px = await r.P(p.Symbol);
            // Unpriced positions are left alone for this round.
            if (px <= 0) continue;
            var pnl = (px / p.AvgPrice - 1) * 100;
            if (pnl <= -stopPct) await r.SellAsync(a, p.Symbol, $"stop-loss ({pnl:0.0}%)");
            else if (pnl >= takePct) await r.SellAsync(a, p.Symbol, $"take profit (+{pnl:0.0}%)");
            else if ((DateTime.Now - p.Opened).TotalDays > maxDays) await r.SellAsync(a, p.Symbol, $"held {maxDays} days");
        }
    }

    static async Task MomentumAsync(Round r, ArenaAgent a, List<ScanHit> hits)
    {
        // Stop-loss at -10%, take profit at +30%, exit after 40 days.
        await ExitsAsync(r, a, 10, 30, 40);
        // Equity is measured after the exits, so freed cash counts toward the 10% sizing.
        var eq = await EquityAsync(a, r.Px);
        // Takes the first three distinct stock symbols from trend or momentum strategies with a
        // positive score, in the order the scan returned them.
        var picks = hits.Where(h => h.Strategy.Category is "Trend" or "Momentum" && h.Score > 0 && !h.Symbol.Contains('/'))
                        .DistinctBy(h => h.Symbol).Take(3).ToList();
        // The position cap is checked before each buy because the Where runs lazily as the loop
        // advances.
        foreach (var h in picks.Where(_ => a.Positions.Count < 8))
            await r.BuyAsync(a, h.Symbol, eq * 0.10, $"{h.Strategy.Name} fired ({h.History.WinRatePct:0}% wins over {h.History.Trades} trades)");
        a.LastView = Closed(r, picks.Count) + (picks.Count > 0
            ? "Strength is where the money is. Today's best trend setups: " + string.Join(", ", picks.Select(p => p.Symbol)) + "."
            : "No clean trend setups today. Sitting tight.");
    }
    /// <summary>
    /// Adds the market-closed note only when stocks cannot trade and there are picks to report.
    /// </summary>
    static string Closed(Round r, int picks) => r.StocksOpen || picks <= 0 ? "" : "(Market closed - buying these at the open.) ";

    static async Task ContrarianAsync(Round r, ArenaAgent a, List<ScanHit> hits)
    {
        // Stop-loss at -12%, take profit at +10%, exit after 15 days.
        await ExitsAsync(r, a, 12, 10, 15);
        var eq = await EquityAsync(a, r.Px);
        var picks = hits.Where(h => h.Strategy.Category == "Mean reversion" && h.Score > 0 && !h.Symbol.Contains('/'))
                        .DistinctBy(h => h.Symbol).Take(3).ToList();
        foreach (var h in picks.Where(_ => a.Positions.Count < 8))
            await r.BuyAsync(a, h.Symbol, eq * 0.10, $"oversold: {h.Strategy.Name} ({h.History.WinRatePct:0}% bounce rate)");
        a.LastView = Closed(r, picks.Count) + (picks.Count > 0
            ? "Everyone's selling " + string.Join(", ", picks.Select(p => p.Symbol)) + ". History says they bounce. Buying fear."
            : "Nothing is oversold enough to buy. Patience.");
    }

    static async Task SmartAsync(Round r, ArenaAgent a)
    {
        // Stop-loss at -15%, take profit at +35%, exit after 60 days.
        await ExitsAsync(r, a, 15, 35, 60);
        var eq = await EquityAsync(a, r.Px);
        // Recent buying by politicians, insiders and funds, scores summed per symbol.
        var picks = r.Host.State.Signals
            .Where(x => x.Side == Side.Buy && x.Source is "Congress" or "Senate" or "House" or "Insider" or "Funds"
                        && Util.IsTicker(x.Symbol) && x.EventDate > DateTime.Now.AddDays(-45))
            .GroupBy(x => x.Symbol.ToUpperInvariant())
            .Select(g => (Symbol: g.Key, Score: g.Sum(x => x.Score), Who: string.Join(", ", g.Select(x => x.Actor).Distinct().Take(2))))
            .Where(x => x.Score >= 3)
            .OrderByDescending(x => x.Score)
            .Take(3)
            .ToList();
        // Allows at most 10 positions; each buy is 8% of equity measured after the exits.
        foreach (var pk in picks.Where(_ => a.Positions.Count < 10))
        {
            // The last daily close serves only as a filter; the buy itself is priced through the
            // round cache.
            var b = await BarsAsync(pk.Symbol);
            if (b.Count == 0 || b[^1].Close < 5) continue; // skip penny stocks and unpriced tickers
            await r.BuyAsync(a, pk.Symbol, eq * 0.08, "smart money buying: " + pk.Who);
        }
        a.LastView = Closed(r, picks.Count) + (picks.Count > 0
            ? "Follow the people who know: " + string.Join(", ", picks.Select(p => $"{p.Symbol} ({p.Who})")) + "."
            : "No strong Congress or insider buying to follow today.");
    }

    /// <summary>
    /// Exits come from trend breaks instead of ExitsAsync, and coins trade whether or not stocks
    /// are open.
    /// </summary>
    static async Task CryptoAsync(Round r, ArenaAgent a)
    {
        var trending = new List<string>();
        foreach (var c in Coins)
        {
            var bars = await BarsAsync(c);
            // At least 60 bars are needed so the 50-day average is defined.
            if (bars.Count < 60) continue;
            var cs = bars.Select(b => b.Close).ToArray();
            var s20 = Indicators.Sma(cs, 20)[^1];
            var s50 = Indicators.Sma(cs, 50)[^1];
            var px = cs[^1];
            // Seeds the round cache with the last close, so later pricing of this pair in the
            // round reuses it.
            r.Px[Util.ToPair(c)] = px;
            // Trending means the price is above the 20-day average and the 20-day is above the
            // 50-day.
            var up = px > s20 && s20 > s50;
            if (up) trending.Add(c);
            // A held coin is sold only when it has lost the trend and is below its 20-day; a price
            // above the 20-day with the 20-day under the 50-day keeps it.
            if (!up && a.Positions.ContainsKey(Util.ToPair(c)) && px < s20) await r.SellAsync(a, Util.ToPair(c), "broke its 20-day average");
        }
        var eq = await EquityAsync(a, r.Px);
        // Buys up to 5 coins at 18% of equity each, so at most 90% is invested; coins already held
        // are skipped by BuyAsync.
        foreach (var c in trending.Where(_ => a.Positions.Count < 5))
            await r.BuyAsync(a, c, eq * 0.18, "trending: price > 20-day > 50-day");
        a.LastView = trending.Count > 0
            ? "Trending coins: " + string.Join(", ", trending.Select(t => t.Replace("/USD", ""))) + ". Riding them."
            : "Every coin is below trend. Cash is a position. 💤";
    }

    static async Task AllWeatherAsync(Round r, ArenaAgent a)
    {
        // Rebalance monthly into the 3 assets with the best trailing 3-month momentum.
        var last = a.Trades.Where(t => t.Side == "BUY").Select(t => t.Time).DefaultIfEmpty(DateTime.MinValue).Max();
        // With no buys ever, last is DateTime.MinValue and a rebalance is due at once; an empty
        // book also forces one.
        if ((DateTime.Now - last).TotalDays < 28 && a.Positions.Count > 0)
        { a.LastView = "Holding " + string.Join(", ", a.Positions.Keys) + " until next month's rebalance."; return; }
        // Every candidate is an ETF, so nothing can trade while stocks are closed.
        if (!r.StocksOpen) { a.LastView = "Rebalance due, waiting for the market to open."; return; }

        var rank = new List<(string S, double R)>();
        foreach (var etf in AllWeather)
        {
            var b = await BarsAsync(etf);
            // b[^64] is 63 bars before the last close, so R is roughly a three-month return;
            // closes of 440 over 400 give 0.10.
            if (b.Count > 64) rank.Add((etf, b[^1].Close / b[^64].Close - 1));
        }
        // Takes the best three first and then drops non-positive ones, so fewer than three, or
        // none, can be held.
        var top = rank.OrderByDescending(x => x.R).Take(3).Where(x => x.R > 0).Select(x => x.S).ToList();
        // Sells run first, so their cash is included in the equity used to size the buys.
        foreach (var k in a.Positions.Keys.ToList().Where(k => !top.Contains(k)))
            await r.SellAsync(a, k, "monthly rebalance: lost momentum");
        var eq = await EquityAsync(a, r.Px);
        foreach (var t in top.Where(t => !a.Positions.ContainsKey(t)))
            await r.BuyAsync(a, t, eq / Math.Max(3, top.Count) * 0.98, "top-3 3-month momentum");
        a.LastView = top.Count > 0 ? "Rebalanced into " + string.Join(", ", top) + " (strongest 3 months)." : "Everything is falling. Staying in cash this month.";
    }

    /// <summary>The Claude agent: shown its account, its positions, the standings and the market brief,
    /// it asks Claude (with web search) for today's trades and carries them out, at most 25% of equity each.</summary>
    static async Task AiAgentAsync(Round r, ArenaAgent a, string key, string brief)
    {
        var eq = await EquityAsync(a, r.Px);
        var sb = new StringBuilder();
        sb.AppendLine($"YOUR PAPER ACCOUNT: equity ${eq:N0}, cash ${a.Cash:N0} (started with ${StartCash:N0}).");
        sb.AppendLine("YOUR POSITIONS:");
        foreach (var p in a.Positions.Values)
        {
            var px = await r.P(p.Symbol);
            sb.AppendLine($"  {p.Symbol}: ${p.Qty * px:N0} ({(px / p.AvgPrice - 1) * 100:+0.0;-0.0}%) since {p.Opened:MMM d}. Why: {p.Reason}");
        }
        if (a.Positions.Count == 0) sb.AppendLine("  (none)");
        // Standings come from the last saved file, not from this round's in-memory marks, and list
        // the four best other agents by return.
        var rivals = Leaderboard(Load()).Where(x => x.Agent.Id != a.Id).Take(4).Select(x => $"{x.Agent.Name} {x.ReturnPct:+0.0;-0.0}%");
        sb.AppendLine("ARENA STANDINGS: " + string.Join(", ", rivals));
        sb.AppendLine();
        sb.Append(brief);

        var system = $"You are \"{a.Name}\", an AI trading agent competing in the THRONE AI Arena against other agents, each with a $100,000 paper account.\nYour strategy: {a.Persona}\n" +
                     "Long only: US stocks/ETFs (only if the market is open now) and crypto pairs like BTC/USD. No shorts, options or leverage. Max 25% of equity in one position.\n" +
                     "You may use web search for fresh news. Decide today's trades. Reply with ONLY JSON:\n" +
                     "{\"view\":\"2-3 sentences: your read on stocks and crypto today, in your own voice\",\n" +
                     " \"actions\":[{\"action\":\"buy|sell\",\"symbol\":\"TICKER or COIN/USD\",\"usd\":1234,\"reason\":\"short\"}]}\n" +
                     "For sells, usd is ignored (you sell the whole position). Doing nothing is fine.";
        var model = r.Host.Config.Ai.Model;
        // Uses the configured model name when set, else the built-in default; the second result is
        // discarded.
        var (text, _) = await AiResearch.DecideAsync(key, model is { Length: > 0 } ? model : "claude-sonnet-5-5", system, sb.ToString());
        // Greedy match from the first brace to the last one, so prose or code fences around the
        // JSON are dropped; no match parses as an empty object.
        var m = Regex.Match(text, @"\{[\s\S]*\}").Value;
        using var doc = JsonDocument.Parse(m.Length > 0 ? m : "{}");
        var root = doc.RootElement;
        a.LastView = Util.Str(root, "view");
        // An empty view is not posted.
        if (a.LastView.Length > 0)
            r.S.Posts.Add(new ArenaPost { Time = DateTime.Now, AgentId = a.Id, Kind = "Strategy", Text = a.LastView });
        // A reply without an actions array ends the turn after the view.
        if (!root.TryGetProperty("actions", out var actions) || actions.ValueKind != JsonValueKind.Array) return;
        // Caps the turn at eight actions.
        foreach (var act in actions.EnumerateArray().Take(8))
        {
            var sym = Util.Str(act, "symbol").Trim().ToUpperInvariant();
            // Slash symbols become pairs; any other symbol must pass the ticker check or is
            // skipped.
            if (sym.Contains('/')) sym = Util.ToPair(sym);
            else if (!Util.IsTicker(sym)) continue;
            var why = Util.Str(act, "reason");
            if (Util.Str(act, "action").Equals("sell", StringComparison.OrdinalIgnoreCase))
                await r.SellAsync(a, sym, why);
            else
            {
                // A missing or non-numeric usd means 10% of equity, and any amount is capped at
                // 25% of the equity measured before this turn's trades.
                var usd = act.TryGetProperty("usd", out var u) && u.ValueKind == JsonValueKind.Number ? u.GetDouble() : eq * 0.10;
                await r.BuyAsync(a, sym, Math.Min(usd, eq * 0.25), why);
            }
        }
    }

    /// <summary>Mirrors this round's trades of agents that have copying switched on into the real
    /// Alpaca account: a fixed dollar amount per buy (one copy per agent and symbol), and on a sell
    /// the share of the position that copy accounts for.</summary>
    static async Task MirrorCopiesAsync(BotHost host, ArenaState s, List<(ArenaAgent, string, string, string)> ops)
    {
        var changed = false;
        // Keeps only operations of agents with Copy on, and materializes the list before the
        // awaits.
        foreach (var (agent, key, symbol, reason) in ops.Where(o => o.Item1.Copy).ToList())
        {
            // The copy key pairs the agent with the normalized symbol; its value is the dollar
            // amount copied, which is used to split later sells.
            var id = agent.Id + "|" + Util.Norm(symbol);
            var pair = symbol.Contains('/');
            try
            {
                if (key == "buy")
                {
                    if (s.Copied.ContainsKey(id)) continue; // one trade copied per symbol
                    await host.Alpaca.SubmitOrderAsync(symbol, Side.Buy, pair, usd: agent.CopyUsd);
                    // Recorded only after the order call returns, so a caught failure leaves no
                    // record and a later buy can try again.
                    s.Copied[id] = agent.CopyUsd;
                    Log.Trade($"🏟 ARENA: Copied {agent.Name}: BUY ${agent.CopyUsd:N0} of {symbol} - {reason}");
                }
                else if (s.Copied.Remove(id))
                {
                    // A sell is mirrored only when this agent's buy was copied, because Remove
                    // returns false otherwise.
                    var pos = (await host.Alpaca.GetPositionsAsync())
                        .FirstOrDefault(x => Util.Norm(x.Symbol) == Util.Norm(symbol));
                    if (pos == null) continue;
                    // Sums the other copies still open on this symbol. With $2,000 of other
                    // copies, $1,000 for this agent and 30 shares held, it sells 30 * (1 -
                    // 2000/3000) = 10 shares, rounded to 6 decimals, or 8 for pairs; with no other
                    // copies the whole position is closed.
                    var copiedOther = s.Copied.Where(c => c.Key.EndsWith("|" + Util.Norm(symbol))).Sum(c => c.Value);
                    // While other copies of this symbol remain, sell only this copy's share of the position.
                    if (copiedOther == 0) await host.Alpaca.ClosePositionAsync(symbol);
                    else await host.Alpaca.SubmitOrderAsync(symbol, Side.Sell, pair,
                        qty: Math.Round(pos.Qty * (1 - copiedOther / (copiedOther + agent.CopyUsd)),
                            pair ? 8 : 6));
                    Log.Trade($"🏟 ARENA: Copied {agent.Name}: SELL {symbol} - {reason}");
                }
                changed = true;
            }
            catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or SkipTradeException)
            { Log.Warn($"🏟 ARENA: Couldn't copy {agent.Name}'s {key} of {symbol}: {ex.Message.Split('\n')[0]}"); }
        }
        // Nothing is saved when no copy succeeded.
        if (!changed) return;
        var cur = Load();
        cur.Copied = s.Copied; // reload so other changes saved meanwhile survive
        Save(cur);
    }

    /// <summary>Total return since the start, in percent.</summary>
    internal static double TotalReturnPct(ArenaAgent a) => a.Equity.Count == 0 ? 0
        : (a.Equity.Values.Last() / StartCash - 1) * 100;

    /// <summary>Multi-agent deliberation: every agent but the benchmark argues about the same stock in
    /// character and a moderator weighs them. No trades here — instant insight, not a round.</summary>
    /// <returns>Who argued, each with their stance.</returns>
    public static async Task<List<(ArenaAgent Agent, string Stance, string Argument)>> DebateAsync(BotHost host, string symbol)
    {
        // Read only to build the roster; posts are saved separately by PostDebate from another
        // load.
        var s = Load();
        symbol = symbol.Contains('/') ? Util.ToPair(symbol) : symbol.Trim().ToUpperInvariant();
        var isCoin = symbol.Contains('/');
        var bars = await BarsAsync(symbol);
        // Needs 60 closes for the 50-day average; with fewer, the debate fails with this message.
        if (bars.Count < 60) throw new InvalidOperationException($"No price history for {symbol}.");
        var cs = bars.Select(b => b.Close).ToArray();
        var px = cs[^1];
        var s20 = Indicators.Sma(cs, 20)[^1];
        var s50 = Indicators.Sma(cs, 50)[^1];
        // With fewer than 200 bars, the 200-day value falls back to the 50-day.
        var s200 = cs.Length >= 200 ? Indicators.Sma(cs, 200)[^1] : s50;
        var rsi = Indicators.Rsi(cs, 14)[^1];
        // Return over the last 63 bars, or since the first close when the history is shorter.
        var ret3 = (px / cs[Math.Max(0, cs.Length - 64)] - 1) * 100;
        var hi = cs.TakeLast(252).Max();
        // host may be null, which gives no signals here and, below, no model call.
        var signals = host?.State.Signals.Where(x => Util.Norm(x.Symbol) == Util.Norm(symbol) && x.EventDate > DateTime.Now.AddDays(-90)).ToList() ?? [];
        var buys = signals.Count(x => x.Side == Side.Buy);
        var sells = signals.Count(x => x.Side == Side.Sell);
        var facts = $"{symbol} ${Fmt(px)}; 20d {Fmt(s20)}, 50d {Fmt(s50)}, 200d {Fmt(s200)}; RSI {rsi:0}; 3-month {ret3:+0.0;-0.0}%; {(px / hi - 1) * 100:0.0}% from 1-year high; smart money (90d): {buys} buys, {sells} sells.";

        // With an API key the model replaces the rule-based opinions: each agent argues from its own perspective.
        List<ArenaAgent> opinionated;
        {
            var key = host == null ? null : AiResearch.ApiKey(host.Config);
            // Every agent except the benchmark, ai agents included.
            opinionated = s.Agents.Where(a => a.Brain != "benchmark").ToList();
            if (key != null)
            {
                var roster = string.Join("\n", opinionated.Select(a => $"- {a.Id}: {a.Name} - {(a.Persona.Length > 0 ? a.Persona : a.Bio)}"));
                var (text, _) = await AiResearch.DecideAsync(key, host!.Config.Ai.Model is { Length: > 0 } model ? model : "claude-sonnet-5-5",
                    "You run a debate in the THRONE AI Arena. Each agent argues in character, 1-3 punchy sentences, citing real numbers and fresh news (use web search).\nReply with ONLY JSON: {\"debate\":[{\"id\":\"agent id\",\"stance\":\"BUY|HOLD|SELL\",\"argument\":\"...\"}],\"verdict\":\"2 sentences weighing both sides\"}",
                    $"Debate {symbol}. Facts from THRONE: {facts}\nAgents:\n{roster}");
                var m = Regex.Match(text, @"\{[\s\S]*\}").Value;
                using var doc = JsonDocument.Parse(m.Length > 0 ? m : "{}");
                var debate = new List<(ArenaAgent, string, string)>();
                if (doc.RootElement.TryGetProperty("debate", out var ds) && ds.ValueKind == JsonValueKind.Array)
                    foreach (var e in ds.EnumerateArray())
                    {
                        // Debate entries whose id matches no agent are dropped.
                        var a = opinionated.FirstOrDefault(x => x.Id == Util.Str(e, "id"));
                        if (a != null) debate.Add((a, Util.Str(e, "stance").ToUpperInvariant(), Util.Str(e, "argument")));
                    }
                var verdict = Util.Str(doc.RootElement, "verdict");
                if (verdict.Length > 0) debate.Add((new ArenaAgent { Id = "judge", Name = "Moderator", Emoji = "⚖" }, "VERDICT", verdict));
                // The model path returns here; the rule-based stances below run only without a
                // key.
                PostDebate(debate, symbol);
                return debate;
            }
        }

        var lines = new List<(ArenaAgent, string, string)>();
        foreach (var a in opinionated)
        {
            // Each brain's stance comes from the shared facts; for example, an RSI of 28 makes the
            // contrarian say BUY and an RSI of 75 makes it say SELL.
            var (stance, line) = a.Brain switch
            {
                "momentum" => px > s50 && s50 > s200 ? ("BUY", $"Above its 50 and 200-day averages and {ret3:+0;-0}% in 3 months. Trend is your friend.")
                            : px < s50 ? ("SELL", $"Below its 50-day ({Fmt(s50)}). I don't catch falling knives.")
                              : ("HOLD", "Trend is mixed. Wait for a breakout."),
                "contrarian" => rsi < 35 ? ("BUY", $"RSI {rsi:0}: oversold. Panic is my entry.")
                              : rsi > 70 ? ("SELL", $"RSI {rsi:0}: everyone's already in. Take profits.")
                                : ("HOLD", $"RSI {rsi:0} is nothing special."),
                "smart" => buys > sells && buys > 0 ? ("BUY", $"{buys} Congress/insider buys in 90 days. They know something.")
                         : sells > buys ? ("SELL", $"Insiders/Congress sold {sells} times recently.")
                           : ("HOLD", "No smart-money trail to follow."),
                "crypto" => !isCoin ? ("HOLD", "Not a coin. Not my game.")
                          : px > s20 && s20 > s50 ? ("BUY", "Trending above the 20 and 50-day. Send it.")
                            : ("SELL", "Below trend. Cash until it turns."),
                "allweather" => isCoin ? ("HOLD", "Too volatile for an all-weather portfolio.")
                              : px > s200 ? ("HOLD", "Fine as part of a diversified mix. Don't overweight.")
                                : ("SELL", "Below its 200-day. I'd rotate to stronger assets."),
                "ai" => ("HOLD", "Add an Anthropic key in Settings and I'll argue with real news."),
                _ => ("HOLD", "")
            };
            lines.Add((a, stance, line));
        }
        // The most frequent stance wins, and because OrderByDescending is stable, a tie goes to
        // the stance seen first. For example, 3 HOLD, 2 BUY and 1 SELL give "leans HOLD (3 of 6
        // agents)".
        lines.Add((new ArenaAgent { Id = "judge", Name = "Moderator", Emoji = "⚖" },
            "VERDICT", $"The arena leans {lines.GroupBy(x => x.Item2).OrderByDescending(g => g.Count()).First().Key} " +
                       $"({lines.Count(x => x.Item2 == lines.GroupBy(y => y.Item2).OrderByDescending(g => g.Count()).First().Key)} of {lines.Count} agents). {facts}"));
        PostDebate(lines, symbol);
        return lines;
    }

    /// <summary>
    /// Saves each line as a Discussion post on a freshly loaded state; the moderator line is not
    /// posted.
    /// </summary>
    static void PostDebate(List<(ArenaAgent, string, string)> lines, string symbol)
    {
        var s = Load();
        foreach (var (a, stance, line) in lines)
        {
            if (a.Id == "judge") continue;
            s.Posts.Add(new ArenaPost { Time = DateTime.Now, AgentId = a.Id, Kind = "Discussion", Symbol = symbol,
                Text = $"{symbol}: {stance}. {line}" });
        }
        Save(s);
    }

    /// <summary>
    /// Formats prices by scale: 1234.5 gives 1,234.50, 12.3456 stays 12.3456, and 0.000123456 gives
    /// 0.000123.
    /// </summary>
    static string Fmt(double px) => px >= 100 ? px.ToString("N2") : px >= 1 ? px.ToString("0.00##") : px.ToString("0.######");
}
