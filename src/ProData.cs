/*
 * Turns price history and public data into analysis results: a ten-year discounted cash flow
 * valuation, a correlation matrix of daily returns, a portfolio risk report with historical and
 * hypothetical stress tests, an event study of what followed typical price moves, and a set of
 * macro cards. Daily bars from Strategies.History.DailyAsync go through ClosesAsync and
 * AlignedReturnsAsync into a shared date axis, and Corr and StdDev then work on those return
 * arrays for both CorrelationAsync and RiskAsync. The macro cards use labor statistics posted to
 * the BLS API, cached on disk for 12 hours, plus daily market bars. Most network and parse
 * failures are caught, and the affected symbol or card group is dropped or left empty.
 */
namespace TalnoVio.Desktop;

public static class ProData
{
    /// <summary>
    /// Rates are fractions, as used in 1 + g, so 0.10 means 10%. Fcf is the starting free cash
    /// flow, which the projection grows from.
    /// </summary>
    public sealed record DcfInputs(
        double Fcf, double Shares, double Cash, double Debt,
        double Growth, double Discount, double Terminal);

    /// <summary>
    /// TerminalShare is the fraction of enterprise value that comes from the discounted terminal
    /// value. Years holds each projected year's cash flow and its present value.
    /// </summary>
    public sealed record DcfResult(
        double PerShare, double EnterpriseValue, double EquityValue,
        double TerminalShare, List<(int Year, double Fcf, double PV)> Years);

    public static DcfResult Dcf(DcfInputs i)
    {
        var years = new List<(int, double, double)>();
        double fcf = i.Fcf, pv = 0;
        for (int y = 1; y <= 10; y++)
        {
            // Years 1–5 use Growth. Years 6–10 step linearly toward Terminal and reach it in year
            // 10. For example, with Growth 0.10 and Terminal 0.02, year 6 uses 0.10 − 0.08·1/5 =
            // 0.084 and year 10 uses 0.02.
            double g = y <= 5 ? i.Growth : i.Growth + (i.Terminal - i.Growth) * (y - 5) / 5.0;
            fcf *= 1 + g;
            // Each cash flow is discounted as if received at the end of year y.
            double d = fcf / Math.Pow(1 + i.Discount, y);
            pv += d;
            years.Add((y, fcf, d));
        }
        // Gordon growth on the year-11 cash flow. When Discount is not above Terminal the formula
        // would divide by zero or turn negative, so the terminal value is 0 and enterprise value
        // is just the ten discounted years.
        double tv = i.Discount > i.Terminal ? fcf * (1 + i.Terminal) / (i.Discount - i.Terminal) : 0;
        double tvPv = tv / Math.Pow(1 + i.Discount, 10);
        double ev = pv + tvPv;
        // Equity value can be negative when debt exceeds enterprise value plus cash.
        double eq = ev + i.Cash - i.Debt;
        // Shares ≤ 0 gives a per-share value of 0, and a non-positive enterprise value gives a
        // terminal share of 0.
        return new DcfResult(i.Shares > 0 ? eq / i.Shares : 0, ev, eq,
            ev > 0 ? tvPv / ev : 0, years);
    }

    // ---------------------------------------------------------------- history
    private static async Task<SortedDictionary<DateTime, double>> ClosesAsync(string symbol, string range)
    {
        var bars = await Strategies.History.DailyAsync(symbol, range);
        var d = new SortedDictionary<DateTime, double>();
        // Keyed by calendar date, so a later bar on the same date overwrites an earlier one and
        // each day keeps one close.
        foreach (var b in bars) d[b.Time.Date] = b.Close;
        return d;
    }

