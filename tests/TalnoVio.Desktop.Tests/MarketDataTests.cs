/*
 * Calls the static data and math helpers directly, without a window, and checks their results
 * against arithmetic that the test recomputes from the same fetched series. Examples are spreads
 * from pip sizes, seasonal averages from monthly closes and trend figures from daily bars. Two
 * tests run on the Avalonia UI thread because their results hold brushes or chart formats. For an
 * unknown symbol, the test checks whether each helper leaves it out, returns null or empty, or
 * throws InvalidOperationException.
 */
using TalnoVio.Strategies;

namespace TalnoVio.Desktop.Tests;

/// <summary>Quotes, history, company facts and options through the web stand-in (run under stubs/with-web).</summary>
public class MarketDataTests
{
    [Fact]
    public async Task ForexQuotes_BidAndAskSitAroundTheMid()
    {
        var quotes = await ForexData.QuotesAsync();
        foreach (var name in new[] { "EUR/USD", "USD/JPY" })
        {
            var q = quotes.Single(x => x.Pair.Name == name);
            Assert.True(q.Bid < q.Mid && q.Mid < q.Ask);
            // The spread equals the pair's typical spread in pips times its pip size, compared to
            // nine decimals.
            Assert.Equal(q.Pair.TypicalSpreadPips * q.Pair.Pip, q.Ask - q.Bid, 9);
        }
        // The loose bounds only catch a quote that is inverted or scaled wrongly.
        Assert.InRange(quotes.Single(x => x.Pair.Name == "USD/JPY").Mid, 50, 400);
    }

    [Fact]
    public async Task StockRating_GradesACompanyFromItsFactsAndYearOfPrices()
    {
        // The padded lower-case symbol must be accepted, and co.Symbol is then used for the price
        // lookup.
        var co = await ResearchData.CompanyAsync(" aapl ");
        var daily = (await History.DailyAsync(co.Symbol, "1y")).ToArray();
        var g = StockRating.Compute(co, daily, 2, 0);
        Assert.Equal(["Value", "Growth", "Quality", "Momentum", "Wall Street", "Smart money"], g.Factors.Select(f => f.Name));
        Assert.Contains("beat 4/4 quarters", g.Factors[1].Why);
        // Yahoo's debtToEquity 209.1 is a percent; the rating reads a ratio.
        Assert.Contains("debt/equity 2.09", g.Factors[2].Why);
        Assert.Contains("target +8%", g.Factors[4].Why);
        Assert.Equal(75, g.Factors[5].Score);
        // Letter bands: 72 and above is A, 60 is B, 45 is C, 33 is D, and anything lower is F; a
        // score of 61, for example, gives B.
        Assert.Equal(g.Score >= 72 ? "A" : g.Score >= 60 ? "B" : g.Score >= 45 ? "C" : g.Score >= 33 ? "D" : "F", g.Letter);
        Assert.Equal("Q", co.Earnings[0].Quarter[..1]);
        // The four years of financials are in ascending order.
        Assert.True(co.NextEarnings > DateTime.Today && co.Financials.Count == 4 && co.Financials[0].Year < co.Financials[^1].Year);
    }

    [Fact]
    public async Task ProDataDcf_SeededFromTheCompanysCashFlowAndBalanceSheet()
    {
        // As the DCF panel seeds it: free cash flow, shares, cash and debt from the peer-comparison figures.
        var c = await ResearchData.CompAsync("msft");
        Assert.Equal(("MSFT", 7.4e10, 33.7), (c.Symbol, c.FreeCashFlow, c.DebtToEquity));
        // The first year's cash flow below is 1.1 times the base, so the first of the three rates
        // acts as the growth rate.
        var r = ProData.Dcf(new ProData.DcfInputs(c.FreeCashFlow!.Value, c.Shares!.Value, c.Cash!.Value, c.Debt!.Value, 0.10, 0.09, 0.03));
        Assert.Equal(10, r.Years.Count);
        Assert.Equal(7.4e10 * 1.1, r.Years[0].Fcf, 0);
        // Equity value is enterprise value plus cash minus debt, and 7.8e10 and 9.7e10 are the
        // cash and debt passed in from the comparison figures.
        Assert.Equal(r.EnterpriseValue + 7.8e10 - 9.7e10, r.EquityValue, 0);
        Assert.Equal(r.EquityValue / c.Shares.Value, r.PerShare, 6);
        // The per-share value must land within 0.2 to 5 times the market price.
        Assert.InRange(r.PerShare / c.Price!.Value, 0.2, 5);
    }

