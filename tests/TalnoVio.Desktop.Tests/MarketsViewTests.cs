using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using TalnoVio.Sources;

namespace TalnoVio.Desktop.Tests;

/// <summary>The Markets screen as the main window joins it: SetHost with a simulated account, shown, then ActivateAsync.</summary>
[Collection(nameof(BotHost.EnsureUserConfig))]   // these write the one user appsettings.json
public class MarketsViewTests
{
    /// <summary>A fresh config folder (watchlist SPY, MSFT, BTC/USD; <paramref name="prepare"/> may fill it), the view on its host, shown and activated.</summary>
    static async Task<(MarketsView View, BotHost Host)> OpenAsync(Action<string>? prepare = null)
    {
        Directory.CreateDirectory(BotHost.UserDataDir);   // the chart's saved style, overlays and zoom start fresh
        // The folder is created first because File.Delete does not throw for a missing file, only
        // for a missing directory.
        foreach (var f in new[] { "chart-style.txt", "chart-overlays.txt", "chart-prefs.txt" }) File.Delete(Path.Combine(BotHost.UserDataDir, f));
        var dir = TestEnv.Dir("markets");
        // The host reads this folder's config, but Watch and alerts save to the user
        // appsettings.json.
        new BotConfig { Watchlist = ["SPY", "MSFT", "BTC/USD"] }.Save(Path.Combine(dir, "appsettings.json"));
        prepare?.Invoke(dir);
        var view = new MarketsView();
        var host = BotHost.Create(Path.Combine(dir, "appsettings.json"), false, true);
        view.SetHost(host);
        // A sized window gives the view a real layout. ActivateAsync follows Show, as in the main
        // window.
        new Window { Width = 1500, Height = 950, Content = view }.Show();
        await view.ActivateAsync();
        return (view, host);
    }

    /// <summary>
    /// Polls every 50 ms and returns false on timeout rather than throwing, so callers wrap it in
    /// Assert.True.
    /// </summary>
    static async Task<bool> Until(Func<bool> done, int seconds = 20)
    {
        for (var end = DateTime.Now.AddSeconds(seconds); !done(); await Task.Delay(50))
            if (DateTime.Now > end) return false;
        return true;
    }