    // daily-return series for several symbols, on a shared date axis
    private static async Task<(List<DateTime> dates, Dictionary<string, double[]> ret)>
        AlignedReturnsAsync(IList<string> symbols, string range)
    {
        // Loads every symbol concurrently. A symbol whose load throws one of the listed exceptions
        // gets an empty series, and any series with 30 or fewer closes is dropped, so the result
        // can hold fewer symbols than were asked for. Other exceptions propagate.
        var loaded = (await Task.WhenAll(symbols.Select(async s =>
        {
            try { return (symbol: s, closes: await ClosesAsync(s, range)); }
            catch (Exception ex) when (ex is System.Net.Http.HttpRequestException
                or TaskCanceledException or System.Text.Json.JsonException
                or KeyNotFoundException or InvalidOperationException) { return (symbol: s, closes: new SortedDictionary<DateTime, double>()); }
        }))).Where(x => x.closes.Count > 30).ToList();
        if (loaded.Count == 0) return (new List<DateTime>(), new Dictionary<string, double[]>());

        // Intersecting the date sets gives every kept symbol a close on every axis date. One
        // symbol with a short or patchy history shrinks the axis for all of them.
        var commonDates = loaded.Select(x => new HashSet<DateTime>(x.closes.Keys)).Aggregate((a, b) => { a.IntersectWith(b); return a; })
                          .OrderBy(d => d).ToList();
        var ret = new Dictionary<string, double[]>();
        foreach (var (s, c) in loaded)
        {
            // Math.Max keeps the length at 0 when there are no common dates, instead of −1.
            var r = new double[Math.Max(0, commonDates.Count - 1)];
            // Simple return between consecutive common dates, which can span several calendar
            // days. For example, closes of 100 then 102 give 0.02.
            for (int k = 1; k < commonDates.Count; k++) r[k - 1] = c[commonDates[k]] / c[commonDates[k - 1]] - 1;
            ret[s] = r;
        }
        // The first date is skipped so that dates[j] is the end date of return r[j].
        return (commonDates.Skip(1).ToList(), ret);
    }

    /// <summary>
    /// Pearson correlation over the first n points of both arrays. It returns NaN with fewer than
    /// 10 points or when either side has zero variance.
    /// </summary>
    private static double Corr(double[] a, double[] b)
    {
        int n = Math.Min(a.Length, b.Length);
        if (n < 10) return double.NaN;
        double ma = a.Take(n).Average(), mb = b.Take(n).Average();
        double sxy = 0, sxx = 0, syy = 0;
        for (int i = 0; i < n; i++)
        {
            sxy += (a[i] - ma) * (b[i] - mb);
            sxx += (a[i] - ma) * (a[i] - ma);
            syy += (b[i] - mb) * (b[i] - mb);
        }
        return sxx > 0 && syy > 0 ? sxy / Math.Sqrt(sxx * syy) : double.NaN;
    }

    public static async Task<(List<string> symbols, double[,] matrix, int days)>
        CorrelationAsync(IList<string> symbols, string range = "1y")
    {
        var (dates, ret) = await AlignedReturnsAsync(symbols, range);
        // Keeps the caller's order and leaves out symbols whose returns did not load. Off-diagonal
        // cells can be NaN, while the diagonal is set to 1.
        var ok = symbols.Where(ret.ContainsKey).ToList();
        var m = new double[ok.Count, ok.Count];
        for (int a = 0; a < ok.Count; a++)
            for (int b = 0; b < ok.Count; b++)
                m[a, b] = a == b ? 1 : Corr(ret[ok[a]], ret[ok[b]]);
        // days is the number of aligned return days, which is one fewer than the number of common
        // dates.
        return (ok, m, dates.Count);
    }

    // ---------------------------------------------------------------- risk
    public sealed record Holding(string Symbol, double Value);

    /// <summary>
    /// PnlPct is a percent of the portfolio total. Method tells how the figure was obtained.
    /// </summary>
    public sealed record StressResult(string Name, string When, double PnlUsd, double PnlPct, string Method);

    /// <summary>
    /// VaR95 and ES95 are one-day losses in dollars, reported as positive numbers. MaxDrawdownPct
    /// is zero or negative. SharpeLike uses no risk-free rate.
    /// </summary>
    public sealed record RiskReport(
        double Total, double VaR95, double ES95, double VolAnnual, double Beta,
        double MaxDrawdownPct, double SharpeLike,
        List<(string Symbol, double Weight, double Vol, double Beta, double RiskShare)> Contributions,
        List<StressResult> Stress, int Days);

