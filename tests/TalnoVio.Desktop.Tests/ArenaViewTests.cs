using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using TalnoVio.Strategies;

namespace TalnoVio.Desktop.Tests;

/// <summary>The AI Arena, a PRO screen, created directly as the main window does behind the licence gate:
/// SetHost with a simulated account, shown, ActivateAsync. arena.json starts fresh (or as a test seeds it) each time.
/// Rounds play Monday to Friday only: on a weekend the round tests check that nothing was played.</summary>
public class ArenaViewTests
{
    const string Vitalik = "0xd8dA6BF26964aF9D7eEd9e03E53415D37aA96045";
    static bool Weekend => DateTime.Today.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;

    static async Task<(ArenaView View, BotHost Host)> Open(Action<BotConfig>? edit = null, ArenaState? seed = null)
    {
        Directory.CreateDirectory(BotHost.UserDataDir);
        File.Delete(Path.Combine(BotHost.UserDataDir, "arena.json"));
        if (seed != null) Arena.Save(seed);
        var host = BotHost.Create(BotEngineTests.Config(edit ?? (_ => { })), false, true);
        var view = new ArenaView();
        view.SetHost(host);
        new Window { Width = 1500, Height = 950, Content = view }.Show();
        await view.ActivateAsync();
        return (view, host);
    }

    /// <summary>A config whose whale source finds vitalik.eth's fresh WETH, with a key for the Claude agents.</summary>
    static void Round(BotConfig c)
    {
        c.Ai.AnthropicApiKey = "sk-ant-test";
        c.Crypto.Enabled = true;
        c.Crypto.WhaleWallets.Single(w => w.Address == Vitalik).Copy = true;
        c.Crypto.LookbackHours = 24;
        c.Crypto.MinUsd = 10_000;
    }

