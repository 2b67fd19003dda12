/*
 * Turns smart-money signals and scanner setups into buys. MarketScanAsync polls the signal sources
 * that are due, adds what they return to state and saves it. ProcessBuySignalsAsync groups
 * unconsumed buy signals by symbol, scores each group with time-faded weights and buys within the
 * risk caps, then marks the group's signals consumed. AutoScanAsync runs the rule-bot scanner on
 * its own hourly schedule and, with AutoTrade on, records each scan trade in state.ScanTrades and
 * StrategyPositions. In dry run, trades are logged but no order is placed.
 */
using TalnoVio.Strategies;

namespace TalnoVio;

public sealed partial class Engine
{
    /// <summary>
    /// Buys the symbols whose fresh smart-money signals add up to the risk settings' bar, sized by
    /// conviction and capped per trade, per position, per day and by the open-position count.
    /// </summary>
    private async Task ProcessBuySignalsAsync(Account acct, List<Position> positions, bool marketOpen)
    {
        // The limit is a positive percent. With a limit of 3, a day change of -3.00 or lower
        // blocks every buy in this pass.
        if (acct.DayChangePct <= -_risk.DailyLossLimitPct)
        {
            Log.Warn($"Down {acct.DayChangePct:0.00}% today (limit {_risk.DailyLossLimitPct:0.#}%): no new buys until tomorrow.");
            return;
        }
        // Keyed the same way as the signal groups below, so a group can find the position it would
        // add to.
        var held = positions.ToDictionary(p => Util.Norm(p.Symbol), p => p);
        int open = positions.Count;
        // Highest score first, so when a daily or open-position limit ends the loop early, the
        // strongest symbols have already had their turn.
        var groups = state.Signals.Where(s => !s.Consumed && s.Side == Side.Buy)
            .GroupBy(s => Util.Norm(s.Symbol))
            .Select(g => (Key: g.Key, Members: g.ToList(), Score: g.Sum(Weight)))
            .OrderByDescending(g => g.Score).ToList();
        foreach (var (key, members, score) in groups)
        {
            // Groups under the bar stay unconsumed, so later signals on the same symbol can still
            // lift them over it.
            if (score < _risk.MinScoreToTrade) continue;   // still building
            if (state.TradesToday >= _risk.MaxNewTradesPerDay) { Log.Info($"Daily trade limit ({_risk.MaxNewTradesPerDay}) reached."); return; }
            bool adding = held.TryGetValue(key, out var pos);
            // Adding to a held name is still allowed at the open-position cap; only new names are
            // refused.
            if (!adding && open >= _risk.MaxOpenPositions) { Log.Info($"{open} positions open (max {_risk.MaxOpenPositions}): no new names."); return; }
            var first = members[0];
            bool crypto = first.Asset == AssetClass.Crypto;
            var symbol = crypto ? Util.ToPair(first.Symbol) : first.Symbol.ToUpperInvariant();
            // This continue comes before the consume step, so stock signals wait for the next pass
            // during market hours.
            if (!crypto && !marketOpen) continue;   // waits for the open
            var who = string.Join("; ", members.Select(s => $"{s.Source}:{s.Actor}").Distinct());

            string? skip = null;
            if (_risk.TrendFilter && await Trend.GetAsync(symbol, crypto) is { } trend) skip = Trend.Reject(trend, _risk);
            // Conviction: the base size scaled by how far the score clears the bar, up to the multiplier.
            var usd = acct.Equity * _risk.TradeSizePctOfEquity / 100m
                      * (decimal)Math.Min(_risk.MaxConvictionMultiplier, score / _risk.MinScoreToTrade);
            usd = Math.Min(usd, _risk.MaxTradeUsd);
            // This is the room left under the per-position cap. It can go to zero or below for a
            // full position, and the minimum-trade check then skips it.
            usd = Math.Min(usd, acct.Equity * _risk.MaxPositionPctOfEquity / 100m - (pos?.MarketValue ?? 0m));
            usd = Math.Round(Math.Min(usd, acct.Cash), 2);
            // A trend rejection set earlier is kept as the reason.
            if (skip == null && usd < _risk.MinTradeUsd) skip = adding ? "position already at its size cap" : $"trade under ${_risk.MinTradeUsd:N0} (cash or caps)";

            if (skip == null)
            {
                // A SkipTradeException becomes the skip reason, and the group is still consumed.
                // An HTTP failure continues before the consume step, so the group is tried again
                // next pass.
                try
                {
                    var price = crypto ? await alpaca.GetLatestCryptoPriceAsync(symbol) : await CheckStockPriceAsync(symbol);
                    if (!dryRun) await BuyAsync(symbol, crypto, usd);
                    Log.Trade($"{Tag}BUY ${usd:N2} of {symbol} (score {score:0.0}) - {who}");
                    // Dry run also counts toward the daily limit.
                    state.TradesToday++;
                    if (!dryRun)
                    {
                        state.Entries.TryAdd(key, DateTime.UtcNow);
                        state.EntrySources[key] = who;
                        AddJournal(new JournalEntry { Time = DateTime.Now, Symbol = symbol, Side = "BUY", Usd = usd, Price = price, Reason = $"signals scored {score:0.0}", Sources = who });
                        if (!adding) open++;
                    }
                }
                catch (SkipTradeException e) { skip = e.Message; }
                catch (HttpRequestException e) { Log.Error($"Buy of {symbol} failed: {e.Message}"); continue; }
            }
            if (skip != null) Log.Info($"Skipped {symbol} (score {score:0.0}): {skip}");
            // Reached after a buy or a skip. From then on these signals never trade again.
            foreach (var s in members) s.Consumed = true;
        }
    }