    // Drawdown windows we know, peak to trough.
    private static readonly (string Name, DateTime From, DateTime To)[] Crises =
    {
        ("Dot-com crash",             new DateTime(2000, 3, 24), new DateTime(2002, 10, 9)),
        ("2008 financial crisis",     new DateTime(2007, 10, 9), new DateTime(2009, 3, 9)),
        ("2011 debt-ceiling scare",   new DateTime(2011, 7, 22), new DateTime(2011, 10, 3)),
        ("2018 Q4 sell-off",          new DateTime(2018, 9, 20), new DateTime(2018, 12, 24)),
        ("COVID crash",               new DateTime(2020, 2, 19), new DateTime(2020, 3, 23)),
        ("2022 rate shock",           new DateTime(2022, 1, 3),  new DateTime(2022, 10, 12)),
    };

    /// <summary>
    /// Sample standard deviation with an n − 1 divisor. Fewer than two values gives 0.
    /// </summary>
    internal static double StdDev(double[] x)
    {
        if (x.Length < 2) return 0;
        double m = x.Average();
        return Math.Sqrt(x.Sum(v => (v - m) * (v - m)) / (x.Length - 1));
    }

    /// <summary>
    /// Returns null when there is no data or the series starts more than five days after from, so a
    /// symbol listed later is not priced from a later start. A missing close comes back as the
    /// default pair with Value 0, and that also yields null.
    /// </summary>
    private static double? WindowReturn(SortedDictionary<DateTime, double> c, DateTime from, DateTime to)
    {
        if (c.Count == 0 || c.Keys.First() > from.AddDays(5)) return null;
        var a = c.LastOrDefault(kv => kv.Key <= from);
        var b = c.LastOrDefault(kv => kv.Key <= to);
        return a.Value > 0 && b.Value > 0 ? b.Value / a.Value - 1 : null;
    }