    [Fact]
    public async Task PeerComps_SameSectorPeersAndTheirMedians()
    {
        var peers = await ResearchData.PeersAsync("AAPL");
        Assert.Equal(5, peers.Count);
        Assert.DoesNotContain("AAPL", peers);
        var comps = await Task.WhenAll(peers.Select(ResearchData.CompAsync));
        Assert.All(comps, c => Assert.True(c.MarketCap > 0 && c.Beta > 0 && c.Change52w is > -1 and < 10));
        // Median skips null and NaN, so {3, 1, 2} gives 2; an even count averages the middle pair,
        // so 2 and 3 give 2.5; with nothing left it returns null.
        Assert.Equal(2, ColumnStats.Median([3, null, 1, double.NaN, 2]));
        Assert.Equal(2.5, ColumnStats.Median([4, 1, 3, 2]));
        Assert.Null(ColumnStats.Median([null]));
    }

    [Fact]
    public async Task Seasonality_AveragesEachCalendarMonthOverTenYears()
    {
        var s = await ResearchData.SeasonalityAsync("SPY");
        Assert.Equal(Enumerable.Range(1, 12), s.Select(m => m.Month));
        Assert.All(s, m => Assert.InRange(m.Years, 9, 10));
        var closes = await ResearchData.ClosesAsync("SPY", "10y", "1mo");
        // The next month number wraps December to January: month 12 gives 12 % 12 + 1 = 1.
        int next = DateTime.Today.Month % 12 + 1;
        // Each monthly return compares a close with the one before it, is credited to the later
        // month, and is given in percent.
        var moves = closes.Zip(closes.Skip(1)).Where(x => x.Second.Item1.Month == next).Select(x => (x.Second.Item2 / x.First.Item2 - 1) * 100).ToList();
        // The seasonal average for that month must match this recomputation to nine decimals, and
        // Up must count its positive months.
        Assert.Equal(moves.Average(), s[next - 1].AvgPct, 9);
        Assert.Equal(moves.Count(x => x > 0), s[next - 1].Up);
    }

    [Fact]
    public async Task ProDataCorrelation_IsASymmetricMatrixOfDailyReturns()
    {
        var (symbols, m, days) = await ProData.CorrelationAsync(["AAPL", "MSFT", "SPY", "BTC/USD"]);
        Assert.Equal(["AAPL", "MSFT", "SPY", "BTC/USD"], symbols);
        // The matrix is built over roughly one trading year of shared days, from 200 to 262.
        Assert.InRange(days, 200, 262);
        for (int a = 0; a < 4; a++)
            for (int b = 0; b < 4; b++)
            {
                Assert.Equal(m[a, b], m[b, a], 9);
                Assert.InRange(m[a, b], -1, 1);
            }
        // Index 2 is SPY, and the diagonal is exactly 1.
        Assert.Equal(1, m[2, 2]);
    }

    [Fact]
    public async Task ProDataRisk_ReplaysCrisesAndSplitsTheRisk()
    {
        // Holdings are given in dollars: 6,000 and 4,000, which total 10,000.
        var r = await ProData.RiskAsync([new("AAPL", 6000), new("BTC-USD", 4000)]);
        Assert.Equal(10000, r.Total);
        Assert.True(r.VaR95 > 0 && r.ES95 >= r.VaR95 && r.VolAnnual > 0);
        // The risk shares of the holdings sum to one.
        Assert.Equal(1, r.Contributions.Sum(c => c.RiskShare), 6);
        Assert.Equal(9, r.Stress.Count); // six crises, two market shocks, crypto winter
        Assert.Equal("1 actual, 1 estimated", r.Stress.Single(s => s.Name == "2008 financial crisis").Method);
        // A loss of −2,400 is 24% of the 10,000 total, or 60% of the 4,000 crypto holding.
        Assert.Equal(-2400, r.Stress.Single(s => s.Name.StartsWith("Crypto")).PnlUsd, 6);
    }

