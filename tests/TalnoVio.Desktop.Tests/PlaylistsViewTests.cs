using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using TalnoVio.Strategies;

namespace TalnoVio.Desktop.Tests;

/// <summary>The Playlists screen as the main window joins it: OpenSymbol and ConfigChanged set, shown, then
/// ActivateAsync with a simulated-account host. playlists.json starts empty (or as a test seeds it); prices come from the
/// Yahoo stand-in, Reddit's favourites from ApeWisdom's, orders go to the simulated account.</summary>
public class PlaylistsViewTests
{
    sealed record Opened(PlaylistsView View, BotHost Host, List<string> ConfigChanges);

    static async Task<Opened> Open(params Playlist[] mine)
    {
        Directory.CreateDirectory(BotHost.UserDataDir);
        File.Delete(System.IO.Path.Combine(BotHost.UserDataDir, "playlists.json"));
        if (mine.Length > 0) PlaylistsData.SaveMine([.. mine]);
        var host = BotHost.Create(BotEngineTests.Config(_ => { }), false, true);
        var changes = new List<string>();
        var view = new PlaylistsView { OpenSymbol = _ => Task.CompletedTask, ConfigChanged = () => { changes.Add("config"); return Task.CompletedTask; } };
        new Window { Width = 1500, Height = 950, Content = view }.Show();
        await view.ActivateAsync(host);
        return new(view, host, changes);
    }