    public static async Task<RiskReport> RiskAsync(List<Holding> holdings)
    {
        double total = holdings.Sum(h => h.Value);
        var symbols = holdings.Select(h => h.Symbol).Distinct().ToList();
        // SPY is the market benchmark for beta and for the crisis windows.
        var withSpy = symbols.Contains("SPY") ? symbols : symbols.Append("SPY").ToList();
        var (_, ret) = await AlignedReturnsAsync(withSpy, "2y");
        var spy = ret.GetValueOrDefault("SPY") ?? Array.Empty<double>();
        // Every aligned array has the same length, so SPY's length sets the number of days n for
        // the portfolio series.
        int n = spy.Length;

        // portfolio return series (today's weights held over the window)
        var port = new double[n];
        foreach (var h in holdings)
        {
            if (!ret.TryGetValue(h.Symbol, out var r)) continue;
            // A holding whose returns did not load is skipped, yet its value stays in total, so
            // the remaining weights then add up to less than 1.
            for (int d = 0; d < n && d < r.Length; d++) port[d] += h.Value / total * r[d];
        }
        var sorted = port.OrderBy(x => x).ToArray();
        // k is the count of days in the worst 5%, at least 1. For example, n = 500 gives k = 25,
        // VaR is the 25th-worst daily return times total, and ES is the average of the worst 25.
        int k = Math.Max(1, (int)(n * 0.05));
        // Fewer than 21 days leaves VaR and ES at 0.
        double var95 = n > 20 ? -sorted[k - 1] * total : 0;
        double es95 = n > 20 ? -sorted.Take(k).Average() * total : 0;

        // Daily volatility is annualized by √252, treating 252 as trading days per year.
        double vol = StdDev(port) * Math.Sqrt(252);
        double beta = CapmBeta(port);
        double peak = 1, eq = 1, dd = 0;
        // Compounds an equity curve from 1 and tracks the deepest fall below its running peak. For
        // example, 1 → 1.2 → 0.9 gives 0.9/1.2 − 1 = −0.25.
        foreach (double r in port) { eq *= 1 + r; peak = Math.Max(peak, eq); dd = Math.Min(dd, eq / peak - 1); }
        // Mean daily return times 252, divided by annual volatility.
        double sharpe = vol > 0 ? port.Average() * 252 / vol : 0;

        // Beta is correlation times the ratio of standard deviations, which equals covariance over
        // SPY's variance. It is 0 when the correlation is NaN or SPY is flat.
        double CapmBeta(double[] r) { double cr = Corr(r, spy), sb = StdDev(spy); return !double.IsNaN(cr) && sb != 0 ? cr * StdDev(r) / sb : 0; } // CAPM beta
        double portVar = StdDev(port) * StdDev(port);
        var contrib = holdings.Where(h => ret.ContainsKey(h.Symbol)).Select(h =>
        {
            var r = ret[h.Symbol];
            double w = h.Value / total;
            double rc = Corr(r, port);
            // Share = w·ρ·σi·σp / σp² = w·cov(i, p)/var(p), the holding's part of portfolio
            // variance. It falls back to 0 when the correlation is NaN.
            double share = portVar > 0 && !double.IsNaN(rc) ? w * rc * StdDev(r) * StdDev(port) / portVar : 0;
            // Volatility is annualized like the portfolio's. The list is sorted by share, so the
            // largest risk contributors come first.
            return (h.Symbol, w, StdDev(r) * Math.Sqrt(252), CapmBeta(r), share);
        }).OrderByDescending(x => x.share).ToList();

        // full history for every holding (for the scenario replays)
        var histories = (await Task.WhenAll(withSpy.Select(async s =>
        {
            // Full history per symbol, SPY included. A failed load becomes an empty series, which
            // WindowReturn treats as no data.
            try { return (symbol: s, closes: await ClosesAsync(s, "max")); }
            catch (Exception ex) when (ex is System.Net.Http.HttpRequestException
                or TaskCanceledException or System.Text.Json.JsonException
                or KeyNotFoundException or InvalidOperationException) { return (symbol: s, closes: new SortedDictionary<DateTime, double>()); }
        }))).ToDictionary(x => x.symbol, x => x.closes);

        var stress = new List<StressResult>();
        foreach (var (name, from, to) in Crises)
        {
            if (!histories.TryGetValue("SPY", out var spyH)) continue;
            // SPY's move over the window, or 0 when SPY has no data there.
            var spyRet = WindowReturn(spyH, from, to) ?? 0;
            double pnl = 0; int miss = 0;
            foreach (var h in holdings)
            {
                var r = histories.TryGetValue(h.Symbol, out var c) ? WindowReturn(c, from, to) : null;
                // Holdings without history for the window are estimated as SPY's move times their
                // beta, with a beta of 0 treated as 1. For example, SPY at −34% and beta 1.2 give
                // −40.8%.
                if (r is null) { miss++; double b = Beta(h); r = spyRet * (b == 0 ? 1 : b); }
                pnl += h.Value * r.Value;
            }
            // The label shows the window's months and SPY's move as a signed whole percent.
            stress.Add(new StressResult(name, $"{from:MMM yyyy} – {to:MMM yyyy} · S&P {spyRet * 100:+0;-0}%",
                pnl, pnl / total * 100,
                miss == 0 ? "actual history" : miss == holdings.Count ? "estimated from beta" : $"{holdings.Count - miss} actual, {miss} estimated"));
        }
        // hypotheticals
        foreach (var (name, shock) in new[] { ("Market -10%", -0.10), ("Market -20%", -0.20) })
        {
            // Each holding moves by shock times its beta. A holding without return data gets a
            // beta of 1.
            double pnl = holdings.Sum(h => h.Value * shock * Beta(h));
            stress.Add(new StressResult(name, "hypothetical, using each holding's beta", pnl, pnl / total * 100, "beta model"));
        }
        // Holdings count as crypto when the symbol contains '/' or ends in "-USD".
        double crypto = holdings.Where(h => h.Symbol.Contains('/') || h.Symbol.EndsWith("-USD")).Sum(h => h.Value);
        if (crypto > 0)
            stress.Add(new StressResult("Crypto winter -60%", "hypothetical: coins fall 60%", -crypto * 0.6, -crypto * 0.6 / total * 100, "scenario"));

        // The drawdown is converted to percent here.
        return new RiskReport(total, var95, es95, vol, beta, dd * 100, sharpe, contrib, stress, n);

        // Beta for one holding from its aligned returns, or 1 when it has none.
        double Beta(Holding h) => ret.TryGetValue(h.Symbol, out var r) ? CapmBeta(r) : 1;
    }

