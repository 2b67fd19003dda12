using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using TalnoVio.Sources;

namespace TalnoVio.Desktop.Tests;

/// <summary>The Terminal as the main window joins it: SetHost with a BotHost, ActivateAsync, OpenSymbol to the Markets chart.
/// Each job runs through the view's own tabs, lists and buttons, through the web stand-in.</summary>
public class TerminalViewTests
{
    sealed record Opened(TerminalView View, BotHost Host, List<string> Charts);

    static async Task<Opened> Open(Action<BotConfig>? edit = null)
    {
        var host = BotHost.Create(BotEngineTests.Config(edit ?? (_ => { })), false, true);
        var charts = new List<string>();
        var view = new TerminalView { OpenSymbol = s => { charts.Add(s); return Task.CompletedTask; } };
        view.SetHost(host);
        new Window { Width = 1500, Height = 950, Content = view }.Show();
        await view.ActivateAsync();
        return new(view, host, charts);
    }

    static T Get<T>(Control view, string name) where T : Control => view.FindControl<T>(name)!;
    static List<T> Rows<T>(Control view, string list) => Get<ItemsControl>(view, list).ItemsSource!.Cast<T>().ToList();
    static string Status(Control view) => Get<TextBlock>(view, "StatusText").Text ?? "";

    /// <summary>Checks a tab (as a click does) and waits for its load to finish.</summary>
    static async Task Tab(Control view, string tab, Func<bool> loaded)
    {
        Get<RadioButton>(view, tab).IsChecked = true;
        await TestEnv.Until(loaded, seen: () => Status(view));
    }

    [AvaloniaFact]
    public async Task DailyBrief_InsiderAndCongressFilings_Catalysts_AndWhereMoneyMoves()
    {
        // What Smart money leaves in the cache once it has been opened: House reports and the insider desk.
        var host = BotHost.Create(BotEngineTests.Config(_ => { }), false, true);
        var house = new HouseDisclosures(host.CacheDir);
        foreach (var f in (await house.GetFilingsAsync(90)).Where(f => f.IsElectronic)) await house.GetTradesAsync(f);
        Directory.CreateDirectory(host.CacheDir);
        File.WriteAllText(Path.Combine(host.CacheDir, "insider-buys-v2.json"), System.Text.Json.JsonSerializer.Serialize(await InsiderFeed.PurchasesAsync()));

        var view = new TerminalView();
        view.SetHost(host);
        await view.ActivateAsync();

        Assert.Contains(Rows<BriefRow>(view, "BriefCongress"), r => r.Line.StartsWith("Rep. Marisol Vega buy") && r.Ticker == "GOOGL");
        Assert.StartsWith("Harlow Dana M (", Rows<BriefRow>(view, "BriefInsiders").Single().Line);
        Assert.False(Get<TextBlock>(view, "BriefCongressEmpty").IsVisible);
        var catalysts = Rows<BriefRow>(view, "BriefCatalysts");
        Assert.Contains(catalysts, r => r.Line.StartsWith("Earnings ") && r.Symbol.Length > 0);
        Assert.All(catalysts.Where(r => r.Ticker == "ECON"), r => Assert.Equal("", r.Symbol));
        var movers = Rows<BriefRow>(view, "BriefMovers");
        Assert.Equal(4, movers.Count(m => m.Line.EndsWith("leading")));
        Assert.All(movers.Where(m => m.Line.EndsWith("lagging")), m => Assert.StartsWith("-", m.Amount));
        Assert.Contains("Congress trades filed (7 days)", Status(view));
    }

    [AvaloniaFact]
    public async Task WorldMarkets_BoardsSectorsMood_AndMinerals()
    {
        var (view, _, charts) = await Open();
        await Tab(view, "OverviewTab", () => Status(view).StartsWith("Updated"));
        var groups = Rows<BoardGroup>(view, "Groups");
        Assert.Equal(TerminalData.Groups.Select(g => g.Title), groups.Select(g => g.Title));
        var spx = groups[0].Rows[0];
        Assert.Equal("S&P 500", spx.Name);
        Assert.Matches(@"^[+-]\d+\.\d\d%$", spx.Change);
        Assert.True(spx.Points!.Count >= 2);
        Assert.EndsWith("%", groups[2].Rows[0].Price);   // the 10Y yield
        Assert.Matches(@"^\d+\.\d · (Calm|Normal|Nervous|Fearful)$", Get<TextBlock>(view, "VixMood").Text!);
        Assert.Matches(@"^\d+ · \w+", Get<TextBlock>(view, "CryptoMood").Text!);
        Assert.All(Rows<EconRow>(view, "NextEvents"), e => Assert.Equal(("USD", "HIGH"), (e.Country, e.Impact)));

        // A sector tile's click opens that fund's chart.
        view.UpdateLayout();
        var tiles = Get<ItemsControl>(view, "SectorGrid").GetVisualDescendants().OfType<Button>().ToList();
        Assert.Equal(11, tiles.Count);
        tiles[3].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await TestEnv.Until(() => charts.Count == 1);
        Assert.Equal("XLP", charts[0]);

        await Tab(view, "MineralsTab", () => Status(view).Contains(" up · "));
        var minerals = Rows<BoardGroup>(view, "MineralGroupsList");
        Assert.Equal(["Precious metals", "Industrial metals", "Energy"], minerals.Select(g => g.Title));
        Assert.All(minerals.SelectMany(g => g.Rows), r => Assert.NotEqual("—", r.Price));
        int ups = minerals.SelectMany(g => g.Rows).Count(r => r.Change.StartsWith('+'));
        Assert.StartsWith($"{ups} up · ", Status(view));
    }

