/*
 * Tests the broker and research clients against canned web replies: a paper account on real keys,
 * a simulated account kept in a JSON file, the prediction-market client and its rule bettor, the
 * leaderboard and copy-trade source, and the AI calls. Most tests build a fresh client with its
 * own key id or test directory, so accounts and files don't carry over between tests.
 * WhileMarketClosed changes a static time zone that MarketClock shares with the whole process,
 * which is why the class runs in its own collection with parallel runs turned off.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace TalnoVio.Desktop.Tests;

/// <summary>Alpaca, Kalshi, Hyperliquid and Anthropic through the web stand-in.</summary>
[Collection(nameof(BrokerTests))]   // shifts the market clock's New York for a moment: alone, after the parallel tests
public class BrokerTests
{
    /// <summary>
    /// The nested class only carries the collection definition for xUnit; it has no fixture and no
    /// members.
    /// </summary>
    [CollectionDefinition(nameof(BrokerTests), DisableParallelization = true)]
    public class Alone;

    /// <summary>Runs <paramref name="job"/> while the stock market is closed at any hour: MarketClock's New York
    /// is moved for it (its offset set so that it is 8pm there now), then put back.</summary>
    static async Task WhileMarketClosed(Func<Task> job)
    {
        // Reads MarketClock's private static NewYork zone by reflection; the two null-forgiving
        // operators make the test fail at once if that field is renamed or missing.
        var ny = (TimeZoneInfo)typeof(MarketClock).GetField("NewYork", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        // These are TimeZoneInfo's private base-offset and adjustment-rule fields; their old
        // values are kept so the finally block can put both back even if the job throws.
        var fields = new[] { "_baseUtcOffset", "_adjustmentRules" }.Select(n => typeof(TimeZoneInfo).GetField(n, BindingFlags.NonPublic | BindingFlags.Instance)!).ToArray();
        var kept = fields.Select(f => f.GetValue(ny)).ToArray();
        // The offset makes local time 20:00 right now, e.g. at 15:00 UTC it is +5h, since 15:00 +
        // 5h = 20:00.
        var offset = TimeSpan.FromHours(20) - DateTime.UtcNow.TimeOfDay;
        try
        {
            // A TimeZoneInfo offset must lie within ±14 hours, so a larger one is moved back a
            // day: at 03:00 UTC, 20h − 3h = 17h becomes −7h, and 03:00 − 7h is 20:00 on the
            // previous day.
            fields[0].SetValue(ny, offset > TimeSpan.FromHours(14) ? offset - TimeSpan.FromDays(1) : offset);
            // With no adjustment rules, no daylight-saving shift is applied on top of the base
            // offset.
            fields[1].SetValue(ny, null);
            // Guards the setup itself: if the clock still reads the market as open, the job's
            // closed-market checks would mean nothing.
            Assert.False(SimAccount.MarketOpen(DateTime.UtcNow));
            await job();
        }
        finally { for (var i = 0; i < fields.Length; i++) fields[i].SetValue(ny, kept[i]); }
    }

    /// <summary>
    /// Each call makes a new key id from a GUID, so no two clients share one and each test starts
    /// on its own paper account.
    /// </summary>
    static AlpacaClient Paper(bool dryRun = false) =>
        new(new AlpacaConfig { KeyId = "PK" + Guid.NewGuid().ToString("N")[..10], SecretKey = "secret" }, live: false, dryRun);

    [Fact]
    public async Task Alpaca_PaperOrderWithKeys_ChangesCashAndPositions()
    {
        // With keys present the client talks to the broker, so there is no local simulated
        // account.
        var alpaca = Paper();
        Assert.True(alpaca.HasKeys);
        Assert.Null(alpaca.Sim);
        Assert.False(alpaca.Simulated);
        Assert.Equal(100_000m, (await alpaca.GetAccountAsync()).Cash);

        // A $1,000 notional buy; the market value may then drift by up to 1% with the price, while
        // cash falls by exactly the notional.
        Assert.NotEmpty(await alpaca.SubmitOrderAsync("BTC/USD", Side.Buy, crypto: true, usd: 1000m));
        var pos = Assert.Single(await alpaca.GetPositionsAsync());
        // Norm is applied so the check holds whether the symbol comes back with or without the
        // slash.
        Assert.Equal("BTCUSD", Util.Norm(pos.Symbol));
        Assert.True(pos.IsCrypto);
        Assert.InRange(pos.MarketValue, 990m, 1010m);
        Assert.Equal(99_000m, (await alpaca.GetAccountAsync()).Cash);

        await alpaca.ClosePositionAsync("BTC/USD");
        Assert.Empty(await alpaca.GetPositionsAsync());
        // Closing sells at the current price, so cash comes back only to within $100 of the
        // starting 100,000.
        Assert.InRange((await alpaca.GetAccountAsync()).Cash, 99_900m, 100_100m);
    }

    [Fact]
    public async Task Alpaca_RestingLimitOrder_Refusals_AndDryRun()
    {
        var alpaca = Paper();
        // A buy limit far under the price rests until cancelled.
        var id = await alpaca.PlaceOrderAsync(new OrderRequest("ETH/USD", Side.Buy, true, OrderType.Limit, Qty: 1m, LimitPrice: 10m));
        var open = Assert.Single(await alpaca.GetOpenOrdersAsync());
        Assert.Equal((id, "limit", 10m), (open.Id, open.Type, open.LimitPrice));
        await alpaca.CancelOrderAsync(id);
        Assert.Empty(await alpaca.GetOpenOrdersAsync());

        // Selling what isn't held is refused with Alpaca's error body; an unknown symbol is no asset.
        var e = await Assert.ThrowsAsync<HttpRequestException>(() => alpaca.SubmitOrderAsync("ETH/USD", Side.Sell, true, qty: 1m));
        // The broker's refusal surfaces as an HttpRequestException that carries the error body in
        // its message.
        Assert.Contains("insufficient qty", e.Message);
        Assert.Null(await alpaca.GetAssetAsync("ZZZZQ"));

        // A dry run sends nothing.
        var dry = Paper(dryRun: true);
        // A dry run returns the marker "dry-run" in place of an order id, and no position appears.
        Assert.Equal("dry-run", await dry.SubmitOrderAsync("BTC/USD", Side.Buy, true, usd: 500m));
        Assert.Empty(await dry.GetPositionsAsync());
    }

    [Fact]
    public async Task SimulatedAccount_FillsAtMarketPrice_AndPersistsInSimAccountJson()
    {
        var file = Path.Combine(TestEnv.Dir("sim"), "sim-account.json");
        // No key id and a state file: the client falls back to a simulated account saved in that
        // file.
        var sim = new AlpacaClient(new AlpacaConfig(), live: false, dryRun: false, stateFile: file);
        Assert.NotNull(sim.Sim);
        Assert.False(sim.HasKeys);

        await sim.SubmitOrderAsync("BTC/USD", Side.Buy, crypto: true, usd: 2000m);
        // The fill is checked against the market data price within 1%, since the price may move
        // between the two reads.
        var price = (decimal)(await MarketData.GetAsync("BTC/USD", "1D")).Price;
        var fill = Assert.Single(sim.Sim!.Orders);
        Assert.Equal("filled", fill.Status);
        Assert.InRange(fill.FilledPrice, price * 0.99m, price * 1.01m);
        // $2,000 spent out of the 100,000 starting cash.
        Assert.Equal(98_000m, (await sim.GetAccountAsync()).Cash);

        // A new client on the same file finds the account as it was left.
        var again = new AlpacaClient(new AlpacaConfig(), false, false, file);
        var pos = Assert.Single(await again.GetPositionsAsync());
        Assert.Equal(("BTC/USD", fill.FilledQty), (pos.Symbol, pos.Qty));
        // The simulated account refuses on its own with InvalidOperationException: selling twice
        // the held quantity, or spending 200,000 when only 98,000 is left.
        await Assert.ThrowsAsync<InvalidOperationException>(() => again.SubmitOrderAsync("BTC/USD", Side.Sell, true, qty: pos.Qty * 2));
        await Assert.ThrowsAsync<InvalidOperationException>(() => again.SubmitOrderAsync("ETH/USD", Side.Buy, true, usd: 200_000m));
        // Both clients are one account: each sees and keeps the other's fills.
        await sim.SubmitOrderAsync("ETH/USD", Side.Buy, true, usd: 300m);
        Assert.Equal(2, (await again.GetPositionsAsync()).Count);
        // Closing by the form without the slash still finds the BTC/USD position.
        await again.ClosePositionAsync("BTCUSD");
        Assert.Equal("ETH/USD", Assert.Single(await sim.GetPositionsAsync()).Symbol);
        Assert.Equal("ETH/USD", Assert.Single(await new AlpacaClient(new AlpacaConfig(), false, false, file).GetPositionsAsync()).Symbol);

        // A stock market order placed while the market is closed is kept open, to fill at the open, and can be cancelled.
        await WhileMarketClosed(async () =>
        {
            // The order is sent through one client and seen, then cancelled, through the other, so
            // the open order lives in the shared file.
            var id = await sim.SubmitOrderAsync("AAPL", Side.Buy, false, usd: 500m);
            var open = Assert.Single(await again.GetOpenOrdersAsync());
            Assert.Equal((id, "AAPL", "buy", "market", 500m), (open.Id, open.Symbol, open.Side, open.Type, open.Notional));
            // The open stock order hasn't filled, so positions still hold only ETH.
            Assert.Equal("ETH/USD", Assert.Single(await sim.GetPositionsAsync()).Symbol);
            await again.CancelOrderAsync(id);
            Assert.Empty(await sim.GetOpenOrdersAsync());
        });
    }

    /// <summary>
    /// Writes a new 2048-bit RSA private key as PEM into the test directory and pairs it with a
    /// random key id, giving a demo client full credentials.
    /// </summary>
    static KalshiConfig Demo()
    {
        var pem = Path.Combine(TestEnv.Dir("kalshi"), "key.pem");
        File.WriteAllText(pem, RSA.Create(2048).ExportRSAPrivateKeyPem());
        return new KalshiConfig { KeyId = "key-" + Guid.NewGuid().ToString("N")[..8], PrivateKeyPath = pem };
    }

    [Fact]
    public async Task Kalshi_LimitBuy_FillsWhatTheBookHas_AndCancelsTheRest()
    {
        var k = new KalshiClient(Demo());
        Assert.Equal((true, "DEMO"), (k.Connected, k.ModeLabel));
        Assert.Equal(0.40m, (await k.GetQuoteAsync("KXHIGHNY-26-B90")).YesCost);

        // 10 contracts sit at 40¢ and 10 at 41¢: 25 at up to 41¢ fill 20, the other 5 are cancelled.
        var fill = await k.BuyAsync("KXHIGHNY-26-B90", yes: true, count: 25, maxPrice: 0.41m);
        Assert.Equal((20m, 0.405m, 5m), (fill.Filled, fill.AvgPrice, fill.Remaining));
        // $1,000 less the $8.10 paid leaves $991.90.
        Assert.Equal(991.90m, await k.GetBalanceAsync());
        var pos = Assert.Single(await k.GetPositionsAsync());
        Assert.Equal(("KXHIGHNY-26-B90", 20m, 8.10m), (pos.Ticker, pos.Contracts, pos.Exposure));
    }

    [Fact]
    public async Task Kalshi_QuotesWithoutCredentials_ButNoAccount_AndHalfAKeyIsAProblem()
    {
        var reader = new KalshiClient(new KalshiConfig());
        Assert.False(reader.Connected);
        // Quotes need no credentials, but the balance call throws InvalidOperationException.
        Assert.Equal(0.63m, (await reader.GetQuoteAsync("KXFEDDECISION-26JAN-H0")).YesCost);   // the live exchange's book
        await Assert.ThrowsAsync<InvalidOperationException>(reader.GetBalanceAsync);
        // A key id with no private key path is refused when the client is built, not on first use.
        Assert.Throws<InvalidOperationException>(() => new KalshiClient(new KalshiConfig { KeyId = "only-an-id" }));
    }

    [Fact]
    public async Task KalshiAutoBettor_BetsRulesUntilTheDailyCap()
    {
        var cfg = Demo();
        cfg.MaxDailyUsd = 4m;
        BetRule Rule(decimal max) => new() { Ticker = "KXCPIYOY-26-T3", Side = "yes", MaxPrice = max, StakeUsd = 3m };
        cfg.Rules = [Rule(0.10m), Rule(0.60m), Rule(0.60m), Rule(0.60m)];
        var state = BotState.Load(Path.Combine(TestEnv.Dir("state"), "state.json"));
        var changes = 0;
        var bettor = new KalshiAutoBettor(cfg, new KalshiClient(cfg), state, () => changes++);

        // One pass over all the rules, in list order, against the $4 daily cap.
        await bettor.RunAsync(dryRun: false, CancellationToken.None);
        // YES costs 55¢: the 10¢ rule waits; $3 buys 5 at up to 60¢ ($2.75), the next gets the $1.25 left (2 = $1.10),
        // and the last can't buy one contract under the $4 cap.
        Assert.Equal([false, true, true, false], cfg.Rules.Select(r => r.Done));
        Assert.StartsWith("Waiting", cfg.Rules[0].Status);
        Assert.StartsWith("Daily cap", cfg.Rules[3].Status);
        // The day is stored as the UTC date, and the spend is $2.75 + $1.10 = $3.85.
        Assert.Equal((DateTime.UtcNow.ToString("yyyy-MM-dd"), 3.85m), (state.KalshiDay, state.KalshiSpentToday));
        // The callback ran once for the whole pass even though two rules bet.
        Assert.Equal(1, changes);

        // On a second pass the done rules are skipped, the 10¢ rule still waits and the capped
        // rule still can't buy, so neither the spend nor the change count moves.
        await bettor.RunAsync(dryRun: false, CancellationToken.None);
        Assert.Equal(3.85m, state.KalshiSpentToday);
        Assert.Equal(1, changes);
    }

    [Fact]
    public async Task Hyperliquid_Leaderboard_Top40ByMonthPnlAmongAccountsOver50k()
    {
        var leaders = await Hyperliquid.LeaderboardAsync();
        // BotsView.LibraryFollow.cs LoadTradersAsync's filter.
        var top = leaders.Where(l => l.AccountValue > 50_000).OrderByDescending(l => l.PnlMonth).Take(40).ToList();
        Assert.Equal(40, top.Count);
        // More than 40 accounts pass the value filter, so Take(40) really cuts the list.
        Assert.True(leaders.Count(l => l.AccountValue > 50_000) > 40);
        Assert.All(top, l => Assert.True(Hyperliquid.IsAddress(l.Address)));
        var named = Assert.Single(top, l => l.Name == "BTC Momentum");
        Assert.Equal((4_200_000m, 610_000m, 0.17m), (named.AccountValue, named.PnlMonth, named.RoiMonth));
        // A small account with a big month stays out.
        Assert.DoesNotContain(top, l => l.Address.StartsWith("0x1f3e5a7c"));
    }

    [Fact]
    public async Task Hyperliquid_TraderAccount_AndFillsJoinedIntoOrders()
    {
        const string addr = "0x5b5d51203a0f9079f8aeb098a6523a13f298c060";
        var acct = await Hyperliquid.AccountAsync(addr);
        Assert.Equal(4_200_000m, acct.AccountValue);
        // Positions come back in the order the account lists them, with Long set false for the
        // short ETH position.
        Assert.Equal([("BTC", true, 12.5m), ("ETH", false, 150m)], acct.Positions.Select(p => (p.Coin, p.Long, p.Size)));

        var fills = await Hyperliquid.FillsAsync(addr);
        var orders = Hyperliquid.Orders(fills);
        // Two fills of order 70011 (2.5 + 1.5 BTC) make one order.
        Assert.Equal(fills.Count - 1, orders.Count);
        var joined = Assert.Single(orders, o => o.OrderId == 70011);
        Assert.Equal(4m, joined.Size);
        // A merged order takes the time of its earliest fill.
        Assert.Equal(fills.Where(f => f.OrderId == 70011).Min(f => f.Time), joined.Time);
        // Orders are listed newest first.
        Assert.Equal(orders.OrderByDescending(o => o.Time), orders);
    }

    [Fact]
    public async Task HyperliquidTraderSource_TurnsANewFillIntoASignalOnce()
    {
        var trader = new FollowedTrader { Name = "BTC Momentum", Address = "0x5b5d51203a0f9079f8aeb098a6523a13f298c060", Copy = true };
        var source = new HyperliquidTraderSource(new CopyTradersConfig { Traders = [trader] });

        // The followed trader trades BTC every 50 s: the last minute holds a new one, older fills are not new.
        var first = await source.FetchAsync(CancellationToken.None);
        Assert.NotEmpty(first);
        Assert.All(first, s => Assert.Equal(("CopyTraders", "BTC/USD", AssetClass.Crypto, 2.0), (s.Source, s.Symbol, s.Asset, s.Score)));
        Assert.All(first, s => Assert.True(s.EventDate > DateTime.UtcNow.AddMinutes(-2)));
        // A fill already reported is not reported again.
        Assert.Empty(await source.FetchAsync(CancellationToken.None));

        // Alerts only: a new fill is logged, but no signal copies it.
        var lines = new List<string>();
        // The lock guards the list because Log.Written may be raised from other threads.
        void Seen(string level, DateTime t, string msg) { lock (lines) lines.Add(msg); }
        Log.Written += Seen;
        try
        {
            // This trader has no Copy flag set, so its fills are only logged as alerts.
            var alertOnly = new HyperliquidTraderSource(new CopyTradersConfig { Traders = [new FollowedTrader { Name = "Watcher", Address = trader.Address }] });
            Assert.Empty(await alertOnly.FetchAsync(CancellationToken.None));
        }
        finally { Log.Written -= Seen; }
        Assert.Contains(lines, l => l.StartsWith("👤 TRADER: Watcher") && l.Contains("BTC"));
    }

    const string PilotSystem = "You are THRONE Autopilot, managing a small slice of a retail investor's account once per day.";
    const string PilotContext = """
        ACCOUNT: equity $100,000, cash $100,000, mode SIMULATED.
        BUDGET: $1,000 total, $1,000 free to invest; max $250 per trade; max 3 trades today.
        MARKET BRIEF (market open now: False)
          NVDA Golden cross: 71% wins over 14 trades, avg +3.2%
          SOL/USD Breakout: 64% wins over 11 trades, avg +5.0%
          BTC/USD score 4.6
        """;

    [Fact]
    public async Task AiResearch_DecideAndGenerate_ThroughTheStandIn_AndNoKeyWithoutOne()
    {
        // ApiKey is null both for a config without a key and for no config at all.
        Assert.Null(AiResearch.ApiKey(new BotConfig()));
        Assert.Null(AiResearch.ApiKey(null));
        Assert.Equal("sk-test", AiResearch.ApiKey(new BotConfig { Ai = { AnthropicApiKey = "sk-test" } }));

        var (text, sources) = await AiResearch.DecideAsync("sk-test", "claude-sonnet-5-5", PilotSystem, PilotContext);
        using var plan = JsonDocument.Parse(text);
        // The market is closed: only crypto from the brief is bought, at the per-trade cap.
        var buys = plan.RootElement.GetProperty("actions").EnumerateArray().Select(a => (a.GetProperty("symbol").GetString(), a.GetProperty("usd").GetDecimal()));
        // The market-closed line in the context rules out the NVDA stock, so only the two crypto
        // symbols are bought, each at the $250 per-trade cap.
        Assert.Equal([("SOL/USD", 250m), ("BTC/USD", 250m)], buys);
        Assert.NotEmpty(sources);
        Assert.All(sources, s => Assert.StartsWith("https://", s));

        var plain = await AiResearch.GenerateAsync("sk-test", "claude-sonnet-5-5", "You are a practical money coach.", "Need: $500 by Friday.");
        Assert.Contains("$500 by Friday", plain);
    }

    [Fact]
    public async Task AiResearch_Chat_StreamsTheAnswer_KeepsTheThread_AndNeedsAKey()
    {
        var ai = new AiResearch();
        var streamed = new System.Text.StringBuilder();
        var cfg = new BotConfig { Ai = { AnthropicApiKey = "sk-test" } };
        // AskAsync returns true on success and hands each piece of the answer to the callback as
        // it arrives, so the builder ends up holding the whole streamed text.
        Assert.True(await ai.AskAsync(cfg, "Is NVDA expensive?", "NVDA", "NVDA (NVIDIA) · Technology\nPrice 125; mean target 150.", d => streamed.Append(d)));
        Assert.Contains("mean target 150", streamed.ToString());
        Assert.Contains("[1] https://", streamed.ToString());
        // The thread holds the question and its answer, two entries.
        Assert.Equal(2, ai.ThreadLength);
        Assert.False(ai.Busy);
        ai.Reset();
        Assert.Equal(0, ai.ThreadLength);
        // With no API key in the config, AskAsync returns false.
        Assert.False(await ai.AskAsync(new BotConfig(), "Is NVDA expensive?", "NVDA", "", _ => { }));
    }
}
