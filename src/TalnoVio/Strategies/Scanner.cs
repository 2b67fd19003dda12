using System.Threading;

namespace TalnoVio.Strategies;

/// <summary>
/// One match. Carries the backtest too, so the UI can show *why* this symbol was picked
/// instead of just a list of tickers.
/// </summary>
public sealed record ScanHit(string Symbol, Strategy Strategy, double Price, DateTime SignalDate, BacktestResult History)
{
    /// <summary>
    /// How attractive this hit is, grading three things at once: how often the strategy's
    /// typical signal pays, how reliably it does (return-per-trade moves with volatility, so
    /// it carries the consistency factor itself), and how much of that is not noise
    /// (sample-size shrinkage). Squaring return and winrate would over-reward a single
    /// lucky trade, so the winrate enters linearly and the sample discount is a ramp.
    /// A hit with too few past signals to judge is graded zero — no history, no opinion.
    /// </summary>
    public double Score => History.Trades >= 3
        ? History.AvgTradePct
          * (History.WinRatePct / 100.0)
          * Math.Min(1.0, History.Trades / 10.0)
          // Drawdown damper: a 30% drawdown roughly halves the score.
          * 10.0 / (1.0 + Math.Abs(History.MaxDrawdownPct) / 25.0)
        : 0;
}

/// <summary>
/// Finds buy opportunities by running the user's entry rules over a universe of
/// symbols. Each symbol is fetched ONCE and evaluated against every enabled rule,
/// so adding strategies is nearly free.
/// </summary>
public static class Scanner
{
    /// <summary>Large, liquid names so a "win" also reflects real tradability.
    /// Mostly large-caps + broad ETFs + major crypto, since those are the names with deep
    /// liquidity and reliable data. Small/illiquid names can still be scanned on demand by the user.</summary>
    public static readonly string[] DefaultUniverse =
    {
        // Technology
        "AAPL","MSFT","NVDA","AVGO","ORCL","CRM","ADBE","AMD","CSCO","ACN","IBM","INTU",
        "QCOM","TXN","NOW","AMAT","MU","ADI","LRCX","KLAC","PANW","SNPS","CDNS","INTC",
        "PLTR","ANET","CRWD",
        // Communication / Media
        "GOOGL","META","NFLX","TMUS","DIS","VZ","T","CMCSA",
        // Consumer
        "AMZN","TSLA","HD","MCD","BKNG","LOW","TJX","SBUX","NKE","CMG","ABNB",
        "GM","F",
        "WMT","COST","PG","KO","PEP","PM","MO","MDLZ","CL","TGT",
        // Financial
        "BRK.B","JPM","V","MA","BAC","WFC","GS","MS","AXP","SCHW","BLK","C",
        "SPGI","PGR","CB","COF",
        // Healthcare
        "LLY","UNH","JNJ","ABBV","MRK","TMO","ABT","ISRG","AMGN","DHR","PFE","GILD",
        "VRTX","BSX","SYK","CVS",
        // Industrial
        "GE","CAT","RTX","UNP","HON","BA","LMT","DE","UPS","ETN","ADP","WM",
        // Energy
        "XOM","CVX","COP","EOG","SLB","OXY","PSX","MPC",
        // Utilities
        "NEE","SO","DUK","CEG",
        // Real Estate
        "PLD","AMT","EQIX","WELL",
        // Materials
        "LIN","SHW","APD","FCX","NEM",
        // Broad ETFs
        "SPY","QQQ","IWM",
        // Crypto
        "COIN","MSTR",
        "BTC/USD","ETH/USD","SOL/USD","XRP/USD","DOGE/USD"
    };