    [AvaloniaFact]
    public async Task Movers_And_PresetScreens()
    {
        var (view, _, _) = await Open();
        await Tab(view, "MoversTab", () => Status(view).Contains("source: Yahoo"));
        var gainers = Rows<MoverRow>(view, "GainersList");
        Assert.Equal(25, gainers.Count);
        Assert.All(gainers, g => Assert.StartsWith("+", g.Change));
        Assert.All(Rows<MoverRow>(view, "LosersList"), l => Assert.StartsWith("-", l.Change));
        Assert.Equal(25, Rows<MoverRow>(view, "ActiveList").Count);

        await Tab(view, "ScreenTab", () => Status(view).Contains("results"));
        var presets = Get<StackPanel>(view, "ScreenPresets").Children.OfType<RadioButton>().ToList();
        Assert.Equal(13, presets.Count);
        presets.Single(p => (string)p.Content! == "Cheap large caps").IsChecked = true;
        await TestEnv.Until(() => Status(view).StartsWith("Cheap large caps:"));
        var rows = Rows<ScreenRow>(view, "ScreenList");
        Assert.InRange(rows.Count, 1, 100);
        Assert.All(rows, r => Assert.True(double.Parse(r.Pe, System.Globalization.CultureInfo.InvariantCulture) < 20));
        Assert.Contains("Big companies trading at low P/E", Get<TextBlock>(view, "ScreenBlurb").Text);
    }

    [AvaloniaFact]
    public async Task Heatmap_TilesSizedByCap_ColouredByChange_WithTooltips()
    {
        var (view, _, charts) = await Open();
        await Tab(view, "HeatTab", () => Status(view).Contains(" down · updated"));
        view.UpdateLayout();
        var cells = Get<Canvas>(view, "HeatCanvas").Children.OfType<Border>().ToList();
        Assert.InRange(cells.Count, 100, Heatmap.Universe.Sum(u => u.Tickers.Length));
        var aapl = cells.Single(c => (ToolTip.GetTip(c) as string)!.StartsWith("AAPL · "));
        var pep = cells.Single(c => (ToolTip.GetTip(c) as string)!.StartsWith("PEP · "));
        Assert.True(aapl.Width * aapl.Height > 4 * pep.Width * pep.Height);   // $3.4T against $0.2T
        Assert.Contains("Market cap $", (string)ToolTip.GetTip(aapl)!);
        Assert.Contains(Get<Canvas>(view, "HeatCanvas").Children.OfType<TextBlock>(), t => t.Text!.StartsWith("TECHNOLOGY  "));
    }

