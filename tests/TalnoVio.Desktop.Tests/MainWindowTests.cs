/*
 * Tests the real MainWindow against the one user appsettings.json. Open overwrites that file with
 * a test config, builds and shows the window, then polls until the mode and equity texts show that
 * the host has loaded. Each test then acts as a user would, with button clicks, Ctrl chords raised
 * on the window, deep links and settings edits. Results are read from named controls, the log list
 * and files in the user data directory. The collection attribute keeps these tests from running in
 * parallel with others that use that config file.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace TalnoVio.Desktop.Tests;

/// <summary>The real main window, its host loaded from the user's appsettings.json as at start: the dashboard, the
/// start, deep links, sections, the licence gate, bell, palette, privacy, tape and settings.</summary>
[Collection(nameof(BotHost.EnsureUserConfig))]   // the window reads and writes the one user appsettings.json
public class MainWindowTests
{
    /// <summary>
    /// The ! assumes the named control exists; a renamed control fails as a NullReferenceException
    /// at its first use.
    /// </summary>
    static T N<T>(Control c, string name) where T : Control => c.FindControl<T>(name)!;
    static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    /// <summary>
    /// Raises KeyDown on the given control with Ctrl held by default; plain keys such as F5 and
    /// Enter pass KeyModifiers.None.
    /// </summary>
    static void Keys(Control w, Key key, KeyModifiers mods = KeyModifiers.Control) =>
        w.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = key, KeyModifiers = mods });
    static string Text(Control w, string name) => N<TextBlock>(w, name).Text ?? "";
    /// <summary>
    /// Returns the log entries in display order, so Last and Contains see what the user sees.
    /// </summary>
    static List<string> Log(Window w) => N<ItemsControl>(w, "LogList").Items.Cast<LogLine>().Select(l => l.Text).ToList();
    static bool Checked(Control w, string tab) => N<RadioButton>(w, tab).IsChecked == true;

    /// <summary>A fresh user config (edited), then the window as DesktopStartup makes it, shown and loaded.</summary>
    static async Task<MainWindow> Open(Action<BotConfig>? edit = null)
    {
        // The user config is overwritten on every open, so one test's edits never carry over to
        // the next.
        File.Copy(BotEngineTests.Config(edit ?? (_ => { })), BotHost.EnsureUserConfig(), true);
        var w = new MainWindow();
        w.Show();
        // The wait ends once the mode reads SIMULATED and equity shows a dollar amount, both of
        // which come from the loaded host.
        await TestEnv.Until(() => Text(w, "ModeText") == "SIMULATED" && Text(w, "EquityText").StartsWith('$'), 30, () => Text(w, "ModeText"));
        return w;
    }

    /// <summary>
    /// Enables crypto, marks one listed whale wallet for copying, and looks back 24 hours for moves
    /// of at least $10,000.
    /// </summary>
    static void Whales(BotConfig c)
    {
        c.Crypto.Enabled = true;
        c.Crypto.WhaleWallets.Single(x => x.Address == BotEngineTests.Vitalik).Copy = true;
        c.Crypto.LookbackHours = 24;
        c.Crypto.MinUsd = 10_000;
        c.Risk.MinScoreToTrade = 1_000;   // the signal stays BUILDING
    }

    [AvaloniaFact]
    public async Task StartRunsCyclesUntilStop()
    {
        var w = await Open();
        var start = N<Button>(w, "StartButton");
        Click(start);
        // The next-check text appears only after a cycle finishes, so it shows that the loop
        // really ran.
        await TestEnv.Until(() => Text(w, "NextScanText").StartsWith("Next check in"), 30, () => Text(w, "NextScanText"));   // a cycle ran
        Assert.Contains("Bot started (SIMULATED).", Log(w));
        // While the bot runs, the start button doubles as the stop button.
        Assert.Equal(("Running", "■  Stop bot"), (Text(w, "StatusText"), start.Content as string));
        Click(start);
        // Looks at the last log line that starts with "Bot ", so other output between start and
        // stop does not matter.
        await TestEnv.Until(() => Text(w, "StatusText") == "Stopped" && Log(w).Last(l => l.StartsWith("Bot ")) == "Bot stopped.", 10);
        Assert.Equal("▶  Start bot", start.Content);
    }

    [AvaloniaFact]
    public async Task AccountFiguresComeFromTheSimulatedAccount()
    {
        var w = await Open(c => c.Risk.MaxOpenPositions = 7);
        // A second host on the same config reads the same simulated account, which gives the
        // expected equity and cash.
        var account = await BotHost.Create(BotHost.EnsureUserConfig(), false, true).Alpaca.GetAccountAsync();
        Assert.Equal(($"${account.Equity:N2}", $"${account.Cash:N2}"), (Text(w, "EquityText"), Text(w, "CashText")));
        Assert.Equal("of 7 max", Text(w, "PositionsCountSub"));
        Assert.Contains("SIMULATED $100k", N<TextBlock>(w, "BannerText").Text);
        await TestEnv.Until(() => Text(w, "MarketClockText").StartsWith("Market "), 5);   // the clock's first tick
        // A source that is not enabled still appears as a chip, with " — off" after its name.
        Assert.Contains(N<ItemsControl>(w, "SourceChips").Items.Cast<SourceChip>(), c => c.Name == "Insiders (SEC) — off");
    }

    [AvaloniaFact]
    public async Task J4_AScanListsTheSignal_AClickChartsIt_AndBackReturnsToThePortfolio()
    {
        var w = await Open(Whales);
        Click(N<Button>(w, "ScanButton"));
        // The lists repaint on the next refresh (the live timer's, or F5's).
        await TestEnv.Until(() => { Keys(w, Key.F5, KeyModifiers.None); return N<ListBox>(w, "SignalsList").ItemCount > 0; }, 60);
        var signal = N<ListBox>(w, "SignalsList").Items.Cast<SignalRow>().Single();
        Assert.Equal(("BUILDING", true), (signal.Status, signal.IsCrypto));
        Assert.StartsWith("CryptoWhale", signal.Who);
        Assert.False(N<TextBlock>(w, "NoSignalsText").IsVisible);

        // A week of bars, whatever the hour (just after midnight "1D" has only a few).
        N<Grid>(w, "BotView").GetLogicalDescendants().OfType<RadioButton>().Single(r => r.Tag as string == "1W").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        N<ListBox>(w, "SignalsList").SelectedItem = signal;
        // Selecting the signal charts it: the title becomes its symbol and the back button
        // appears.
        await TestEnv.Until(() => Text(w, "ChartTitle") == signal.Symbol && N<Button>(w, "BackButton").IsVisible, 20);
        await TestEnv.Until(() => N<LineChart>(w, "Chart").Points?.Count > 2, 30, () => N<LineChart>(w, "Chart").Message);
        Click(N<Button>(w, "BackButton"));
        await TestEnv.Until(() => Text(w, "ChartTitle") == "Portfolio", 20);
        // Going back also clears the signal selection.
        Assert.Null(N<ListBox>(w, "SignalsList").SelectedItem);
    }

    [AvaloniaFact]
    public async Task RiskTab_BetaCrashExposureAndHarvest()
    {
        var cfg = BotEngineTests.Config(_ => { });
        File.Copy(cfg, BotHost.EnsureUserConfig(), true);
        var alpaca = BotHost.Create(BotHost.EnsureUserConfig(), false, true).Alpaca;
        // Buys $2,000 of a crypto pair before the window opens, so the risk tab has a crypto
        // exposure to report.
        await alpaca.PlaceOrderAsync(new OrderRequest("BTC/USD", Side.Buy, true, OrderType.Market, Notional: 2_000m));
        var w = await Open();
        N<RadioButton>(w, "RiskTab").IsChecked = true;
        // The stat panels fill asynchronously; more than five children means the figures have
        // arrived.
        await TestEnv.Until(() => N<WrapPanel>(w, "RiskStats").Children.Count > 5, 30, () => Text(w, "RiskNote"));
        var stats = N<WrapPanel>(w, "RiskStats").Children.OfType<StackPanel>().Select(p => ((TextBlock)p.Children[0]).Text).ToList();
        Assert.Contains("BETA", stats);
        Assert.Contains("IF S&P −10%", stats);
        Assert.Contains("CRYPTO", stats);
        var exposure = N<ItemsControl>(w, "ExposureList").Items.Cast<MainWindow.ExposureRow>().ToList();
        // Cash must be the last exposure row, and the widest bar must be scaled to 100.
        Assert.Equal("Cash", exposure[^1].Label);
        Assert.Contains(exposure, e => e.Label == "Crypto" && e.Members.StartsWith('$') && e.Pct.EndsWith('%'));
        Assert.Equal(100, exposure.Max(e => e.Width));
        // The risk tab hides the positions panel.
        Assert.False(N<Control>(w, "PositionsPanel").IsVisible);
    }

    [AvaloniaFact]
    public async Task J115_DesktopStartup_ShowsTheWindow_AtItsLink_AndASecondLaunchsLinkNavigates()
    {
        File.Copy(BotEngineTests.Config(_ => { }), BotHost.EnsureUserConfig(), true);
        // This process must hold the single-instance claim so the later Send reaches it; the
        // finally block releases the claim for other tests.
        Assert.True(SingleInstance.TryClaim());
        try
        {
            var life = new ClassicDesktopStyleApplicationLifetime();
            SplashWindow? splash = null;
            bool? drawn = null;   // whether the splash had drawn a frame when the main window was built
            // Hooks title changes on every window: a splash is remembered, and when the main
            // window's title is set the flag records whether the splash had rendered a frame.
            using var built = Window.TitleProperty.Changed.AddClassHandler<Window>((w, _) =>
            {
                if (w is SplashWindow s) splash = s;
                // The ??= keeps only the first answer, even if the main window's title changes
                // again later.
                if (w is MainWindow) drawn ??= splash?.GetLastRenderedFrame() != null;
            });
            // The static link is read by Run, and the finally block resets it so it cannot affect
            // other tests.
            DesktopStartup.StartupLink = "throne://tab/terminal";
            DesktopStartup.Run(life);
            await TestEnv.Until(() => life.MainWindow is MainWindow, 30);
            Assert.True(drawn);
            var w = (MainWindow)life.MainWindow!;
            await TestEnv.Until(() => w.IsVisible && Checked(w, "TerminalTab") && N<TerminalView>(w, "Terminal").IsVisible, 30);
            // Sends from a thread-pool thread, off the UI thread, so the window has to handle the
            // link as it would from another process.
            await Task.Run(() => SingleInstance.Send("throne://tab/industries"));   // what a second launch does
            await TestEnv.Until(() => Checked(w, "IndustriesTab") && N<IndustriesView>(w, "Industries").IsVisible, 10);
        }
        finally { DesktopStartup.StartupLink = null; SingleInstance.Release(); }
    }

    [AvaloniaFact]
    public async Task DeepLinks_OpenASymbolsChart_AndATab()
    {
        var w = await Open();
        w.NavigateTo("throne://symbol/nvda");
        await TestEnv.Until(() => Checked(w, "MarketsTab") && N<MarketsView>(w, "Markets").CurrentSymbol == "NVDA", 20);
        w.NavigateTo("throne://tab/forex");
        Assert.True(Checked(w, "ForexTab") && N<ForexView>(w, "ForexPanel").IsVisible && !N<MarketsView>(w, "Markets").IsVisible);
        // An unknown tab name falls back to the dashboard.
        w.NavigateTo("throne://tab/no-such-tab");
        Assert.True(Checked(w, "DashboardTab") && N<Grid>(w, "BotView").IsVisible);
    }

    [AvaloniaFact]
    public async Task CtrlNumberSwitchesSections_AndReopensTheirLastPage()
    {
        var w = await Open();
        var group = N<StackPanel>(w, "GroupBar").Children.OfType<RadioButton>().ToList();
        // Ctrl with a digit picks a section by its position in this bar of eight.
        Assert.Equal(8, group.Count);
        Keys(w, Key.D2);
        Assert.True(Checked(w, "TerminalTab"));   // a section not visited opens on its first page
        // Only the chosen section's pages are visible in the tab bar.
        Assert.Equal(["TerminalTab", "MarketsTab", "ForexTab", "IndustriesTab", "PredictTab"],
            N<StackPanel>(w, "TabBar").Children.OfType<RadioButton>().Where(t => t.IsVisible).Select(t => t.Name));
        N<RadioButton>(w, "PredictTab").IsChecked = true;
        Keys(w, Key.D1);
        Assert.True(Checked(w, "DashboardTab"));
        Keys(w, Key.D2);
        // Coming back to a section reopens the page last checked there, not its first page.
        Assert.True(Checked(w, "PredictTab"));
        Assert.True(group[1].IsChecked);
    }

    [AvaloniaFact]
    public async Task J119_AProTabShowsTheGate_ABadKeyIsRefused_AndRemovingKeepsItLocked()
    {
        var w = await Open();
        N<RadioButton>(w, "ResearchTab").IsChecked = true;
        var gate = N<LicenseView>(w, "LicenseGate");
        Assert.True(gate.IsVisible && !N<ResearchView>(w, "Research").IsVisible);
        Assert.Equal("Research is a PRO feature. Enter a license key to unlock it.", Text(gate, "SubText"));
        // A well-formed key that does not validate must be refused and leave the badge at FREE.
        N<TextBox>(gate, "KeyBox").Text = "THR1.eyJ0aWVyIjoicHJvIn0.AAAA";
        Click(gate.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == "Activate"));
        Assert.StartsWith("Invalid key", Text(gate, "Msg"));
        Assert.Equal("FREE", N<Button>(w, "LicenseBadge").Content);

        // Removing the license keeps the gate up and the PRO page hidden while the same tab stays
        // selected.
        Click(N<Button>(gate, "DeactivateButton"));
        await TestEnv.Until(() => Text(gate, "Msg") == "License removed from this PC.", 5);
        Assert.True(gate.IsVisible && !N<ResearchView>(w, "Research").IsVisible && Checked(w, "ResearchTab"));
        N<RadioButton>(w, "TarotTab").IsChecked = true;   // a free tab drops the gate
        Assert.True(!gate.IsVisible && N<TarotView>(w, "TarotPanel").IsVisible);
    }

    [AvaloniaFact]
    public async Task About_ShowsTheModeOfTheLoadedHost()
    {
        var w = await Open();
        // Ctrl+K opens the command palette.
        Keys(w, Key.K);
        N<TextBox>(N<CommandPalette>(w, "Palette"), "QueryBox").Text = "about";
        await TestEnv.Until(() => N<ListBox>(N<CommandPalette>(w, "Palette"), "Results").ItemCount == 1, 5);
        // Enter raised on the palette runs its single result.
        Keys(N<CommandPalette>(w, "Palette"), Key.Enter, KeyModifiers.None);
        await TestEnv.Until(() => w.OwnedWindows.OfType<AboutWindow>().Any(), 10);
        var about = w.OwnedWindows.OfType<AboutWindow>().Single();
        Assert.Equal(("SIMULATED", "v" + AppInfo.Version), (Text(about, "ModeText"), Text(about, "VersionText")));
        about.Close();
    }

    [AvaloniaFact]
    public async Task J123_TheBellListsANewAlert_MarksItRead_AndSavesItsSettings()
    {
        var w = await Open();
        // Logging a trade must raise an alert whose body contains the logged text.
        TalnoVio.Log.Trade("BUY 0.5 ZETA/USD bell test @ $12.00");
        // Takes the lock on Alerts.Items around the read.
        bool raised() { lock (Alerts.Items) return Alerts.Items.Any(i => i.Body.Contains("ZETA/USD bell test")); }
        await TestEnv.Until(() => raised() && N<Border>(w, "BellBadge").IsVisible, 10);
        var bell = N<Button>(w, "BellButton");
        bell.Flyout!.ShowAt(bell);
        var list = N<ListBox>(w, "BellList");
        await TestEnv.Until(() => list.ItemCount > 0, 5);
        var row = list.Items.Cast<MainWindow.BellRow>().First(r => r.Body.Contains("ZETA/USD bell test"));
        Assert.Equal(("✅ Bought", true), (row.Title, row.Unread));
        // Opening the flyout must mark the alert read, which leaves no unread items and hides the
        // badge.
        await TestEnv.Until(() => Alerts.Unread == 0 && !N<Border>(w, "BellBadge").IsVisible, 5);

        N<ToggleButton>(w, "BellSettingsToggle").IsChecked = true;
        Assert.True(N<StackPanel>(w, "BellSettingsPanel").IsVisible);
        var news = N<StackPanel>(w, "BellKinds").Children.OfType<CheckBox>().Single(c => (AlertKind)c.Tag! == AlertKind.News);
        // Flips whatever state news alerts are in, so the saved-value check works from either
        // starting setting.
        news.IsChecked = !news.IsChecked;
        N<TextBox>(w, "BellQuietFrom").Text = "25:99";
        // The time is checked when the box loses focus, so that event is raised by hand.
        N<TextBox>(w, "BellQuietFrom").RaiseEvent(new RoutedEventArgs(InputElement.LostFocusEvent));
        Assert.Equal("22:00", N<TextBox>(w, "BellQuietFrom").Text);   // a bad time goes back to the default
        var saved = File.ReadAllText(Path.Combine(BotHost.UserDataDir, "alert-settings.json"));
        // Spaces are removed before matching, so JSON formatting does not affect the check.
        Assert.Contains($"\"News\":{news.IsChecked.ToString()!.ToLowerInvariant()}", saved.Replace(" ", ""));
        bell.Flyout.Hide();
    }

    [AvaloniaFact]
    public async Task ThePaletteFindsATabAndASymbolCommand_AndRunsThem()
    {
        var w = await Open();
        var palette = N<CommandPalette>(w, "Palette");
        var box = N<TextBox>(palette, "QueryBox");
        Keys(w, Key.K);
        Assert.True(palette.IsVisible);
        box.Text = "lobbying";   // the Dirty money tab's search words
        await TestEnv.Until(() => N<ListBox>(palette, "Results").Items.Cast<PaletteItem>().FirstOrDefault()?.Title == "Dirty money", 5);
        Keys(box, Key.Enter, KeyModifiers.None);
        await TestEnv.Until(() => Checked(w, "DirtyTab") && !palette.IsVisible, 5);
        Assert.True(N<LicenseView>(w, "LicenseGate").IsVisible);   // PRO, behind the gate

        // Ctrl+P opens the same palette as Ctrl+K.
        Keys(w, Key.P);
        box.Text = "NVDA";
        await TestEnv.Until(() => N<ListBox>(palette, "Results").Items.Cast<PaletteItem>().FirstOrDefault()?.Title == "Chart NVDA", 5);
        Keys(box, Key.Enter, KeyModifiers.None);
        await TestEnv.Until(() => Checked(w, "MarketsTab") && N<MarketsView>(w, "Markets").CurrentSymbol == "NVDA", 20);
    }

    [AvaloniaFact]
    public async Task CtrlHBlursTheBalances_CtrlTTogglesTheTape()
    {
        var w = await Open();
        Keys(w, Key.H);
        // Ctrl+H blurs the balances and shows a privacy badge; a second press removes the effect.
        Assert.IsType<BlurEffect>(N<TextBlock>(w, "EquityText").Effect);
        Assert.True(N<Border>(w, "PrivacyBadge").IsVisible);
        Keys(w, Key.H);
        Assert.Null(N<TextBlock>(w, "EquityText").Effect);

        // The tape may start either shown or hidden, so the expected values are built from its
        // current state.
        bool shown = N<TickerTape>(w, "Tape").IsVisible;
        Keys(w, Key.T);
        Assert.Equal(!shown, N<TickerTape>(w, "Tape").IsVisible);
        // Each toggle writes "on" or "off" to ticker-tape.txt and updates the toggle's label.
        Assert.Equal(shown ? "off" : "on", File.ReadAllText(Path.Combine(BotHost.UserDataDir, "ticker-tape.txt")));
        Assert.Equal(shown ? "📊 Ticker: off" : "📊 Ticker: on", N<ToggleButton>(w, "TapeToggle").Content);
        Keys(w, Key.T);
        Assert.Equal(shown, N<TickerTape>(w, "Tape").IsVisible);
    }

    [AvaloniaFact]
    public async Task SettingsSaved_ReloadTheHost()
    {
        var w = await Open();
        Keys(w, Key.OemComma);
        await TestEnv.Until(() => w.OwnedWindows.OfType<SettingsWindow>().Any(), 10);
        var settings = w.OwnedWindows.OfType<SettingsWindow>().Single();
        N<ComboBox>(settings, "ModeBox").SelectedIndex = 1;   // dry run
        N<TextBox>(settings, "MaxTradeBox").Text = "250";
        // Writes a freshly generated RSA private key as PEM, so the key path saved below points at
        // a readable key file.
        var pem = Path.Combine(TestEnv.Dir("kalshi"), "key.pem");
        File.WriteAllText(pem, System.Security.Cryptography.RSA.Create(2048).ExportRSAPrivateKeyPem());
        N<TextBox>(settings, "KalshiKeyIdBox").Text = "kalshi-key";
        N<TextBox>(settings, "KalshiKeyPathBox").Text = pem;
        N<CheckBox>(settings, "KalshiLiveBox").IsChecked = true;
        N<TextBox>(settings, "KalshiMaxBetBox").Text = "10";
        N<TextBox>(settings, "KalshiMaxDailyBox").Text = "40";
        Click(N<Button>(settings, "SaveButton"));
        // Saving reloads the host; the mode text changing to DRY RUN shows that the reload
        // happened.
        await TestEnv.Until(() => Text(w, "ModeText") == "DRY RUN", 20);
        var saved = BotConfig.Load(BotHost.EnsureUserConfig());
        Assert.Equal(("DryRun", 250m), (saved.Mode, saved.Risk.MaxTradeUsd));
        Assert.Equal(("kalshi-key", pem, true, 10m, 40m), (saved.Kalshi.KeyId, saved.Kalshi.PrivateKeyPath, saved.Kalshi.Live, saved.Kalshi.MaxBetUsd, saved.Kalshi.MaxDailyUsd));
        // The reload's log line must name the new mode and list no sources.
        await TestEnv.Until(() => Log(w).Contains("Loaded in DRY RUN mode. Sources: none."), 5, () => string.Join(" | ", Log(w)));
    }

    [AvaloniaFact]
    public async Task ATapeSymbolClickOpensItsChart()
    {
        // Two watchlist entries, a stock and a crypto pair, give the tape exactly two buttons.
        var w = await Open(c => c.Watchlist = ["AAPL", "ETH/USD"]);
        var tape = N<TickerTape>(w, "Tape");
        // Turns the tape on if the saved state left it hidden.
        if (!tape.IsVisible) Keys(w, Key.T);
        await TestEnv.Until(() => tape.GetVisualDescendants().OfType<Button>().Count() == 2, 30);
        // The last button is the crypto pair, and clicking it opens its chart on the markets tab.
        Click(tape.GetVisualDescendants().OfType<Button>().Last());
        await TestEnv.Until(() => Checked(w, "MarketsTab") && N<MarketsView>(w, "Markets").CurrentSymbol == "ETH/USD", 20);
    }
}