    /// <summary>A signal's weight fades linearly over the signal window from when the bot first saw it.</summary>
    private double Weight(Signal s) => _risk.SignalWindowDays > 0
        ? s.Score * Math.Max(0, 1 - (DateTime.UtcNow - s.SeenAt).TotalDays / _risk.SignalWindowDays)
        : s.Score;

    /// <summary>
    /// Every ScannerConfig.EveryHours: scans the market with the library's rule bots, reports the strong
    /// setups, and (only when AutoTrade is on) opens a scan trade on the best ones, managed by its rule.
    /// </summary>
    private async Task AutoScanAsync(CancellationToken ct)
    {
        var sc = cfg.Scanner;
        // EveryHours is floored at one hour. The timestamp is set before scanning, so a failed
        // scan still waits a full interval.
        if (!sc.AutoScan || DateTime.UtcNow - state.LastAutoScan < TimeSpan.FromHours(Math.Max(1, sc.EveryHours))) return;
        state.LastAutoScan = DateTime.UtcNow;
        var hits = (await ScanAsync(ct)).Where(h => h.Score >= sc.MinScore).ToList();
        foreach (var h in hits.Take(5))
            Log.Info($"🔎 SETUP: {h.Symbol} {h.Strategy.Name} ({h.History.WinRatePct:0}% wins over {h.History.Trades} trades, score {h.Score:0.0})");
        if (!sc.AutoTrade) return;

        var held = (await alpaca.GetPositionsAsync()).Select(p => Util.Norm(p.Symbol)).ToHashSet();
        bool marketOpen = await alpaca.IsMarketOpenAsync();
        // DistinctBy keeps the first hit per symbol and drops the rest.
        foreach (var h in hits.DistinctBy(h => h.Symbol))
        {
            if (state.ScanTrades.Count >= sc.MaxOpenScanTrades) break;
            // Pair symbols with a slash count as crypto and can trade while the stock market is
            // closed.
            bool crypto = h.Symbol.Contains('/');
            if (held.Contains(Util.Norm(h.Symbol)) || (!crypto && !marketOpen)) continue;
            var bot = h.Strategy.Clone();
            bot.Id = Guid.NewGuid().ToString("N")[..8];
            bot.Symbol = h.Symbol;
            bot.UsdPerTrade = sc.UsdPerTrade;
            try
            {
                var price = await PriceAsync(h.Symbol, crypto);
                if (!dryRun) await BuyAsync(h.Symbol, crypto, sc.UsdPerTrade);
                Log.Trade($"{Tag}BUY ${sc.UsdPerTrade:N2} of {h.Symbol} - 🔎 scan: {bot.Name} ({h.History.WinRatePct:0}% wins)");
                // Nothing is recorded in dry run, so the MaxOpenScanTrades check never stops a
                // dry-run loop.
                if (dryRun) continue;
                state.ScanTrades[bot.Id] = bot;
                state.StrategyPositions[bot.Id] = new StrategyPosition { Symbol = h.Symbol, EntryPrice = price, EntryTime = DateTime.UtcNow, Usd = sc.UsdPerTrade };
                held.Add(Util.Norm(h.Symbol));
                BotJournal(bot, "BUY", sc.UsdPerTrade, price, "scan: " + string.Join(" AND ", bot.Entry.Select(c => c.Text)));
            }
            catch (Exception e) when (e is SkipTradeException or HttpRequestException)
            { Log.Info($"🔎 scan trade {h.Symbol} skipped: {e.Message}"); }
        }
    }

    /// <summary>The library's rule bots run over the scanner's universe and the watchlist, best first.</summary>
    public Task<List<ScanHit>> ScanAsync(CancellationToken ct = default) =>
        Scanner.ScanAsync(Scanner.DefaultUniverse.Concat(cfg.Watchlist), Presets.All(), ct: ct);

    /// <summary>Polls every signal source now (or only those due, without <paramref name="force"/>) and keeps the new signals.</summary>
    public async Task MarketScanAsync(bool force = false, CancellationToken ct = default)
    {
        foreach (var src in sources)
        {
            // Each source keeps its own due time by name. force ignores it.
            if (!force && _lastFetch.TryGetValue(src.Name, out var last) && DateTime.UtcNow - last < src.Interval) continue;
            // The time is stamped before fetching, so a failing source waits its interval before
            // it is retried.
            _lastFetch[src.Name] = DateTime.UtcNow;
            // A failing source is logged and the rest still run. Only cancellation escapes.
            try
            {
                foreach (var s in state.AddSignals(await src.FetchAsync(ct))) Log.Info($"New signal: {s}");
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e) { Log.Warn($"{src.Name} failed: {e.Message}"); }
        }
        // The state is saved once, after all sources have been polled.
        state.Save();
    }
}