    [AvaloniaFact]
    public async Task Rates_CurveTenorsSpreads_AndCurrencyCrosses()
    {
        var (view, _, _) = await Open();
        await Tab(view, "RatesTab", () => Status(view).StartsWith("Treasury curve as of"));
        var tenors = Rows<TerminalView.TenorCell>(view, "TenorTable");
        Assert.Equal(RatesData.Tenors.Select(t => t.Label), tenors.Select(t => t.Tenor));
        double Y(string t) => double.Parse(tenors.Single(x => x.Tenor == t).Now.TrimEnd('%'));
        double s2 = Y("10Y") - Y("2Y");
        var spread = Get<TextBlock>(view, "SpreadText").Text!;
        Assert.StartsWith($"10Y − 2Y: {s2 * 100:+0;-0}bp {(s2 < 0 ? "(INVERTED" : "(normal)")}", spread);
        Assert.All(tenors, t => Assert.Matches(@"^[+-]?\d+bp$", t.Year));
        Assert.NotEmpty(Get<Canvas>(view, "CurveCanvas").Children.OfType<Avalonia.Controls.Shapes.Polyline>());

        // The cross matrix: a header row and column, then one cell per pair; EUR's row and USD's column is the dollars a euro buys.
        var fx = Get<Grid>(view, "FxGrid");
        int n = RatesData.Currencies.Length;
        Assert.Equal(2 * n + n * n, fx.Children.Count);
        var rates = await RatesData.UsdRatesAsync();
        var eurUsd = fx.Children.OfType<Border>().Single(c => Grid.GetRow(c) == 2 && Grid.GetColumn(c) == 1);
        Assert.Equal((1 / rates["EUR"].Rate).ToString("0.0000"), ((TextBlock)eurUsd.Child!).Text);
    }

    [AvaloniaFact]
    public async Task News_ByDeskAndText_OpenedInTheBrowser()
    {
        var (view, host, _) = await Open(c => c.Watchlist = ["NVDA", "BTC/USD"]);
        await Tab(view, "NewsTab", () => Status(view).Contains("headlines · updated"));
        var all = Rows<NewsRow>(view, "NewsList");
        Assert.Contains(all, n => n.Desk == "Watchlist");
        Assert.Equal(all.OrderByDescending(n => n.Time), all);
        Get<StackPanel>(view, "DeskBar").Children.OfType<RadioButton>().Single(r => (string)r.Content! == "Crypto").IsChecked = true;
        var crypto = Rows<NewsRow>(view, "NewsList");
        Assert.NotEmpty(crypto);
        Assert.All(crypto, n => Assert.Equal(("Crypto", "CoinDesk"), (n.Desk, n.Source)));

        Get<StackPanel>(view, "DeskBar").Children.OfType<RadioButton>().First().IsChecked = true;   // All
        Get<TextBox>(view, "NewsSearch").Text = "fed";
        await TestEnv.Until(() => Rows<NewsRow>(view, "NewsList").Count < all.Count);
        var fed = Rows<NewsRow>(view, "NewsList");
        Assert.NotEmpty(fed);
        Assert.All(fed, n => Assert.Contains("fed", n.Title, StringComparison.OrdinalIgnoreCase));
        Assert.True(File.Exists(Path.Combine(host.CacheDir, "news", "headlines.json")));   // kept for offline reading

        Get<ListBox>(view, "NewsList").SelectedItem = fed[0];
        Assert.EndsWith(" " + fed[0].Url, await TestEnv.Launched(fed[0].Url));
    }

    [AvaloniaFact]
    public async Task EconomicCalendar_Filters_AndEarningsByWeekday()
    {
        var (view, _, charts) = await Open();
        await Tab(view, "EconTab", () => Get<Border>(view, "EconSection").IsVisible);   // loaded with the brief
        Assert.All(Rows<EconRow>(view, "EconList"), e => Assert.Equal("USD", e.Country));   // "US only" starts checked
        Get<CheckBox>(view, "EconUsdOnly").IsChecked = false;
        var world = Rows<EconRow>(view, "EconList");
        Assert.Contains(world, e => e.Country != "USD");
        Assert.Equal(world.OrderBy(e => e.Time), world);
        Get<CheckBox>(view, "EconHighOnly").IsChecked = true;
        Assert.Equal(world.Where(e => e.Impact == "HIGH"), Rows<EconRow>(view, "EconList"));

        await Tab(view, "EarnTab", () => Status(view).Contains("source: Nasdaq"));
        var days = Get<ItemsControl>(view, "EarnDays").Items.OfType<RadioButton>().ToList();
        Assert.Equal(6, days.Count);
        Assert.All(days, d => Assert.True(((DateTime)d.Tag!).DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday)));
        days[2].IsChecked = true;
        await TestEnv.Until(() => Status(view).Contains($"report {(DateTime)days[2].Tag!:dddd MMM d}"));
        var earnings = Rows<EarningsRow>(view, "EarnList");
        Assert.NotEmpty(earnings);
        Get<ListBox>(view, "EarnList").SelectedItem = earnings[0];
        await TestEnv.Until(() => charts.Count == 1);
        Assert.Equal(earnings[0].Symbol, charts[0]);
    }

    [AvaloniaFact]
    public async Task WatchAndListen_OpensAChannel_AndPlaysAnEpisode()
    {
        var (view, _, _) = await Open();
        await Tab(view, "MediaTab", () => Status(view).Contains("channels live now"));
        var channels = Rows<LiveChannel>(view, "TvList");
        Assert.Contains(channels, c => c.Name == "Sky News" && c.IsLive && c.Badge == "● LIVE");
        Assert.StartsWith($"{channels.Count(c => c.IsLive)} channels live", Status(view));
        Get<ListBox>(view, "TvList").SelectedItem = channels[0];
        await TestEnv.Launched(channels[0].Url);

        var shows = Rows<PodcastShow>(view, "PodList");
        Assert.Equal(3, shows.Count);
        view.UpdateLayout();
        var play = Get<ItemsControl>(view, "PodList").GetVisualDescendants().OfType<Button>().First();
        var episode = (PodcastEpisode)play.DataContext!;
        Assert.Same(shows[0].Episodes[0], episode);
        play.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await TestEnv.Launched(episode.Url);
    }

    [AvaloniaFact]
    public async Task Refresh_ReloadsTheVisibleTab_AndARowOpensItsChart()
    {
        var (view, _, charts) = await Open();
        await Tab(view, "MoversTab", () => Status(view).Contains("source: Yahoo"));
        Get<TextBlock>(view, "StatusText").Text = "";
        view.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == "Refresh").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await TestEnv.Until(() => Status(view).Contains("source: Yahoo"));

        var list = Get<ListBox>(view, "LosersList");
        var row = Rows<MoverRow>(view, "LosersList")[1];
        list.SelectedItem = row;
        await TestEnv.Until(() => charts.Count == 1);
        Assert.Equal(row.Symbol, charts[0]);
        Assert.Null(list.SelectedItem);   // cleared, so the same row opens again
    }
}