    static T Get<T>(Control view, string name) where T : Control => view.FindControl<T>(name)!;
    static string Text(Control view, string name) => Get<TextBlock>(view, name).Text ?? "";
    static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    static List<T> Rows<T>(Control view, string list) => Get<ItemsControl>(view, list).Items.Cast<T>().ToList();
    static List<string> Texts(Control c)
    {
        c.UpdateLayout();
        return c.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text ?? "").ToList();
    }

    static async Task Play(ArenaView view)
    {
        Click(Get<Button>(view, "PlayButton"));
        await TestEnv.Until(() => Get<Button>(view, "PlayButton").IsEnabled, 120, () => Text(view, "StatusText"));
    }

    static ArenaState Seeded()
    {
        var s = new ArenaState { Agents = Arena.DefaultAgents() };
        var days = new[] { "2026-03-02", "2026-03-03", "2026-03-04", "2026-03-05" };
        void Marks(string id, params double[] eq)
        {
            var a = s.Agents.Single(x => x.Id == id);
            for (var i = 0; i < eq.Length; i++) a.Equity[days[i]] = eq[i];
        }
        Marks("spy", 100_000, 101_000, 102_000, 102_500);
        Marks("bull", 100_000, 103_000, 101_000, 106_000);
        Marks("contra", 100_000, 99_000, 98_000, 97_000);
        var bull = s.Agents.Single(a => a.Id == "bull");
        bull.Cash = 95_000;
        bull.Positions["AAPL"] = new ArenaPos { Symbol = "AAPL", Qty = 10, AvgPrice = 100, Opened = new DateTime(2026, 3, 4), Reason = "Golden cross fired" };
        bull.Trades.Add(new ArenaTrade { Time = new DateTime(2026, 3, 2), Side = "BUY", Symbol = "NVDA", Price = 100, Usd = 10_000, Reason = "Breakout fired" });
        bull.Trades.Add(new ArenaTrade { Time = new DateTime(2026, 3, 4), Side = "SELL", Symbol = "NVDA", Price = 112, Usd = 11_200, PnlPct = 12, Reason = "take profit (+12.0%)" });
        s.Posts.Add(new ArenaPost { Time = new DateTime(2026, 3, 2, 10, 31, 0), AgentId = "bull", Kind = "Operation", Symbol = "NVDA", Text = "BUY NVDA @ 100.00 with $10,000 - Breakout fired" });
        s.Posts.Add(new ArenaPost { Time = new DateTime(2026, 3, 3, 10, 32, 0), AgentId = "claude", Kind = "Strategy", Text = "Quality over hype today." });
        s.Posts.Add(new ArenaPost { Time = new DateTime(2026, 3, 4, 14, 5, 0), AgentId = "contra", Kind = "Discussion", Symbol = "NVDA", Text = "NVDA: SELL. RSI 75: everyone's already in." });
        return s;
    }

    [AvaloniaFact]
    public async Task Leaderboard_RanksByReturnAgainstTheBenchmark_AgentBookAndReset()
    {
        var (view, _) = await Open(seed: Seeded());
        var board = Rows<ArenaBoardRow>(view, "BoardList");
        Assert.Equal(["bull", "spy", "capitol", "degen", "steady", "claude", "claude-x", "contra"], board.Select(r => r.Id));
        var bull = board[0];
        Assert.Equal(("🥇", "$106,000", "+6.00%", "+3.5%", "-1.9%", "100%", "65"), (bull.Rank, bull.Equity, bull.Ret, bull.Vs, bull.Dd, bull.Win, bull.Points));
        Assert.NotEqual("-", bull.Sharpe);
        Assert.Equal(("🥈", "+2.50%", "-", false), (board[1].Rank, board[1].Ret, board[1].Vs, board[1].CanCopy));
        Assert.Equal(("-3.00%", "-5.5%", "2"), (board[7].Ret, board[7].Vs, board[7].Points));
        Assert.Contains(Texts(Get<ListBox>(view, "BoardList")), t => t.StartsWith("Rides strength."));
        await TestEnv.Until(() => Get<Canvas>(view, "RaceCanvas").Children.OfType<Avalonia.Controls.Shapes.Polyline>().Count() == 3);
        Assert.Equal(8, Get<WrapPanel>(view, "Legend").Children.Count);

        Get<ListBox>(view, "BoardList").SelectedItem = bull;
        Assert.Equal("🐂 The Bull · $95,000 cash", Text(view, "AgentTitle"));
        Assert.Equal(["SELL", "BUY"], Rows<ArenaTradeRow>(view, "AgentTrades").Select(t => t.Side));
        Assert.Equal("$11,200 @ 112 · Mar 4 · +12.0%", Rows<ArenaTradeRow>(view, "AgentTrades")[0].Line);
        await TestEnv.Until(() => Rows<ArenaPosRow>(view, "AgentPositions").Single().Pnl.EndsWith('%'));
        var pos = Rows<ArenaPosRow>(view, "AgentPositions").Single();
        Assert.Matches(@"^\$[\d,]+ · since Mar 4 · Golden cross fired$", pos.Line);
        Assert.Matches(@"^[+-]\d+\.\d%$", pos.Pnl);
        Assert.Contains("AAPL", Texts(Get<ItemsControl>(view, "AgentPositions")));
        Assert.False(Get<Button>(view, "DeleteAgentButton").IsVisible);   // only your own agents can be deleted

        Click(Get<StackPanel>(view, "AgentButtons").Children.OfType<Button>().First());
        await TestEnv.Until(() => Rows<ArenaBoardRow>(view, "BoardList")[0].Id == "spy");
        Assert.Equal("+0.00%", Rows<ArenaBoardRow>(view, "BoardList").Single(r => r.Id == "bull").Ret);
        Assert.Empty(Arena.Load().Agents.Single(a => a.Id == "bull").Trades);
    }

    [AvaloniaFact]
    public async Task CopyAnAgent_ItsTradeIsMirroredIntoTheSimulatedAccount()
    {
        var (view, host) = await Open(Round);
        var logged = new List<string>();
        void Seen(string level, DateTime _, string msg) { lock (logged) logged.Add(msg); }
        Log.Written += Seen;
        try
        {
            var board = Get<ListBox>(view, "BoardList");
            board.UpdateLayout();
            board.GetVisualDescendants().OfType<CheckBox>().Single(c => c.Tag as string == "claude").IsChecked = true;
            board.GetVisualDescendants().OfType<NumericUpDown>().Single(c => c.Tag as string == "claude").Value = 300m;
            var claude = Arena.Load().Agents.Single(a => a.Id == "claude");
            Assert.Equal((true, 300m), (claude.Copy, claude.CopyUsd));
            string copying;
            lock (logged) copying = logged.First(m => m.Contains("Now copying Claude Balanced"));
            Assert.Equal(AlertKind.Arena, Alerts.Classify("INFO", copying, false)!.Value.Kind);

            await Play(view);
            var positions = await host.Alpaca.GetPositionsAsync();
            if (Weekend) { Assert.Empty(positions); return; }
            var eth = Assert.Single(positions);
            Assert.Equal("ETHUSD", Util.Norm(eth.Symbol));
            Assert.InRange(eth.MarketValue, 295m, 305m);
            Assert.Equal(300m, Arena.Load().Copied["claude|ETHUSD"]);
            lock (logged) Assert.Contains(logged, m => m.StartsWith("🏟 ARENA: Copied Claude Balanced: BUY $300 of ETH/USD"));
        }
        finally { Log.Written -= Seen; }
    }

    [AvaloniaFact]
    public async Task AutoRoundSettings_ThenPlayTodaysRound_AgentsTrade()
    {
        var (view, host) = await Open(Round);
        Get<RadioButton>(view, "BuildTab").IsChecked = true;
        Assert.Equal((true, "10:30"), (Get<CheckBox>(view, "ArenaOnBox").IsChecked, Get<TextBox>(view, "ArenaTimeBox").Text));
        Get<CheckBox>(view, "ArenaOnBox").IsChecked = false;
        Get<TextBox>(view, "ArenaTimeBox").Text = "9:05";
        Click(Get<Border>(view, "BuildSection").GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == "Save"));
        Assert.Equal("Saved. Rounds only play when you press ▶.", Text(view, "BuildMsg"));
        Assert.Equal((false, "09:05"), (Arena.Load().Enabled, Arena.Load().RunAt));

        Get<RadioButton>(view, "BoardTab").IsChecked = true;
        await Play(view);
        var s = Arena.Load();
        var today = DateTime.Today.ToString("yyyy-MM-dd");
        if (Weekend)
        {
            Assert.Equal("8 agents · 0 trading day(s) so far · auto-rounds off · paper money", Text(view, "StatusText"));
            Assert.All(s.Agents, a => Assert.Empty(a.Equity));
            return;
        }
        Assert.Equal("8 agents · 1 trading day(s) so far · today's round is done · paper money", Text(view, "StatusText"));
        Assert.All(s.Agents, a => Assert.True(a.Equity.ContainsKey(today)));
        // The Claude agents buy the whale's ETH from their brief; the benchmark buys SPY once the stock market is open.
        Assert.All(s.Agents.Where(a => a.Brain == "ai"), a => Assert.Equal("BUY ETH/USD", $"{a.Trades.Single().Side} {a.Trades.Single().Symbol}"));
        var spy = s.Agents.Single(a => a.Brain == "benchmark");
        if (await StockMarketGate.IsOpenAsync(host))
            Assert.Equal(("SPY", "buy & hold", 0d), (spy.Positions.Values.Single().Symbol, spy.Trades.Single().Reason, spy.Cash));
        else Assert.Empty(spy.Trades);
        Get<RadioButton>(view, "FeedTab").IsChecked = true;
        Assert.Contains(Rows<ArenaFeedRow>(view, "FeedList"), r => r.Name == "Claude Balanced" && r.Kind == "OPERATION" && r.Text.StartsWith("BUY ETH/USD @ "));

        await Play(view);   // today's round is done: a second one plays nothing
        Assert.Equal(s.Agents.Sum(a => a.Trades.Count), Arena.Load().Agents.Sum(a => a.Trades.Count));
    }

    [AvaloniaFact]
    public async Task SignalFeed_FilteredByKind()
    {
        var (view, _) = await Open();
        Get<RadioButton>(view, "FeedTab").IsChecked = true;
        Assert.Equal("EMPTY", Rows<ArenaFeedRow>(view, "FeedList").Single().Kind);

        (view, _) = await Open(seed: Seeded());
        Get<RadioButton>(view, "FeedTab").IsChecked = true;
        var all = Rows<ArenaFeedRow>(view, "FeedList");
        Assert.Equal(["The Contrarian", "Claude Balanced", "The Bull"], all.Select(r => r.Name));
        Assert.Equal(("DISCUSSION", "Mar 4, 2:05 PM"), (all[0].Kind, all[0].When));
        Get<RadioButton>(view, "FeedOps").IsChecked = true;
        var ops = Rows<ArenaFeedRow>(view, "FeedList").Single();
        Assert.Equal(("🐂", "The Bull", "OPERATION", "Mar 2, 10:31 AM"), (ops.Emoji, ops.Name, ops.Kind, ops.When));
        Assert.Contains("BUY NVDA @ 100.00 with $10,000 - Breakout fired", Texts(Get<ListBox>(view, "FeedList")));
        Get<RadioButton>(view, "FeedStrat").IsChecked = true;
        Assert.Equal("Quality over hype today.", Rows<ArenaFeedRow>(view, "FeedList").Single().Text);
    }

    [AvaloniaFact]
    public async Task AskTheArena_EveryAgentArguesAndTheModeratorWeighs_PostedToTheFeed()
    {
        var (view, _) = await Open();
        Get<RadioButton>(view, "DebateTab").IsChecked = true;
        Get<TextBox>(view, "DebateBox").Text = "zzzzq";
        Click(Get<Button>(view, "DebateButton"));
        await TestEnv.Until(() => Get<Button>(view, "DebateButton").IsEnabled);
        Assert.Equal("No price history for ZZZZQ.", Text(view, "DebateMsg"));

        Get<TextBox>(view, "DebateBox").Text = "nvda";
        Click(Get<Button>(view, "DebateButton"));
        await TestEnv.Until(() => Text(view, "DebateMsg") == "Not financial advice - it's a debate.", seen: () => Text(view, "DebateMsg"));
        var rows = Rows<ArenaDebateRow>(view, "DebateList");
        Assert.Equal(8, rows.Count);
        Assert.Equal(("Crypto Degen", "HOLD", "Not a coin. Not my game."), (rows[3].Name, rows[3].Stance, rows[3].Argument));
        var closes = (await History.DailyAsync("NVDA", "1y")).Select(c => c.Close).ToArray();
        double px = closes[^1], s50 = Indicators.Sma(closes, 50)[^1], s200 = Indicators.Sma(closes, 200)[^1];
        Assert.Equal(px > s50 && s50 > s200 ? "BUY" : px < s50 ? "SELL" : "HOLD", rows[0].Stance);
        var verdict = rows[^1];
        var lean = rows.Take(7).GroupBy(r => r.Stance).OrderByDescending(g => g.Count()).First();
        Assert.Equal(("⚖", "Moderator", "VERDICT"), (verdict.Emoji, verdict.Name, verdict.Stance));
        Assert.StartsWith($"The arena leans {lean.Key} ({lean.Count()} of 7 agents). NVDA $", verdict.Argument);
        Assert.Contains("Not a coin. Not my game.", Texts(Get<ItemsControl>(view, "DebateList")));

        var posts = Arena.Load().Posts;
        Assert.Equal(7, posts.Count(p => p.Kind == "Discussion" && p.Symbol == "NVDA"));
        Assert.Contains(posts, p => p.AgentId == "degen" && p.Text == "NVDA: HOLD. Not a coin. Not my game.");
    }

    [AvaloniaFact]
    public async Task BuildAnAgent_FromAnIdeaChip_JoinsTheBoard_AndCanBeDeleted()
    {
        var (view, _) = await Open();
        Get<RadioButton>(view, "BuildTab").IsChecked = true;
        var create = Get<Border>(view, "BuildSection").GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == "Create agent");
        Get<TextBox>(view, "NewName").Text = "Shorty";
        Get<TextBox>(view, "NewPersona").Text = "Buys dips.";
        Click(create);
        Assert.Equal("Give it a name and describe the strategy in a sentence or two.", Text(view, "BuildMsg"));
        Assert.Equal(8, Arena.Load().Agents.Count);

        Click(Get<WrapPanel>(view, "IdeaChips").Children.OfType<Button>().First());
        Assert.Equal(("💵", "Dividend grower"), (Get<TextBox>(view, "NewEmoji").Text, Get<TextBox>(view, "NewName").Text));
        Click(create);
        Assert.Equal("💵 Dividend grower joined the arena. Add an Anthropic key in Settings so it can trade.", Text(view, "BuildMsg"));
        var mine = Arena.Load().Agents.Single(a => a.Custom);
        Assert.Equal(("Dividend grower", "ai", 100_000d), (mine.Name, mine.Brain, mine.Cash));
        Assert.StartsWith("Buys dividend growers", mine.Persona);
        await TestEnv.Until(() => Rows<ArenaBoardRow>(view, "BoardList").Any(r => r.Id == mine.Id));

        Get<RadioButton>(view, "BoardTab").IsChecked = true;
        Get<ListBox>(view, "BoardList").SelectedItem = Rows<ArenaBoardRow>(view, "BoardList").Single(r => r.Id == mine.Id);
        Assert.True(Get<Button>(view, "DeleteAgentButton").IsVisible);
        Click(Get<Button>(view, "DeleteAgentButton"));
        await TestEnv.Until(() => Rows<ArenaBoardRow>(view, "BoardList").Count == 8);
        Assert.DoesNotContain(Arena.Load().Agents, a => a.Custom);
        Assert.Equal("Pick an agent", Text(view, "AgentTitle"));
    }
}