    /// <summary>The text of every TextBlock shown under <paramref name="c"/>.</summary>
    static List<string> Texts(Control c)
    {
        // Layout is updated first so that newly bound items have their TextBlocks.
        c.UpdateLayout();
        return c.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text ?? "").ToList();
    }

    /// <summary>The control the layout registered under <paramref name="name"/>.</summary>
    static T N<T>(Control view, string name) where T : Control => view.FindControl<T>(name)!;
    static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    /// <summary>
    /// This takes the first button with exactly that text and throws if there is none.
    /// </summary>
    static Button ButtonOf(Control c, string content) => c.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == content);

    static void Enter(TextBox box, string text)
    {
        box.Text = text;
        box.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
    }

    [AvaloniaFact]
    public async Task Watchlist_SearchEnterChartsTheTicker_AndWatchSavesItInAppsettings()
    {
        var (view, _) = await OpenAsync();
        Assert.Equal(["SPY", "MSFT", "BTC/USD"], N<ListBox>(view, "WatchList").Items.Cast<WatchRow>().Select(r => r.Symbol));
        Assert.Contains("Bitcoin USD", Texts(N<ListBox>(view, "WatchList")));
        view.GetVisualDescendants().OfType<RadioButton>().First(r => r.Tag as string == "Crypto").IsChecked = true;
        Assert.Equal(["BTC/USD"], N<ListBox>(view, "WatchList").Items.Cast<WatchRow>().Select(r => r.Symbol));

        Enter(N<TextBox>(view, "SearchBox"), "intc");
        Assert.True(await Until(() => N<TextBlock>(view, "NameText").Text == "Intel Corporation"));
        Assert.Equal(("INTC", "☆ Watch"), (N<TextBlock>(view, "SymText").Text, N<Button>(view, "StarButton").Content));

        Click(N<Button>(view, "StarButton"));
        Assert.True(await Until(() => N<Button>(view, "StarButton").Content as string == "★ Watching"));
        // Watch puts the symbol first in the saved watchlist.
        Assert.Equal("INTC", BotConfig.Load(BotHost.EnsureUserConfig()).Watchlist[0]);
        // Back to All, since the Crypto filter would hide INTC.
        view.GetVisualDescendants().OfType<RadioButton>().First(r => r.Tag as string == "All").IsChecked = true;
        Assert.True(await Until(() => N<ListBox>(view, "WatchList").Items.Cast<WatchRow>().Any(r => r.Symbol == "INTC")));
        Click(N<Button>(view, "StarButton"));
        Assert.True(await Until(() => N<Button>(view, "StarButton").Content as string == "☆ Watch"));
        Assert.DoesNotContain("INTC", BotConfig.Load(BotHost.EnsureUserConfig()).Watchlist);
    }

    [AvaloniaFact]
    public async Task Chart_RangesChangeThePoints_CandlesWithMovingAverages()
    {
        var (view, _) = await OpenAsync();
        N<RadioButton>(view, "R1M").IsChecked = true;
        Assert.True(await Until(() => N<TextBlock>(view, "ChangeText").Text!.EndsWith("1 month")));
        var month = N<LineChart>(view, "BigChart").Points!.Count;
        N<RadioButton>(view, "R1Y").IsChecked = true;
        Assert.True(await Until(() => N<TextBlock>(view, "ChangeText").Text!.EndsWith("1 year")));
        var year = N<LineChart>(view, "BigChart").Points!.Count;
        Assert.InRange(year, 240, 262);   // daily bars of a year; the month has hourly ones
        Assert.NotEqual(month, year);
        Assert.Contains(" – ", N<TextBlock>(view, "Stat52").Text);

        N<RadioButton>(view, "LineMode").IsChecked = true;
        Assert.False(N<LineChart>(view, "BigChart").Candles || N<TextBlock>(view, "CandleLegend").IsVisible);
        N<RadioButton>(view, "CandleMode").IsChecked = true;
        N<ToggleButton>(view, "MaToggle").IsChecked = true;
        var c = N<LineChart>(view, "BigChart");
        Assert.Equal((true, "candles", true, true), (c.Candles, c.ChartStyle, c.ShowMA, N<TextBlock>(view, "CandleLegend").IsVisible));
        Assert.Equal("candles", File.ReadAllText(Path.Combine(BotHost.UserDataDir, "chart-style.txt")));
        Assert.Equal("ma", File.ReadAllText(Path.Combine(BotHost.UserDataDir, "chart-overlays.txt")));

        // Zoomed in, then a series of only three bars: the chart still draws.
        c.SlotPx = 12;
        c.Points = c.Points!.Take(3).ToList();
        // Rendering to a bitmap runs the draw code, and passing means it did not throw.
        new RenderTargetBitmap(new PixelSize(600, 300)).Render(c);
    }

    [AvaloniaFact]
    public async Task TerminalMode_ShowsKeysStatsAndTheTickersNews()
    {
        var (view, _) = await OpenAsync();
        N<ToggleButton>(view, "TermToggle").IsChecked = true;
        Assert.True(N<Border>(view, "TermBar").IsVisible && N<Border>(view, "TermNews").IsVisible && !N<UniformGrid>(view, "StatsGrid").IsVisible);
        Assert.Equal("SPY US Equity", N<TextBlock>(view, "TermTicker").Text);
        Assert.Equal(8, N<WrapPanel>(view, "TermKeys").Children.Count);
        Assert.Contains("Prev close", Texts(N<ItemsControl>(view, "TermStats")));
        Assert.True(await Until(() => N<ListBox>(view, "TermNewsList").ItemCount > 0));
        var first = N<ListBox>(view, "TermNewsList").Items.Cast<NewsRow>().First();
        Assert.Contains(first.Title, Texts(N<ListBox>(view, "TermNewsList")));
    }

    [AvaloniaFact]
    public async Task WhosBuying_ListsCachedCongressTrades_AndResearchVerdictOpenTheSymbol()
    {
        var (view, _) = await OpenAsync(dir =>
        {
            Directory.CreateDirectory(Path.Combine(dir, "cache", "house"));
            // A cached House trade in the config folder's cache is what the Who's buying list
            // shows.
            File.WriteAllText(Path.Combine(dir, "cache", "house", "t.json"), System.Text.Json.JsonSerializer.Serialize(new List<CongressTrade>
            {
                new("Marisol Vega", "CA12", "Self", "Microsoft Corporation", "MSFT", true, "P", CongressSide.Buy,
                    new DateTime(2025, 3, 5), new DateTime(2025, 3, 20), 1_001, 15_000, "$1,001 - $15,000"),
            }));
        });
        string? research = null, verdict = null;
        view.OpenResearch = s => { research = s; return Task.CompletedTask; };
        view.OpenVerdict = s => { verdict = s; return Task.CompletedTask; };
        await view.SelectAsync("msft");

        Assert.StartsWith("MSFT: 1 Congress trade (1 buys)", N<TextBlock>(view, "WhoSummary").Text);
        var texts = Texts(N<ListBox>(view, "WhoList"));
        // The name carries a "Rep." prefix and the date is written as "Mar 5, 2025".
        Assert.True(new[] { "Rep. Marisol Vega", "BUY", "$1,001 - $15,000", "Mar 5, 2025" }.All(texts.Contains));
        Click(N<Button>(view, "ResearchButton"));
        Click(ButtonOf(view, "🧠 Verdict"));
        // Both buttons pass the current symbol to their delegates.
        Assert.Equal(("MSFT", "MSFT"), (research, verdict));
    }

    [AvaloniaFact]
    public async Task QuickTrade_MarketBuyReachesPositions_AndALimitIsReviewedThenConfirmed()
    {
        var (view, host) = await OpenAsync();
        await view.SelectAsync("BTC/USD");
        Assert.Equal("SIMULATED · PRACTICE", N<TextBlock>(view, "TradeModeText").Text);
        // Review only shows the confirmation. Nothing is sent until Confirm.
        Click(N<Button>(view, "ReviewButton"));
        Assert.Equal("BUY $100.00 of BTC/USD at market on your SIMULATED practice account (no real money)?", N<TextBlock>(view, "ConfirmText").Text);
        Click(N<Button>(view, "ConfirmButton"));
        Assert.True(await Until(() => N<TextBlock>(view, "HoldingText").Text!.StartsWith("You own")));
        Assert.Equal("Order sent. ✔", N<TextBlock>(view, "TradeNote").Text);
        var btc = Assert.Single(await host.Alpaca.GetPositionsAsync());
        // The position may drift from $100 as the price moves, hence ±5.
        Assert.Equal(("BTC/USD", true), (btc.Symbol, btc.MarketValue is > 95m and < 105m));

        N<ComboBox>(view, "OrderTypeBox").SelectedIndex = 1;   // Limit
        Assert.True(N<StackPanel>(view, "LimitPanel").IsVisible && N<NumericUpDown>(view, "LimitBox").Value > 0);
        Click(N<Button>(view, "ReviewButton"));
        Assert.True(N<Border>(view, "ConfirmPanel").IsVisible);
        // A limit order is confirmed in coin quantity, good for the day.
        Assert.Matches(@"^BUY 0\.\d+ BTC/USD · limit \d+(\.\d+)? · day on your SIMULATED", N<TextBlock>(view, "ConfirmText").Text);
        Click(N<Button>(view, "ConfirmButton"));
        Assert.True(await Until(() => N<TextBlock>(view, "TradeNote").Text == "Order sent. ✔"));
        var order = Assert.Single(await host.Alpaca.GetOpenOrdersAsync());
        Assert.Equal(("BTC/USD", "buy", N<NumericUpDown>(view, "LimitBox").Value), (order.Symbol, order.Side, order.LimitPrice));
    }

    [AvaloniaFact]
    public async Task Orders_CancelAnOpenOrder()
    {
        var (view, host) = await OpenAsync();
        // A buy limit at 1,000 stays open unless the price falls to it.
        await host.Alpaca.PlaceOrderAsync(new OrderRequest("BTC/USD", Side.Buy, true, OrderType.Limit, 0.01m, LimitPrice: 1_000m));
        N<RadioButton>(view, "OrdersTab").IsChecked = true;
        Assert.True(await Until(() => N<ListBox>(view, "OrderList").ItemCount == 1));
        Assert.Contains("buy 0.01 BTC/USD · limit limit 1000", Texts(N<ListBox>(view, "OrderList")));
        Assert.False(N<TextBlock>(view, "OrdersEmpty").IsVisible);

        Click(ButtonOf(N<ListBox>(view, "OrderList"), "Cancel"));
        Assert.True(await Until(() => N<ListBox>(view, "OrderList").ItemCount == 0));
        Assert.True(N<TextBlock>(view, "OrdersEmpty").IsVisible);
        Assert.Empty(await host.Alpaca.GetOpenOrdersAsync());
    }

    [AvaloniaFact]
    public async Task Alerts_SetAndRemove_AreSavedInAppsettings()
    {
        var (view, _) = await OpenAsync();
        // The main window reloads its host from the saved config when a screen changes it.
        view.ConfigChanged = () => { view.SetHost(BotHost.Create(BotHost.EnsureUserConfig(), false, true)); return Task.CompletedTask; };
        N<RadioButton>(view, "AlertsTab").IsChecked = true;
        Assert.StartsWith("Get a pop-up when SPY reaches a price.", N<TextBlock>(view, "AlertHint").Text);
        // The target is 10% above the current price, rounded to cents: 500.00 becomes 550.00, so
        // the alert is Above.
        var target = Math.Round(N<NumericUpDown>(view, "AlertPrice").Value!.Value * 1.1m, 2);
        N<NumericUpDown>(view, "AlertPrice").Value = target;
        Click(ButtonOf(view, "Set alert"));
        Assert.True(await Until(() => N<ListBox>(view, "AlertList").ItemCount == 1));
        var saved = Assert.Single(BotConfig.Load(BotHost.EnsureUserConfig()).Alerts);
        Assert.Equal(("SPY", target, true), (saved.Symbol, saved.Price, saved.Above));
        var texts = Texts(N<ListBox>(view, "AlertList"));
        // The list uses the chart's number format.
        Assert.Contains("rises to " + LineChart.FormatValue((double)target), texts);
        Assert.Contains("watching", texts);

        N<ListBox>(view, "AlertList").SelectedIndex = 0;
        Click(ButtonOf(view, "Remove selected alert"));
        Assert.True(await Until(() => N<ListBox>(view, "AlertList").ItemCount == 0));
        Assert.Empty(BotConfig.Load(BotHost.EnsureUserConfig()).Alerts);
    }

    [AvaloniaFact]
    public async Task UnknownTicker_SaysThereIsNoData()
    {
        var (view, _) = await OpenAsync();
        Enter(N<TextBox>(view, "SearchBox"), "qqqzx");
        Assert.True(await Until(() => N<LineChart>(view, "BigChart").Message == "No data for QQQZX."));
        // An unknown ticker clears the header and leaves the chart without points.
        Assert.Equal(("QQQZX", "", "", null), (N<TextBlock>(view, "SymText").Text, N<TextBlock>(view, "PriceText").Text, N<TextBlock>(view, "ChangeText").Text, N<LineChart>(view, "BigChart").Points));
    }
}
