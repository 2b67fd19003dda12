/*
 * Turns one stock's candles into per-bar values for strategy operands and checks entry and exit
 * conditions bar by bar. Each indicator series is built on first request and cached, so repeated
 * lookups across bars reuse one array. Holds compares two operand values. EntrySignal and
 * ExitReason build on Holds.
 */
namespace TalnoVio.Strategies;

/// <summary>One stock's series, computed lazily and shared by every rule.</summary>
public sealed class StrategyContext
{
    private readonly IReadOnlyList<Candle> _c;
    private readonly double[] _close;
    /// <summary>
    /// The key holds only kind and period, so operands that differ only in Mult share one series,
    /// and Mult is applied on each read.
    /// </summary>
    private readonly Dictionary<string, double[]> _cache = new();

    public StrategyContext(IReadOnlyList<Candle> candles) { _c = candles; _close = Indicators.Close(candles); }

    public int Count => _c.Count;
    public Candle this[int i] => _c[i];

    public double Value(Operand o, int i)
    {
        // A Number operand carries its constant in Period and is returned without Mult.
        if (o.Kind == Series.Number) return o.Period;
        var key = $"{o.Kind}:{o.Period}";
        if (!_cache.TryGetValue(key, out var series)) _cache[key] = series = Compute(o);
        // An index before the start, such as i - 1 at bar 0, gives NaN, which Holds treats as
        // false.
        if (i < 0 || i >= series.Length) return double.NaN;
        return series[i] * o.Mult;
    }

    private double[] Compute(Operand o)
    {
        // Period is truncated and held to at least 1, so 0 or 0.7 become 1; RSI instead falls back
        // to 14 when Period is not positive.
        var n = Math.Max(1, (int)o.Period);
        return o.Kind switch
        {
            Series.Price       => _close,
            Series.Sma         => Indicators.Sma(_close, n),
            Series.Ema         => Indicators.Ema(_close, n),
            Series.Rsi         => Indicators.Rsi(_close, o.Period > 0 ? n : 14),
            Series.Macd        => Indicators.Macd(_close, 12, 26, 9).Line,
            Series.MacdSignal  => Indicators.Macd(_close, 12, 26, 9).Signal,
            Series.BollUpper   => Band(n, 2),
            Series.BollLower   => Band(n, -2),
            Series.PriorHigh   => Indicators.PriorHigh(_c, n),
            Series.PriorLow    => Indicators.PriorLow(_c, n),
            Series.ChangePct   => Indicators.ChangePct(_close, n),
            Series.Volume      => _c.Select(x => x.Volume).ToArray(),
            Series.AvgVolume   => Indicators.Sma(_c.Select(x => x.Volume).ToArray(), n),
            Series.StochK      => Indicators.StochK(_c, n),
            Series.AtrPct      => Indicators.AtrPct(_c, n),
            Series.PctFromSma  => Indicators.Sma(_close, n).Select((m, i) =>
                                    m > 0 ? (_close[i] / m - 1) * 100 : double.NaN).ToArray(),
            _                  => _close,
        };
    }

    private double[] Band(int n, double k)
    {
        var mean = Indicators.Sma(_close, n);
        var sd   = Indicators.StdDev(_close, n);
        // With k = 2 this gives mean plus two standard deviations, and with k = -2 the lower band.
        return mean.Select((v, i) => v + k * sd[i]).ToArray();
    }

    public bool Holds(Condition c, int i)
    {
        var a = Value(c.Left, i); var b = Value(c.Right, i);
        // NaN appears during indicator warm-up, so conditions cannot fire before their series has
        // values.
        if (double.IsNaN(a) || double.IsNaN(b)) return false;
        return c.Op switch
        {
            Op.Below      => a < b,
            Op.Above      => a > b,
            Op.CrossesAbove => Value(c.Left, i - 1) is var prevLeft && Value(c.Right, i - 1) is var prevRight
                               && !double.IsNaN(prevLeft) && !double.IsNaN(prevRight) && prevLeft <= prevRight && a > b,
            _               => Value(c.Left, i - 1) is var prevLeft && Value(c.Right, i - 1) is var prevRight
                               && !double.IsNaN(prevLeft) && !double.IsNaN(prevRight) && prevLeft >= prevRight && a < b,
        };
    }

    /// <summary>True only when every entry condition holds today — the trigger.</summary>
    public bool EntrySignal(Strategy s, int i) => s.Entry.Count > 0 && s.Entry.All(c => Holds(c, i));

    /// <summary>Why a held position closes today, or null to stay in.</summary>
    public string ExitReason(Strategy s, int i, int entryIndex, double entryPrice)
    {
        // Entry at 50 and close at 46 gives -8, so a 5% stop-loss fires.
        var pnl = (_c[i].Close / entryPrice - 1) * 100;
        if (s.StopLossPct   > 0 && pnl <= -s.StopLossPct)   return $"stop-loss {pnl:0.0}%";
        if (s.TakeProfitPct > 0 && pnl >=  s.TakeProfitPct) return $"take-profit +{pnl:0.0}%";
        // These checks run in order and the first match supplies the reason.
        if (s.MaxHoldBars   > 0 && i - entryIndex >= s.MaxHoldBars) return $"held {s.MaxHoldBars} days";
        foreach (var c in s.Exit)
            if (Holds(c, i)) return c.Text;
        return null;
    }
}
