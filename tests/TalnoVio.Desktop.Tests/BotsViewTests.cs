/*
 * Headless Avalonia tests that build a BotsView the way the main window does. OpenAsync writes a
 * temporary config, lets a test seed the host's state, passes the host to SetHost, shows the view
 * in a window and awaits ActivateAsync. ConfigChanged rebuilds the host from the saved user
 * config, so after a Save the view shows what was written, and Saved() reads that same file back
 * for comparison. Small helpers find named controls, raise Click events directly, and read
 * ItemsSource rows or visible TextBlock texts after a layout pass. Loading, backtests, scans and
 * autopilot runs finish asynchronously, so tests wait on their visible results with TestEnv.Until.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using TalnoVio.Strategies;

namespace TalnoVio.Desktop.Tests;

/// <summary>
/// The Bots screen as the main window joins it, behind the licence gate: SetHost with a
/// simulated account, shown, ActivateAsync, and ConfigChanged reloading the host from the saved config.
/// </summary>
[Collection(nameof(BotHost.EnsureUserConfig))]   // the user appsettings.json and autopilot.json, shared with other view tests
public class BotsViewTests : IDisposable
{
    /// <summary>Each test leaves autopilot.json as it found it: absent.</summary>
    public void Dispose() => File.Delete(System.IO.Path.Combine(BotHost.UserDataDir, "autopilot.json"));

    /// <summary>
    /// The watchlist is emptied before edit runs, so only a test that sets one (the scanner test)
    /// loads watchlist data. prepare runs before SetHost, so seeded signals or positions are
    /// present when the view first reads the host.
    /// </summary>
    static async Task<BotsView> OpenAsync(Action<BotConfig>? edit = null, Action<BotHost>? prepare = null)
    {
        var host = BotHost.Create(BotEngineTests.Config(c => { c.Watchlist = []; edit?.Invoke(c); }), false, true);
        prepare?.Invoke(host);
        var view = new BotsView();
        view.SetHost(host);
        // The rebuild uses the user config path, not the temporary one OpenAsync started from, so
        // a saved edit shows up in the lists only through this reload.
        view.ConfigChanged = () => { view.SetHost(BotHost.Create(BotHost.EnsureUserConfig(), false, true)); return Task.CompletedTask; };
        // The view sits in a sized, shown window, so its rows are realized and the visual-tree
        // searches and visibility checks in the helpers can find them.
        new Window { Width = 1500, Height = 950, Content = view }.Show();
        await view.ActivateAsync();
        return view;
    }

    /// <summary>
    /// The null-forgiving operator means a wrong name fails later, with a NullReferenceException at
    /// first use.
    /// </summary>
    static T N<T>(Control view, string name) where T : Control => view.FindControl<T>(name)!;
    /// <summary>
    /// Raises the routed click event directly, so the button's handlers run without pointer input.
    /// </summary>
    static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    static void Click(Control view, string name) => Click(N<Button>(view, name));
    /// <summary>
    /// A list whose ItemsSource is still null reads as empty, which lets Until loops poll before
    /// data arrives.
    /// </summary>
    static List<T> Rows<T>(Control view, string list) => N<ItemsControl>(view, list).ItemsSource?.Cast<T>().ToList() ?? [];

    /// <summary>The texts of the TextBlocks shown under <paramref name="c"/>.</summary>
    static List<string> Texts(Control c)
    {
        // Forces layout so that newly bound items are realized before the descendants are
        // searched.
        c.UpdateLayout();
        return c.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text ?? "").ToList();
    }

    /// <summary>The button with <paramref name="content"/> in the row of list <paramref name="list"/> showing <paramref name="item"/>.</summary>
    static Button ButtonIn(Control view, string list, object item, string content)
    {
        view.UpdateLayout();
        // Matches by DataContext reference, so item must be an object taken from that list's own
        // ItemsSource.
        return N<Control>(view, list).GetVisualDescendants().OfType<Button>().First(b => b.DataContext == item && b.Content as string == content);
    }

    /// <summary>The shown button reading <paramref name="content"/>.</summary>
    static Button ButtonOf(Control view, string content)
    {
        view.UpdateLayout();
        // Several tabs have a button with the same text, such as Save; IsEffectivelyVisible picks
        // the one on the tab that is shown.
        return view.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == content && b.IsEffectivelyVisible);
    }

    static BotConfig Saved() => BotConfig.Load(BotHost.EnsureUserConfig());

    static Condition Cond(Series l, double lp, Op op, double num) => new(new Operand(l, lp), op, Operand.Num(num));

    [AvaloniaFact]
    public async Task MyBots_ListsStates_NewRulesBotSaved_EngineReloads_EmptySymbolRefused()
    {
        var grid = new Strategy { Name = "Old grid", Kind = StrategyKind.Grid, Symbol = "MSFT", GridLow = 1, GridHigh = 2 };
        var rider = new Strategy { Name = "Trend rider", Symbol = "AAPL", Enabled = true, Entry = [Cond(Series.Rsi, 14, Op.Below, 30)] };
        // The position is seeded on the first host only, which is why the rider shows IN TRADE now
        // and ON after the reload.
        var view = await OpenAsync(c => c.Strategies = [grid, rider],
            h => h.State.StrategyPositions[rider.Id] = new StrategyPosition { Symbol = "AAPL", EntryPrice = 100, Usd = 500 });
        Assert.Equal([("Old grid", "OFF"), ("Trend rider", "IN TRADE")], Rows<BotRow>(view, "BotList").Select(r => (r.Name, r.Badge)));
        // Only the rider is enabled, so the count reads 1 of 2.
        Assert.Equal("1 of 2 bots enabled · mode: SIMULATED", N<TextBlock>(view, "StatusText").Text);

        // Editing the grid: its panel, and Set ±15% from the last daily close.
        N<ListBox>(view, "BotList").SelectedIndex = 0;
        Assert.True(N<Control>(view, "GridPanel").IsVisible);
        Assert.Equal("$ PER LEVEL", N<TextBlock>(view, "UsdLabel").Text);
        Click(ButtonOf(view, "Set ±15%"));
        var last = (await History.DailyAsync("MSFT", "1y"))[^1].Close;
        // The button fetches prices, so the test waits. A last close of 400 gives 340.00 low and
        // 460.00 high, each rounded to cents.
        await TestEnv.Until(() => N<NumericUpDown>(view, "GridLowBox").Value == (decimal)Math.Round(last * 0.85, 2));
        Assert.Equal((decimal)Math.Round(last * 1.15, 2), N<NumericUpDown>(view, "GridHighBox").Value);

        Click(ButtonOf(view, "+ New bot"));
        Assert.Equal(("My strategy", "SPY", 0), (N<TextBox>(view, "NameBox").Text, N<TextBox>(view, "SymbolBox").Text, N<ComboBox>(view, "KindBox").SelectedIndex));
        Assert.True(N<Control>(view, "RulesPanel").IsVisible);
        // An empty name is allowed to fall back, but a whitespace-only symbol stops the save with
        // a message and writes nothing.
        N<TextBox>(view, "NameBox").Text = "";
        N<TextBox>(view, "SymbolBox").Text = " ";
        Click(ButtonOf(view, "Save"));
        Assert.Equal("Enter a symbol.", N<TextBlock>(view, "EditorMsg").Text);
        Assert.DoesNotContain(Saved().Strategies, s => s.Name == "My strategy");

        // Lowercase input without a slash is saved as BTC/USD.
        N<TextBox>(view, "SymbolBox").Text = "btcusd";
        N<CheckBox>(view, "EnabledBox").IsChecked = true;
        // The new bot's default condition plus this added one give the two entry texts checked
        // below.
        Click(ButtonOf(view, "+ Buy condition"));
        Click(ButtonOf(view, "Save"));
        // Saving triggers ConfigChanged and its host reload, so the test waits for the message and
        // not only the click.
        await TestEnv.Until(() => N<TextBlock>(view, "EditorMsg").Text!.StartsWith("Saved."), seen: () => N<TextBlock>(view, "EditorMsg").Text ?? "");
        var bot = Assert.Single(Saved().Strategies, s => s.Name == "My strategy");   // an empty name falls back, as the code does
        Assert.Equal(("BTC/USD", StrategyKind.Rules, true), (bot.Symbol, bot.Kind, bot.Enabled));
        Assert.Equal(["RSI 14 < 30", "Price > SMA 50"], bot.Entry.Select(c => c.Text));
        // The reloaded host lists what was saved, each with its state.
        Assert.Equal([("Old grid", "OFF"), ("Trend rider", "ON"), ("My strategy", "ON")], Rows<BotRow>(view, "BotList").Select(r => (r.Name, r.Badge)));
        // The line joins symbol, kind and the per-trade dollars, here $500 because the new bot's
        // amount was left unchanged.
        Assert.Equal("BTC/USD · Rules · $500", Rows<BotRow>(view, "BotList")[2].Line);
        Assert.Equal("2 of 3 bots enabled · mode: SIMULATED", N<TextBlock>(view, "StatusText").Text);
    }

    [AvaloniaFact]
    public async Task Backtest_OneYear_StatsTradesAndEquityAgainstBuyAndHold()
    {
        // Buys after each down day and sells within five bars, with no stop, which yields many
        // trades in a year.
        var dip = new Strategy { Name = "Down-day buyer", Symbol = "AAPL", StopLossPct = 0, MaxHoldBars = 5, Entry = [Cond(Series.ChangePct, 1, Op.Below, 0)] };
        var view = await OpenAsync(c => c.Strategies = [dip]);
        N<ListBox>(view, "BotList").SelectedIndex = 0;
        N<ComboBox>(view, "RangeBox").SelectedIndex = 0;   // 1 year
        Click(ButtonOf(view, "▶ Backtest"));
        // The backtest runs in the background; the editor message is reported if the wait times
        // out.
        await TestEnv.Until(() => Rows<BtTradeRow>(view, "TradeList").Count > 0, seen: () => N<TextBlock>(view, "EditorMsg").Text ?? "");

        var bars = await History.DailyAsync("AAPL", "1y");
        var stats = Texts(N<WrapPanel>(view, "StatsPanel"));
        // The stats panel alternates label and value texts, so even indexes are the labels.
        Assert.Equal(["BOT RETURN", "BUY & HOLD", "EDGE", "TRADES", "WIN RATE", "AVG TRADE", "MAX DRAWDOWN", "TIME IN MARKET"], stats.Where((_, i) => i % 2 == 0));
        // stats[3] is the buy-and-hold value: last close over first close minus one, in percent
        // with a sign; 150 to 180 gives +20.0%.
        Assert.Equal($"{(bars[^1].Close / bars[0].Close - 1) * 100:+0.0;-0.0}%", stats[3]);
        var trades = Rows<BtTradeRow>(view, "TradeList");
        // stats[7] is the trade count; a trade still open at the end is listed with a When ending
        // in "now" and is left out of the count.
        Assert.Equal(stats[7], trades.Count(t => !t.When.EndsWith("now")).ToString());
        Assert.All(trades, t => Assert.Matches(@"^[+-]\d+\.\d%$", t.Pnl));
        Assert.True(trades.Count > 20);
        Assert.StartsWith($"AAPL · {bars[0].Time:MMM d, yyyy} – {bars[^1].Time:MMM d, yyyy} · ", N<TextBlock>(view, "BtNote").Text);
        // The "1y" daily range spans roughly one year of calendar days.
        Assert.InRange((bars[^1].Time - bars[0].Time).TotalDays, 330, 370);

        // Two lines over the same dates: the bot and buy-and-hold, one point per bar.
        var lines = N<Canvas>(view, "EquityCanvas").Children.OfType<Polyline>().ToList();
        Assert.Equal(2, lines.Count);
        // Both lines have one point per daily bar and end at the same X, so they cover the same
        // dates.
        Assert.All(lines, l => Assert.Equal(bars.Count, l.Points.Count));
        Assert.Equal(lines[0].Points[^1].X, lines[1].Points[^1].X);
    }

    [AvaloniaFact]
    public async Task Library_CategoriesUseThisBotFillsTheEditor_CompareAllOnOneSymbol()
    {
        var view = await OpenAsync();
        N<RadioButton>(view, "LibraryTab").IsChecked = true;
        // The library lists every preset when the All chip is selected.
        Assert.Equal(13, Rows<LibRow>(view, "LibList").Count);
        var chips = N<WrapPanel>(view, "LibCats").Children.OfType<RadioButton>().ToList();
        // Chip counts add up to the total: 3 + 3 + 3 + 2 + 2 = 13.
        Assert.Equal(["All (13)", "Trend (3)", "Momentum (3)", "Mean reversion (3)", "DCA (2)", "Basket (2)"], chips.Select(c => c.Content as string));
        chips[1].IsChecked = true;
        Assert.Equal(["Golden cross", "Ride the 50-day", "MACD in an uptrend"], Rows<LibRow>(view, "LibList").Select(r => r.Name));

        // The typed symbol is uppercased when Use this bot copies a preset.
        N<TextBox>(view, "LibSymbolBox").Text = "msft";
        var golden = Rows<LibRow>(view, "LibList")[0];
        // Use this bot switches to the My bots section and adds the copy as a disabled bot at the
        // end of the list.
        Click(ButtonIn(view, "LibList", golden, "Use this bot"));
        Assert.True(N<Control>(view, "MineSection").IsVisible);
        Assert.Equal(("Golden cross", "MSFT", false), (N<TextBox>(view, "NameBox").Text, N<TextBox>(view, "SymbolBox").Text, N<CheckBox>(view, "EnabledBox").IsChecked));
        Assert.Equal(1, N<StackPanel>(view, "EntryRows").Children.Count);
        Assert.Equal(("Golden cross", "OFF"), Rows<BotRow>(view, "BotList").Select(r => (r.Name, r.Badge)).Last());

        N<RadioButton>(view, "LibraryTab").IsChecked = true;
        // Back on All, so Compare all runs every library bot on the one symbol.
        chips[0].IsChecked = true;
        Click(ButtonOf(view, "▶ Compare all"));
        // Comparing backtests many bots, so the wait allows 90 seconds.
        await TestEnv.Until(() => N<TextBlock>(view, "StatusText").Text!.Contains("best risk-adjusted"), 90, () => N<TextBlock>(view, "StatusText").Text ?? "");
        var rows = Rows<LibRow>(view, "LibList");
        var best = N<TextBlock>(view, "StatusText").Text!;
        // The first nine rows are the rules bots; the status names one of them as best.
        Assert.Contains(rows.Take(9), r => best.StartsWith($"MSFT: best risk-adjusted bot = {r.Name} ("));
        // Every rules bot ran on MSFT's five years, so each is measured against the same buy-and-hold.
        var holds = rows.Take(9).Select(r => System.Text.RegularExpressions.Regex.Match(r.Result, @"vs buy & hold ([+-]\d+)%").Groups[1].Value).Distinct();
        Assert.Single(holds, h => h.Length > 0);
        // The two rows after the rules bots are DCA bots, and the rest report against the S&P 500.
        Assert.All(rows.Skip(9).Take(2), r => Assert.StartsWith("DCA profit ", r.Result));
        Assert.All(rows.Skip(11), r => Assert.Contains("vs S&P 500", r.Result));
    }

    [AvaloniaFact]
    public async Task Scanner_SetupsChartAndMakeBot_AutoScanSettingsSaved()
    {
        var view = await OpenAsync(c => c.Watchlist = ["HAL"]);
        string? opened = null;
        // Replaces the chart callback so the test can see which symbol the Chart button asks to
        // open.
        view.OpenSymbol = s => { opened = s; return Task.CompletedTask; };
        N<RadioButton>(view, "ScanTab").IsChecked = true;
        Click(view, "ScanMarketButton");
        // A market scan covers many symbols, so the wait allows 240 seconds.
        await TestEnv.Until(() => N<ItemsControl>(view, "ScanList").ItemsSource is not null, 240, () => N<TextBlock>(view, "StatusText").Text ?? "");
        var rows = Rows<ScanRow>(view, "ScanList");
        Assert.NotEmpty(rows);
        Assert.Matches(@"^\d+ setups across 134 symbols · ", N<TextBlock>(view, "StatusText").Text);
        Assert.StartsWith($"{rows.Count} setups", N<TextBlock>(view, "StatusText").Text);
        // Scores are shown as text, so they are parsed to check descending order.
        Assert.True(rows.Zip(rows.Skip(1)).All(p => double.Parse(p.First.Score) >= double.Parse(p.Second.Score)));
        Assert.All(rows, r => Assert.Contains(r.Setup, Presets.All().Select(p => p.Name)));

        var top = rows.First(r => r.Symbol != "SPY");   // not the presets' own symbol
        Click(ButtonIn(view, "ScanList", top, "Chart"));
        await TestEnv.Until(() => opened == top.Symbol);
        // Make bot fills the editor with the setup named after the row and also runs its backtest,
        // whose win rate appears in the stats.
        Click(ButtonIn(view, "ScanList", top, "Make bot"));
        Assert.True(N<Control>(view, "MineSection").IsVisible);
        Assert.Equal($"{top.Setup} · {top.Symbol}", N<TextBox>(view, "NameBox").Text);
        Assert.Equal(top.Symbol, N<TextBox>(view, "SymbolBox").Text);
        Assert.Equal(($"{top.Setup} · {top.Symbol}", "OFF"), Rows<BotRow>(view, "BotList").Select(r => (r.Name, r.Badge)).Last());
        Assert.Contains(top.Win, Texts(N<WrapPanel>(view, "StatsPanel")));
        Assert.StartsWith($"{top.Symbol} · ", N<TextBlock>(view, "BtNote").Text);   // the scan's backtest names the row's symbol

        N<RadioButton>(view, "ScanTab").IsChecked = true;
        N<CheckBox>(view, "AutoScanBox").IsChecked = true;
        N<NumericUpDown>(view, "ScanHoursBox").Value = 6;
        N<NumericUpDown>(view, "ScanMinBox").Value = 4.5m;
        N<CheckBox>(view, "AutoTradeBox").IsChecked = true;
        N<NumericUpDown>(view, "ScanUsdBox").Value = 250;
        N<NumericUpDown>(view, "ScanMaxBox").Value = 3;
        Click(ButtonOf(view, "Save"));
        // The message names the account mode, so turning on auto-trade here reads as simulated
        // trading.
        Assert.Equal("Saved · auto-trading setups in SIMULATED mode", N<TextBlock>(view, "ScanSaveMsg").Text);
        var sc = Saved().Scanner;
        Assert.Equal((true, 6, 4.5, true, 250m, 3), (sc.AutoScan, sc.EveryHours, sc.MinScore, sc.AutoTrade, sc.UsdPerTrade, sc.MaxOpenScanTrades));
        Assert.Equal(6, N<NumericUpDown>(view, "ScanHoursBox").Value);   // the reloaded host shows them
    }

    [AvaloniaFact]
    public async Task CopyTraders_TopForty_FollowOne_CopyToggled_FillsShown_Unfollow()
    {
        const string btc = "0x5b5d51203a0f9079f8aeb098a6523a13f298c060";
        var view = await OpenAsync();
        N<RadioButton>(view, "TraderTab").IsChecked = true;
        await TestEnv.Until(() => Rows<HlLeaderRow>(view, "LeaderList").Count > 0);
        var leaders = Rows<HlLeaderRow>(view, "LeaderList");
        // The leaderboard shows forty entries, without accounts as small as the one checked below.
        Assert.Equal(40, leaders.Count);
        var leader = Assert.Single(leaders, l => l.Name == "BTC Momentum");
        Assert.Equal("30d $610K (+17%) · acct $4.2M", leader.Line);
        Assert.DoesNotContain(leaders, l => l.Address == "0x1f3e5a7c9b2d4f6e8a0c1b3d5f7e9a2c4b6d8f0e");   // a $41k account

        N<TextBox>(view, "TraderAddress").Text = "0x123";
        // The free-standing Follow button is the one whose DataContext is not a leader row.
        Click(view.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == "Follow" && b.DataContext is not HlLeaderRow));
        await TestEnv.Until(() => N<TextBlock>(view, "TraderMsg").Text!.StartsWith("That's not a valid address"));

        Click(ButtonIn(view, "LeaderList", leader, "Follow"));
        // Following loads the trader's fills asynchronously; the title shows the first eight
        // characters of the address.
        await TestEnv.Until(() => N<TextBlock>(view, "TraderTitle").Text == "0x5b5d51" && Rows<HlFillRow>(view, "FillList").Count > 0,
            seen: () => N<TextBlock>(view, "TraderTitle").Text ?? "");
        var followed = Assert.Single(Rows<FollowedRow>(view, "FollowedList"));
        // Short joins the first eight and last six characters of the address; a new follow starts
        // with Copy off and Alerts on.
        Assert.Equal(("0x5b5d51", btc, "0x5b5d51…98c060", false, true), (followed.Name, followed.Address, followed.Short, followed.Copy, followed.Alerts));
        var stats = Texts(N<WrapPanel>(view, "TraderStats"));
        Assert.Equal(["ACCOUNT", "$4.2M"], stats.Take(2));
        Assert.Equal(["OPEN POSITIONS", "2"], stats.TakeLast(2));
        Assert.Equal([("BTC", "LONG"), ("ETH", "SHORT")], Rows<HlPosRow>(view, "PosList").Select(p => (p.Coin, p.Side)));
        var fills = Rows<HlFillRow>(view, "FillList");
        Assert.Contains(fills, f => (f.Coin, f.Dir, f.Pnl) == ("SOL", "Close Long", "+$22K"));
        Assert.Single(fills, f => (f.Coin, f.Dir) == ("ETH", "Open Short"));

        view.UpdateLayout();
        // The Copy check box lives in the followed row's template; its change is saved
        // asynchronously, hence the wait that follows.
        N<ListBox>(view, "FollowedList").GetVisualDescendants().OfType<CheckBox>().First(c => c.Content as string == "Copy").IsChecked = true;
        await TestEnv.Until(() => Saved().CopyTraders.Traders.Single().Copy);
        // Turning Copy on leaves Alerts as it was.
        Assert.True(Saved().CopyTraders.Traders.Single().Alerts);

        Click(ButtonIn(view, "FollowedList", followed, "Unfollow"));
        await TestEnv.Until(() => Rows<FollowedRow>(view, "FollowedList").Count == 0);
        Assert.Empty(Saved().CopyTraders.Traders);
    }

    [AvaloniaFact]
    public async Task Autopilot_SettingsSavedToAutopilotJsonAndReadBack_Resume()
    {
        // Seeds a paused state, whose reason the view shows behind a stop sign.
        Autopilot.Save(new AutopilotState { Paused = true, PauseReason = "Lost $800, 15% of the $5,000 budget: paused until you resume.", RealizedPnl = -800 });
        var view = await OpenAsync();
        N<RadioButton>(view, "PilotTab").IsChecked = true;
        await TestEnv.Until(() => N<TextBlock>(view, "PilotStateText").Text?.Length > 0);
        Assert.Equal("⛔ Lost $800, 15% of the $5,000 budget: paused until you resume.", N<TextBlock>(view, "PilotStateText").Text);
        Click(view, "PilotResumeButton");
        await TestEnv.Until(() => !N<Button>(view, "PilotResumeButton").IsVisible);
        // Resume clears the pause and resets the realized loss to zero.
        Assert.Equal((false, 0m), (Autopilot.Load().Paused, Autopilot.Load().RealizedPnl));
        Assert.Equal("OFF · turn it on and Save, or press Run now to try one review.", N<TextBlock>(view, "PilotStateText").Text);

        N<CheckBox>(view, "PilotOnBox").IsChecked = true;
        // Mode index 1 saves AutoExecute = false, which the reloaded view describes as suggesting.
        N<ComboBox>(view, "PilotModeBox").SelectedIndex = 1;
        N<NumericUpDown>(view, "PilotBudgetBox").Value = 8000;
        N<NumericUpDown>(view, "PilotPerTradeBox").Value = 9000;   // more than the budget
        N<NumericUpDown>(view, "PilotTradesBox").Value = 3;
        // The loose time text is saved as 09:05.
        N<TextBox>(view, "PilotTimeBox").Text = "9:5";
        N<NumericUpDown>(view, "PilotStopBox").Value = 7;
        N<NumericUpDown>(view, "PilotKillBox").Value = 12;
        // Style index 2 saves as Aggressive.
        N<ComboBox>(view, "PilotStyleBox").SelectedIndex = 2;
        N<CheckBox>(view, "PilotCryptoBox").IsChecked = false;
        N<CheckBox>(view, "PilotFxBox").IsChecked = false;
        N<NumericUpDown>(view, "PilotFxRiskBox").Value = 0.5m;
        Click(ButtonOf(view, "Save"));
        Assert.Equal("Autopilot is ON. It reviews the market every day at 09:05 while THRONE is open.", N<TextBlock>(view, "PilotMsg").Text);
        var p = Autopilot.Load().Settings;
        // The per-trade cap of 9000 comes back as 8000, capped at the budget; stocks stay allowed
        // while crypto and forex are off.
        Assert.Equal((true, false, 8000m, 8000m, 3, "09:05", 7.0, 12.0, "Aggressive", true, false, false, 0.5),
            (p.Enabled, p.AutoExecute, p.Budget, p.MaxPerTrade, p.MaxTradesPerDay, p.RunAt, p.StopLossPct, p.KillSwitchPct, p.Style, p.AllowStocks, p.AllowCrypto, p.AllowForex, p.FxRiskPct));

        // A second view reads autopilot.json back and fills its controls from it.
        var again = await OpenAsync();
        N<RadioButton>(again, "PilotTab").IsChecked = true;
        await TestEnv.Until(() => N<TextBlock>(again, "PilotStateText").Text?.Length > 0);
        Assert.StartsWith("ON · suggesting daily at 09:05 in SIMULATED mode · ", N<TextBlock>(again, "PilotStateText").Text);
        // NumericUpDown values are decimals, so the trade count compares as 3m.
        Assert.Equal((true, 1, 8000m, 8000m, 3m, "09:05", 2, false, 0.5m),
            (N<CheckBox>(again, "PilotOnBox").IsChecked, N<ComboBox>(again, "PilotModeBox").SelectedIndex, N<NumericUpDown>(again, "PilotBudgetBox").Value,
             N<NumericUpDown>(again, "PilotPerTradeBox").Value, N<NumericUpDown>(again, "PilotTradesBox").Value, N<TextBox>(again, "PilotTimeBox").Text,
             N<ComboBox>(again, "PilotStyleBox").SelectedIndex, N<CheckBox>(again, "PilotFxBox").IsChecked, N<NumericUpDown>(again, "PilotFxRiskBox").Value));
    }

    /// <summary>
    /// Dated now so it counts as a fresh signal in each run; shared by the runs of the next test.
    /// </summary>
    static readonly Signal Whale = new() { Id = "w1", Source = "CryptoWhale", Actor = "whale", Symbol = "ETH/USD", Side = Side.Buy, Asset = AssetClass.Crypto, Score = 4.5, EventDate = DateTime.UtcNow };

    static async Task RunNow(BotsView view)
    {
        Click(view, "PilotRunButton");
        // A run can take up to 120 seconds; the current message is reported if it never reads
        // Done.
        await TestEnv.Until(() => N<TextBlock>(view, "PilotMsg").Text == "Done.", 120, () => N<TextBlock>(view, "PilotMsg").Text ?? "");
    }

    [AvaloniaFact]
    public async Task Autopilot_RunNow_RulesTradeTheSimulatedAccount_AiInApprovalModeLeavesThemPending()
    {
        // Stocks and forex are off, so the whale's crypto signal is the only candidate and one
        // action is expected.
        Autopilot.Save(new AutopilotState { Settings = { AllowStocks = false, AllowForex = false } });
        var view = await OpenAsync(prepare: h => h.State.AddSignals([Whale]));
        N<RadioButton>(view, "PilotTab").IsChecked = true;
        await RunNow(view);
        Assert.Matches(@"^Today's plan · .+ · Rules \(add an Anthropic key for AI\)$", N<TextBlock>(view, "PilotRunTitle").Text);
        var buy = Assert.Single(Rows<PilotActionRow>(view, "PilotActions"));
        Assert.Equal(("BUY", "ETH/USD", "$1,000", "smart-money signals stacking", "done"), (buy.Action, buy.Symbol, buy.Usd, buy.Reason, buy.Result));
        await TestEnv.Until(() => Rows<PilotHoldRow>(view, "PilotHoldings").Count > 0);
        Assert.Equal(["ETH/USD"], Rows<PilotHoldRow>(view, "PilotHoldings").Select(h => h.Symbol));

        // AutoExecute off puts the AI run in approval mode, so its buy stays pending.
        Autopilot.Save(new AutopilotState { Settings = { AllowStocks = false, AllowForex = false, AutoExecute = false } });
        var ai = BotHost.Create(BotEngineTests.Config(c => { c.Watchlist = []; c.Ai.AnthropicApiKey = "sk-test"; }), false, true);
        ai.State.AddSignals([Whale]);
        // The same view switches to a host with a key, so the next run uses the AI engine.
        view.SetHost(ai);
        await RunNow(view);
        Assert.Matches(@"^Today's plan · .+ · Claude$", N<TextBlock>(view, "PilotRunTitle").Text);
        Assert.StartsWith("The brief's strongest names are ETH/USD;", N<TextBlock>(view, "PilotView").Text);
        var idea = Assert.Single(Rows<PilotActionRow>(view, "PilotActions"));
        Assert.Equal(("BUY", "ETH/USD", "$1,000", "waiting for your approval"), (idea.Action, idea.Symbol, idea.Usd, idea.Result));
        Assert.True(N<Button>(view, "PilotApproveButton").IsVisible);
        Assert.NotEmpty(Rows<PilotSourceRow>(view, "PilotSources"));
        await TestEnv.Until(() => N<TextBlock>(view, "PilotHoldTitle").Text!.StartsWith("AUTOPILOT HOLDINGS · 0 · "));
        // Nothing was bought on the AI host's account while the plan waits for approval.
        Assert.Empty(await ai.Alpaca.GetPositionsAsync());
    }

    [AvaloniaFact]
    public async Task Autopilot_ApprovePendingPlan_HistoryDetailsSourcesAndHoldings()
    {
        // Both saved plans hold one pending buy of $750, so approving today's plan should give
        // exactly one holding of that size.
        AutopilotRun Plan(DateTime time, string summary) => new()
        {
            Time = time, Engine = "Claude", MarketView = "ETH leads the brief.", Summary = summary, Sources = ["https://www.coindesk.com/markets/eth"],
            Actions = [new AiAction { Action = "buy", Symbol = "ETH/USD", Usd = 750, Reason = "smart-money score 4.5", Confidence = 6, Result = "waiting for your approval" }],
        };
        Autopilot.Save(new AutopilotState { Runs = [Plan(DateTime.Now.AddDays(-1), "Yesterday's idea."), Plan(DateTime.Now, "Buying ETH/USD.")] });
        var view = await OpenAsync();
        N<RadioButton>(view, "PilotTab").IsChecked = true;
        await TestEnv.Until(() => Rows<PilotRunRow>(view, "PilotHistory").Count == 2);
        // History lists the newest plan first; Index is its position in Runs, 1 for today's.
        Assert.Equal([(1, "0 trade(s) · Buying ETH/USD."), (0, "0 trade(s) · Yesterday's idea.")], Rows<PilotRunRow>(view, "PilotHistory").Select(r => (r.Index, r.Line)));
        Assert.StartsWith("Today's plan · ", N<TextBlock>(view, "PilotRunTitle").Text);
        Assert.True(N<Button>(view, "PilotApproveButton").IsVisible);

        // An older plan shows its details but cannot be approved from here.
        N<ListBox>(view, "PilotHistory").SelectedIndex = 1;
        Assert.StartsWith("Plan · ", N<TextBlock>(view, "PilotRunTitle").Text);
        Assert.Equal("Yesterday's idea.", N<TextBlock>(view, "PilotSummary").Text);
        Assert.False(N<Button>(view, "PilotApproveButton").IsVisible);
        N<ListBox>(view, "PilotHistory").SelectedIndex = 0;
        Assert.Equal("ETH leads the brief.", N<TextBlock>(view, "PilotView").Text);
        // The source button is labelled with the site name; TestEnv.Launched checks the full link
        // was opened.
        Click(ButtonIn(view, "PilotSources", Rows<PilotSourceRow>(view, "PilotSources").Single(), "coindesk.com"));
        await TestEnv.Launched("https://www.coindesk.com/markets/eth");

        // Approving runs the pending buy; the wait reports the action's result if no holding
        // appears.
        Click(view, "PilotApproveButton");
        await TestEnv.Until(() => Rows<PilotHoldRow>(view, "PilotHoldings").Count > 0, seen: () => Rows<PilotActionRow>(view, "PilotActions").Single().Result);
        Assert.Equal("done", Rows<PilotActionRow>(view, "PilotActions").Single().Result);
        Assert.False(N<Button>(view, "PilotApproveButton").IsVisible);
        Assert.Equal("1 trade(s) · Buying ETH/USD.", Rows<PilotRunRow>(view, "PilotHistory")[0].Line);
        var held = Assert.Single(Rows<PilotHoldRow>(view, "PilotHoldings"));
        Assert.Equal("ETH/USD", held.Symbol);
        Assert.StartsWith("$750 since ", held.Line);
        Assert.Matches(@"^[+-]\$[\d,]+ \([+-]\d+\.\d%\)$", held.Pnl);
        Assert.StartsWith("AUTOPILOT HOLDINGS · 1 · TOTAL P/L ", N<TextBlock>(view, "PilotHoldTitle").Text);
        var s = Autopilot.Load();
        // Runs keeps the save order, so index 1 is today's approved plan and index 0 the untouched
        // older one.
        Assert.True(s.Runs[1].Approved);
        Assert.False(s.Runs[0].Approved);
        // Holdings are keyed by the symbol without its slash.
        Assert.Equal(750m, s.Holdings["ETHUSD"].Usd);
    }
}