    // ---------------------------------------------------------------- calendar
    // What has this ticker done right after typical price events? Finds the
    // days in 10 years on which each rule is true, and averages the next
    // 1/5/20/60-day return in each case.
    public sealed record EventStat(string Event, int Count, double Avg1, double Avg5,
                                   double Avg20, double Avg60, double Win20, DateTime? Last);

    public static async Task<(List<EventStat> stats, EventStat baseline, int years)>
        EventStudyAsync(string symbol)
    {
        // A symbol with fewer than 260 bars fails here, which leaves room for the 252-bar lookback
        // and the scan that starts at bar 200.
        var bars = await Strategies.History.DailyAsync(symbol, "10y");
        var c = bars.Select(b => b.Close).ToArray();
        if (c.Length < 260)
            throw new InvalidOperationException("Not enough history for " + symbol + ".");

        var rsi = Strategies.Indicators.Rsi(c, 14);
        var sma50 = Strategies.Indicators.Sma(c, 50);
        var sma200 = Strategies.Indicators.Sma(c, 200);
        // Forward return from close i to close i + n, or NaN when there are not enough later bars.
        // For example, c[i] = 50 and c[i + 5] = 52 give 0.04 for n = 5.
        double Ret(int i, int n) => i + n < c.Length ? c[i + n] / c[i] - 1 : double.NaN;

        EventStat Study(string name, Func<int, bool> when, int cooldown = 5)
        {
            var hits = new List<int>();
            // The scan ends one bar before the last so that the 1-day return always exists.
            for (int i = 200; i < c.Length - 1; i++)
            {
                if (!when(i)) continue;
                // cooldown: a run of signals counts once
                if (hits.Count > 0 && i - hits[^1] < cooldown) continue;
                hits.Add(i);
            }
            // Each horizon averages only the hits that have n bars after them, so the four
            // averages can cover different sets of events. Results are in percent.
            double Avg(int n)
            {
                var xs = hits.Select(i => Ret(i, n)).Where(x => !double.IsNaN(x)).ToList();
                return xs.Count > 0 ? xs.Average() * 100 : double.NaN;
            }
            var r20 = hits.Select(i => Ret(i, 20)).Where(x => !double.IsNaN(x)).ToList();
            // Win20 is the percent of 20-day outcomes above zero. Last is the date of the latest
            // kept hit.
            return new EventStat(name, hits.Count, Avg(1), Avg(5), Avg(20), Avg(60),
                r20.Count > 0 ? r20.Count(x => x > 0) * 100.0 / r20.Count : double.NaN,
                hits.Count > 0 ? bars[hits[^1]].Time : null);
        }

        double DayReturn(int i) => c[i] / c[i - 1] - 1;                   // one-day return
        // Uses the 252 closes before i, not including i. For example, i = 300 covers bars 48–299,
        // and the callers' i >= 252 guard keeps the range whole.
        double High(int i) => c.Skip(i - 252).Take(252).Max();            // rolling 52w high

        var studies = new List<EventStat>
        {
            Study("Fell 3%+ in a day",             i => DayReturn(i) <= -0.03),
            Study("Fell 5%+ in a day",             i => DayReturn(i) <= -0.05),
            Study("Rose 3%+ in a day",             i => DayReturn(i) >= 0.03),
            Study("New 52-week high",              i => i >= 252 && c[i] > High(i), 20),
            Study("Down 20% from 52-week high",    i => i >= 252 && c[i] <= High(i) * 0.8, 20),
            Study("RSI(14) below 30 (oversold)",   i => rsi[i] < 30 && rsi[i - 1] >= 30),
            Study("RSI(14) above 70 (overbought)", i => rsi[i] > 70 && rsi[i - 1] <= 70),
            Study("Crossed below 200-day average", i => c[i] < sma200[i] && c[i - 1] >= sma200[i - 1], 10),
            Study("Golden cross (50-day over 200-day)", i => sma50[i] > sma200[i] && sma50[i - 1] <= sma200[i - 1], 20),
            Study("Death cross (50-day under 200-day)", i => sma50[i] < sma200[i] && sma50[i - 1] >= sma200[i - 1], 20),
        };
        // With cooldown 1 every scanned day counts, which gives the unconditional forward returns
        // to compare against.
        var baseline = Study("Any day (baseline)", _ => true, 1);   // every day, for reference
        // Years is the span from the first to the last bar, rounded.
        return (studies, baseline, (int)Math.Round((bars[^1].Time - bars[0].Time).TotalDays / 365));
    }