    [Fact]
    public async Task ProDataMacro_BuildsBlsAndMarketCards()
    {
        var stats = await ProData.MacroAsync();
        Assert.Equal("Yield curve (10y − 3m)", stats[0].Name);
        Assert.Equal(7, stats.Count(s => s.Source == "BLS"));
        Assert.Equal(["3-month T-bill", "5-year Treasury", "10-year Treasury", "30-year Treasury", "US dollar index", "Oil (WTI)", "Gold", "VIX fear index"],
            stats.Where(s => s.Group is "Rates" or "Markets").Select(s => s.Name));
        Assert.Matches(@"^-?\d+\.\d%$", stats.Single(s => s.Name == "CPI inflation (yearly)").Value);
        // The macro figures are also cached as a file under the user data directory.
        Assert.True(File.Exists(Path.Combine(BotHost.UserDataDir, "cache", "bls-macro.json")));
    }

    [Avalonia.Headless.XUnit.AvaloniaFact]   // on the UI thread: the news tones are Avalonia brushes
    public async Task IndustryPulse_BlendsBasketReturnsAndNewsBuzz()
    {
        var p = await IndustriesData.PulseAsync(IndustriesData.All.Single(i => i.Name == "Artificial intelligence"));
        Assert.NotNull(p.Ret1M); Assert.NotNull(p.Ret3M); Assert.NotNull(p.Ret1Y);
        Assert.DoesNotContain(null, p.TickerRet1M.Values);
        // Buzz must be complete, with at least one story across this week and last.
        Assert.True(p.BuzzComplete && p.NewsThisWeek + p.NewsLastWeek > 0);
        Assert.All(p.Headlines, h => Assert.True(h.Title.Contains("AI stocks", StringComparison.OrdinalIgnoreCase)
            || h.Title.Contains("artificial intelligence spending", StringComparison.OrdinalIgnoreCase)));
        // Titles must not end in " - " plus their source, so that suffix is removed from
        // headlines.
        Assert.DoesNotContain(p.Headlines, h => h.Title.EndsWith(" - " + h.Source));
    }

    [Fact]
    public async Task Heatmap_UniverseIsPricedAndLaidOutByMarketCap()
    {
        var syms = Heatmap.Universe.SelectMany(u => u.Tickers).ToList();
        var quotes = (await ResearchData.QuotesAsync(syms)).ToDictionary(q => q.Symbol);
        // Each ticker in the universe must come back priced; ToDictionary also throws if a symbol
        // appears twice.
        Assert.Equal(123, quotes.Count);
        Assert.All(quotes.Values, q => Assert.True(q.Price > 0 && q.MarketCap > 0));
        var caps = Heatmap.Universe.Select(u => u.Tickers.Sum(t => quotes[t].MarketCap)).ToList();
        // The squarified tiles must fill the 800×500 area exactly, and the group with the largest
        // market cap gets the largest tile.
        var rects = Heatmap.Squarify(caps, new Avalonia.Rect(0, 0, 800, 500));
        Assert.Equal(800 * 500, rects.Sum(r => r.Width * r.Height), 3);
        Assert.Equal(caps.IndexOf(caps.Max()), rects.IndexOf(rects.MaxBy(r => r.Width * r.Height)));
    }

    [Fact]
    public async Task MarketQuote_HasMorePointsForAYearThanForAWeek()
    {
        var week = await MarketData.GetAsync("AAPL", "1W");
        var year = await MarketData.GetAsync("AAPL", "1Y");
        Assert.True(year.Points.Count > week.Points.Count && week.Points.Count > 5);
        // The range changes the points but not the latest price.
        Assert.Equal(year.Price, week.Price);
        Assert.Equal("Apple Inc.", year.Name);
        Assert.InRange(year.Price, year.Low52, year.High52);
        var day = await MarketData.GetAsync("AAPL", "1D");
        Assert.Equal(day.Points[^1].Value, day.Price);
        // The previous close is the second-to-last point of the one-year series.
        Assert.Equal(year.Points[^2].Value, day.PrevClose);
    }

