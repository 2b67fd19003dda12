using TalnoVio.Strategies;

namespace TalnoVio.Desktop.Tests;

public class FoundationTests
{
    [Fact]
    public void RulesStrategy_EntersOnCrossAbove_AndExitsOnCrossBelow()
    {
        // Price falls under its 3-day average, climbs back above it on bar 5 (entry), then drops through it on bar 9 (exit).
        var ctx = new StrategyContext(TestEnv.Candles(10, 10, 10, 9, 8, 9, 11, 12, 12, 10, 9));
        // Zero stop-loss, take-profit and hold limits mean the exit at bar 9 can only come from
        // the Exit rule.
        var s = new Strategy
        {
            Kind = StrategyKind.Rules, StopLossPct = 0, TakeProfitPct = 0, MaxHoldBars = 0,
            Entry = { new Condition(new Operand(Series.Price), Op.CrossesAbove, new Operand(Series.Sma, 3)) },
            Exit = { new Condition(new Operand(Series.Price), Op.CrossesBelow, new Operand(Series.Sma, 3)) },
        };
        var entries = Enumerable.Range(0, ctx.Count).Where(i => ctx.EntrySignal(s, i)).ToList();
        Assert.Equal([5], entries);
        // ExitReason takes the bar, the entry bar and the entry price; entry was bar 5 at price 9.
        // Null means hold: at bar 7 price 12 is still above its average of 10.67.
        Assert.Null(ctx.ExitReason(s, 7, 5, 9));
        Assert.Equal("Price crosses below SMA 3", ctx.ExitReason(s, 9, 5, 9));
    }

    [Fact]
    public void RulesStrategy_StopLossWinsOverExitRules()
    {
        var ctx = new StrategyContext(TestEnv.Candles(100, 100, 100, 90));
        var s = new Strategy { StopLossPct = 5, Exit = { new Condition(new Operand(Series.Price), Op.Below, Operand.Num(95)) } };
        // Entry 100, now 90, so the position is down 10%, past the 5% stop. The Below 95 exit rule
        // is also true, but the stop-loss reason is the one reported.
        Assert.StartsWith("stop-loss -10", ctx.ExitReason(s, 3, 0, 100));
    }

    [Fact]
    public void EdgeFinder_FindsGapBetweenMatchedKalshiAndPolymarketEvents()
    {
        PredictionEvent Ev(string src, string title, params Outcome[] o) => new() { Source = src, Title = title, Outcomes = [.. o], Url = "u" };
        var all = new[]
        {
            Ev("Kalshi", "Will the Fed cut rates in March 2026?", new Outcome("Yes", 0.40, "FED-MAR")),
            Ev("Polymarket", "Fed cut rates in March 2026?", new Outcome("Yes", 0.52), new Outcome("No", 0.48)),
            // Same words but a different year: never paired.
            Ev("Polymarket", "Will the Fed cut rates in March 2025?", new Outcome("Yes", 0.70), new Outcome("No", 0.30)),
        };
        // The 2026 titles pair although one drops "Will the". The 2025 market differs only in its
        // year and yields no second row.
        var row = Assert.Single(EdgeFinder.Find(all));
        Assert.Equal("FED-MAR", row.KalshiTicker);
        // The gap is the Polymarket YES price minus the Kalshi YES price: 0.52 - 0.40 = 0.12,
        // shown as "12 pts". The cheaper Kalshi side gives BuyYes.
        Assert.Equal(0.12, row.Gap, 6);
        Assert.True(row.BuyYes);
        Assert.Equal("12 pts", row.GapText);
    }

    [Fact]
    public void OptionsMath_BullCallSpread_PayoffMaxAndBreakeven()
    {
        var legs = new List<OptionLeg> { new("Call", true, 100, 5), new("Call", false, 110, 2) };
        // Payoffs are per 100-share contract. At 100 the long 100 call expires worthless (-5 ×
        // 100) and the short 110 call keeps its premium (+2 × 100), for -300.
        Assert.Equal(-300, OptionsMath.Payoff(legs[0], 100) + OptionsMath.Payoff(legs[1], 100), 6);
        var st = OptionsMath.Analyze(legs, 100, 0.3, 0.25);
        Assert.Equal(300, st.NetCost, 6);
        // The spread is 10 wide less the 3 paid, times 100 = 700. The loss is capped at the 300
        // net cost.
        Assert.Equal(700, st.MaxProfit, 6);
        Assert.Equal(-300, st.MaxLoss, 6);
        Assert.False(st.UnlimitedProfit);
        // Breakeven is the long strike plus the net premium: 100 + 3.
        Assert.Equal(103, Assert.Single(st.Breakevens), 1);
        // Only a broad range, because the probability depends on the pricing inputs passed to
        // Analyze.
        Assert.InRange(st.ProbProfit, 0.2, 0.6);
    }