    static T Get<T>(Control view, string name) where T : Control => view.FindControl<T>(name)!;
    static string Text(Control view, string name) => Get<TextBlock>(view, name).Text ?? "";
    static List<T> Rows<T>(Control view, string list) => (Get<ItemsControl>(view, list).ItemsSource as IEnumerable<T>)?.ToList() ?? [];
    static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    static Button Btn(Control root, string content)
    {
        root.UpdateLayout();
        return root.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == content);
    }

    /// <summary>Selects the playlist named <paramref name="name"/> in the Discover list.</summary>
    static PlaylistRow Select(Control view, string name)
    {
        var row = Rows<PlaylistRow>(view, "PlaylistList").First(r => r.Name == name);
        Get<ListBox>(view, "PlaylistList").SelectedItem = row;
        return row;
    }

    static List<string> Chips(Control view, string panel) =>
        Get<WrapPanel>(view, panel).GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text ?? "").ToList();

    [AvaloniaFact]
    public async Task LiveMineAndCurated_SelectShowsTickersStatsAndGrowthAgainstSpy()
    {
        var (view, _, _) = await Open(new Playlist { Kind = "Mine", Emoji = "🧪", Name = "Lab picks", Risk = "Medium", Tickers = ["AAPL", "MSFT"] });
        var rows = Rows<PlaylistRow>(view, "PlaylistList");
        Assert.Equal(("Reddit's Favorites", "LIVE"), (rows[0].Name, rows[0].Tag));
        Assert.Equal(8, rows[0].Pl.Tickers.Count);
        Assert.Equal(("Lab picks", "MINE", "2 picks · Medium risk · AAPL MSFT"), (rows[1].Name, rows[1].Tag, rows[1].Sub));
        Assert.Equal(PlaylistsData.Curated.Select(p => p.Name), rows.Skip(2).Select(r => r.Name));
        Assert.All(rows.Skip(2), r => Assert.Equal("", r.Tag));
        Assert.Equal($"{PlaylistsData.Curated.Length + 2} playlists · tap one to see how it's done", Text(view, "StatusText"));

        Assert.False(Get<Button>(view, "InvestButton").IsEnabled);
        var ai = Select(view, "AI Kings");
        Assert.Equal(("🤖  AI Kings", ai.Pl.Description), (Text(view, "PlTitle"), Text(view, "PlDesc")));
        Assert.Equal(ai.Pl.Tickers, Chips(view, "TickerChips"));
        Assert.Equal(ai.Cover, Get<Border>(view, "CoverBox").Background);
        Assert.True(Get<Button>(view, "InvestButton").IsEnabled && Get<Button>(view, "AutoButton").IsEnabled && Get<Button>(view, "ShareButton").IsEnabled);
        Assert.False(Get<Button>(view, "DeleteButton").IsVisible);
        await TestEnv.Until(() => Chips(view, "PlStats").Count == 10, seen: () => string.Join(" | ", Chips(view, "PlStats")));
        var stats = Chips(view, "PlStats");
        Assert.Equal(["8", "picks", "1 MONTH", "1 YEAR", "3 YEARS", "S&P 500 · 1 YEAR"], stats.Where((_, i) => i % 2 == 0 || i == 1));
        Assert.All(stats.Where((_, i) => i > 2 && i % 2 == 1), s => Assert.Matches(@"^[+-]\d+\.\d%$", s));
        var lines = Get<Canvas>(view, "PlCanvas").Children.OfType<Polyline>().ToList();
        Assert.Equal(2, lines.Count);   // the S&P 500, then the playlist
        Assert.True(lines.All(l => l.Points.Count > 200));
        Assert.Contains(Get<Canvas>(view, "PlCanvas").Children.OfType<TextBlock>(), t => t.Inlines?.Count == 2);

        Select(view, "Lab picks");
        Assert.True(Get<Button>(view, "DeleteButton").IsVisible);
    }

    [AvaloniaFact]
    public async Task InvestBuysEachPickInTheSimulatedAccount_AutoAddsAMonthlyBasketBot()
    {
        var (view, host, changes) = await Open();
        Select(view, "Coin Basket");
        Get<NumericUpDown>(view, "InvestAmount").Value = 3;
        Click(Get<Button>(view, "InvestButton"));
        Assert.Equal("Use at least $4 (one dollar per pick).", Text(view, "InvestMsg"));
        Get<NumericUpDown>(view, "InvestAmount").Value = 400;
        Click(Get<Button>(view, "InvestButton"));
        Assert.True(Get<Border>(view, "ConfirmPanel").IsVisible);
        Assert.Equal("Buy $100.00 each of BTC/USD, ETH/USD, SOL/USD, XRP/USD ($400.00 total) in your SIMULATED account?", Text(view, "ConfirmText"));
        Click(Get<Button>(view, "ConfirmButton"));
        await TestEnv.Until(() => Text(view, "InvestMsg").Length > 0);
        Assert.Equal("✔ Bought 4 of 4. ", Text(view, "InvestMsg"));
        var positions = await host.Alpaca.GetPositionsAsync();
        Assert.Equal(["BTCUSD", "ETHUSD", "SOLUSD", "XRPUSD"], positions.Select(p => Util.Norm(p.Symbol)).Order());
        Assert.All(positions, p => Assert.InRange(p.MarketValue, 99m, 101m));

        Click(Get<Button>(view, "AutoButton"));
        await TestEnv.Until(() => changes.Count == 1);
        var bot = BotConfig.Load(BotHost.EnsureUserConfig()).Strategies.Last(s => s.Name == "₿ Coin Basket (playlist)");
        Assert.Equal((StrategyKind.Basket, "BTC/USD", 30, 400m), (bot.Kind, bot.Symbol, bot.RebalanceDays, bot.UsdPerTrade));
        Assert.Equal(["BTC/USD", "ETH/USD", "SOL/USD", "XRP/USD"], bot.Basket);
        Assert.StartsWith("🔁 Created a monthly-rebalancing bot for Coin Basket with $400.", Text(view, "InvestMsg"));
    }

    [AvaloniaFact]
    public async Task CreateShareImportAndDelete()
    {
        var (view, _, _) = await Open();
        Get<TextBox>(view, "NewName").Text = "";
        Click(Btn(view, "+ Create playlist"));
        Assert.Equal("Give it a name and at least one ticker.", Text(view, "CreateMsg"));
        Get<TextBox>(view, "NewName").Text = "Chip stack";
        Get<TextBox>(view, "NewTickers").Text = "nvda, amd;AVGO nvda";
        Get<TextBox>(view, "NewDesc").Text = "Chips only";
        Click(Btn(view, "+ Create playlist"));
        Assert.Equal("Created Chip stack.", Text(view, "CreateMsg"));
        var mine = Assert.Single(PlaylistsData.LoadMine());
        Assert.Equal(("Chip stack", "Mine", "Medium"), (mine.Name, mine.Kind, mine.Risk));
        Assert.Equal(["NVDA", "AMD", "AVGO"], mine.Tickers);

        Select(view, "Chip stack");
        Click(Get<Button>(view, "ShareButton"));
        Assert.StartsWith("🔗 Share code copied", Text(view, "InvestMsg"));
        var code = await TopLevel.GetTopLevel(view)!.Clipboard!.GetTextAsync();
        Assert.Equal(PlaylistsData.ShareCode(mine), code);

        Get<TextBox>(view, "ImportBox").Text = "THRONE-PLAYLIST:not-base64!";
        Click(Btn(view, "Import"));
        Assert.Equal("That isn't a THRONE playlist code.", Text(view, "CreateMsg"));
        Get<TextBox>(view, "ImportBox").Text = code;
        Click(Btn(view, "Import"));
        Assert.Equal("Imported 🎵 Chip stack.", Text(view, "CreateMsg"));
        Assert.Equal(2, Rows<PlaylistRow>(view, "PlaylistList").Count(r => r.Tag == "MINE"));

        var imported = Rows<PlaylistRow>(view, "PlaylistList").First(r => r.Tag == "MINE");
        Get<ListBox>(view, "PlaylistList").SelectedItem = imported;
        Click(Get<Button>(view, "DeleteButton"));
        Assert.Equal([mine.Id], PlaylistsData.LoadMine().Select(p => p.Id));
        Assert.Single(Rows<PlaylistRow>(view, "PlaylistList"), r => r.Tag == "MINE");
    }

    [AvaloniaFact]
    public async Task TimeMachine_APlaylistOrATicker_ResultInDollarsAndAChartAgainstSpy()
    {
        var (view, _, _) = await Open();
        Get<RadioButton>(view, "MachineTab").IsChecked = true;
        var what = Get<ComboBox>(view, "TmWhat");
        Assert.Equal(Rows<PlaylistRow>(view, "PlaylistList").Select(r => $"{r.Emoji} {r.Name}"), what.ItemsSource!.Cast<string>());
        what.SelectedIndex = what.ItemsSource!.Cast<string>().ToList().IndexOf("🤖 AI Kings");
        Get<TextBox>(view, "NewName").Text = "Chip stack";
        Get<TextBox>(view, "NewTickers").Text = "nvda";
        Click(Btn(view, "+ Create playlist"));
        Get<ComboBox>(view, "TmWhen").SelectedIndex = 0;
        Click(Btn(view, "Go back in time"));
        await TestEnv.Until(() => Text(view, "TmResult").EndsWith("(closed prices)"), seen: () => Text(view, "TmResult"));
        Assert.Equal("If you'd put 1,000 into 🤖 AI Kings:", Text(view, "TmNote"));
        Assert.Matches(@"^(Up|Down) \$[\d,]+ \(closed prices\)$", Text(view, "TmResult"));
        Assert.Equal(2, Get<Canvas>(view, "TmCanvas").Children.OfType<Polyline>().Count());

        Get<NumericUpDown>(view, "TmAmount").Value = 5000;
        Get<TextBox>(view, "TmTicker").Text = "aapl";
        Click(Btn(view, "Go back in time"));
        await TestEnv.Until(() => Text(view, "TmNote") == "If you'd put 5,000 into AAPL:", seen: () => Text(view, "TmNote"));
        await TestEnv.Until(() => Text(view, "TmResult").EndsWith("(closed prices)"), seen: () => Text(view, "TmResult"));
        var pnl = (await MarketData.GetPnlAsync("aapl", null, "1 year ago"))!.Value;
        Assert.Equal($"{(pnl >= 0 ? "Up" : "Down")} ${Math.Abs((double)pnl * 5000):N0} (closed prices)", Text(view, "TmResult"));
        Assert.Contains(Get<Canvas>(view, "TmCanvas").Children.OfType<TextBlock>(), t => (t.Text ?? "").StartsWith('$'));

        Get<TextBox>(view, "TmTicker").Text = "ZZZZZ";
        Click(Btn(view, "Go back in time"));
        await TestEnv.Until(() => Text(view, "TmResult") == "Not enough history for that one.", seen: () => Text(view, "TmResult"));
    }

    [AvaloniaFact]
    public async Task QuizGivesARecommendedMix_InvestThisMixAsksToConfirm_LearnHasTheLessons()
    {
        var (view, _, _) = await Open();
        Get<RadioButton>(view, "QuizTab").IsChecked = true;
        Assert.False(Get<Button>(view, "MixInvestButton").IsEnabled);
        foreach (var answer in new[] { "Grow as fast as possible", "Buy more on sale", "10+ years", "🪙 Crypto" })
            ((Avalonia.Controls.Primitives.ToggleButton)Btn(Get<StackPanel>(view, "QuizPanel"), answer)).IsChecked = true;
        Click(Btn(view, "Show my mix"));
        Assert.StartsWith("Your style: Aggressive (9/9).", Text(view, "QuizSummary"));
        var mix = Rows<MixRow>(view, "MixList");
        Assert.Equal(("Set It & Forget It", "35%"), (mix[0].Name, mix[0].Pct));
        Assert.Equal(4, mix.Count);
        Assert.Equal(100, mix.Sum(m => int.Parse(m.Pct.TrimEnd('%'))));
        Assert.Contains(mix, m => m.Name == "Coin Basket");
        Assert.True(Get<Button>(view, "MixInvestButton").IsEnabled);

        Get<NumericUpDown>(view, "MixAmount").Value = 1000;
        Click(Get<Button>(view, "MixInvestButton"));
        Assert.True(Get<RadioButton>(view, "DiscoverTab").IsChecked);
        Assert.Equal("Your starter mix", Text(view, "PlTitle"));
        Assert.Matches(@"^Buy \d+ positions \(\$\d{3}\.\d\d total\) in your SIMULATED account\? VOO \$117, QQQ \$117, SCHD \$117", Text(view, "ConfirmText"));
        Click(Btn(view, "Cancel"));
        Assert.False(Get<Border>(view, "ConfirmPanel").IsVisible);

        Get<RadioButton>(view, "LearnTab").IsChecked = true;
        var lessons = Get<ItemsControl>(view, "LessonList");
        view.UpdateLayout();
        Assert.Equal(10, lessons.ItemCount);
        Assert.Contains("What is a stock?", lessons.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));
    }
}
