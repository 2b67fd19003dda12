/*
 * Runs a once-a-day trading pass over a slice of the user's brokerage account, plus forex trades
 * on a simulated or OANDA account, and keeps that state in a JSON file. TickAsync is driven by a
 * background loop: it checks forex stops and targets every 10 minutes, checks stock holdings
 * hourly, and starts RunAsync once the configured time of day has passed. RunAsync builds a
 * plain-text market picture and sends it to Claude through AiResearch when a key exists; without a
 * key, regex rules read the same text instead. ApplyLimits then trims the proposed actions to the
 * user's budget and caps, and ExecuteAsync places them either at once or later through
 * ApproveAsync. State is reloaded from disk at each entry point and saved after each change, so
 * edits made elsewhere between steps are picked up.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using TalnoVio.Sources;
using TalnoVio.Strategies;

namespace TalnoVio.Desktop;

/// <summary>
/// Autopilot: once per day while the app is open, THRONE reviews the market and places a small amount
/// of money where the evidence lines up, within the limits you set.
/// </summary>
public static partial class Autopilot
{
    /// <summary>
    /// State file in the user data directory. Load and Save read and write the whole file each
    /// time, with no caching.
    /// </summary>
    static string FilePath => Path.Combine(BotHost.UserDataDir, "autopilot.json");
    /// <summary>
    /// One-slot gate: only one RunAsync can hold it, and IsRunning reports true while it is taken.
    /// </summary>
    static readonly SemaphoreSlim Running = new(1, 1);
    /// <summary>
    /// Starts at MinValue, so the first tick after launch runs the hourly stop check at once.
    /// </summary>
    static DateTime _lastStopCheck = DateTime.MinValue;
    /// <summary>
    /// Pairs whose six-month trends are computed for the forex section of the context and for the
    /// rules engine.
    /// </summary>
    static readonly string[] FxWatch = ["EUR/USD", "USD/JPY", "GBP/USD", "AUD/USD", "USD/CAD", "USD/CHF", "NZD/USD", "EUR/JPY", "GBP/JPY", "XAU/USD"];
    /// <summary>
    /// Starts at MinValue, so the first tick runs the forex stop check at once.
    /// </summary>
    static DateTime _lastFxCheck = DateTime.MinValue;
    /// <summary>
    /// Latest total unrealized forex P/L of the autopilot's own positions; CheckFxAsync writes it
    /// and resets it to 0 when nothing is held.
    /// </summary>
    static double _fxUnrealized;

    /// <summary>
    /// Reads the saved state, falling back to fresh defaults when there is none.
    /// </summary>
    public static AutopilotState Load()
    {
        try
        {
            // A missing file, or JSON that deserializes to null, gives a fresh state. Malformed
            // JSON is caught below and also gives defaults; other I/O errors reach the caller.
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<AutopilotState>(File.ReadAllText(FilePath)) ?? new AutopilotState()
                : new AutopilotState();
        }
        catch (JsonException) { return new AutopilotState(); }
    }

    /// <summary>
    /// Writes the state back as indented JSON, creating the data directory if needed.
    /// </summary>
    public static void Save(AutopilotState s)
    {
        // Keeps only the newest 120 runs: with 125 stored, the first 5 (oldest) are dropped.
        if (s.Runs.Count > 120) s.Runs.RemoveRange(0, s.Runs.Count - 120);
        Directory.CreateDirectory(BotHost.UserDataDir);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(s, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// True while the semaphore's single slot is taken, that is, while RunAsync is working.
    /// </summary>
    public static bool IsRunning => Running.CurrentCount == 0;

    /// <summary>Called by the background loop: runs the daily pass once, then keeps holdings safe.</summary>
    public static async Task TickAsync(BotHost host)
    {
        // Reloaded on every tick, so changes the user makes to settings or pause take effect
        // without a restart.
        var s = Load();
        if (!s.Settings.Enabled || s.Paused) return;

        // Forex check is throttled to once per 10 minutes of wall-clock time, tracked in a static
        // field shared across ticks.
        if (DateTime.Now - _lastFxCheck > TimeSpan.FromMinutes(10))
        {
            _lastFxCheck = DateTime.Now;
            await CheckFxAsync(s);
        }
        if (DateTime.Now - _lastStopCheck > TimeSpan.FromHours(1))
        {
            _lastStopCheck = DateTime.Now;
            await CheckStopsAsync(host, s);
        }

        // Daily pass: after the configured time, once per day.
        if (s.LastRunDay == DateTime.Today.ToString("yyyy-MM-dd")) return;
        // RunAt is parsed with the invariant culture, e.g. "09:30" gives 9:30; anything unparsable
        // falls back to 10:00.
        if (!TimeSpan.TryParse(s.Settings.RunAt, CultureInfo.InvariantCulture, out var runAt)) runAt = new TimeSpan(10, 0, 0);
        // Before the run time nothing happens, and a later tick the same day tries again.
        if (DateTime.Now.TimeOfDay < runAt) return;
        // RunAsync stamps LastRunDay itself, so this line fires at most once per day even when the
        // run fails.
        await RunAsync(host, manual: false);
    }

    // ----- the market picture fed to the model (and to the rules engine) -----

    static async Task<string> ContextAsync(BotHost host, AutopilotState s, List<FxTrend> fxTrends)
    {
        var sb = new System.Text.StringBuilder();
        // Account and positions come from the broker on every call, so the context always reflects
        // live values.
        var acct = await host.Alpaca.GetAccountAsync();
        var positions = await host.Alpaca.GetPositionsAsync();
        sb.AppendLine($"ACCOUNT: equity ${acct.Equity:N0}, cash ${acct.Cash:N0}, mode {host.ModeLabel}.");
        decimal aiValue = 0;
        sb.AppendLine("YOUR (AI) HOLDINGS:");
        foreach (var h in s.Holdings.Values)
        {
            // Holdings are matched to broker positions by normalized symbol, because crypto
            // symbols can appear in different forms.
            var p = positions.FirstOrDefault(x => Util.Norm(x.Symbol) == Util.Norm(h.Symbol));
            // With no live position, the invested amount stands in for current value and the
            // percentage prints as 0.
            var value = p?.MarketValue ?? h.Usd;
            aiValue += value;
            sb.AppendLine($"  {h.Symbol}: invested ${h.Usd:N0} on {h.Opened:MMM d} @ {h.EntryPrice:0.####}, now ${value:N0} ({p?.UnrealizedPlPct * 100 ?? 0:+0.0;-0.0}%). Why bought: {h.Reason}");
        }
        if (s.Holdings.Count == 0) sb.AppendLine("  (none)");
        // Free budget here uses market value, floored at 0. For example, a $1,000 budget with
        // holdings now worth $1,200 shows $0 free. ApplyLimits instead uses invested cost.
        sb.AppendLine($"BUDGET: ${s.Settings.Budget:N0} total, ${Math.Max(0, s.Settings.Budget - aiValue):N0} free to invest; max ${s.Settings.MaxPerTrade:N0} per trade; max {s.Settings.MaxTradesPerDay} trades today. Realized P/L so far ${s.RealizedPnl:N0}.");
        // Account positions not keyed in the autopilot's holdings are listed so the model leaves
        // them alone.
        var others = positions.Where(p => !s.Holdings.ContainsKey(Util.Norm(p.Symbol))).Select(p => p.Symbol).ToList();
        if (others.Count > 0) sb.AppendLine("OTHER POSITIONS IN THE ACCOUNT (not yours, don't buy these): " + string.Join(", ", others));

        // The market brief is appended after the account section. RulesDecision scans this same
        // text with regexes, so the brief's line formats matter to it.
        sb.Append(await MarketBriefAsync(host, s.Settings.AllowStocks, s.Settings.AllowCrypto));
        // Also fills fxTrends, the list RunAsync passes in, which RulesFx later reads.
        sb.Append(await FxContextAsync(s, fxTrends));
        return sb.ToString();
    }

    /// <summary>
    /// Raw string with $$, so single braces stay literal JSON and only {{...}} is interpolated.
    /// With stocks and crypto both allowed, the Allowed line reads "US stocks &amp; ETFs and crypto
    /// pairs written like BTC/USD". The forex instructions and the fx action names appear only when
    /// AllowForex is on.
    /// </summary>
    static string SystemPrompt(AutopilotSettings st) => $$"""
        You are THRONE Autopilot, managing a small slice of a retail investor's account once per day.
        Style: {{st.Style}} ({{(st.Style switch
        {
            "Careful" => "capital preservation first, broad ETFs and large caps, few trades",
            "Aggressive" => "momentum and higher-risk names allowed, still diversified",
            _ => "mix of quality large caps, ETFs and a few higher-conviction ideas"
        })}}).
        Allowed: {{(st.AllowStocks ? "US stocks & ETFs" : "")}}{{(st.AllowStocks && st.AllowCrypto ? " and " : "")}}{{(st.AllowCrypto ? "crypto pairs written like BTC/USD" : "")}}{{(!st.AllowStocks && !st.AllowCrypto ? "no stocks or crypto" : "")}}: long only (no shorting, no options, no leverage), actions buy/sell with a usd amount.
        {{(st.AllowForex
            ? "Forex (only if a FOREX ACCOUNT section is present): go long or short currency pairs from the FX PAIRS list with fx_long / fx_short, giving stop_pips and take_profit_pips (THRONE sizes the trade to the risk limit, no usd needed), and fx_close for YOUR (AI) FOREX POSITIONS. Trade clear trends, prefer open sessions, avoid fighting big news."
            : "No forex.")}}
        Rules: stay within the free budget and per-trade cap; at most {{st.MaxTradesPerDay}} actions in total; only SELL symbols listed under YOUR (AI) HOLDINGS;
        prefer doing nothing over forcing trades; diversify (no single name over 35% of budget); do not buy stocks if the market is closed (crypto is fine).
        You may use web search to check important news before acting. Be honest about uncertainty.
        Reply with ONLY a JSON object (no markdown fences):
        {"market_view":"2-4 sentences on stocks, crypto{{(st.AllowForex ? " and currencies" : "")}} today","summary":"one sentence on what you did and why",
         "actions":[{"action":"buy|sell{{(st.AllowForex ? "|fx_long|fx_short|fx_close" : "")}}","symbol":"TICKER, COIN/USD{{(st.AllowForex ? " or EUR/USD" : "")}}","usd":123,{{(st.AllowForex ? "\"stop_pips\":40,\"take_profit_pips\":80," : "")}}"reason":"short reason","confidence":1-10}],
         "watchlist":["TICKER", "..."]}
        """;

    /// <param name="manual">True when the user started the run by hand.</param>
    public static async Task<AutopilotRun?> RunAsync(BotHost host, bool manual)
    {
        // Zero timeout: if another run holds the gate (a manual run during a scheduled one, say),
        // this returns null at once instead of waiting.
        if (!await Running.WaitAsync(0)) return null;
        try
        {
            var s = Load();
            // The day is stamped and saved before any network work, so TickAsync won't start a
            // second scheduled pass today even if this one throws.
            s.LastRunDay = DateTime.Today.ToString("yyyy-MM-dd");
            Save(s);
            Log.Info("🧠 Autopilot is reviewing the markets…");
            var run = new AutopilotRun { Time = DateTime.Now };

            // A null key means no Anthropic key is configured and the rules engine below is used
            // instead.
            var key = AiResearch.ApiKey(host.Config);
            var fxTrends = new List<FxTrend>();
            // Must run before RulesFx, because it is what fills fxTrends.
            var context = await ContextAsync(host, s, fxTrends);
            if (key != null)
            {
                run.Engine = "Claude";
                // An empty configured model name falls back to the built-in default model string.
                var (text, sources) = await AiResearch.DecideAsync(key, host.Config.Ai.Model is { Length: > 0 } m ? m : "claude-sonnet-5-5", SystemPrompt(s.Settings), context);
                // At most 8 web sources are kept with the run.
                run.Sources = sources.Take(8).ToList();
                // The reply is parsed into actions; any JSON error reaches the catch below and the
                // run returns null.
                ParseDecision(text, run);
            }
            else
            {
                run.Engine = "Rules (add an Anthropic key for AI)";
                RulesDecision(context, s, run);
                // Counting stock ideas first lets the summary report how many forex ideas RulesFx
                // added after them.
                var stockCount = run.Actions.Count;
                RulesFx(s, fxTrends, run);
                if (run.Actions.Count > stockCount)
                    run.Summary = $"Found {run.Actions.Count} idea(s) where the evidence lines up (including {run.Actions.Count - stockCount} forex).";
            }

            // Enforce the user's limits over whatever the brain asked for.
            ApplyLimits(s, run);
            // With AutoExecute, trades are placed now; otherwise actions that survived the limits
            // wait for ApproveAsync.
            if (s.Settings.AutoExecute)
            {
                await ExecuteAsync(host, s, run);
                run.Approved = true;
            }
            else
            {
                // Only actions that ApplyLimits left with an empty Result are marked pending.
                // Skipped ones keep their reason, and ExecuteAsync passes over them.
                foreach (var a in run.Actions.Where(a => a.Result.Length == 0)) a.Result = "waiting for your approval";
            }
            // ExecuteAsync has already saved holdings, so this reload picks them up before the run
            // is appended.
            s = Load(); // re-read so we don't clobber anything changed while thinking
            s.Runs.Add(run);
            Save(s);
            // Counts only actions whose Result is exactly "done", which is the string ExecuteAsync
            // and ExecuteFxAsync set on success.
            var done = run.Actions.Count(a => a.Result == "done");
            Log.Info($"🧠 AUTOPILOT: {run.Summary} ({(s.Settings.AutoExecute ? $"{done} trade(s) placed" : $"{run.Actions.Count} idea(s) waiting for approval")})");
            return run;
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or TaskCanceledException or JsonException)
        {
            // Network, parse and cancellation failures are logged and give null. LastRunDay is
            // already saved, so the scheduler won't retry today.
            Log.Warn("🧠 Autopilot couldn't finish today's review: " + ex.Message);
            return null;
        }
        finally { Running.Release(); }
    }

    /// <summary>
    /// Turns the model's reply into run fields and AiAction entries.
    /// </summary>
    static void ParseDecision(string text, AutopilotRun run)
    {
        // Greedy match from the first "{" to the last "}", so prose or code fences around the
        // object are dropped. With no braces at all, "{}" is parsed and the summary gets its
        // default.
        var json = Regex.Match(text, @"\{[\s\S]*\}").Value;
        using var doc = JsonDocument.Parse(json.Length > 0 ? json : "{}");
        var root = doc.RootElement;
        run.MarketView = Util.Str(root, "market_view");
        run.Summary = Util.Str(root, "summary") is { Length: > 0 } sum ? sum : "Reviewed the market.";
        if (root.TryGetProperty("actions", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var a in arr.EnumerateArray())
            {
                // Missing or non-numeric pip values become 0; FxAllowed later treats 0 or less as
                // "use the default".
                double Num(string k) => a.TryGetProperty(k, out var p) && p.ValueKind == JsonValueKind.Number ? p.GetDouble() : 0;
                // A missing usd becomes 0; ApplyLimits treats 0 or less as a request for the
                // per-trade maximum.
                var usd = a.TryGetProperty("usd", out var u) && u.ValueKind == JsonValueKind.Number ? u.GetDecimal() : 0;
                // Missing or non-numeric confidence defaults to 5; a fractional number is rounded
                // to the nearest whole value.
                var conf = a.TryGetProperty("confidence", out var c) && c.ValueKind == JsonValueKind.Number ? (int)Math.Round(c.GetDouble()) : 5;
                // The action name is lower-cased and the symbol is trimmed and upper-cased, so
                // later string comparisons see one casing.
                run.Actions.Add(new AiAction
                {
                    Action = Util.Str(a, "action").ToLowerInvariant(),
                    Symbol = Util.Str(a, "symbol").Trim().ToUpperInvariant(),
                    Usd = usd,
                    Reason = Util.Str(a, "reason"),
                    Confidence = conf,
                    StopPips = Num("stop_pips"),
                    TakeProfitPips = Num("take_profit_pips"),
                });
            }
        // Watchlist keeps up to 10 non-empty strings; a JSON null becomes "" and is dropped.
        if (root.TryGetProperty("watchlist", out var wl) && wl.ValueKind == JsonValueKind.Array)
            run.Watchlist = wl.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).Take(10).ToList();
    }

    /// <summary>Without AI, the rules engine acts on the strong picks listed in the market context.</summary>
    static void RulesDecision(string context, AutopilotState s, AutopilotRun run)
    {
        // Rules mode needs no network: it reads picks out of the context text built for the model.
        run.MarketView = "Rules mode: buying where Congress/insider buying or strong historical setups line up. Add an Anthropic key in Settings for AI judgment with news.";
        var picks = new List<(string Symbol, string Reason)>();
        // Stocks count as open only if the market brief contains this exact phrase; otherwise only
        // symbols with "/" (crypto) can be bought.
        bool stocksOpen = context.Contains("market open now: True");
        // Symbols with an >=60% recent record over real sample sizes.
        foreach (Match m in Regex.Matches(context, @"^\s+([A-Z./]+) (.+?): (\d+)% wins over (\d+) trades, avg \+", RegexOptions.Multiline))
            if (int.Parse(m.Groups[3].Value) >= 60 && int.Parse(m.Groups[4].Value) >= 8)
                picks.Add((m.Groups[1].Value, m.Groups[2].Value + " setup with " + m.Groups[3].Value + "% historical wins"));
        // Confluence leaders with several independent sources agreeing.
        foreach (Match m in Regex.Matches(context, @"^\s+([A-Z./]+) score (\d+\.\d)", RegexOptions.Multiline))
            if (double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) >= 4)
                picks.Add((m.Groups[1].Value, "smart-money signals stacking"));

        // Careful allows 1 buy, Aggressive allows up to MaxTradesPerDay, and any other style
        // allows the smaller of 2 and that cap. With a cap of 3, the middle style gets 2.
        int openSlots = s.Settings.Style == "Careful" ? 1 : s.Settings.Style == "Aggressive" ? s.Settings.MaxTradesPerDay : Math.Min(2, s.Settings.MaxTradesPerDay);
        // DistinctBy keeps a symbol's first pick, so a historical-setup reason wins over the
        // confluence reason. Symbols already held, and stocks while the market is closed, are
        // filtered out before slots are taken.
        foreach (var (sym, why) in picks.DistinctBy(p => p.Symbol)
                     .Where(p => !s.Holdings.ContainsKey(Util.Norm(p.Symbol)) && (stocksOpen || p.Symbol.Contains('/')))
                     .Take(openSlots))
            run.Actions.Add(new AiAction { Action = "buy", Symbol = sym, Usd = s.Settings.MaxPerTrade, Reason = why, Confidence = 6 });
        // The summary counts stock ideas only; RunAsync rewrites it if forex ideas are added.
        run.Summary = run.Actions.Count > 0 ? $"Found {run.Actions.Count} idea(s) where the evidence lines up." : "Nothing strong enough today - staying put.";
    }

    /// <summary>
    /// Marks each action skipped or allowed, in list order, against budget, daily count, holdings
    /// and asset type.
    /// </summary>
    static void ApplyLimits(AutopilotState s, AutopilotRun run)
    {
        var st = s.Settings;
        // Budget used is measured at invested cost, not current market value.
        var aiNow = s.Holdings.Values.Sum(h => h.Usd);
        var freeBudget = Math.Max(0, st.Budget - aiNow);
        // One shared counter: stock and forex actions both draw on the same daily trade limit.
        int tradesLeft = st.MaxTradesPerDay;
        // Starts from forex positions already held; FxAllowed raises it for each new open it
        // accepts.
        int fxOpen = s.FxHoldings.Count;
        foreach (var a in run.Actions)
        {
            // Runs first, so a model's buy or sell on a currency pair is routed to the forex
            // branch below.
            NormalizeFxAction(s, a);
            if (a.Action.StartsWith("fx_"))
            {
                if (tradesLeft <= 0) { a.Result = "skipped: daily trade limit"; continue; }
                // FxAllowed writes its own skip reason; only accepted forex actions use a trade
                // slot.
                if (FxAllowed(s, a, ref fxOpen)) tradesLeft--;
                continue;
            }
            // Any symbol with "/" is treated as crypto here, since forex pairs were already
            // diverted above.
            bool crypto = a.Symbol.Contains('/');
            switch (a.Action)
            {
                case "buy" or "sell":
                    if (tradesLeft <= 0) { a.Result = "skipped: daily trade limit"; break; }
                    if (a.Action == "sell")
                    {
                        // Sells are allowed only for the autopilot's own holdings. They cost no
                        // budget but still use a trade slot.
                        if (!s.Holdings.ContainsKey(Util.Norm(a.Symbol))) { a.Result = "skipped: autopilot doesn't own it"; break; }
                    }
                    else if (crypto && !st.AllowCrypto || !crypto && !st.AllowStocks) { a.Result = "skipped: asset type not allowed"; break; }
                    else if (!crypto && !Util.IsTicker(a.Symbol)) { a.Result = "skipped: not a valid ticker"; break; }
                    else if (s.Holdings.ContainsKey(Util.Norm(a.Symbol))) { a.Result = "skipped: already holds it"; break; }
                    else
                    {
                        // A request of 0 or less becomes the per-trade cap, then it is capped by
                        // both limits. For example, a $300 request with a $100 cap and $60 free
                        // becomes $60.
                        a.Usd = Math.Min(Math.Min(a.Usd <= 0 ? st.MaxPerTrade : a.Usd, st.MaxPerTrade), freeBudget);
                        // Anything under $5 after capping is dropped rather than sent as a tiny
                        // order.
                        if (a.Usd < 5) { a.Result = "skipped: budget used up"; break; }
                        // Later buys in the same run see the reduced budget.
                        freeBudget -= a.Usd;
                    }
                    // Reached only by accepted buys and sells; every skip path breaks out before
                    // this line.
                    tradesLeft--;
                    break;
                default:
                    a.Result = "skipped: unknown action";
                    break;
            }
        }
    }

    /// <summary>
    /// Places each pending action and records the outcome on it. Also called by ApproveAsync for
    /// stored runs.
    /// </summary>
    public static async Task ExecuteAsync(BotHost host, AutopilotState s, AutopilotRun run)
    {
        // Fetched once up front; buys check it for existing positions and sells use it for live
        // market value.
        var positions = await host.Alpaca.GetPositionsAsync();
        // Only actions never decided or still awaiting approval are run, so "done", "failed" and
        // "skipped" ones are never retried.
        foreach (var a in run.Actions.Where(a => a.Result.Length == 0 || a.Result == "waiting for your approval"))
        {
            if (a.Action.StartsWith("fx_"))
            {
                // Forex goes through its own path, which returns a result string and catches its
                // own errors.
                a.Result = await ExecuteFxAsync(s, a);
                continue;
            }
            bool crypto = a.Symbol.Contains('/');
            // Crypto symbols are normalized for the broker; stock tickers are used as written.
            var sym = crypto ? MarketData.Normalize(a.Symbol) : a.Symbol;
            try
            {
                if (a.Action == "buy")
                {
                    // A buy is refused if the account already has this symbol from any source, so
                    // the autopilot's holding record only covers what it bought itself.
                    if (positions.Any(p => Util.Norm(p.Symbol) == Util.Norm(sym)))
                    {
                        a.Result = "skipped: already in the account (not the autopilot's)";
                        continue;
                    }
                    // Price is taken before the order and stored only as the entry reference; the
                    // order itself is a dollar amount.
                    var price = crypto
                        ? await host.Alpaca.GetLatestCryptoPriceAsync(Util.ToPair(sym))
                        : await host.Alpaca.GetLatestStockPriceAsync(sym);
                    // Dollar order rounded to cents; the holding below is recorded only if this
                    // call returns without throwing.
                    await host.Alpaca.SubmitOrderAsync(sym, Side.Buy, crypto, Math.Round(a.Usd, 2));
                    s.Holdings[Util.Norm(sym)] = new AiHolding
                    {
                        Symbol = sym,
                        Usd = Math.Round(a.Usd, 2),
                        EntryPrice = price,
                        Opened = DateTime.Now,
                        Reason = a.Reason,
                    };
                    Log.Trade($"🧠 Autopilot BUY ${a.Usd:N2} of {sym} - {a.Reason}");
                }
                else // sell
                {
                    // If the autopilot no longer holds the symbol, the indexer throws
                    // KeyNotFoundException and the catch below records a failure.
                    var held = s.Holdings[Util.Norm(sym)];
                    var live = positions.FirstOrDefault(p => Util.Norm(p.Symbol) == Util.Norm(sym));
                    await host.Alpaca.ClosePositionAsync(sym);
                    // P/L is live market value minus invested cost: $100 invested now worth $112
                    // gives +$12. With no live position it comes to 0.
                    var pnl = (live?.MarketValue ?? held.Usd) - held.Usd;
                    s.RealizedPnl += pnl;
                    s.Holdings.Remove(Util.Norm(sym));
                    Log.Trade($"🧠 Autopilot SELL {sym} ({pnl:+$#,0.00;-$#,0.00}) - {a.Reason}");
                }
                a.Result = "done";
            }
            catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or SkipTradeException or KeyNotFoundException or TaskCanceledException or JsonException)
            {
                // Any error mentioning "closed" is shown as the stock market being closed; other
                // errors keep only their first line.
                a.Result = "failed: " + (ex.Message.Contains("closed", StringComparison.OrdinalIgnoreCase)
                    ? "stock market closed" : ex.Message.Split('\n')[0]);
            }
        }
        // One save after the loop persists holding changes and realized P/L for every action.
        Save(s);
    }

    /// <summary>Execute ideas from a run you decided to approve (run index as in state.Runs).</summary>
    public static async Task ApproveAsync(BotHost host, int runIndex)
    {
        var s = Load();
        // An out-of-range index is ignored silently.
        if (runIndex < 0 || runIndex >= s.Runs.Count) return;
        var run = s.Runs[runIndex];
        // A run that is already approved is never executed twice.
        if (run.Approved) return;
        ApplyLimits(s, new AutopilotRun()); // no-op but keeps behaviour uniform
        // Only actions still marked as waiting are executed, using freshly loaded holdings.
        await ExecuteAsync(host, s, run);
        run.Approved = true;
        // The run is an element of s.Runs, so saving s also stores its Approved flag and the
        // per-action results.
        Save(s);
    }

    // ----- forex: THRONE's own simulated account + OANDA practice + live -----

    /// <summary>Where autopilot trades go: the stored default (Settings), PRO-gated for live.</summary>
    static (string Venue, string Label, string? Blocked) FxVenue()
    {
        // Falls back to the simulator unless OANDA mode is selected and both token and account id
        // are set.
        var o = ForexData.LoadOanda();
        if (o.Mode != "oanda" || o.Token.Length == 0 || o.AccountId.Length == 0)
            return ("sim", "THRONE simulated FX account", null);
        // Live OANDA without PRO still reports the oanda venue but with a Blocked reason; callers
        // treat any non-null Blocked as "no forex".
        if (o.Live && !Licensing.IsPro) return ("oanda", "OANDA live", "live OANDA trading needs a PRO license");
        return ("oanda", o.Live ? "OANDA LIVE (real money)" : "OANDA practice", null);
    }

    static async Task<(List<ForexData.FxQuote> Quotes, Dictionary<string, double> Mids)> FxQuotesAsync()
    {
        var quotes = await ForexData.QuotesAsync();
        // Mid prices keyed by pair name, used by the P/L and sizing helpers for conversions.
        return (quotes, quotes.ToDictionary(x => x.Pair.Name, x => x.Mid));
    }

    static async Task<double> FxEquityAsync(string venue, IReadOnlyDictionary<string, double> mids)
    {
        // OANDA equity comes from the broker's account summary.
        if (venue == "oanda")
            return (await new ForexData.Oanda(ForexData.LoadOanda()).SummaryAsync()).Equity;
        var sim = ForexData.LoadSim();
        // Sim equity is balance plus unrealized P/L. A position whose pair is unknown or has no
        // current mid adds 0.
        return sim.Balance + sim.Positions.Sum(p =>
        {
            var pair = ForexData.Find(p.Pair);
            return pair is not null && mids.TryGetValue(p.Pair, out var mid) ? ForexData.PnlUsd(pair, p.Long, p.Units, p.Entry, mid, mids) : 0;
        });
    }

    /// <summary>Default stop: 200 pips for gold, 60 for yen-quoted and pound pairs, 40 otherwise.</summary>
    static double DefaultStopPips(FxPair p) => p.IsGold ? 200 : p.Quote == "JPY" || p.Base == "GBP" ? 60 : 40;

    static async Task<List<FxTrend>> FxTrendsAsync(List<ForexData.FxQuote> quotes)
    {
        // Builds a trend row for each watched pair that has a quote and enough price history.
        var list = new List<FxTrend>();
        foreach (var name in FxWatch)
        {
            var q = quotes.FirstOrDefault(d => d.Pair.Name == name);
            if (q is null) continue;
            try
            {
                // Six months of daily closes, keeping only positive values.
                var closes = (await ResearchData.ClosesAsync(q.Pair.Yahoo, "6mo", "1d")).Select(x => x.Item2).Where(x => x > 0).ToList();
                // Pairs with fewer than 50 usable closes are skipped, which also keeps the 50-day
                // average and closes[^21] in range.
                if (closes.Count < 50) continue;
                // Month change compares the live mid with the 21st close from the end; a mid of
                // 1.10 against 1.08 gives about +1.85%. The two flags say whether the mid is above
                // the 20- and 50-close averages.
                list.Add(new FxTrend(q.Pair, q.Mid, q.ChangePct,
                    (q.Mid / closes[^21] - 1) * 100,
                    q.Mid > closes.TakeLast(20).Average(),
                    q.Mid > closes.TakeLast(50).Average()));
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
            { /* a pair without history just isn't traded */ }
        }
        return list;
    }

    static async Task<string> FxContextAsync(AutopilotState s, List<FxTrend> trendsOut)
    {
        // With forex off the section is empty. The prompt then allows forex only when a FOREX
        // ACCOUNT section appears, and trendsOut stays empty.
        if (!s.Settings.AllowForex) return "";
        var (venue, label, blocked) = FxVenue();
        // Blocked or closed-market results return before any trends are added, so RulesFx proposes
        // nothing either.
        if (blocked is not null) return "FOREX: not available today (" + blocked + "). No forex actions.\n";
        if (!ForexData.WeekOpen(DateTime.UtcNow))
            return "FOREX: the market is closed for the weekend. No forex actions.\n";
        try
        {
            var sb = new System.Text.StringBuilder();
            var (quotes, mids) = await FxQuotesAsync();
            var equity = await FxEquityAsync(venue, mids);
            // Risk per trade is equity times FxRiskPct: $10,000 at 1% is about $100 between entry
            // and stop.
            sb.AppendLine($"FOREX ACCOUNT: {label}, equity ${equity:N0}. Each new forex trade risks about ${equity * s.Settings.FxRiskPct / 100:N0} ({s.Settings.FxRiskPct:0.#}%) between entry and stop; THRONE sizes it. Max {s.Settings.MaxFxPositions} autopilot forex positions.");
            sb.AppendLine("YOUR (AI) FOREX POSITIONS:");
            foreach (var h in s.FxHoldings.Values)
            {
                var pair = ForexData.Find(h.Pair);
                // A holding whose pair is unknown or has no mid shows a P/L of 0.
                var pnl = pair is not null && mids.TryGetValue(h.Pair, out var mid) ? ForexData.PnlUsd(pair, h.Long, h.Units, h.Entry, mid, mids) : 0;
                sb.AppendLine($"  {h.Pair} {(h.Long ? "LONG" : "SHORT")} {h.Units:N0} units @ {pair?.Format(h.Entry)}, stop {pair?.Format(h.StopLoss)}, target {pair?.Format(h.TakeProfit)}, P/L ${pnl:N2}. Why: {h.Reason}");
            }
            if (s.FxHoldings.Count == 0) sb.AppendLine("  (none)");
            var open = ForexData.Sessions(DateTime.UtcNow).Where(x => x.Open).Select(x => x.Name).ToList();
            sb.AppendLine($"FX SESSIONS OPEN NOW: {(open.Count > 0 ? string.Join(", ", open) : "none (quiet hours)")}");
            // Fills the caller's list; RunAsync later passes the same list to RulesFx.
            trendsOut.AddRange(await FxTrendsAsync(quotes));
            sb.AppendLine("FX PAIRS (price, today, 1 month, vs 20/50-day averages):");
            foreach (var t in trendsOut)
                sb.AppendLine($"  {t.Pair.Name}: {t.Pair.Format(t.Mid)} ({t.DayPct:+0.00;-0.00}% today, {t.MonthPct:+0.0;-0.0}% 1M), {(t.AboveMa20 ? "above" : "below")} 20d, {(t.AboveMa50 ? "above" : "below")} 50d");
            return sb.ToString();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            // Any network failure here turns into a note telling the model to avoid forex, not an
            // error for the whole run.
            return "FOREX: couldn't reach the FX account today (" + ex.Message.Split('\n')[0] + "). No forex actions.\n";
        }
    }

    /// <summary>Rules engine forex: close positions whose trend turned, open pairs with a clear trend.</summary>
    static void RulesFx(AutopilotState s, List<FxTrend> trends, AutopilotRun run)
    {
        // Proposes forex closes and opens from the trend rows, without calling any service.
        if (!s.Settings.AllowForex || trends.Count == 0) return;
        foreach (var h in s.FxHoldings.Values)
        {
            var t = trends.FirstOrDefault(t => t.Pair.Name == h.Pair);
            if (t is null) continue;
            // A long is closed when the price is below both averages, and a short when it is above
            // both; mixed signals keep the position.
            if (h.Long ? !t.AboveMa20 && !t.AboveMa50 : t.AboveMa20 && t.AboveMa50)
                run.Actions.Add(new AiAction { Action = "fx_close", Symbol = h.Pair, Reason = "the trend turned against it", Confidence = 6 });
        }
        // Careful and the middle style get one new forex idea and Aggressive gets two;
        // MaxFxPositions is enforced later in FxAllowed.
        int openSlots = s.Settings.Style switch { "Careful" => 1, "Aggressive" => 2, _ => 1 };
        // Unheld pairs are tried from the largest one-month move down.
        foreach (var t in trends.Where(t => !s.FxHoldings.ContainsKey(t.Pair.Name)).OrderByDescending(t => Math.Abs(t.MonthPct)))
        {
            if (openSlots == 0) break;
            // Gold needs a 3% monthly move and currency pairs 1.5%. For example, EUR/USD at +2.0%
            // and above both averages goes long with a 40-pip stop and an 80-pip target.
            var need = t.Pair.IsGold ? 3.0 : 1.5;
            var up = t.AboveMa20 && t.AboveMa50 && t.MonthPct >= need;
            var down = !t.AboveMa20 && !t.AboveMa50 && t.MonthPct <= -need;
            if (!up && !down) continue;
            run.Actions.Add(new AiAction
            {
                Action = up ? "fx_long" : "fx_short",
                Symbol = t.Pair.Name,
                StopPips = DefaultStopPips(t.Pair), TakeProfitPips = DefaultStopPips(t.Pair) * 2,
                Reason = $"clear {(up ? "up" : "down")}trend: {t.MonthPct:+0.0;-0.0}% in a month, {(up ? "above" : "below")} its 20- and 50-day averages",
                Confidence = 6,
            });
            // Slots drop only when an idea is added; pairs without a clear trend cost nothing.
            openSlots--;
        }
    }

    /// <summary>Checks one forex action against the autopilot's limits and fills in stop/target defaults.</summary>
    static bool FxAllowed(AutopilotState s, AiAction a, ref int fxOpen)
    {
        if (!s.Settings.AllowForex) { a.Result = "skipped: forex not allowed"; return false; }
        var pair = ForexData.Find(a.Symbol);
        if (pair is null) { a.Result = "skipped: not a supported currency pair"; return false; }
        if (a.Action == "fx_close")
        {
            if (!s.FxHoldings.ContainsKey(pair.Name)) { a.Result = "skipped: autopilot doesn't hold it"; return false; }
            return true;
        }
        if (a.Action is not ("fx_long" or "fx_short")) { a.Result = "skipped: unknown action"; return false; }
        if (s.FxHoldings.ContainsKey(pair.Name)) { a.Result = "skipped: already holds it"; return false; }
        if (fxOpen >= s.Settings.MaxFxPositions) { a.Result = "skipped: forex position limit"; return false; }
        var defStop = DefaultStopPips(pair);
        // Stops of 0 or less get the default; others are clamped to between a third and four times
        // it. With a default of 40, 5 becomes about 13.3 and 200 becomes 160.
        a.StopPips = a.StopPips <= 0 ? defStop : Math.Clamp(a.StopPips, defStop / 3, defStop * 4);
        // A missing target becomes twice the stop, and a target below the stop is raised to the
        // stop: stop 60 with target 30 gives 60.
        a.TakeProfitPips = a.TakeProfitPips <= 0 ? a.StopPips * 2 : Math.Max(a.TakeProfitPips, a.StopPips);
        // Counting the accepted open here lets later actions in the same run see the position
        // limit already used.
        fxOpen++;
        return true;
    }

    /// <summary>A model told buy/sell on a pair is written fx_long/fx_short (sell closes its own long).</summary>
    static void NormalizeFxAction(AutopilotState s, AiAction a)
    {
        // Only buy or sell on a symbol ForexData recognizes as a pair is rewritten; everything
        // else is left as is.
        if (a.Action is not ("buy" or "sell") || ForexData.Find(a.Symbol) is null) return;
        // Buy becomes fx_long. Sell becomes fx_close when FxHoldings has an entry keyed by the
        // symbol as written, otherwise fx_short.
        a.Action = a.Action == "buy" ? "fx_long"
            : s.FxHoldings.ContainsKey(a.Symbol) ? "fx_close" : "fx_short";
    }

    /// <summary>Open/close one forex action on the chosen venue, then record it here.</summary>
    static async Task<string> ExecuteFxAsync(AutopilotState s, AiAction a)
    {
        try
        {
            // Venue and market hours are checked again here, since an approval can come long after
            // the run.
            var (venue, _, blocked) = FxVenue();
            if (blocked is not null) return "skipped: " + blocked;
            if (!ForexData.WeekOpen(DateTime.UtcNow)) return "skipped: forex market closed";
            // The action already passed FxAllowed, which rejects unsupported pairs.
            var pair = ForexData.Find(a.Symbol)!;
            var (quotes, mids) = await FxQuotesAsync();
            var q = quotes.FirstOrDefault(d => d.Pair.Name == pair.Name);
            if (q is null) return "failed: no price for " + pair.Name;

            if (a.Action == "fx_close")
            {
                // A close uses the venue stored with the holding, not today's default venue.
                var held = s.FxHoldings[pair.Name];
                double pnl = 0;
                if (held.Venue == "oanda")
                {
                    var oanda = new ForexData.Oanda(ForexData.LoadOanda());
                    var open = (await oanda.TradesAsync()).FirstOrDefault(x => x.Id == held.TradeId);
                    // If OANDA no longer lists the trade, P/L stays 0 and the holding is still
                    // removed below.
                    if (open.Id is not null) { pnl = open.Pnl; await oanda.CloseTradeAsync(held.TradeId!); }
                }
                else
                {
                    var sim = ForexData.LoadSim();
                    var pos = sim.Positions.FirstOrDefault(x => x.Id == held.TradeId);
                    // The sim position is closed at the current quote; if it is already gone, P/L
                    // stays 0.
                    if (pos is not null) pnl = ForexData.SimClose(sim, pos, q, "autopilot", mids).PnlUsd;
                }
                s.FxRealizedPnl += pnl;
                s.FxHoldings.Remove(pair.Name);
                Log.Trade($"🧠 Autopilot FX CLOSE {pair.Name} ({pnl:+$#,0.00;-$#,0.00}) - {a.Reason}");
                return "done";
            }

            var isLong = a.Action == "fx_long";
            var equity = await FxEquityAsync(venue, mids);
            // Units are sized so that hitting the stop loses about equity times FxRiskPct percent.
            var units = ForexData.UnitsForRisk(pair, equity * s.Settings.FxRiskPct / 100, a.StopPips, mids);
            if (units <= 0) return "skipped: too small for the risk limit";
            // Longs enter at the ask and shorts at the bid.
            var entry = isLong ? q.Ask : q.Bid;
            // With a long EUR/USD at 1.1000, a 40-pip stop and a pip of 0.0001, the stop is 1.0960
            // and an 80-pip target is 1.1080.
            var sl = entry + (isLong ? -1 : 1) * a.StopPips * pair.Pip;
            var tp = entry + (isLong ? 1 : -1) * a.TakeProfitPips * pair.Pip;
            string? tradeId;
            if (venue == "oanda")
            {
                var oanda = new ForexData.Oanda(ForexData.LoadOanda());
                // Trade ids are taken before the order so the new trade can be found afterwards by
                // difference.
                var before = (await oanda.TradesAsync()).Select(t => t.Id).ToHashSet();
                var err = await oanda.MarketOrderAsync(pair, (long)(isLong ? units : -units), sl, tp);
                if (err.Length > 0) return "failed: " + err;
                // The new trade is the first one on this pair that was not there before; an empty
                // id is stored if none is found.
                tradeId = (await oanda.TradesAsync()).FirstOrDefault(t => !before.Contains(t.Id) && t.Pair == pair.Name).Id ?? "";
            }
            else
            {
                var sim = ForexData.LoadSim();
                var err = ForexData.SimOpen(sim, q, isLong, units, sl, tp, mids);
                if (err.Length > 0) return "failed: " + err;
                // The newest sim position, at the end of the list, is taken as the one just
                // opened.
                tradeId = sim.Positions[^1].Id;
            }
            s.FxHoldings[pair.Name] = new AiFxHolding
            {
                Pair = pair.Name, Long = isLong, Units = units, Entry = entry,
                StopLoss = sl, TakeProfit = tp, Opened = DateTime.Now,
                Reason = a.Reason, Venue = venue, TradeId = tradeId,
            };
            Log.Trade($"🧠 Autopilot FX {(isLong ? "LONG" : "SHORT")} {units:N0} {pair.Name} @ {pair.Format(entry)}, stop {pair.Format(sl)}, target {pair.Format(tp)} - {a.Reason}");
            return "done";
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or TaskCanceledException or KeyNotFoundException)
        {
            // Errors become a one-line failure result, so the remaining actions in ExecuteAsync
            // still run.
            return "failed: " + ex.Message.Split('\n')[0];
        }
    }

    /// <summary>
    /// Close autopilot forex positions at stop/target: the sim by the live midpoint, OANDA positions
    /// against OANDA's own account (it owns the fills). Also keeps the unrealized P/L.
    /// </summary>
    static async Task CheckFxAsync(AutopilotState s)
    {
        var sim = ForexData.LoadSim();
        // With nothing held anywhere, there is no network call and unrealized P/L is reset to 0.
        if (s.FxHoldings.Count == 0 && sim.Positions.Count == 0) { _fxUnrealized = 0; return; }
        try
        {
            var (quotes, mids) = await FxQuotesAsync();
            // The simulator's own stop and target check covers every sim position, the user's too,
            // and runs only while the forex week is open.
            if (sim.Positions.Count > 0 && ForexData.WeekOpen(DateTime.UtcNow))
                foreach (var c in ForexData.SimCheckStops(sim, quotes, mids))
                    Log.Trade($"💱 FX {c.Pair} closed by {c.Why} ({c.PnlUsd:+$#,0.00;-$#,0.00})");
            // OANDA trades are fetched only if some holding lives there and the current venue is
            // unblocked OANDA. Otherwise this is null and OANDA holdings are left untouched.
            List<(string Id, string Pair, double Units, double Entry, double Pnl)>? oandaTrades = s.FxHoldings.Values.Any(h => h.Venue == "oanda")
                    && FxVenue() is ("oanda", _, null)
                ? await new ForexData.Oanda(ForexData.LoadOanda()).TradesAsync() : null;
            double unreal = 0;
            // Iterates over a copy, because closed holdings are removed from the dictionary inside
            // the loop.
            foreach (var h in s.FxHoldings.Values.ToList())
            {
                if (h.Venue == "sim")
                {
                    var pos = sim.Positions.FirstOrDefault(x => x.Id == h.TradeId);
                    if (pos is not null)
                    {
                        var pair = ForexData.Find(h.Pair);
                        if (pair is not null && mids.TryGetValue(h.Pair, out var mid))
                            unreal += ForexData.PnlUsd(pair, pos.Long, pos.Units, pos.Entry, mid, mids);
                        continue;
                    }
                    // Stop or target hit while we were away: scoop the close out of sim history.
                    var closed = sim.History.LastOrDefault(c => c.Pair == h.Pair && Math.Abs(c.Entry - h.Entry) < 1e-9 && c.Units == h.Units);
                    s.FxRealizedPnl += closed?.PnlUsd ?? 0;
                    s.FxHoldings.Remove(h.Pair);
                    Log.Trade($"🧠 Autopilot FX {h.Pair} closed by {closed?.Why ?? "you"} ({closed?.PnlUsd ?? 0:+$#,0.00;-$#,0.00})");
                }
                else if (oandaTrades is not null)
                {
                    var open = oandaTrades.FirstOrDefault(x => x.Id == h.TradeId);
                    if (open.Id is not null) { unreal += open.Pnl; continue; }
                    // An OANDA trade missing from the open list is treated as closed and dropped,
                    // with no realized P/L added.
                    s.FxHoldings.Remove(h.Pair);
                    Log.Trade("🧠 Autopilot FX " + h.Pair + " closed at OANDA (stop, target or by you)");
                }
            }
            _fxUnrealized = unreal;
            // Saved once after the loop so removals and realized P/L persist together.
            Save(s);
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or TaskCanceledException)
        { /* quotes down? the holdings stay until the next pass that works */ }
    }
}
