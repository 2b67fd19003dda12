using System.Text.Json;
using TalnoVio;

namespace TalnoVio.Strategies;

/// The stat a condition reads. Price is a close price (crypto: a live quote).
public enum Series
{
    /// <summary>
    /// Macd and MacdSignal are separate series so one condition can compare them.
    /// </summary>
    Price, Sma, Ema, Rsi, Macd, MacdSignal, BollUpper, BollLower,
    PriorHigh, PriorLow, ChangePct, Volume, AvgVolume, Number,
    StochK, AtrPct, PctFromSma,
}

/// <summary>
/// The crosses ops compare two readings, the previous and the current, while Below and Above read
/// only the current value.
/// </summary>
public enum Op { Below, Above, CrossesAbove, CrossesBelow }

/// What a strategy does when it fires.
///  Rules  = signal-driven entry/exit. Manual (you control it) or Automatic
///           (auto-buys the moment its conditions all pass).
///  Dca    = auto-buy a set amount on every interval, forever.
///  Grid   = buy small on each step dip, sell each step up, until close.
///  Basket = one arena fight: buys a picked brand's 5 items on a schedule.
public enum StrategyKind { Rules, Dca, Grid, Basket }
