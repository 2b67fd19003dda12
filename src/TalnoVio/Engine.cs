/*
 * Runs one trading cycle for each RunCycleAsync call. It resets the daily trade count, runs the
 * optional Kalshi auto-bets, scans whichever signal sources are due and saves the state. It then
 * closes positions it opened when exit rules fire, acts on copied sell signals, places fresh buys,
 * and runs the rule, DCA, grid and basket bots. BotState holds entries, peaks, signals, bot
 * positions and the journal across cycles, and it is saved twice per cycle. In dry run no orders
 * are sent and the writes that record a fill are skipped, but schedule timestamps still advance.
 */
using System.Net.Http.Json;
using System.Text.Json;
using TalnoVio.Strategies;

namespace TalnoVio;

public sealed partial class Engine
{
    private BotConfig cfg;
    private AlpacaClient alpaca;
    private BotState state;
    private List<ISignalSource> sources;
    private bool dryRun;
    /// <summary>
    /// Optional; when null, the Kalshi step of the cycle is skipped. It is set through the Kalshi
    /// init property.
    /// </summary>
    private KalshiAutoBettor? kalshi;
    private bool kalshiDryRun;

    public Engine(BotConfig cfg, AlpacaClient alpaca, BotState state, List<ISignalSource> sources, bool dryRun)
    {
        this.cfg = cfg;
        this.alpaca = alpaca;
        this.state = state;
        this._risk = cfg.Risk;
        this.sources = sources;
        this.dryRun = dryRun;
        _lastFetch = new();
        // MinValue makes the rule, DCA and basket bots due on the first strategy run.
        _lastStrategyRun = DateTime.MinValue;
    }

    /// <summary>Prefix for trade log lines, so dry runs and simulated fills stay
    /// distinguishable from live ones.</summary>
    private string Tag => dryRun ? "[DRY RUN] would " : (alpaca.Sim != null ? "[SIM] " : "");
    public KalshiAutoBettor? Kalshi { get => kalshi; init => kalshi = value; }
    public bool KalshiDryRun { get => kalshiDryRun; init => kalshiDryRun = value; }

    private readonly RiskConfig _risk;
    /// <summary>
    /// Holds the UTC time of the last fetch attempt for each source name. It is stamped before
    /// fetching, so a source that throws still waits its full Interval.
    /// </summary>
    private readonly Dictionary<string, DateTime> _lastFetch;
    /// <summary>
    /// Post-incremented by the status-line check, so the first cycle (0) logs and every 15th after
    /// it does too.
    /// </summary>
    private int _cycles;
    private DateTime _lastStrategyRun;