    // ---------------------------------------------------------------- macro
    public sealed record MacroStat(string Group, string Name, string Value, string Change,
                                   bool? Good, string Note, List<ChartPoint> History, string Source);

    /// <summary>
    /// One shared client for all macro requests, with a 25-second timeout.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(25) };

    // BLS series id and label
    private static readonly (string Id, string Label)[] BlsSeries =
    {
        ("CUSR0000SA0", "CPI"), ("CUSR0000SA0L1E", "Core CPI"),
        ("LNS14000000", "Unemployment"), ("CES0000000001", "Payrolls"),
        ("CES0500000003", "Hourly earnings"), ("LNS11300000", "Participation"),
        ("WPSFD4", "PPI"),
    };

    private static string BlsCachePath => Path.Combine(BotHost.UserDataDir, "cache", "bls-macro.json");

    private static async Task<Dictionary<string, List<(DateTime t, double v)>>> BlsAsync()
    {
        // All series in one v1 request, covering the last three years.
        // Cache it: data releases monthly; 12h is plenty.
        try
        {
            // A cache file younger than 12 hours is used without a request. An IO error while
            // reading falls through to the network.
            if (File.Exists(BlsCachePath) && DateTime.Now - File.GetLastWriteTime(BlsCachePath) < TimeSpan.FromHours(12))
                return ParseBls(File.ReadAllText(BlsCachePath));
        }
        catch (IOException) { }
        // The request asks for all series from three years before the current year through the
        // current year.
        var req = System.Text.Json.JsonSerializer.Serialize(new
        {
            seriesid = BlsSeries.Select(s => s.Id).ToArray(),
            startyear = (DateTime.Today.Year - 3).ToString(),
            endyear = DateTime.Today.Year.ToString(),
        });
        using var res = await Http.PostAsync("https://api.bls.gov/publicAPI/v1/timeseries/data/",
            new StringContent(req, System.Text.Encoding.UTF8, "application/json"));
        // The body is parsed whatever the status. An error body without Results parses to an empty
        // map, which triggers the fallback to the older cache.
        var json = await res.Content.ReadAsStringAsync();
        var data = ParseBls(json);
        if (data.Count > 0)
        {
            // Only a response that produced at least one series is written to the cache, so a bad
            // response never replaces good cached data.
            try { Directory.CreateDirectory(Path.GetDirectoryName(BlsCachePath)!); File.WriteAllText(BlsCachePath, json); }
            catch (IOException) { }
        }
        else if (File.Exists(BlsCachePath))
        {
            return ParseBls(File.ReadAllText(BlsCachePath));
        }
        return data;
    }

    internal static Dictionary<string, List<(DateTime t, double v)>> ParseBls(string json)
    {
        var series = new Dictionary<string, List<(DateTime, double)>>();
        using var doc = System.Text.Json.JsonDocument.Parse(json);
        // A response without Results.series gives an empty map rather than an error.
        if (!doc.RootElement.TryGetProperty("Results", out var r) || !r.TryGetProperty("series", out var arr))
            return series;
        foreach (var s in arr.EnumerateArray())
        {
            var id = Util.Str(s, "seriesID");
            var list = new List<(DateTime, double)>();
            foreach (var d in s.GetProperty("data").EnumerateArray())
            {
                string period = Util.Str(d, "period");
                if (!period.StartsWith('M') || period == "M13") continue;     // monthly only
                // Entries whose year, month or value fail to parse are dropped. The value is read
                // with the invariant culture so that the decimal point does not depend on the
                // machine's locale.
                if (int.TryParse(Util.Str(d, "year"), out int year)
                    && int.TryParse(period[1..], out int month)
                    && double.TryParse(Util.Str(d, "value"), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double value))
                    list.Add((new DateTime(year, month, 1), value));
            }
            // Sorted oldest first. A repeated seriesID replaces the earlier list.
            series[id] = list.OrderBy(x => x.Item1).ToList();
        }
        return series;
    }

