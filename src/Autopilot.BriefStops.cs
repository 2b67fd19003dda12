/*
 * Builds the text picture of the market that the autopilot's brains read, and enforces the
 * autopilot's stop-loss and kill switch. MarketBriefAsync keeps the watchlist symbols of the
 * enabled asset classes, scans them with every preset, and ranks the unconsumed smart-money buy
 * signals. CheckStopsAsync matches the autopilot's holdings against the broker's positions, sells
 * any past its stop, then totals realized and unrealized loss against the budget and saves the
 * state.
 */
using System.Globalization;
using TalnoVio.Strategies;

namespace TalnoVio.Desktop;

public static partial class Autopilot
{
    /// <summary>
    /// The market picture both brains read: whether stocks trade now, the library setups firing on the
    /// watchlist with their past record ("  SYM Setup: NN% wins over NN trades, avg +N.N%"), and the
    /// smart-money buying the bot tracks ("  SYM score N.N").
    /// </summary>
    static async Task<string> MarketBriefAsync(BotHost host, bool stocks, bool crypto)
    {
        var inv = CultureInfo.InvariantCulture;
        var sb = new System.Text.StringBuilder();
        bool open = await StockMarketGate.IsOpenAsync(host);
        sb.AppendLine($"MARKET: {MarketClock.Status(DateTime.UtcNow).Label}; market open now: {open}");
        // A symbol with a slash (BTC/USD) counts as crypto and any other as a stock; each is kept
        // only when its flag is on.
        var symbols = host.Config.Watchlist.Where(x => x.Contains('/') ? crypto : stocks).ToList();
        sb.AppendLine("SETUPS FIRING NOW (library bots, with their record on this symbol):");
        var hits = symbols.Count == 0 ? [] : await Scanner.ScanAsync(symbols, Presets.All());
        // Only setups with a positive average trade are listed, one per symbol (the first hit
        // wins), ten at most.
        foreach (var h in hits.Where(h => h.History.AvgTradePct > 0).DistinctBy(h => h.Symbol).Take(10))
            sb.AppendLine(string.Format(inv, "  {0} {1}: {2:0}% wins over {3} trades, avg +{4:0.0}% a trade", h.Symbol, h.Strategy.Name, h.History.WinRatePct, h.History.Trades, h.History.AvgTradePct));
        // "(none)" appears only when the scan found nothing; if every hit averaged zero or less,
        // the section stays empty.
        if (hits.Count == 0) sb.AppendLine("  (none)");
        sb.AppendLine("SMART MONEY BUYING (Congress, insiders, funds; scores summed):");
        // Signals are grouped by Util.Norm of the symbol and their scores summed; a row shows the
        // first signal's spelling and up to three distinct source-actor pairs.
        var buys = host.State.Signals.Where(x => x.Side == Side.Buy && !x.Consumed && (x.Asset == AssetClass.Crypto ? crypto : stocks))
            .GroupBy(x => Util.Norm(x.Symbol))
            .Select(g => (Symbol: g.First().Symbol, Score: g.Sum(x => x.Score), Who: string.Join(", ", g.Select(x => $"{x.Source} {x.Actor}").Distinct().Take(3))))
            .OrderByDescending(g => g.Score).Take(10).ToList();
        foreach (var b in buys) sb.AppendLine(string.Format(inv, "  {0} score {1:0.0} ({2})", b.Symbol, b.Score, b.Who));
        if (buys.Count == 0) sb.AppendLine("  (nothing fresh)");
        return sb.ToString();
    }

    /// <summary>
    /// Sells any autopilot holding down StopLossPct from its entry, forgets holdings that left the account,
    /// and pauses the autopilot when its losses reach KillSwitchPct of the budget.
    /// </summary>
    static async Task CheckStopsAsync(BotHost host, AutopilotState s)
    {
        if (s.Holdings.Count == 0) return;
        var positions = await host.Alpaca.GetPositionsAsync();
        bool open = await StockMarketGate.IsOpenAsync(host);
        decimal unrealized = 0;
        foreach (var (key, h) in s.Holdings.ToList())
        {
            // Holdings are keyed by the normalized symbol; a holding with no matching position is
            // dropped without adding anything to the PnL.
            var p = positions.FirstOrDefault(x => Util.Norm(x.Symbol) == key);
            if (p is null)
            {
                s.Holdings.Remove(key);
                Log.Info($"🧠 Autopilot: {h.Symbol} is no longer in the account; stopped tracking it.");
                continue;
            }
            // UnrealizedPlPct is a fraction: -0.08 becomes -8, and with StopLossPct 5, -8 is not
            // above -5, so it sells. A stock is held while the market is closed.
            var pct = p.UnrealizedPlPct * 100m;
            if (pct > -(decimal)s.Settings.StopLossPct || (!p.IsCrypto && !open)) { unrealized += p.MarketValue - h.Usd; continue; }
            try
            {
                await host.Alpaca.ClosePositionAsync(p.Symbol);
                var pnl = p.MarketValue - h.Usd;
                s.RealizedPnl += pnl;
                s.Holdings.Remove(key);
                Log.Trade($"🧠 Autopilot SELL {h.Symbol} ({pnl:+$#,0.00;-$#,0.00}) - stop-loss at {pct:0.0}%");
            }
            catch (HttpRequestException ex) { Log.Warn($"🧠 Autopilot couldn't sell {h.Symbol} at its stop: {ex.Message}"); }
        }
        // Example: realized -300 and unrealized -250 give a loss of 550; with a budget of 5000 and
        // KillSwitchPct 10 the limit is 500, so it pauses. A KillSwitchPct of 0 turns this off.
        var loss = -(s.RealizedPnl + unrealized);
        if (s.Settings.KillSwitchPct > 0 && loss >= s.Settings.Budget * (decimal)s.Settings.KillSwitchPct / 100m)
        {
            s.Paused = true;
            s.PauseReason = $"Lost ${loss:N0}, {s.Settings.KillSwitchPct:0.#}% of the ${s.Settings.Budget:N0} budget: paused until you resume.";
            Log.Warn("🧠 AUTOPILOT: " + s.PauseReason);
        }
        Save(s);
    }
}
