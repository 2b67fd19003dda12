using TalnoVio.Strategies;

namespace TalnoVio.Desktop.Tests;

public class EngineTests
{
    [Fact]
    public void Backtester_RulesBot_TradesAndEquityAgainstBuyAndHold()
    {
        // Up 10 → 12 (entry on the cross above SMA 3 at bar 5, exit on the cross below at bar 9), then a slide.
        var bars = TestEnv.Candles(10, 10, 10, 9, 8, 9, 11, 12, 12, 10, 9, 8, 9);
        var s = new Strategy
        {
            Symbol = "X", StopLossPct = 0,
            Entry = { new Condition(new Operand(Series.Price), Op.CrossesAbove, new Operand(Series.Sma, 3)) },
            Exit = { new Condition(new Operand(Series.Price), Op.CrossesBelow, new Operand(Series.Sma, 3)) },
        };
        var r = Backtester.Run(s, bars);
        var t = r.TradeList[0];
        Assert.Equal((bars[5].Time, bars[9].Time, 9.0, 10.0, false), (t.Entry, t.Exit, t.EntryPrice, t.ExitPrice, t.Open));
        Assert.Equal(100.0 / 9, r.Equity[9].Value * 100 - 100, 6);
        Assert.Equal(r.Equity[9].Value, r.Equity[10].Value);          // out of the market after the exit
        Assert.Equal(-10, r.BuyHoldPct, 6);                          // 10 → 9
        Assert.True(r.EdgePct > 0);
        Assert.Equal(100, r.WinRatePct);
        Assert.Equal((1, true), (r.Trades, r.TradeList[^1].Open));   // re-entered on bar 12, still open
        Assert.True(r.MaxDrawdownPct <= 0);
    }

    [Fact]
    public void Backtester_DcaReportsProfitOnMoneyIn_AndGridNeedsARange()
    {
        var bars = TestEnv.Candles(Enumerable.Range(0, 30).Select(i => i < 15 ? 100.0 : 50.0).ToArray());
        var dca = Backtester.Run(new Strategy { Kind = StrategyKind.Dca, Symbol = "X", DcaEveryDays = 7, DcaDipBoostPct = 0 }, bars);
        // Buys on days 0, 7, 14 at 100 and 21, 28 at 50: 5 buys of $500, worth 10+10 shares*50 = 1750 on 2500 in.
        Assert.Equal(5, dca.Trades);
        Assert.Equal(-30, dca.ReturnPct, 6);
        Assert.Equal(-50, dca.BuyHoldPct, 6);
        Assert.Throws<InvalidOperationException>(() => Backtester.Run(new Strategy { Kind = StrategyKind.Grid }, bars));
    }

    [Fact]
    public void Presets_CoverTheArenaCategories_AndAreFreshCopies()
    {
        Assert.Superset(new HashSet<string> { "Trend", "Momentum", "Mean reversion" }, Presets.Categories.ToHashSet());
        var a = Presets.All(); a[0].Symbol = "ZZZ";
        Assert.NotEqual("ZZZ", Presets.All()[0].Symbol);
        Assert.All(a.Where(p => p.Kind == StrategyKind.Rules), p => Assert.NotEmpty(p.Entry));
    }

    [Fact]
    public void MarketClock_OpenClosedAndOpeningSoon()
    {
        // 2025-03-05 is a Wednesday; New York is UTC-5 until March 9.
        Assert.Equal(("Market open · closes in 1h 00m", true, false), MarketClock.Status(new DateTime(2025, 3, 5, 20, 0, 0)));
        Assert.Equal((false, true), (MarketClock.Status(new DateTime(2025, 3, 5, 14, 0, 0)).Open, MarketClock.Status(new DateTime(2025, 3, 5, 14, 0, 0)).Soon));
        Assert.Equal("Market closed · opens Mon 9:30 ET", MarketClock.Status(new DateTime(2025, 3, 8, 15, 0, 0)).Label);
    }
}