    /// <param name="symbols">Tickers to scan. Crypto uses the Alpaca "BTC/USD" form.</param>
    /// <param name="lookbackBars">
    /// How recent the signal must be. 1 = only the very latest bar; 2 catches a signal
    /// that fired on the most recent close and is being evaluated the next morning.
    /// </param>
    public static async Task<List<ScanHit>> ScanAsync(
        IEnumerable<string> symbols, IEnumerable<Strategy> strategies,
        IProgress<(int Done, int Total)>? progress = null,
        int lookbackBars = 2, CancellationToken ct = default)
    {
        // Only Rules strategies that have at least one entry condition can fire. The Enabled
        // flag is not checked here.
        var rules = strategies.Where(s => s.Kind == StrategyKind.Rules && s.Entry.Count > 0).ToList();
        // Symbols are de-duplicated ignoring case, so "spy" and "SPY" are fetched only once.
        var list = symbols.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        var hits = new List<ScanHit>();
        var done = 0;

        // At most six symbols are fetched at once, which limits concurrent data requests.
        await Parallel.ForEachAsync(list,
            new ParallelOptions { MaxDegreeOfParallelism = 6, CancellationToken = ct },
            async (sym, token) =>
            {
                try
                {
                    var candles = await AlpacaMcp.GetBarsFullAsync(sym, daysBack: 2000, ct: token);
                    // Short histories are skipped because they cannot warm up the indicators or
                    // produce a meaningful backtest.
                    if (candles.Count < 120) return;

                    // Latest price and the time span each data provider covers.
                    var last = candles[^1];
                    // Dates that fall exactly at midnight print without a time; intraday stamps
                    // add HH:mm.
                    var fmt = (DateTime t) => t.ToString("yyyy-MM-dd") + (t.TimeOfDay.TotalSeconds > 0 ? " " + t.ToString("HH:mm") : "");
                    var covers = "";
                    // One line per data provider shows the span of bars it supplied.
                    foreach (var grp in candles.GroupBy(c => c.Provider))
                        covers += (covers.Length > 0 ? "\n" : "") + $"{grp.Key}: {fmt(grp.Min(c => c.Time))} → {fmt(grp.Max(c => c.Time))} UTC";
                    var priceInfo = covers.Length > 0
                        ? $"Last squeeze data  : {fmt(last.Time)} UTC (${last.Close:0.####})\nData covers       → {covers}"
                        : "";

                    foreach (var rule in rules)
                    {
                        // A rule qualifies only if it holds on the newest bar; the backward search
                        // below then finds the signal date.
                        if (!RuleEngine.EvalAt(rule, candles, candles.Count - 1)) continue;
                        ScanHit? match = null;
                        // The search starts at the newest bar and walks back, within the last
                        // lookbackBars bars, to the first bar where the rule held.
                        for (var i = candles.Count - 1; i >= Math.Max(0, candles.Count - lookbackBars); i--)
                        {
                            if (!RuleEngine.EvalAt(rule, candles, i)) continue;
                            var backtest = Backtester.Run(rule, candles);
                            // No settled round trip = no evidence of a working pattern.
                            if (backtest == null || backtest.Trades == 0) break;
                            // Attach the price context around the signal bar.
                            backtest = OpinionEngine.AttachPriceContext(backtest, Indicators.Close(candles), candles, i);
                            // Most recent past signal:
                            match = new ScanHit(sym, rule, last.Close,
                                candles[i].Time > DateTime.MinValue ? candles[i].Time : DateTime.UtcNow, backtest);
                            // Only the most recent matching bar is used.
                            break;
                        }
                        if (match == null) continue;
                        // Hits are added from parallel workers, so the shared list must be locked.
                        lock (hits) hits.Add(match with
                        {
                            History = match.History with { Symbol = sym, PriceContext = priceInfo }
                        });
                    }
                }
                catch { /* one bad symbol must never sink the whole scan */ }
                finally
                {
                    // Progress is counted in finally, so failed or skipped symbols still count and
                    // Done reaches Total.
                    var d = Interlocked.Increment(ref done);
                    progress?.Report((d, list.Count));
                }
            });

        // Best first — score, then win rate.
        return hits.OrderByDescending(h => h.Score).ThenByDescending(h => h.History.WinRatePct).ToList();
    }
}