    // year-over-year percent change as a chart series
    internal static List<ChartPoint> Yoy(List<(DateTime t, double v)> s)
    {
        // Pairs each month with the month exactly one year earlier. Months without one, or where
        // the earlier value is not positive, are dropped, so the first year of data yields no
        // points. For example, 300 against 290 gives 3.45.
        return s.Select(x => (x, prev: s.FirstOrDefault(p => p.t == x.t.AddYears(-1))))
            .Where(t => t.prev.v > 0)
            .Select(t => new ChartPoint(t.x.t, (t.x.v / t.prev.v - 1) * 100, 0, 0, 0, 0))
            .ToList();
    }

    /// <summary>
    /// Each group is independent: a caught failure in the BLS block drops only its cards, and each
    /// market ticker fails on its own.
    /// </summary>
    public static async Task<List<MacroStat>> MacroAsync()
    {
        var stats = new List<MacroStat>();

        // ------------------------------------------------------------- Jobs & prices
        try
        {
            var bls = await BlsAsync();

            // Needs at least two yearly points. The card counts as good when the latest rate is at
            // most target + 0.5.
            void AddRate(string id, string name, string note, double target)
            {
                var pts = Yoy(bls.GetValueOrDefault(id) ?? new());
                if (pts.Count < 2) return;
                double now = pts[^1].Value, prev = pts[^2].Value;
                stats.Add(new MacroStat("Inflation", name, $"{now:0.0}%", $"{now - prev:+0.0;-0.0} pts vs last month",
                    now <= target + 0.5, $"{note} · {pts[^1].Time:MMM yyyy}", pts, "BLS"));
            }
            AddRate("CUSR0000SA0", "CPI inflation (yearly)", "Fed target ≈ 2%", 2.0);
            AddRate("CUSR0000SA0L1E", "Core CPI (no food/energy)", "What the Fed watches most", 2.0);
            AddRate("WPSFD4", "Producer prices (PPI)", "Leads consumer prices", 2.0);
            // A target of 99 makes wage growth count as good unless it tops 99.5%.
            AddRate("CES0500000003", "Wage growth (yearly)", "Above inflation = real raises", 99);

            var u = bls.GetValueOrDefault("LNS14000000") ?? new();
            // At least 14 months are needed so that the latest average and the twelve before it
            // can be formed.
            if (u.Count >= 14)
            {
                double Avg3(int i) => (u[i].v + u[i - 1].v + u[i - 2].v) / 3;
                // Sahm rule: recession starts when 3-mo avg is 0.5 pt above its 12-mo low
                double sahm = Avg3(u.Count - 1) - Enumerable.Range(u.Count - 13, 12)
                    .Select(i => i >= 2 ? Avg3(i) : double.MaxValue).Min();
                stats.Add(new MacroStat("Jobs", "Unemployment rate", $"{u[^1].v:0.0}%",
                    $"{u[^1].v - u[^2].v:+0.0;-0.0} pts",
                    u[^1].v <= u[^2].v,
                    $"Sahm recession rule: {sahm:+0.00;-0.00} (alarm at +0.50) · {u[^1].t:MMM yyyy}",
                    u.Select(x => new ChartPoint(x.t, x.v, 0, 0, 0, 0)).ToList(), "BLS"));
            }

            var p = bls.GetValueOrDefault("CES0000000001") ?? new();
            if (p.Count >= 3)
            {
                // Turns payroll levels into monthly changes. After Skip(1), index i points at the
                // previous month, so each point is this month's level minus last month's.
                var d = p.Skip(1).Select((x, i) => new ChartPoint(x.t, x.v - p[i].v, 0, 0, 0, 0)).ToList();
                stats.Add(new MacroStat("Jobs", "Jobs added (payrolls)", $"{d[^1].Value:+#,0;-#,0}K",
                    $"3-mo avg {d.TakeLast(3).Average(x => x.Value):+#,0;-#,0}K", d[^1].Value > 0,
                    $"New jobs last month · {d[^1].Time:MMM yyyy}", d, "BLS"));
            }
            var lp = bls.GetValueOrDefault("LNS11300000") ?? new();
            if (lp.Count >= 2)
                stats.Add(new MacroStat("Jobs", "Labor force participation", $"{lp[^1].v:0.0}%",
                    $"{lp[^1].v - lp[^2].v:+0.0;-0.0} pts", lp[^1].v >= lp[^2].v,
                    $"Share of adults working or looking · {lp[^1].t:MMM yyyy}",
                    lp.Select(x => new ChartPoint(x.t, x.v, 0, 0, 0, 0)).ToList(), "BLS"));
        }
        catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or TaskCanceledException
            or System.Text.Json.JsonException or KeyNotFoundException or InvalidOperationException)
        { /* BLS unreachable - skip all of its cards */ }

