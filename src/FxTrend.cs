using Avalonia.Media;

namespace TalnoVio.Desktop;

// Trend row for one FX pair: mid price, day and month change, and whether
// the price sits above its 20- and 50-period moving averages.
public sealed record FxTrend(
    FxPair Pair, double Mid, double DayPct, double MonthPct,
    bool AboveMa20, bool AboveMa50);
