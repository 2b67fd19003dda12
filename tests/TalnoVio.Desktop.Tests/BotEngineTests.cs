/*
 * Tests the bot engine end to end through BotHost.Create, each on its own appsettings.json written
 * by Config. Config starts from the defaults with every signal source, auto-scan and the trend
 * filter off, so each test's trades come only from what it turns back on. A test runs one or two
 * cycles with RunAsync and reads the result from the simulated account, the State journal and the
 * entries. A second Create on the same path acts as a restart: it sees the state and
 * sim-account.json the first run left in that folder. The collection attribute keeps these tests
 * from running alongside others that share the user config files.
 */
using System.Text.Json.Nodes;
using TalnoVio.Strategies;

namespace TalnoVio.Desktop.Tests;

/// <summary>The bot as the program joins it: BotHost.Create with no keys (the simulated account), its sources and engine.</summary>
[Collection(nameof(BotHost.EnsureUserConfig))]   // autopilot.json and its one-run-at-a-time lock, shared with BotsViewTests; the user appsettings.json
public class BotEngineTests
{
    /// <summary>
    /// Matched by exact string against Crypto.WhaleWallets in the cycle test, where Single throws
    /// unless exactly one default wallet has this address.
    /// </summary>
    internal const string Vitalik = "0xd8dA6BF26964aF9D7eEd9e03E53415D37aA96045";

    /// <summary>A user folder with an appsettings.json: the defaults, every source off, then <paramref name="edit"/>.</summary>
    internal static string Config(Action<BotConfig> edit)
    {
        var cfg = new BotConfig { SecUserAgent = "THRONE tests qa@throne.test" };
        // With every source off, the counts asserted later (two INTC signals, one crypto position)
        // depend only on what each test's edit enables.
        cfg.Insiders.Enabled = cfg.Congress.Enabled = cfg.Funds.Enabled = cfg.Crypto.Enabled = cfg.CopyTraders.Enabled = false;
        cfg.Scanner.AutoScan = false;
        cfg.Risk.TrendFilter = false;
        // edit runs after the defaults are switched off, so a test can turn a source back on.
        edit(cfg);
        // The folder of this file also holds the run's sim-account.json, which the cycle test
        // finds by this path and edits.
        var path = Path.Combine(TestEnv.Dir("bot"), "appsettings.json");
        cfg.Save(path);
        return path;
    }

    [Fact]
    public void Create_WithoutKeys_TradesTheSimulatedAccount_AndLiveNeedsThePhrase()
    {
        // The third argument lets a config without keys fall back to the simulated account; the
        // last assertion shows Create throwing when it is false.
        var host = BotHost.Create(Config(_ => { }), false, true);
        Assert.Equal("SIMULATED", host.ModeLabel);
        Assert.NotNull(host.Alpaca.Sim);
        Assert.Contains(host.Problems, p => p.Contains("SIMULATED $100k"));
        Assert.EndsWith("state.sim.json", host.State.FilePath);
        // Live mode is refused with an exception even though the simulated fallback is allowed,
        // when the confirmation text is not one the code accepts.
        Assert.Throws<InvalidOperationException>(() => BotHost.Create(Config(c => { c.Mode = "Live"; c.LiveConfirmation = "yes"; }), false, true));
        Assert.Throws<InvalidOperationException>(() => BotHost.Create(Config(_ => { }), false, false));   // no keys, no fallback
    }

