/*
 * Simulates a Strategy bar by bar and turns the result into a BacktestResult. RunAsync loads daily
 * history and picks a runner by the bot's kind. Each runner builds its own trade list and an
 * equity curve that starts at 1.0, then passes both to Result. Result computes the shared
 * statistics the same way for every kind. Trades flagged Open are still held at the last bar: they
 * are listed but left out of win rate and average.
 */
namespace TalnoVio.Strategies;

/// <summary>
/// Replays a bot over daily bars. Equity is relative to 1.0 at the start. Rules bots trade at the close
/// of the bar their rule fires on; DCA reports profit on the money put in; grids hold one lot per level;
/// baskets are measured against SPY.
/// </summary>
public static class Backtester
{
    /// <summary>Loads the bars for <paramref name="range"/> (each member's and SPY's for a basket) and runs the bot.</summary>
    public static async Task<BacktestResult> RunAsync(Strategy s, string range)
    {
        if (s.Kind != StrategyKind.Basket)
        {
            var bars = await History.DailyAsync(s.Symbol, range);
            if (bars.Count < 30) throw new InvalidOperationException($"Not enough price history for {s.Symbol}.");
            return Run(s, bars);
        }
        var members = new Dictionary<string, List<Candle>>(StringComparer.OrdinalIgnoreCase);
        // Members that differ only in case are fetched once, and the case-insensitive dictionary
        // keeps the first spelling.
        foreach (var sym in s.Basket.Distinct(StringComparer.OrdinalIgnoreCase))
            members[sym] = await History.DailyAsync(sym, range);
        return RunBasket(s, members, await History.DailyAsync("SPY", range));
    }

    /// <summary>Runs a single-symbol bot (Rules, DCA or Grid) over <paramref name="candles"/>, oldest first.</summary>
    public static BacktestResult Run(Strategy s, List<Candle> candles) => s.Kind switch
    {
        StrategyKind.Dca => RunDca(s, candles),
        StrategyKind.Grid => RunGrid(s, candles),
        StrategyKind.Basket => throw new InvalidOperationException("A basket is tested on its members' prices - run it over a range."),
        _ => RunRules(s, candles),
    };

    /// <summary>
    /// Holds at most one position, all in at the signal bar's close and all out at the exit bar's
    /// close, so cash compounds: enter at 100 and exit at 110 gives 1.10, then 50 to 45 gives 0.99.
    /// </summary>
    static BacktestResult RunRules(Strategy s, List<Candle> c)
    {
        var ctx = new StrategyContext(c);
        var trades = new List<BacktestTrade>();
        var equity = new List<(DateTime, double)>();
        double cash = 1, inAt = 0;
        int entry = -1, barsIn = 0;
        for (int i = 0; i < c.Count; i++)
        {
            if (entry >= 0)
            {
                // Counted only on bars after the entry bar, so exposure leaves out each entry bar
                // but includes the exit bar.
                barsIn++;
                // The entry check is in the else branch, so a bar that exits cannot also re-enter;
                // the earliest new entry is the next bar.
                if (ctx.ExitReason(s, i, entry, inAt) is { } why)
                {
                    cash *= c[i].Close / inAt;
                    trades.Add(new(c[entry].Time, c[i].Time, inAt, c[i].Close, (c[i].Close / inAt - 1) * 100, why, false));
                    entry = -1;
                }
            }
            else if (ctx.EntrySignal(s, i)) { entry = i; inAt = c[i].Close; }
            equity.Add((c[i].Time, entry >= 0 ? cash * c[i].Close / inAt : cash));
        }
        // A position still held at the end is reported at its paper gain to the last close and
        // does not change cash.
        if (entry >= 0)
            trades.Add(new(c[entry].Time, c[^1].Time, inAt, c[^1].Close, (c[^1].Close / inAt - 1) * 100, "still open", true));
        var closed = trades.Where(t => !t.Open).ToList();
        // Win rate and average use closed trades only and are NaN when none closed.
        return Result(s.Symbol, c, trades, equity, BuyHold(c), closed.Count,
            closed.Count > 0 ? closed.Count(t => t.PnlPct > 0) * 100.0 / closed.Count : double.NaN,
            closed.Count > 0 ? closed.Average(t => t.PnlPct) : double.NaN,
            c.Count > 0 ? barsIn * 100.0 / c.Count : 0);
    }