    public async Task RunCycleAsync(CancellationToken ct)
    {
        // The key is the UTC date, so the trade counter resets at UTC midnight, not local
        // midnight.
        var day = DateTime.UtcNow.ToString("yyyy-MM-dd");
        if (state.TradeDay != day) { state.TradeDay = day; state.TradesToday = 0; }

        // Kalshi auto-bets run first and independently of everything below it.
        if (Kalshi is not null)
        {
            // Failures other than cancellation are only logged, so a Kalshi error never stops the
            // stock part of the cycle.
            try { await Kalshi.RunAsync(KalshiDryRun, ct); }
            catch (OperationCanceledException) { throw; }
            catch (Exception e) { Log.Warn($"Kalshi auto-bets failed: {e.Message}"); }
        }

        // Not wrapped in a try, so an account error ends the cycle here before any scan or save.
        var acct = await alpaca.GetAccountAsync();
        if (acct.TradingBlocked) { Log.Error("Alpaca reports trading is blocked on this account. Skipping cycle."); return; }

        // ---- Scan every source ----
        var newSignals = 0;
        var scanned = new List<string>();
        foreach (var src in sources)
        {
            // A source is skipped until its Interval has passed; with a 5-minute interval and a
            // fetch 3 minutes ago, it is skipped this cycle.
            if (_lastFetch.TryGetValue(src.Name, out var last) && DateTime.UtcNow - last < src.Interval) continue;
            _lastFetch[src.Name] = DateTime.UtcNow;
            scanned.Add(src.Name);
            try
            {
                // Only what AddSignals returns is counted and logged as new.
                var sigs = state.AddSignals(await src.FetchAsync(ct));
                newSignals += sigs.Count;
                foreach (var s in sigs) Log.Info($"New signal: {s}");
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e)
            { Log.Warn($"{src.Name} failed: {e.Message}"); }
        }
        // Status line every 15th cycle.
        if (_cycles++ % 15 == 0 && scanned.Count > 0)
            Log.Info($"Scanned {string.Join(", ", scanned)} | equity ${acct.Equity:N2} | today {acct.DayChangePct:+0.00;-0.00;0.00}%{(alpaca.Simulated ? " (simulated)" : "")}");
        // Drops signals older than the configured window, so only recent signals can lead to
        // trades.
        state.Prune(_risk.SignalWindowDays);

        // Persist the scanned signals now, before anything below can fail.
        state.Save();

        var marketOpen = await alpaca.IsMarketOpenAsync();
        // Live holdings every cycle - even with nothing new from the scan, open
        // positions still need exit management (stops, targets, rotation).
        var positions = await alpaca.GetPositionsAsync();
        // Only in live mode are tracked entries dropped when their symbol is no longer among the
        // live positions.
        if (!dryRun) SyncEntries(positions);

        // ---- Exits ----
        await ManageExitsAsync(positions, marketOpen);
        await ProcessSellSignalsAsync(positions, marketOpen);

        // ---- Fresh entries ----
        // Re-read holdings after exits so capacity checks are accurate.
        positions = await alpaca.GetPositionsAsync();
        // Uses the account read at the start of the cycle, not one refreshed after the exits.
        await ProcessBuySignalsAsync(acct, positions, marketOpen);

        // ---- Your own trading bots ----
        await RunStrategiesAsync(marketOpen, ct);

        // Final save for anything this cycle changed after the earlier one (new
        // entries, strategy state, the diary).
        state.Save();
    }

/// <summary>
/// Stops tracking a symbol once it has left the live holdings, but only after a two-hour grace from
/// its entry time. That grace keeps an entry whose position has not yet appeared from being
/// dropped. Both sides are compared through Util.Norm.
/// </summary>
private void SyncEntries(List<Position> positions)
{
    var held = positions.Select(p => Util.Norm(p.Symbol)).ToHashSet();
    foreach (var sym in state.Entries.Keys.ToList())
    {
        if (!held.Contains(sym) && DateTime.UtcNow - state.Entries[sym] >= TimeSpan.FromHours(2))
        {
            Log.Info($"{sym} is no longer held; no longer tracking it.");
            state.Entries.Remove(sym);
            state.Peaks.Remove(sym);
        }
    }
}

/// <summary>
/// Checks only positions recorded in Entries, in a fixed order: stop-loss, then take-profit, then
/// trailing stop, then max hold days. The first rule that matches closes the position. Stocks are
/// skipped while the market is closed, and their peak is not updated then.
/// </summary>
private async Task ManageExitsAsync(List<Position> positions, bool marketOpen)
{
    foreach (var p in positions)
    {
        var key = Util.Norm(p.Symbol);
        if (!state.Entries.TryGetValue(key, out var openedAt)) continue;   // not one of ours
        if (!p.IsCrypto && !marketOpen) continue;                          // can't sell stocks after hours

        // UnrealizedPlPct is a fraction, so 0.034 becomes 3.4 and is compared with percent
        // settings.
        var pl = p.UnrealizedPlPct * 100m;
        // The peak is seeded with the current P/L and then only rises. With a trailing activation
        // of 10 and a trailing stop of 5, a peak of 12 and a current 6.5 fire the trailing stop,
        // because 6.5 <= 7.
        var peak = state.Peaks[key] = Math.Max(state.Peaks.GetValueOrDefault(key, pl), pl);
        var reason =
            pl <= -_risk.StopLossPct ? $"stop-loss ({pl:0.0}%)" :
            pl >= _risk.TakeProfitPct ? $"take-profit (+{pl:0.0}%)" :
            (peak >= _risk.TrailingActivatePct && pl <= peak - _risk.TrailingStopPct) ? $"trailing stop (peak +{peak:0.0}%, now {pl:+0.0;-0.0}%)" :
            (DateTime.UtcNow - openedAt).TotalDays >= _risk.MaxHoldDays ? $"held {_risk.MaxHoldDays}+ days" : null;

        if (reason != null) await CloseAsync(p, reason);
    }
}

/// <summary>
/// Groups unconsumed sell signals by normalized symbol. If sells are followed and the symbol is
/// held and tracked, the position is closed. Otherwise any pending buy signals for that symbol are
/// consumed so it is not bought.
/// </summary>
private async Task ProcessSellSignalsAsync(List<Position> positions, bool marketOpen)
{
    var held = positions.ToDictionary(p => Util.Norm(p.Symbol), p => p);
    var sells = state.Signals.Where(s => !s.Consumed && s.Side == Side.Sell)
        .GroupBy(s => Util.Norm(s.Symbol)).ToList();
    foreach (var group in sells)
    {
        var symbol = group.Key;
        if (_risk.FollowSellSignals && held.TryGetValue(symbol, out var p) && state.Entries.ContainsKey(symbol))
        {
            // The continue also skips marking these sells consumed, so they stay pending until the
            // market opens.
            if (!p.IsCrypto && !marketOpen) continue;   // try again when the market opens
            await CloseAsync(p, "copy-sell: " + string.Join("; ", group.Select(s => $"{s.Source}:{s.Actor}")));
        }
        else
            foreach (var s in state.Signals.Where(x => !x.Consumed && x.Side == Side.Buy && Util.Norm(x.Symbol) == symbol))
                s.Consumed = true;   // decided avoid
        foreach (var s in group) s.Consumed = true;   // sells are always one-shot
    }
}

/// <summary>
/// Crypto goes straight to a dollar-amount order, with no tradable or price check. Stocks must be
/// tradable and pass the penny check. Fractionable stocks are bought by dollar amount and the rest
/// in whole shares.
/// </summary>
private async Task BuyAsync(string symbol, bool isCrypto, decimal usd)
{
    if (isCrypto) { await alpaca.SubmitOrderAsync(symbol, Side.Buy, true, usd, null); return; }
    var asset = await alpaca.GetAssetAsync(symbol);
    if (asset == null || !asset.Tradable) throw new SkipTradeException("not tradable on Alpaca");
    var price = await CheckStockPriceAsync(symbol);
    if (asset.Fractionable) { await alpaca.SubmitOrderAsync(symbol, Side.Buy, false, usd, null); return; }
    // Whole shares only.
    var shares = price > 0 ? Math.Floor(usd / price) : 0m;
    if (shares < 1) throw new SkipTradeException($"one share (${price:N2}) exceeds the ${usd:N2} position size");
    await alpaca.SubmitOrderAsync(symbol, Side.Buy, false, null, shares);
}

/// <summary>
/// Keeps only the newest 1000 journal entries; at 1003 the oldest 3 are removed from the front.
/// </summary>
private void AddJournal(JournalEntry e)
{
    state.Journal.Add(e);
    if (state.Journal.Count > 1000) state.Journal.RemoveRange(0, state.Journal.Count - 1000);
}

/// <summary>
/// Throws SkipTradeException for a positive price under MinStockPrice; a price of 0 or less is
/// returned unchanged.
/// </summary>
private async Task<decimal> CheckStockPriceAsync(string symbol)
{
    var price = await alpaca.GetLatestStockPriceAsync(symbol);
    if (price > 0 && price < _risk.MinStockPrice)
        throw new SkipTradeException($"penny stock (${price:N2} < ${_risk.MinStockPrice:N2} minimum)");
    return price;
}

/// <summary>
/// Only HTTP errors are caught. If the close fails, the entry stays tracked, so the same exit is
/// tried again next cycle. In dry run, only the log line is written and state is left as it was, so
/// the exit keeps firing each cycle.
/// </summary>
private async Task CloseAsync(Position p, string reason)
{
    var key = Util.Norm(p.Symbol);
    try
    {
        if (!dryRun) await alpaca.ClosePositionAsync(p.Symbol);
        Log.Trade($"{Tag}SELL all {p.Symbol} (${p.MarketValue:N2}, {p.UnrealizedPlPct * 100m:+0.0;-0.0}%) - {reason}");
        if (!dryRun)
        {
            AddJournal(new JournalEntry
            {
                Time = DateTime.Now, Symbol = p.Symbol, Side = "SELL", Usd = p.MarketValue,
                Price = p.Qty != 0 ? p.MarketValue / p.Qty : 0m, Reason = reason, PnlPct = p.UnrealizedPlPct,
                Sources = state.EntrySources.GetValueOrDefault(key, ""),
            });
            state.Entries.Remove(key);
            state.Peaks.Remove(key);
            state.EntrySources.Remove(key);
        }
    }
    catch (HttpRequestException e) { Log.Error($"Failed to close {p.Symbol}: {e.Message}"); }
}

/// <summary>
/// AutoScanAsync runs first and may add scan trades. These run alongside the enabled configured
/// strategies.
/// </summary>
private async Task RunStrategiesAsync(bool marketOpen, CancellationToken ct)
{
    await AutoScanAsync(ct);
    var bots = cfg.Strategies.Where(s => s.Enabled).Concat(state.ScanTrades.Values).ToList();
    if (bots.Count == 0) return;

    // Rule, DCA and basket bots work on daily bars, so they run at most every ten
    // minutes; grids follow the live price every cycle.
    var rulesDue = DateTime.UtcNow - _lastStrategyRun >= TimeSpan.FromMinutes(10);
    if (rulesDue) _lastStrategyRun = DateTime.UtcNow;

    // Read once and then updated by rule and basket buys, so later bots in the same cycle see
    // symbols bought earlier in it.
    var held = (await alpaca.GetPositionsAsync()).Select(p => Util.Norm(p.Symbol)).ToHashSet();
    foreach (var s in bots)
    {
        ct.ThrowIfCancellationRequested();
        // A basket counts as crypto only if every member contains '/'. A mixed basket is treated
        // as stocks and waits for market hours.
        var crypto = s.Kind == StrategyKind.Basket ? s.Basket.All(b => b.Contains('/')) : s.Symbol.Contains('/');
        if (!crypto && !marketOpen) continue;
        try
        {
            switch (s.Kind)
            {
                case StrategyKind.Rules:
                    if (rulesDue) await RunRulesAsync(s, crypto, held, ct);
                    break;
                case StrategyKind.Dca:
                    if (rulesDue) await RunDcaAsync(s, crypto, ct);
                    break;
                case StrategyKind.Grid:
                    await RunGridAsync(s, crypto);
                    break;
                case StrategyKind.Basket:
                    if (rulesDue) await RunBasketAsync(s, held, ct);
                    break;
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e) when (e is SkipTradeException or HttpRequestException or InvalidOperationException or JsonException)
        { Log.Warn($"Bot \"{s.Name}\" ({s.Symbol}): {e.Message}"); }
    }
}

/// <summary>
/// Crypto symbols are converted with Util.ToPair before the price lookup.
/// </summary>
private async Task<decimal> PriceAsync(string symbol, bool crypto)
    => crypto ? await alpaca.GetLatestCryptoPriceAsync(Util.ToPair(symbol)) : await alpaca.GetLatestStockPriceAsync(symbol);

private void BotJournal(Strategy s, string side, decimal usd, decimal price, string reason, decimal? pnl = null)
    => AddJournal(new JournalEntry
    {
        Time = DateTime.Now, Symbol = s.Symbol, Side = side, Usd = usd, Price = price,
        Reason = $"🤖 {s.Name}: {reason}", PnlPct = pnl, Sources = "Bot: " + s.Name,
    });

/// <summary>
/// Needs at least 30 daily bars. With a tracked position it only checks exits; without one it
/// checks entries. A scan trade that reaches the entry path without a position is removed instead
/// of entered.
/// </summary>
private async Task RunRulesAsync(Strategy s, bool crypto, HashSet<string> held, CancellationToken ct)
{
    var bars = await History.DailyAsync(s.Symbol, "2y", ct);
    if (bars.Count < 30) return;
    var ctx = new StrategyContext(bars);
    var i = bars.Count - 1;
    var key = Util.Norm(s.Symbol);

    if (state.StrategyPositions.TryGetValue(s.Id, out var pos))
    {
        // Closed outside the bot: stop tracking it.
        if (!held.Contains(key))
        {
            state.StrategyPositions.Remove(s.Id);
            state.ScanTrades.Remove(s.Id);
            return;
        }
        // The entry bar is the first bar dated on or after the entry day; if none is found,
        // FindIndex's -1 is clamped to 0.
        var entryBar = Math.Max(0, bars.FindIndex(b => b.Time.Date >= pos.EntryTime.Date));
        var why = ctx.ExitReason(s, i, entryBar, (double)pos.EntryPrice);
        if (why == null) return;
        var px = await PriceAsync(s.Symbol, crypto);
        // A fraction from the live price: entry 50 and price 55 give 0.10, logged as +10.0%.
        var pnl = pos.EntryPrice > 0 ? px / pos.EntryPrice - 1 : 0m;
        if (!dryRun) await alpaca.ClosePositionAsync(s.Symbol);
        Log.Trade($"{Tag}SELL {s.Symbol} ({pnl * 100m:+0.0;-0.0}%) - 🤖 {s.Name}: {why}");
        if (!dryRun)
        {
            state.StrategyPositions.Remove(s.Id);
            state.ScanTrades.Remove(s.Id);
            BotJournal(s, "SELL", pos.Usd, px, why, pnl);
        }
        return;
    }

    if (state.ScanTrades.ContainsKey(s.Id)) { state.ScanTrades.Remove(s.Id); return; }
    if (!ctx.EntrySignal(s, i)) return;
    // One entry per signal bar.
    if (state.StrategyLastEntryBar.TryGetValue(s.Id, out var lastBar) && lastBar.Date == bars[i].Time.Date) return;
    if (held.Contains(key))
    {
        Log.Info($"🤖 {s.Name}: buy signal on {s.Symbol}, but it's already held - skipping.");
        state.StrategyLastEntryBar[s.Id] = bars[i].Time;
        return;
    }

    // Capped at four times MaxTradeUsd; with 100 and a UsdPerTrade of 500, it buys $400.
    var usd = Math.Min(s.UsdPerTrade, _risk.MaxTradeUsd * 4);
    // Read before the order and recorded as the entry price; it is a quote, not the fill.
    var price = await PriceAsync(s.Symbol, crypto);
    if (!dryRun) await BuyAsync(s.Symbol, crypto, usd);
    var rule = string.Join(" AND ", s.Entry.Select(c => c.Text));
    Log.Trade($"{Tag}BUY ${usd:N2} of {s.Symbol} - 🤖 {s.Name}: {rule}");
    state.StrategyLastEntryBar[s.Id] = bars[i].Time;
    if (!dryRun)
    {
        state.StrategyPositions[s.Id] = new StrategyPosition { Symbol = s.Symbol, EntryPrice = price, EntryTime = DateTime.UtcNow, Usd = usd };
        held.Add(key);
        BotJournal(s, "BUY", usd, price, rule);
    }
}

/// <summary>
/// Buys on a fixed schedule, at least a day apart even when DcaEveryDays is 0. If BuyAsync throws,
/// DcaLastBuy is not stamped, so the buy is tried again on the next rule run.
/// </summary>
private async Task RunDcaAsync(Strategy s, bool crypto, CancellationToken ct)
{
    if (state.DcaLastBuy.TryGetValue(s.Id, out var last) && DateTime.UtcNow - last < TimeSpan.FromDays(Math.Max(1, s.DcaEveryDays))) return;

    var usd = s.UsdPerTrade;
    var why = "scheduled buy";
    if (s.DcaDipBoostPct > 0)
    {
        // Double the buy when the price sits far enough under its 50-day average.
        var bars = await History.DailyAsync(s.Symbol, "1y", ct);
        var sma50 = new StrategyContext(bars).Value(new Operand(Series.Sma, 50d), bars.Count - 1);
        // Uses the last daily close, not the live price. With a boost of 10 and a 50-day average
        // of 100, a close under 90 doubles the buy.
        if (!double.IsNaN(sma50) && bars[^1].Close < sma50 * (1 - s.DcaDipBoostPct / 100))
        {
            usd *= 2;
            why = $"dip buy (2x, {s.DcaDipBoostPct:0}%+ under 50-day avg)";
        }
    }

    var price = await PriceAsync(s.Symbol, crypto);
    if (!dryRun) await BuyAsync(s.Symbol, crypto, usd);
    Log.Trade($"{Tag}BUY ${usd:N2} of {s.Symbol} - 🤖 {s.Name}: DCA {why}");
    state.DcaLastBuy[s.Id] = DateTime.UtcNow;
    if (!dryRun) BotJournal(s, "BUY", usd, price, "DCA " + why);
}

/// <summary>
/// Rebalances at most every RebalanceDays, and never more than once a day. 'mine' lists the symbols
/// this basket bought and persists in BasketHeld. Sells of dropped members happen before buys.
/// </summary>
private async Task RunBasketAsync(Strategy s, HashSet<string> held, CancellationToken ct)
{
    if (s.Basket.Count == 0) return;
    if (state.BasketLastRebalance.TryGetValue(s.Id, out var last) && DateTime.UtcNow - last < TimeSpan.FromDays(Math.Max(1, s.RebalanceDays))) return;

    if (!state.BasketHeld.TryGetValue(s.Id, out var mine)) mine = state.BasketHeld[s.Id] = new List<string>();
    var picks = s.Basket.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    if (s.TopN > 0)
    {
        // Keep only the strongest members by return over the lookback window.
        var scored = new List<(string Symbol, double Momentum)>();
        foreach (var sym in picks)
        {
            var bars = await History.DailyAsync(sym, "2y", ct);
            if (bars.Count > s.LookbackDays + 1)
                scored.Add((sym, bars[^1].Close / bars[^(s.LookbackDays + 1)].Close - 1));
        }
        var top = scored.OrderByDescending(x => x.Momentum).Take(s.TopN).ToList();
        // If no symbol could be scored, picks is empty, so every held member is rotated out and
        // nothing is bought.
        picks = top.Select(x => x.Symbol).ToList();
        Log.Info($"🤖 {s.Name}: strongest now = " + string.Join(", ", top.Select(x => $"{x.Symbol} {x.Momentum * 100:+0;-0}%")));
    }

    foreach (var sym in mine.Where(x => !picks.Contains(x, StringComparer.OrdinalIgnoreCase)).ToList())
    {
        // Closes only if the symbol still shows in live holdings, but it is removed from 'mine'
        // either way in live mode.
        if (!dryRun && held.Contains(Util.Norm(sym))) await alpaca.ClosePositionAsync(sym);
        Log.Trade($"{Tag}SELL {sym} - 🤖 {s.Name}: rotated out");
        if (!dryRun)
        {
            mine.Remove(sym);
            AddJournal(new JournalEntry { Time = DateTime.Now, Symbol = sym, Side = "SELL", Reason = $"🤖 {s.Name}: rotated out", Sources = "Bot: " + s.Name });
        }
    }

    // An even split; $1000 over 3 picks gives $333.33 each.
    var each = picks.Count > 0 ? Math.Round(s.UsdPerTrade / picks.Count, 2) : 0m;
    foreach (var sym in picks.Where(x => !mine.Contains(x, StringComparer.OrdinalIgnoreCase)))
    {
        var crypto = sym.Contains('/');
        // A symbol held anywhere, including by another bot, is skipped and stays out of 'mine', so
        // it is checked again at the next rebalance.
        if (held.Contains(Util.Norm(sym)))
        {
            Log.Info($"🤖 {s.Name}: {sym} already held elsewhere - skipping it.");
            continue;
        }
        var price = await PriceAsync(sym, crypto);
        if (!dryRun) await BuyAsync(sym, crypto, each);
        Log.Trade($"{Tag}BUY ${each:N2} of {sym} - 🤖 {s.Name}: rebalance");
        if (!dryRun)
        {
            mine.Add(sym);
            held.Add(Util.Norm(sym));
            AddJournal(new JournalEntry { Time = DateTime.Now, Symbol = sym, Side = "BUY", Usd = each, Price = price, Reason = $"🤖 {s.Name}: rebalance", Sources = "Bot: " + s.Name });
        }
    }
    // Reached only if no buy threw; otherwise the rebalance is retried on the next rule run.
    state.BasketLastRebalance[s.Id] = DateTime.UtcNow;
}

/// <summary>
/// Splits GridLow..GridHigh into GridLevels bands. With 100..120 and 4 levels, step 5 gives bands
/// 100-105 up to 115-120. A band buys one lot when the price crosses down through its lower edge.
/// It sells that lot once the price reaches its upper edge. In dry run no lots are recorded, so
/// only buys are logged.
/// </summary>
private async Task RunGridAsync(Strategy s, bool crypto)
{
    if (s.GridLow <= 0 || s.GridHigh <= s.GridLow || s.GridLevels < 2) return;
    var price = await PriceAsync(s.Symbol, crypto);
    if (price <= 0) return;

    // On first sight, prev equals the current price, so nothing counts as crossed. The price is
    // saved before any order, so the next cycle measures crossings from here whether or not the
    // orders succeed.
    var prev = state.GridLastPrice.GetValueOrDefault(s.Id, price);
    state.GridLastPrice[s.Id] = price;
    if (!state.GridHeld.TryGetValue(s.Id, out var lots)) lots = state.GridHeld[s.Id] = new Dictionary<int, decimal>();

    var step = ((decimal)s.GridHigh - (decimal)s.GridLow) / s.GridLevels;
    for (var level = 0; level < s.GridLevels; level++)
    {
        var low = (decimal)s.GridLow + level * step;
        var high = low + step;
        // One move can cross several edges: from 112 to 104, both the 105 and 110 edges are
        // crossed, so two lots are bought.
        if (!lots.ContainsKey(level) && price <= low && prev > low)
        {
            // Crossed down through this level: buy one lot.
            if (!dryRun) await BuyAsync(s.Symbol, crypto, s.UsdPerTrade);
            Log.Trade($"{Tag}BUY ${s.UsdPerTrade:N2} of {s.Symbol} at ~{price:0.####} - 🤖 {s.Name}: grid level {level + 1}/{s.GridLevels}");
            if (!dryRun)
            {
                // The lot size is an estimate from the quoted price, not the filled quantity. The
                // sell below relies on it.
                // Stocks that cannot be bought in fractions are bought in whole shares.
                var whole = !crypto && await alpaca.GetAssetAsync(s.Symbol) is { Fractionable: false };
                // With $250 at $90, a whole-share lot is 2, while a fractional lot is 2.777…
                lots[level] = whole ? Math.Floor(s.UsdPerTrade / price) : s.UsdPerTrade / price;
                BotJournal(s, "BUY", s.UsdPerTrade, price, $"grid level {level + 1} ({low:0.####})");
            }
        }
        else if (lots.TryGetValue(level, out var qty) && price >= high)
        {
            // Reached the next level up: sell the lot, slightly under its size.
            // Whole-share lots are sold at their full size.
            var sellQty = !dryRun && !crypto && await alpaca.GetAssetAsync(s.Symbol) is { Fractionable: false } ? qty : Math.Round(qty * 0.999m, 8);
            if (!dryRun) await alpaca.SubmitOrderAsync(s.Symbol, Side.Sell, crypto, null, sellQty);
            // The gain is measured from the band's lower edge: a low of 105 and a price of 110.25
            // give +5.0%.
            var gain = low > 0 ? price / low - 1 : 0m;
            Log.Trade($"{Tag}SELL {qty:0.########} {s.Symbol} at ~{price:0.####} ({gain * 100m:+0.0}%) - 🤖 {s.Name}: grid level {level + 1} take-profit");
            if (!dryRun)
            {
                lots.Remove(level);
                BotJournal(s, "SELL", qty * price, price, $"grid level {level + 1} sold at {high:0.####}", gain);
            }
        }
    }
}
}