    [Fact]
    public async Task Cycle_BuysOnFreshSignals_ThenALaterCycleSellsAtTheStop()
    {
        var path = Config(c =>
        {
            c.Insiders.Enabled = true;
            c.Crypto.Enabled = true;
            // Single throws if the default wallet list does not hold exactly one entry with this
            // address.
            c.Crypto.WhaleWallets.Single(w => w.Address == Vitalik).Copy = true;   // received 12.5 WETH 9 hours ago
            c.Crypto.LookbackHours = 24;
            c.Crypto.MinUsd = 10_000;
        });
        var host = BotHost.Create(path, false, true);
        await host.RunAsync(CancellationToken.None);

        var eth = Assert.Single(await host.Alpaca.GetPositionsAsync(), p => p.IsCrypto);
        Assert.Equal("ETHUSD", Util.Norm(eth.Symbol));
        // A range rather than an exact value, because the market value moves with the price after
        // a buy sized near the cap.
        Assert.InRange(eth.MarketValue, 495m, 505m);                          // capped at Risk.MaxTradeUsd
        Assert.StartsWith("CryptoWhale:vitalik.eth", host.State.EntrySources["ETHUSD"]);
        // Form 4 purchases of INTC: bought while the stock market is open, otherwise they wait for it.
        var intc = host.State.Signals.Where(s => s.Symbol == "INTC").ToList();
        Assert.Equal(2, intc.Count);
        // Whether INTC is bought depends on the clock, so the expected result is read from the
        // market state instead of being fixed; when it is closed, both signals stay unconsumed.
        bool open = await host.Alpaca.IsMarketOpenAsync();
        Assert.Equal(open, (await host.Alpaca.GetPositionsAsync()).Any(p => p.Symbol == "INTC"));
        Assert.All(intc, s => Assert.Equal(open, s.Consumed));

        // The price falls 20% under the entry; the next cycle (a restart) closes it at its stop.
        var simFile = Path.Combine(Path.GetDirectoryName(path)!, "sim-account.json");
        var sim = JsonNode.Parse(File.ReadAllText(simFile))!;
        var pos = sim["Positions"]![eth.Symbol]!;
        // Raising the average price by 1.25 puts the current price at 1/1.25 = 0.8 of entry:
        // bought at 100, the entry now reads 125, a 20% loss that the stop-loss check sees.
        pos["AvgPrice"] = (decimal)pos["AvgPrice"]! * 1.25m;
        File.WriteAllText(simFile, sim.ToJsonString());
        // A fresh host reloads the edited account file, so its cycle evaluates the stop against
        // the raised entry.
        var later = BotHost.Create(path, false, true);
        await later.RunAsync(CancellationToken.None);
        Assert.DoesNotContain(await later.Alpaca.GetPositionsAsync(), p => p.IsCrypto);
        var sell = later.State.Journal.Last();
        Assert.Equal(("SELL", "ETH/USD"), (sell.Side, sell.Symbol));
        Assert.StartsWith("stop-loss (-20", sell.Reason);
        Assert.False(later.State.Entries.ContainsKey("ETHUSD"));
    }

    [Fact]
    public async Task UserRulesAndDcaBots_ActOnDailyBars()
    {
        // Price > 1 holds for any of these symbols, so the rules bot enters on the first run and
        // its exit fires on the next.
        var always = new Condition(new Operand(Series.Price), Op.Above, Operand.Num(1));
        var path = Config(c => c.Strategies =
        [
            new Strategy { Name = "Above one", Symbol = "BTC/USD", Enabled = true, UsdPerTrade = 300, Entry = [always], Exit = [always] },
            new Strategy { Name = "Weekly ETH", Kind = StrategyKind.Dca, Symbol = "ETH/USD", Enabled = true, UsdPerTrade = 200, DcaEveryDays = 7, DcaDipBoostPct = 0 },
        ]);
        var host = BotHost.Create(path, false, true);
        await host.RunAsync(CancellationToken.None);
        // Sorted, so the order in which the two bots ran does not matter.
        Assert.Equal(["BTC/USD", "ETH/USD"], host.State.Journal.Where(j => j.Side == "BUY").Select(j => j.Symbol).Order());
        // Only the rules bot appears in StrategyPositions; the DCA buy adds none.
        Assert.Single(host.State.StrategyPositions);
        Assert.Equal(2, (await host.Alpaca.GetPositionsAsync()).Count);

        // Next run: the rules bot's exit holds, so it sells; the DCA bot waits for its next week.
        var later = BotHost.Create(path, false, true);
        await later.RunAsync(CancellationToken.None);
        var last = later.State.Journal.Last();
        Assert.Equal(("SELL", "BTC/USD", "🤖 Above one: Price > 1"), (last.Side, last.Symbol, last.Reason));
        // DcaEveryDays = 7 means the second run on the same day makes no second ETH buy.
        Assert.Single(later.State.Journal, j => j.Symbol == "ETH/USD");
        Assert.Empty(later.State.StrategyPositions);
    }