    [Fact]
    public void OptionsMath_BuildPicksNearestListedStrikes()
    {
        ResearchData.OptionRow R(double k, double bid, double ask) => new(k, bid, ask, null, null, null, null);
        var chain = new ResearchData.OptionChain("X", 100, DateTime.Today, [DateTime.Today],
            [R(95, 7, 8), R(100, 4, 5), R(105, 2, 3), R(110, 1, 1.2)], [R(95, 1, 2), R(100, 3, 4)], null, null, null);
        // With the underlying at 100, the long leg takes the 100 strike and the short leg the
        // listed strike 5 above it.
        var legs = OptionsMath.Build("Bull call spread", chain, 5, 1);
        Assert.Equal([100.0, 105.0], legs.Select(l => l.Strike));
        // Premium is the bid/ask midpoint: (4 + 5) / 2.
        Assert.Equal(4.5, legs[0].Premium, 6);
        // Without an underlying price no strike can be chosen, so no legs come back.
        Assert.Empty(OptionsMath.Build("Long call", chain with { Underlying = null }, 5, 1));
    }

    [Fact]
    public void BotState_CorruptFile_IsMovedAsideAndStateStartsFresh()
    {
        var dir = TestEnv.Dir("state");
        var path = Path.Combine(dir, "state.sim.json");
        // Truncated JSON makes the load fail to parse.
        File.WriteAllText(path, "{ \"Signals\": [ {\"Id\": ");
        var state = BotState.Load(path);
        Assert.Empty(state.Signals);
        // The unreadable file is renamed with a .corrupt- suffix rather than overwritten.
        Assert.Single(Directory.GetFiles(dir, "state.sim.json.corrupt-*"));
        state.TradesToday = 2;
        state.Save();
        // The fresh state keeps the original path, so a save and reload round-trips.
        Assert.Equal(2, BotState.Load(path).TradesToday);
    }
}

/// <summary>Public-web readers of the first commit, answered by the local stand-in (stubs/with-web).</summary>
public class ChainAndSecTests
{
    const string Vitalik = "0xd8dA6BF26964aF9D7eEd9e03E53415D37aA96045";

    [Fact]
    public async Task Blockscout_ResolvesEns_ReadsBalance_AndErc20Transfers()
    {
        Assert.Equal(Vitalik, await Blockscout.ResolveAsync("vitalik.eth"));
        Assert.Null(await Blockscout.ResolveAsync("nobody-here.eth"));
        var w = await Blockscout.GetWalletAsync(Vitalik);
        Assert.Equal("vitalik.eth", w.Ens);
        // Decimal keeps all six places of the balance exactly.
        Assert.Equal(1213.402911m, w.EthBalance);
        var t = await Blockscout.GetTransfersAsync(Vitalik);
        Assert.NotEmpty(t);
        // Only transfers where this wallet is the sender or receiver are listed.
        Assert.All(t, x => Assert.True(x.From == Vitalik || x.To == Vitalik));
        Assert.Contains(t, x => x.Symbol == "DAI" && x.Amount == 100000.75m && x.To == "0x9fC3dc011b461664c835F2527fffb1169b3C213e");
        // Transfers come newest first.
        Assert.True(t.SequenceEqual(t.OrderByDescending(x => x.Time)));
    }

    [Fact]
    public async Task Form4Reader_FindsOpenMarketPurchases_AndCachesThem()
    {
        var cache = TestEnv.Dir("form4");
        var reader = new Form4Reader("THRONE tests qa@throne.test", cache);
        var folders = await reader.LatestFoldersAsync(1);
        Assert.Equal(5, folders.Count);
        var filings = new List<InsiderFiling>();
        foreach (var f in folders) if (await reader.ReadAsync(f) is { } x) filings.Add(x);
        var buys = filings.Where(f => f.Bought > 0).ToList();
        Assert.Equal(["INTC", "INTC", "MSFT"], buys.Select(b => b.Ticker).Order());
        var intc = buys.First(b => b.Owner == "Harlow Dana M");
        // Bought is a dollar value: 20,000 shares × 21.40 = 428,000.
        Assert.Equal(20000 * 21.40m, intc.Bought);
        Assert.Equal(21.40m, intc.AvgBuyPrice);
        Assert.Equal("Director", intc.Role);
        Assert.Equal(DateTime.Today.AddDays(-2), intc.TradeDate);
        // A filing with sales only is still read and returned.
        Assert.Contains(filings, f => f.Sold > 0 && f.Bought == 0);
        // Each of the five filings read leaves one cached file.
        Assert.Equal(5, Directory.GetFiles(Path.Combine(cache, "form4")).Length);
        // This User-Agent is refused when the reader is built.
        Assert.Throws<InvalidOperationException>(() => new Form4Reader("me@example.com"));
    }
}