    [Fact]
    public async Task UnknownTicker_IsReportedOrLeftOutWhereTheCodeHandlesIt()
    {
        var (symbols, _, _) = await ProData.CorrelationAsync(["AAPL", "ZZZZQ", "MSFT"]);
        Assert.Equal(["AAPL", "MSFT"], symbols);
        Assert.Empty(await History.DailyAsync("ZZZZQ"));
        Assert.Null(await TerminalData.QuoteAsync("ZZZZQ"));
        Assert.Null(await PriceHistory.GetAsync("ZZZZQ"));
        Assert.Single(await ResearchData.QuotesAsync(["ZZZZQ", "AAPL"]));
        // MarketData.GetAsync throws with a message that names the symbol; the other helpers drop
        // the symbol or return null, empty or blank results.
        Assert.Equal("No data for ZZZZQ.", (await Assert.ThrowsAsync<InvalidOperationException>(() => MarketData.GetAsync("ZZZZQ", "1D"))).Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() => ResearchData.CompanyAsync("ZZZZQ"));
        Assert.Equal(("", null), await ResearchData.ProfileAsync("ZZZZQ"));
    }

    [Fact]
    public void SymbolForms_AppAlpacaAndYahooSpellings()
    {
        // Normalize trims and upper-cases; crypto pairs get a slash and share classes a dot,
        // index, futures and forex forms keep their spelling, and a blank input gives an empty
        // string.
        Assert.Equal("BTC/USD", MarketData.Normalize(" btc-usd"));
        Assert.Equal("ETH/USD", MarketData.Normalize("ETHUSD"));
        Assert.Equal("BRK.B", MarketData.Normalize("brk-b"));
        Assert.Equal(["^VIX", "GC=F", "EURUSD=X", "AAPL", ""], new[] { "^vix", "GC=F", "EURUSD=X", "aapl", "  " }.Select(MarketData.Normalize));
        Assert.Equal([true, true, false, false, false], new[] { "BTC/USD", "SOLUSD", "AAPL", "GOOGL", "GC=F" }.Select(MarketData.IsCrypto));
        // YahooSymbol goes the other way: the slash and the dot become hyphens.
        Assert.Equal("BTC-USD", History.YahooSymbol("BTC/USD"));
        Assert.Equal("BRK-B", History.YahooSymbol("BRK.B"));
    }

    [Fact]
    public async Task Trend_RejectsFallingKnivesAndParabolicRuns()
    {
        var risk = new RiskConfig { MaxBelowSma50Pct = 10, MaxRunup10dPct = 30 };
        // The limits are at most 10% below the 50-day average and at most a 30% rise in 10 days,
        // so −5 and +20 pass.
        Assert.Null(Trend.Reject(new Trend(-5, 20), risk));
        Assert.StartsWith("12.0% below its 50-day average", Trend.Reject(new Trend(-12, 0), risk));
        Assert.StartsWith("up 35.0% in 10 days", Trend.Reject(new Trend(0, 35), risk));
        // With TrendFilter off nothing is rejected, even extreme values.
        Assert.Null(Trend.Reject(new Trend(-50, 90), new RiskConfig { TrendFilter = false }));
        var bars = await History.DailyAsync("BTC/USD", "6mo");
        var t = await Trend.GetAsync("BTCUSD", true);
        // VsSma50Pct compares the last close with the mean of the last 50 closes; for example, 110
        // against 100 gives +10.
        Assert.Equal((bars[^1].Close / bars.TakeLast(50).Average(b => b.Close) - 1) * 100, t!.VsSma50Pct, 6);
        // Change10dPct compares the last close with the close ten bars back, bars[^11].
        Assert.Equal((bars[^1].Close / bars[^11].Close - 1) * 100, t.Change10dPct, 6);
    }

    [Fact]
    public async Task OptionChain_ReadsTheBookAndFeedsTheStrategyBuilder()
    {
        var ch = await ResearchData.OptionChainAsync("AAPL");
        // Without a requested expiry, the chain uses the first listed one.
        Assert.Equal(ch.Expirations[0], ch.Expiry);
        Assert.Equal(ch.Calls.Select(c => c.Strike), ch.Puts.Select(p => p.Strike));
        // Max pain must fall within the strike range of the calls.
        Assert.InRange(ch.MaxPain!.Value, ch.Calls[0].Strike, ch.Calls[^1].Strike);
        Assert.True(ch.PutCallOi > 0 && ch.ExpectedMove > 0 && ch.Underlying > 0);
        var later = await ResearchData.OptionChainAsync("AAPL", ch.Expirations[2]);
        Assert.Equal(ch.Expirations[2], later.Expiry);
        var legs = OptionsMath.Build("Bull call spread", ch, 5, 1);
        Assert.Equal(2, legs.Count);
        // A bull call spread has two legs, and the lower strike costs more than the higher one.
        Assert.True(legs[0].Strike < legs[1].Strike && legs[0].Premium > legs[1].Premium);
        // An index symbol has no option chain, so the call throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => ResearchData.OptionChainAsync("^GSPC"));
    }