    [Fact]
    public async Task Scanner_RanksSymbolsWhoseRuleFiresNow()
    {
        // A daily change cannot fall below -100%, so the rule fires on every bar; with no stop,
        // MaxHoldBars closes each trade within five bars, which gives the history its trades.
        // ZZZZQ is expected to produce no hit.
        var rule = new Strategy { Name = "Up day", Entry = [new Condition(new Operand(Series.ChangePct, 1), Op.Above, Operand.Num(-100))], StopLossPct = 0, MaxHoldBars = 5 };
        var hits = await Scanner.ScanAsync(["AAPL", "MSFT", "BTC/USD", "ZZZZQ"], [rule]);
        Assert.Equal(["AAPL", "BTC/USD", "MSFT"], hits.Select(h => h.Symbol).Order());
        // Compares each neighbouring pair, which proves the hits are in descending score order.
        Assert.True(hits.Zip(hits.Skip(1)).All(p => p.First.Score >= p.Second.Score));
        Assert.All(hits, h => Assert.True(h.History.Trades > 0));
        Assert.All(hits, h => Assert.Contains("Data covers", h.History.PriceContext));
        // The rule holds on every bar, so each signal is dated on the newest one.
        foreach (var h in hits) Assert.Equal((await AlpacaMcp.GetBarsFullAsync(h.Symbol))[^1].Time, h.SignalDate);
    }

    [Fact]
    public async Task Autopilot_RunNow_RulesWithoutAKey_AndAiWithOne()
    {
        var host = BotHost.Create(Config(c => c.Watchlist = ["SPY", "BTC/USD"]), false, true);
        var s = Autopilot.Load();
        s.Settings.AllowForex = false;
        s.Settings.Style = "Aggressive";   // room for every pick, whatever setups today's prices show
        Autopilot.Save(s);
        // A single crypto buy signal gives the rules engine its one pick; stocks in the watchlist
        // stay unbought.
        host.State.AddSignals([new Signal { Id = "t1", Source = "CryptoWhale", Actor = "whale", Symbol = "ETH/USD", Side = Side.Buy, Asset = AssetClass.Crypto, Score = 4.5, EventDate = DateTime.UtcNow }]);

        var run = await Autopilot.RunAsync(host, manual: true);
        // With no Anthropic key, the run falls back to the rules engine.
        Assert.StartsWith("Rules", run!.Engine);
        var buy = Assert.Single(run.Actions, a => a.Symbol == "ETH/USD");
        Assert.Equal(("buy", "done", 1000m, "smart-money signals stacking"), (buy.Action, buy.Result, buy.Usd, buy.Reason));
        Assert.True(Autopilot.Load().Holdings.ContainsKey("ETHUSD"));

        // Setting only a key switches the engine to Claude, against the same autopilot.json.
        var ai = BotHost.Create(Config(c => { c.Watchlist = ["SPY", "BTC/USD"]; c.Ai.AnthropicApiKey = "sk-test"; }), false, true);
        var aiRun = await Autopilot.RunAsync(ai, manual: true);
        Assert.Equal("Claude", aiRun!.Engine);
        Assert.NotEmpty(aiRun.MarketView);
        Assert.NotEmpty(aiRun.Sources);
        // Both manual runs are kept in the saved state, which is reread from disk here.
        Assert.Equal(2, Autopilot.Load().Runs.Count);
    }
}
