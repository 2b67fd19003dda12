/*
 * Builds the bot library from small factory helpers. P, S and C assemble operands and conditions,
 * Rules fills in a rules-kind Strategy with default risk settings, and All returns the full list.
 * All is evaluated again on each call, so every call yields new Strategy objects, and editing one
 * never alters another caller's copy.
 */
namespace TalnoVio.Strategies;

/// <summary>The bot library: ready-made bots by category, each a fresh copy the user can backtest or take over.</summary>
public static class Presets
{
    /// <summary>
    /// The plain price operand, compared against averages, bands and prior highs or lows.
    /// </summary>
    static Operand P => new(Series.Price);
    /// <summary>
    /// A series operand with an optional period and Mult. Volume surge passes S(Series.AvgVolume,
    /// 20, 2) for its twice-the-usual-volume test.
    /// </summary>
    static Operand S(Series k, double period = 0, double mult = 1) => new(k, period) { Mult = mult };
    static Condition C(Operand l, Op op, Operand r) => new(l, op, r);

    /// <summary>
    /// Rules bots default to an 8% stop; TakeProfitPct and MaxHoldBars stay 0 unless a preset
    /// passes target or hold. No Symbol is set here.
    /// </summary>
    static Strategy Rules(string name, string cat, string desc, Condition[] entry, Condition[] exit, double stop = 8, double target = 0, int hold = 0) =>
        new() { Name = name, Category = cat, Description = desc, Kind = StrategyKind.Rules, Entry = [.. entry], Exit = [.. exit], StopLossPct = stop, TakeProfitPct = target, MaxHoldBars = hold };

    /// <summary>
    /// Volume surge passes no exit conditions and sets target 15 and hold 20 instead. The DCA and
    /// basket presets are built directly because they need fields Rules does not set. Only the
    /// sector rotation sets TopN and LookbackDays, which RunBasket uses to keep the three members
    /// with the best 63-bar return every 21 days.
    /// </summary>
    public static List<Strategy> All() =>
    [
        Rules("Golden cross", "Trend", "Buys when the 50-day average crosses above the 200-day and sells on the death cross.",
            [C(S(Series.Sma, 50), Op.CrossesAbove, S(Series.Sma, 200))], [C(S(Series.Sma, 50), Op.CrossesBelow, S(Series.Sma, 200))], stop: 12),
        Rules("Ride the 50-day", "Trend", "Holds while the price is above its 50-day average.",
            [C(P, Op.CrossesAbove, S(Series.Sma, 50))], [C(P, Op.CrossesBelow, S(Series.Sma, 50))]),
        Rules("MACD in an uptrend", "Trend", "MACD turns up while the price is above its 200-day average.",
            [C(S(Series.Macd), Op.CrossesAbove, S(Series.MacdSignal)), C(P, Op.Above, S(Series.Sma, 200))], [C(S(Series.Macd), Op.CrossesBelow, S(Series.MacdSignal))]),
        Rules("20-day breakout", "Momentum", "Buys a close above the prior 20-day high; exits below the prior 10-day low.",
            [C(P, Op.CrossesAbove, S(Series.PriorHigh, 20))], [C(P, Op.CrossesBelow, S(Series.PriorLow, 10))]),
        Rules("RSI momentum", "Momentum", "RSI climbs through 55 above the 50-day average; out when it fades under 45.",
            [C(S(Series.Rsi, 14), Op.CrossesAbove, Operand.Num(55)), C(P, Op.Above, S(Series.Sma, 50))], [C(S(Series.Rsi, 14), Op.CrossesBelow, Operand.Num(45))]),
        Rules("Volume surge", "Momentum", "A 2%+ up day on twice the usual volume; takes 15% or gives up after 20 days.",
            [C(S(Series.ChangePct, 1), Op.Above, Operand.Num(2)), C(S(Series.Volume), Op.Above, S(Series.AvgVolume, 20, 2))], [], target: 15, hold: 20),
        Rules("RSI oversold bounce", "Mean reversion", "Buys RSI turning up through 30 in a long-term uptrend; sells into strength.",
            [C(S(Series.Rsi, 14), Op.CrossesAbove, Operand.Num(30)), C(P, Op.Above, S(Series.Sma, 200))], [C(S(Series.Rsi, 14), Op.Above, Operand.Num(60))], hold: 15),
        Rules("Lower Bollinger bounce", "Mean reversion", "Buys the close back above the lower band; sells at the middle band.",
            [C(P, Op.CrossesAbove, S(Series.BollLower, 20))], [C(P, Op.CrossesAbove, S(Series.Sma, 20))]),
        Rules("Stochastic dip", "Mean reversion", "Stochastic turns up from under 20 above the 200-day average; out over 80.",
            [C(S(Series.StochK, 14), Op.CrossesAbove, Operand.Num(20)), C(P, Op.Above, S(Series.Sma, 200))], [C(S(Series.StochK, 14), Op.Above, Operand.Num(80))]),
        new() { Name = "Weekly S&P DCA", Category = "DCA", Kind = StrategyKind.Dca, Symbol = "SPY", UsdPerTrade = 100, DcaEveryDays = 7, DcaDipBoostPct = 10,
            Description = "Buys $100 of SPY every week, twice as much when it is 10% under its 50-day average." },
        new() { Name = "Monthly Bitcoin DCA", Category = "DCA", Kind = StrategyKind.Dca, Symbol = "BTC/USD", UsdPerTrade = 200, DcaEveryDays = 30, DcaDipBoostPct = 15,
            Description = "Buys $200 of bitcoin every month, doubling up after a 15% dip." },
        new() { Name = "Big tech basket", Category = "Basket", Kind = StrategyKind.Basket, UsdPerTrade = 3000, RebalanceDays = 30,
            Basket = ["AAPL", "MSFT", "NVDA", "AMZN", "GOOGL", "META"], Description = "Equal weights in six mega caps, rebalanced monthly." },
        new() { Name = "Sector rotation (top 3)", Category = "Basket", Kind = StrategyKind.Basket, UsdPerTrade = 3000, RebalanceDays = 21, TopN = 3, LookbackDays = 63,
            Basket = ["XLK", "XLF", "XLE", "XLV", "XLY", "XLP", "XLI", "XLB", "XLU", "XLRE", "XLC"], Description = "Holds the three strongest sector ETFs of the last quarter." },
    ];

    /// <summary>
    /// Rebuilds the whole library on each access and returns each category once, in order of first
    /// appearance: Trend, Momentum, Mean reversion, DCA, Basket.
    /// </summary>
    public static IEnumerable<string> Categories => All().Select(p => p.Category).Distinct();
}
