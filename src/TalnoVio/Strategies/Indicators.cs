namespace TalnoVio.Strategies;

/// <summary>
/// Vectorized-ish indicator math over a single series. Every function returns a
/// value for EVERY index (NaN while the indicator is still warming up) so that a
/// backtest can index arrays directly instead of recomputing inside loops.
/// </summary>
public static class Indicators
{
    public static double[] Close(IReadOnlyList<Candle> c) => c.Select(x => x.Close).ToArray();

    public static double[] Sma(double[] v, int n)
    {
        // Warm-up slots stay NaN: with n = 3, indices 0 and 1 stay NaN and index 2 is the mean of
        // the first three values.
        var r = Nan(v.Length);
        double sum = 0;
        for (var i = 0; i < v.Length; i++)
        {
            sum += v[i];
            // Running sum: drop the value leaving the window so each step costs O(1) instead of
            // re-summing n values.
            if (i >= n) sum -= v[i - n];
            if (i >= n - 1) r[i] = sum / n;
        }
        return r;
    }

    public static double[] Ema(double[] v, int n)
    {
        var r = Nan(v.Length);
        // Too few values to seed the average, so the whole result stays NaN.
        if (v.Length < n) return r;
        // Smoothing factor: n = 12 gives k = 2/13, about 0.154, so each new value carries about
        // 15% weight.
        var k = 2.0 / (n + 1);
        var e = v.Take(n).Average();          // seed with the SMA, industry standard
        r[n - 1] = e;
        for (var i = n; i < v.Length; i++) r[i] = e = v[i] * k + e * (1 - k);
        return r;
    }

    /// <summary>Wilder's RSI — the exact smoothing every charting platform uses.</summary>
    public static double[] Rsi(double[] v, int n)
    {
        var r = Nan(v.Length);
        // The first RSI needs n differences, which means n + 1 values, so index n is the first one
        // that can be filled.
        if (v.Length <= n) return r;
        double gain = 0, loss = 0;
        // A down move adds its size to loss as a positive number; a zero difference also lands
        // here but adds nothing.
        for (var i = 1; i <= n; i++) { var d = v[i] - v[i - 1]; if (d > 0) gain += d; else loss -= d; }
        gain /= n; loss /= n;
        // With no losses the gain/loss ratio is undefined, so RSI is pinned at 100.
        r[n] = loss == 0 ? 100 : 100 - 100 / (1 + gain / loss);
        for (var i = n + 1; i < v.Length; i++)
        {
            var d = v[i] - v[i - 1];
            // Wilder smoothing keeps (n-1)/n of the old average; with n = 14 that is 13/14 old
            // plus 1/14 new.
            gain = (gain * (n - 1) + Math.Max(d, 0)) / n;
            loss = (loss * (n - 1) + Math.Max(-d, 0)) / n;
            r[i] = loss == 0 ? 100 : 100 - 100 / (1 + gain / loss);
        }
        return r;
    }

    public static (double[] Line, double[] Signal) Macd(double[] v, int fast = 12, int slow = 26, int signal = 9)
    {
        var f = Ema(v, fast);
        var s = Ema(v, slow);
        // The line is NaN until the slow EMA warms up, at index slow-1 (25 with the defaults).
        var line = v.Select((_, i) => double.IsNaN(f[i]) || double.IsNaN(s[i]) ? double.NaN : f[i] - s[i]).ToArray();
        var firstValid = Array.FindIndex(line, x => !double.IsNaN(x));
        var sig = Nan(v.Length);
        if (firstValid >= 0)
        {
            // The signal EMA runs only over the valid part of the line, because a NaN seed would
            // poison every later value.
            var tail = Ema(line[firstValid..], signal);
            // The tail starts at firstValid, so the signal is NaN until firstValid + signal - 1
            // (33 with the defaults).
            Array.Copy(tail, 0, sig, firstValid, tail.Length);
        }
        return (line, sig);
    }

    public static double[] StdDev(double[] v, int n)
    {
        var r = Nan(v.Length);
        for (var i = n - 1; i < v.Length; i++)
        {
            double mean = 0, m2 = 0;
            for (var k = i - n + 1; k <= i; k++) mean += v[k];
            mean /= n;
            for (var k = i - n + 1; k <= i; k++) m2 += (v[k] - mean) * (v[k] - mean);
            // This divides by n, not n-1.
            r[i] = Math.Sqrt(m2 / n);            // population sd, as TradingView does
        }
        return r;
    }

    /// <summary>Highest high / lowest low of the PREVIOUS n bars (excludes the current one).</summary>
    public static double[] PriorHigh(IReadOnlyList<Candle> c, int n)
    {
        var r = Nan(c.Count);
        // The window covers bars i-n through i-1, so the first value appears at index n, one bar
        // later than with Sma.
        for (var i = n; i < c.Count; i++)
        {
            var h = double.MinValue;
            for (var k = i - n; k < i; k++) h = Math.Max(h, c[k].High);
            r[i] = h;
        }
        return r;
    }

    public static double[] PriorLow(IReadOnlyList<Candle> c, int n)
    {
        var r = Nan(c.Count);
        for (var i = n; i < c.Count; i++)
        {
            var l = double.MaxValue;
            for (var k = i - n; k < i; k++) l = Math.Min(l, c[k].Low);
            r[i] = l;
        }
        return r;
    }

    public static double[] StochK(IReadOnlyList<Candle> c, int n)
    {
        var r = Nan(c.Count);
        for (var i = n - 1; i < c.Count; i++)
        {
            double hh = double.MinValue, ll = double.MaxValue;
            for (var k = i - n + 1; k <= i; k++) { hh = Math.Max(hh, c[k].High); ll = Math.Min(ll, c[k].Low); }
            // A flat window (high equals low) has no range to divide by, so it reports the neutral
            // 50.
            r[i] = hh > ll ? (c[i].Close - ll) / (hh - ll) * 100 : 50;
        }
        return r;
    }

    /// <summary>
    /// Wilder's true-range AVERAGE, expressed as a percentage of price. Unlike raw ATR this is
    /// scale-free, so a threshold means the same thing for a $20 stock and a $900 one.
    /// </summary>
    public static double[] AtrPct(IReadOnlyList<Candle> c, int n)
    {
        var r = Nan(c.Count);
        if (c.Count <= n) return r;
        double atr = 0;
        // True range needs the previous close, so bar 0 never contributes.
        for (var i = 1; i < c.Count; i++)
        {
            var tr = Math.Max(c[i].High - c[i].Low, Math.Max(Math.Abs(c[i].High - c[i - 1].Close), Math.Abs(c[i].Low - c[i - 1].Close)));
            // SMA-seed the first average, as TradingView/Investopedia do
            atr = i <= n ? atr + tr / n : (atr * (n - 1) + tr) / n;
            // A non-positive close would make the percentage meaningless, so the slot stays NaN.
            if (i >= n && c[i].Close > 0) r[i] = atr / c[i].Close * 100;
        }
        return r;
    }

    /// <summary>Percent change over the previous n bars — momentum regardless of price level.</summary>
    public static double[] ChangePct(double[] v, int n)
    {
        var r = Nan(v.Length);
        // A non-positive base price leaves NaN: 100 then 110 gives +10, but a base of 0 has no
        // ratio.
        for (var i = n; i < v.Length; i++) r[i] = v[i - n] > 0 ? (v[i] / v[i - n] - 1) * 100 : double.NaN;
        return r;
    }

    private static double[] Nan(int n) { var r = new double[n]; Array.Fill(r, double.NaN); return r; }
}