/// <summary>Tarot, the licence gate and the bell's classification, which keep their files in the user data folder.</summary>
public class TarotLicenceAlertTests
{
    [Fact]
    public void Tarot_SpreadDraw_YesNo_Numerology_AndDailyCard()
    {
        var universal = Tarot.Spreads.Single(s => s.Id == "universal");
        var drawn = Tarot.Shuffle(Tarot.DeckFor(universal)).Take(universal.Positions.Length).ToList();
        // The universal spread draws only from the major arcana, six cards and no repeats.
        Assert.Equal(6, drawn.DistinctBy(c => c.Id).Count());
        Assert.All(drawn, c => Assert.True(c.Major));
        Assert.Equal(78, Tarot.Deck.Count);

        TarotCard Card(string name) => Tarot.Deck.Single(c => c.Name == name);
        // Reversing a card turns its answer: YES becomes NO and NO becomes MAYBE.
        Assert.Equal(("YES", "NO"), (Tarot.YesNo(Card("The Sun"), false), Tarot.YesNo(Card("The Sun"), true)));
        Assert.Equal(("NO", "MAYBE"), (Tarot.YesNo(Card("The Tower"), false), Tarot.YesNo(Card("The Tower"), true)));
        Assert.Equal("MAYBE", Tarot.YesNo(Card("The Moon"), false));

        Assert.Equal(6, Tarot.LifePath(new DateTime(1990, 12, 29)));   // 3 + 11 + 1
        Assert.Equal(11, Tarot.LifePath(new DateTime(2000, 2, 7)));    // 2 + 7 + 2: a master number stays 11
        // The vowels A and A count 1 each.
        Assert.Equal(2, Tarot.SoulUrge("Anna"));

        var first = Tarot.DailyCard();
        var again = Tarot.DailyCard();
        // Within one day the daily card and its orientation stay the same. The date saved on the
        // first draw pins it.
        Assert.Equal((first.CardId, first.Reversed), (again.CardId, again.Reversed));
        Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), Tarot.Load().DailyDate);
    }

    [Fact]
    public void Licensing_NoKeyIsFree_AndATamperedKeyIsRefused()
    {
        Assert.Equal(LicenseTier.Free, Licensing.Current.Effective);
        Assert.False(Licensing.IsPro);
        static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var payload = B64(System.Text.Encoding.UTF8.GetBytes("{\"tier\":\"God\",\"owner\":\"me\",\"exp\":null,\"id\":\"x\"}"));
        // An all-zero signature cannot verify, so the forged "God" tier is rejected.
        var forged = $"THR1.{payload}.{B64(new byte[64])}";
        Assert.Null(Licensing.Validate(forged, out var error));
        Assert.Contains("signature", error);
        Assert.False(Licensing.Activate(forged, out _));
        Assert.False(Licensing.Activate("not a key", out var msg));
        Assert.Contains("THR1", msg);
        // A refused key is never written to disk.
        Assert.False(File.Exists(Path.Combine(BotHost.UserDataDir, "license.key")));
        Assert.False(Licensing.IsPro);
    }

    [Fact]
    public void Alerts_ClassifyLogLines()
    {
        Assert.Equal((AlertKind.Trade, "💰 Sold"), Kind(Alerts.Classify("TRADE", "[SIM] SELL all NVDA ($1,200.00, -8.1%) - stop-loss", false)));
        Assert.Equal((AlertKind.Trade, "🎯 Bet placed"), Kind(Alerts.Classify("TRADE", "Kalshi: bought 10 YES on FED-MAR", false)));
        var setup = Alerts.Classify("INFO", "🔎 SETUP: AAPL Golden cross (70% wins over 10 trades, score 6.1)", false);
        Assert.Equal((AlertKind.Setup, "throne://symbol/AAPL"), (setup!.Value.Kind, setup.Value.Link));
        Assert.Null(Alerts.Classify("INFO", "New signal: House Jane Doe: BUY MSFT $50,000 (score 3.0)", false));
        // The third argument turns signal alerts on; with it false, the same line gives no alert.
        Assert.Equal(AlertKind.Signal, Alerts.Classify("INFO", "New signal: House Jane Doe: BUY MSFT $50,000 (score 3.0)", true)!.Value.Kind);
        Assert.Equal(AlertKind.Problem, Alerts.Classify("ERROR", "Failed to close TSLA: timeout", false)!.Value.Kind);
        // An ERROR line alerts only when it matches a known failure such as a failed close.
        Assert.Null(Alerts.Classify("ERROR", "Something odd", false));
        static (AlertKind, string) Kind((AlertKind Kind, string Title, string Body, string? Link)? c) => (c!.Value.Kind, c.Value.Title);
    }
}