    [Avalonia.Headless.XUnit.AvaloniaFact]   // on the UI thread: LineChart's number formats sit beside its Avalonia brushes
    public async Task TerminalBoards_QuoteEveryListedSymbolAndRankTheScreens()
    {
        var syms = TerminalData.Groups.SelectMany(g => g.Items.Select(i => i.Symbol)).Concat(TerminalData.Sectors.Select(s => s.Symbol))
            .Concat(TerminalData.MineralGroups.SelectMany(g => g.Items.Select(i => i.Symbol))).Distinct().ToList();
        var quotes = await Task.WhenAll(syms.Select(TerminalData.QuoteAsync));
        Assert.All(quotes, q => Assert.True(q!.Price > 0 && q.Points.Count > 0));
        var gainers = await TerminalData.MoversAsync("day_gainers", 25);
        Assert.InRange(gainers.Count, 1, 25);
        Assert.Equal(gainers.OrderByDescending(g => g.ChangePct).Select(g => g.Symbol), gainers.Select(g => g.Symbol));
        Assert.All(gainers, g => Assert.True(g.ChangePct > 0 && g.RelVolume > 0 && g.MarketCap > 0));
        await Assert.ThrowsAsync<KeyNotFoundException>(() => TerminalData.MoversAsync("no_such_screen", 5));
        Assert.InRange((await TerminalData.CryptoFearGreedAsync())!.Value.Score, 1, 99);
        // FormatPrice sets decimals by symbol kind: a yield as a percent, an index with thousands
        // separators, the euro pair with four decimals, the yen pair with three, and a stock with
        // a dollar sign.
        Assert.Equal(["4.25%", "5,123.40", "1.0842", "151.320", "$187.44"],
            new[] { ("^TNX", 4.25), ("^GSPC", 5123.4), ("EURUSD=X", 1.0842), ("USDJPY=X", 151.32), ("AAPL", 187.44) }.Select(x => TerminalData.FormatPrice(x.Item1, x.Item2)));
    }

    [Fact]
    public async Task WhatIf_GrowthOfADollarAndItsProfit()
    {
        var spy = await MarketData.GetHistoryAsync("SPY", 365);
        // Histories start at 1, so equity reads as the growth of one dollar.
        Assert.Equal(1m, spy[0].Equity);
        var mix = await MarketData.GetPlaylistHistoryAsync(["SPY", "QQQ"], 365);
        var qqq = await MarketData.GetHistoryAsync("QQQ", 365);
        // A playlist's equity is the plain average of its members' growth.
        Assert.Equal((spy[^1].Equity + qqq[^1].Equity) / 2, mix[^1].Equity);
        // The P&L from the first date equals the final growth minus 1.
        Assert.Equal((double)spy[^1].Equity - 1, (double)(await MarketData.GetPnlAsync("SPY", spy[0].Time, null))!.Value, 9);
        // A start given as "10 years ago" for this symbol yields null rather than a number.
        Assert.Null(await MarketData.GetPnlAsync("IBIT", null, "10 years ago"));
    }

    [Fact]
    public async Task PriceHistory_FindsTheFirstCloseOnOrAfterADate()
    {
        var spy = (await PriceHistory.GetAsync("SPY"))!;
        // Lookups ignore case and return the same instance for both spellings.
        Assert.Same(spy, await PriceHistory.GetAsync("spy"));
        // Finds the Saturday of the week that holds the tenth-last key by adding 6 minus its day
        // number; a Wednesday (3), for example, moves forward 3 days.
        var saturday = spy.Keys[^10].AddDays(6 - (int)spy.Keys[^10].DayOfWeek);
        // A weekend time resolves to the close of the first key on or after it.
        Assert.Equal(spy[spy.Keys.First(k => k >= saturday)], PriceHistory.CloseOnOrAfter(spy, saturday.AddHours(15)));
        // A date after the last key has no close, so the result is null.
        Assert.Null(PriceHistory.CloseOnOrAfter(spy, spy.Keys[^1].AddDays(1)));
        Assert.Equal(spy.Values[^1], PriceHistory.Latest(spy));
    }
}