    /// <summary>
    /// Equity is current value per dollar put in, and it stays 1.0 until the first buy.
    /// </summary>
    static BacktestResult RunDca(Strategy s, List<Candle> c)
    {
        var ctx = new StrategyContext(c);
        var trades = new List<BacktestTrade>();
        var equity = new List<(DateTime, double)>();
        double shares = 0, invested = 0;
        DateTime? last = null;
        for (int i = 0; i < c.Count; i++)
        {
            // The schedule is measured from the actual buy date, so a gap such as a weekend pushes
            // every later buy back.
            if (last is null || (c[i].Time - last.Value).TotalDays >= Math.Max(1, s.DcaEveryDays))
            {
                double usd = (double)s.UsdPerTrade;
                var sma50 = ctx.Value(new Operand(Series.Sma, 50), i);
                // With DcaDipBoostPct 10 and a 50-day average of 200, any close under 180 doubles
                // the buy; a NaN average never boosts.
                bool dip = s.DcaDipBoostPct > 0 && !double.IsNaN(sma50) && c[i].Close < sma50 * (1 - s.DcaDipBoostPct / 100);
                if (dip) usd *= 2;
                shares += usd / c[i].Close; invested += usd; last = c[i].Time;
                // Each buy stays an open trade that runs to the final close, so the list is a
                // lot-by-lot breakdown, not round trips.
                trades.Add(new(c[i].Time, c[^1].Time, c[i].Close, c[^1].Close, (c[^1].Close / c[i].Close - 1) * 100, dip ? "dip buy (2x)" : "scheduled buy", true));
            }
            // Example: $100 at 50 buys 2 shares and $100 at 40 buys 2.5 shares, so 200 is
            // invested; at a close of 45, equity is 202.5 / 200 = 1.0125.
            equity.Add((c[i].Time, invested > 0 ? shares * c[i].Close / invested : 1));
        }
        return Result(s.Symbol, c, trades, equity, BuyHold(c), trades.Count, double.NaN, double.NaN, 100);
    }

    /// <summary>
    /// Each band holds at most one lot, and capital is one lot per band, so cash never drops below
    /// zero.
    /// </summary>
    static BacktestResult RunGrid(Strategy s, List<Candle> c)
    {
        if (s.GridLow <= 0 || s.GridHigh <= s.GridLow || s.GridLevels < 2)
            throw new InvalidOperationException("Set the grid's low and high prices first.");
        double step = (s.GridHigh - s.GridLow) / s.GridLevels, lot = (double)s.UsdPerTrade;
        double capital = lot * s.GridLevels, cash = capital;
        var held = new Dictionary<int, (double Qty, DateTime At)>();
        var trades = new List<BacktestTrade>();
        var equity = new List<(DateTime, double)>();
        int barsIn = 0;
        for (int i = 0; i < c.Count; i++)
        {
            // On the first bar prev equals px, so nothing is bought until a later close falls
            // through a band floor.
            double px = c[i].Close, prev = i > 0 ? c[i - 1].Close : px;
            for (int level = 0; level < s.GridLevels; level++)
            {
                double low = s.GridLow + level * step, high = low + step;
                // Example: low 100, high 200 and 4 levels give a step of 25 and floors at 100,
                // 125, 150 and 175. A drop from 130 to 120 buys the 125 band. A drop from 130 to
                // 90 buys both the 125 and the 100 band.
                if (!held.ContainsKey(level) && px <= low && prev > low) { held[level] = (lot / px, c[i].Time); cash -= lot; }
                else if (held.TryGetValue(level, out var h) && px >= high)
                {
                    // A lot sells once a close reaches its band's ceiling, for example 150 or more
                    // for the 125 band; entry price is recovered as lot / Qty.
                    cash += h.Qty * px;
                    trades.Add(new(h.At, c[i].Time, lot / h.Qty, px, (px * h.Qty / lot - 1) * 100, $"grid level {level + 1} take-profit", false));
                    held.Remove(level);
                }
            }
            if (held.Count > 0) barsIn++;
            // Cash plus held lots at this close, divided by capital, so a grid that never trades
            // stays at 1.0.
            equity.Add((c[i].Time, (cash + held.Values.Sum(h => h.Qty * px)) / capital));
        }
        foreach (var (level, h) in held)
            trades.Add(new(h.At, c[^1].Time, lot / h.Qty, c[^1].Close, (c[^1].Close * h.Qty / lot - 1) * 100, $"grid level {level + 1} still held", true));
        var closed = trades.Where(t => !t.Open).ToList();
        return Result(s.Symbol, c, trades, equity, BuyHold(c), closed.Count,
            closed.Count > 0 ? closed.Count(t => t.PnlPct > 0) * 100.0 / closed.Count : double.NaN,
            closed.Count > 0 ? closed.Average(t => t.PnlPct) : double.NaN,
            c.Count > 0 ? barsIn * 100.0 / c.Count : 0);
    }