        // ------------------------------------------------------------- markets & rates (Yahoo)
        var mkt = await Task.WhenAll(new[]
        {
            ("Rates", "^IRX",   "3-month T-bill",   "%", "≈ where the Fed has short rates", false),
            ("Rates", "^FVX",   "5-year Treasury",  "%", "",                                false),
            ("Rates", "^TNX",   "10-year Treasury", "%", "Drives mortgage & loan rates",    false),
            ("Rates", "^TYX",   "30-year Treasury", "%", "",                                false),
            ("Markets", "DX=F", "US dollar index",  "",  "Strong dollar = tighter money worldwide", false),
            ("Markets", "CL=F", "Oil (WTI)",        "$", "Feeds straight into inflation",   false),
            ("Markets", "GC=F", "Gold",             "$", "Fear & inflation hedge",          true),
            ("Markets", "^VIX", "VIX fear index",   "",  "Above 30 = panic, below 15 = calm", false),
        }.Select(async m =>
        {
            // Each ticker loads in parallel. A caught failure gives an empty list, which the
            // filter below drops.
            try { return (m, bars: await Strategies.History.DailyAsync(m.Item2, "1y")); }
            catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or TaskCanceledException
                or System.Text.Json.JsonException or KeyNotFoundException or InvalidOperationException) { return (m, bars: new List<Candle>()); }
        }));

        // Only tickers with more than 25 bars become cards.
        foreach (var ((group, sym, name, unit, note, riseIsGood), bars) in mkt.Where(x => x.bars.Count > 25))
        {
            double now = bars[^1].Close;
            // bars[^22] is 21 bars before the latest, about one trading month earlier.
            double m1 = bars[^Math.Min(22, bars.Count)].Close;
            // Rates change by percentage points, while other series change by percent.
            string change = unit == "%" ? $"{now - m1:+0.00;-0.00} pts in a month"
                                        : $"{(now / m1 - 1) * 100:+0.0;-0.0}% in a month";
            string shown = unit == "%" ? $"{now:0.00}%" : unit == "$" ? $"${now:N2}" : $"{now:0.00}";
            var history = bars.Select(b => new ChartPoint(b.Time, b.Close, 0, 0, 0, 0)).ToList();
            // Whether a rise counts as good comes from each ticker's last tuple field.
            stats.Add(new MacroStat(group, name, shown, change, riseIsGood ? now >= m1 : now <= m1, note, history, "Yahoo"));
        }

        // recession watch: 10y-3m spread, inverted when below zero
        var t10 = mkt.FirstOrDefault(x => x.Item1.Item2 == "^TNX").Item2;
        // When no matching entry exists, Item2 is the default null, which the pattern below
        // rejects.
        var t3m = mkt.FirstOrDefault(x => x.Item1.Item2 == "^IRX").Item2;
        if (t10 is { Count: > 25 } && t3m is { Count: > 25 })
        {
            var byDate = t3m.ToDictionary(b => b.Time.Date, b => b.Close);
            // The spread is computed only on dates where both yields have a close.
            var spread = t10.Where(b => byDate.ContainsKey(b.Time.Date))
                .Select(b => new ChartPoint(b.Time, b.Close - byDate[b.Time.Date], 0, 0, 0, 0)).ToList();
            // Inserted at the front so the yield-curve card comes first.
            if (spread.Count > 0)
                stats.Insert(0, new MacroStat("Recession watch", "Yield curve (10y − 3m)", $"{spread[^1].Value:+0.00;-0.00} pts",
                    spread[^1].Value < 0 ? "INVERTED" : "normal", spread[^1].Value >= 0,
                    "Inverted (below 0) has come before most US recessions", spread, "Yahoo"));
        }

        return stats;
    }
}