    /// <summary>Equal weights in every member, or the TopN strongest over LookbackDays, re-picked every RebalanceDays.</summary>
    static BacktestResult RunBasket(Strategy s, Dictionary<string, List<Candle>> members, List<Candle> spy)
    {
        if (spy.Count < 2 || members.Count == 0) throw new InvalidOperationException("Not enough price history for the basket.");
        // One close per member per calendar date, taken from the last bar of that date.
        var closes = members.ToDictionary(m => m.Key, m => m.Value.GroupBy(b => b.Time.Date).ToDictionary(g => g.Key, g => g.Last().Close));
        double value = 1;
        var weights = new Dictionary<string, double>();
        var trades = new List<BacktestTrade>();
        var equity = new List<(DateTime, double)>();
        DateTime? lastRebalance = null;
        for (int i = 0; i < spy.Count; i++)
        {
            var day = spy[i].Time.Date;
            if (i > 0)
            {
                var prevDay = spy[i - 1].Time.Date;
                // Each day's return is the weighted sum of the members' moves between SPY's
                // previous day and this one; a member missing either close counts as flat.
                double r = weights.Sum(w => closes[w.Key].TryGetValue(day, out var now) && closes[w.Key].TryGetValue(prevDay, out var then) && then > 0
                    ? w.Value * (now / then - 1) : 0);
                value *= 1 + r;
            }
            // Returns are applied before rebalancing, so new weights first count on the next day.
            if (lastRebalance is null || (day - lastRebalance.Value).TotalDays >= Math.Max(1, s.RebalanceDays))
            {
                // Only members with a close today are candidates. With TopN set, members lacking
                // LookbackDays of history are dropped; TopN 0 keeps every candidate.
                var ranked = closes.Where(m => m.Value.ContainsKey(day))
                    .Select(m => (Sym: m.Key, Mom: Momentum(members[m.Key], day, s.LookbackDays)))
                    .Where(x => s.TopN == 0 || !double.IsNaN(x.Mom))
                    .OrderByDescending(x => x.Mom).ToList();
                var picks = (s.TopN > 0 ? ranked.Take(s.TopN) : ranked).Select(x => x.Sym).ToList();
                // If nothing qualifies, the old weights stay and lastRebalance does not move, so
                // the pick is retried the next day.
                if (picks.Count > 0)
                {
                    // Only newly added symbols are logged, as zero-gain open markers; dropped
                    // symbols get no exit trade.
                    foreach (var sym in picks.Except(weights.Keys)) trades.Add(new(day, day, closes[sym][day], closes[sym][day], 0, "rotated in", true));
                    weights = picks.ToDictionary(p => p, _ => 1.0 / picks.Count);
                    lastRebalance = day;
                }
            }
            equity.Add((spy[i].Time, value));
        }
        return Result("Basket", spy, trades, equity, BuyHold(spy), trades.Count, double.NaN, double.NaN, 100);
    }

    static double Momentum(List<Candle> bars, DateTime day, int lookback)
    {
        int i = bars.FindLastIndex(b => b.Time.Date <= day);
        // Example: lookback 63 with the latest bar at index 70 compares bars 70 and 7. The result
        // is NaN when too little history exists.
        return i >= lookback ? bars[i].Close / bars[i - lookback].Close - 1 : double.NaN;
    }

    /// <summary>
    /// Each close divided by the first, so the curve starts at 1.0 like the strategy curves.
    /// </summary>
    static List<(DateTime Date, double Value)> BuyHold(List<Candle> c) =>
        c.Select(b => (b.Time, b.Close / c[0].Close)).ToList();

    static BacktestResult Result(string symbol, List<Candle> c, List<BacktestTrade> trades,
        List<(DateTime Date, double Value)> equity, List<(DateTime Date, double Value)> buyHold,
        int count, double winRate, double avg, double exposure)
    {
        double peak = 0, maxDd = 0;
        // Drawdown from the running peak: equity 1.0, 1.2, 0.9 gives -25%. The value is always 0
        // or negative.
        foreach (var (_, v) in equity) { peak = Math.Max(peak, v); if (peak > 0) maxDd = Math.Min(maxDd, (v / peak - 1) * 100); }
        return new BacktestResult(symbol, c.Count > 0 ? c[0].Time : default, c.Count > 0 ? c[^1].Time : default,
            equity.Count > 0 ? (equity[^1].Value - 1) * 100 : 0, buyHold.Count > 0 ? (buyHold[^1].Value - 1) * 100 : 0,
            count, winRate, avg, maxDd, exposure, trades, equity, buyHold);
    }
}
