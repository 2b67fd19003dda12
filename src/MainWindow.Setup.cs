/*
 * Builds the main window and connects its panels, timers and persisted settings. The constructor
 * binds the lists and templates and routes each panel's callbacks (OpenSymbol, OpenVerdict,
 * Navigate, ConfigChanged) into tab switches or a host reload. It also registers handlers that do
 * the real start-up work on Opened: load the host, refresh, start the live timer, optionally
 * auto-start the bot, then arm alerts. LoadHost cancels any running loop, saves state, rebuilds
 * the host from the user config, and pushes it to the panels, the config banner, the mode badge
 * and the source chips. Tab_Click shows the panel for the checked tab, applies the Pro license
 * gate before activating it, and counts tab use, which is written to disk on a throttle and again
 * on closing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;

namespace TalnoVio.Desktop;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();

        // The lists are bound to the window's own collections, so code elsewhere fills them in
        // place rather than reassigning ItemsSource.
        LogList.ItemsSource = _log;
        PositionsList.ItemsSource = _positions;
        SignalsList.ItemsSource = _signals;
        SourceChips.ItemsSource = _chips;
        LogList.ItemTemplate = LogRowTemplate;
        SourceChips.ItemsPanel = ChipPanelTemplate;
        SourceChips.ItemTemplate = ChipTemplate;
        // Both templates ignore their arguments and build a new row for every item; the row's data
        // comes from binding, not from the lambda.
        JournalList.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<object>((_, _) => BuildTradeRow());
        ScoreList.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<object>((_, _) => BuildSourceStatsRow());

        // Post queues AddLog on the UI thread whatever thread raised Written, so log rows are
        // added asynchronously and in posting order.
        Log.Written += (level, time, msg) => Dispatcher.UIThread.Post(() => AddLog(level, time, msg));

        _clock.Tick += (_, _) => UpdateClock();
        _clock.Start();
        // The live timer is only configured here; Opened starts it after the host exists and the
        // first refresh has finished.
        _live.Tick += async (_, _) => await LiveTickAsync();

        Markets.AfterTrade = RefreshAsync;
        Markets.ConfigChanged = ReloadKeepRunningAsync;
        // This delegate is the shared jump-to-symbol action: check the Markets tab, then select
        // the symbol. The panels below copy it by value, so it must be assigned before those lines
        // run; moved later, they would copy null.
        SmartMoney.OpenSymbol = async symbol =>
        {
            MarketsTab.IsChecked = true;
            await Markets.SelectAsync(symbol);
        };
        SmartMoney.ConfigChanged = ReloadKeepRunningAsync;
        Terminal.OpenSymbol = SmartMoney.OpenSymbol;
        Research.OpenSymbol = SmartMoney.OpenSymbol;
        Bots.OpenSymbol = SmartMoney.OpenSymbol;
        Industries.OpenSymbol = SmartMoney.OpenSymbol;
        Hacks.OpenSymbol = SmartMoney.OpenSymbol;
        ArenaPanel.OpenSymbol = SmartMoney.OpenSymbol;
        CashPanel.Navigate = NavigateTo;   // jump to a whole feature
        ProPanel.Navigate = NavigateTo;
        TrendPanel.OpenSymbol = SmartMoney.OpenSymbol;
        ForexPanel.OpenVerdict = async symbol =>
        {
            ProTab.IsChecked = true;
            await ProPanel.OpenAsync("ai", symbol);
        };
        TrendPanel.MakePost = topic =>
        {
            MoneyTab.IsChecked = true;
            Money.UseTopic(topic);
        };
        // Read lazily, so XPanel always sees the symbol currently selected in Markets.
        XPanel.CurrentSymbol = () => Markets.CurrentSymbol;
        Music.Navigate = link =>
        {
            // The flyout is closed first so it does not stay open over the page being navigated
            // to.
            MusicButton.Flyout?.Hide();
            NavigateTo(link);
        };
        DirtyMoney.OpenSymbol = SmartMoney.OpenSymbol;
        Playlists.OpenSymbol = SmartMoney.OpenSymbol;
        Playlists.ConfigChanged = ReloadKeepRunningAsync;
        Industries.MakeShort = topic =>
        {
            MoneyTab.IsChecked = true;
            Money.UseTopic(topic);
        };
        Bots.ConfigChanged = ReloadKeepRunningAsync;
        Markets.OpenVerdict = async symbol =>
        {
            ProTab.IsChecked = true;
            await ProPanel.OpenAsync("ai", symbol);
        };
        Markets.OpenResearch = async symbol =>
        {
            ResearchTab.IsChecked = true;
            await Research.ShowAsync(symbol);
        };
        Predictions.ConfigChanged = ReloadKeepRunningAsync;
        TitleVersion.Text = $"v{AppInfo.Version}";

        // Custom chrome on Windows: extend the content into the title bar and make the strip a drag
        // region. The OS caption buttons sit over its right corner.
        if (OperatingSystem.IsWindows())
        {
            ExtendClientAreaToDecorationsHint = true;
            ExtendClientAreaChromeHints = Avalonia.Platform.ExtendClientAreaChromeHints.PreferSystemChrome;
            // 34 is the height of the title strip that is made visible on the next line; the OS
            // caption buttons are drawn over it.
            ExtendClientAreaTitleBarHeightHint = 34;
            TitleStrip.IsVisible = true;

            // Mica backdrop under a mostly opaque dark tint (Win11 22000+).
            if (Environment.OSVersion.Version.Build >= 22000)
            {
                TransparencyLevelHint = [WindowTransparencyLevel.Mica, WindowTransparencyLevel.None];
                Background = new SolidColorBrush(Color.Parse("#EB0B0F14"));
            }
            TitleStrip.PointerPressed += (_, e) =>
            {
                // A double press toggles maximise; any other press starts an OS window drag.
                if (e.ClickCount == 2) ToggleMaximise();
                else BeginMoveDrag(e);
            };
        }

        Alerts.Changed += () => Dispatcher.UIThread.Post(UpdateBell);
        // Called once directly so the bell reflects the alert state before any Changed event
        // fires.
        UpdateBell();

        // re-fit the tabs whenever the bar's width changes
        TabBar.SizeChanged += (_, e) =>
        {
            // The 1px tolerance skips sub-pixel size changes. Posting at Background priority lets
            // FitTabs run after the current layout pass instead of inside SizeChanged.
            if (Math.Abs(e.NewSize.Width - _tabBarWidth) > 1)
                Dispatcher.UIThread.Post(FitTabs, DispatcherPriority.Background);
        };

        Palette.Commands = PaletteCommands;
        Palette.SymbolCommands = SymbolCommands;
        // Maps a function code typed in the palette to an action for the symbol; matching is exact
        // and case-sensitive, and unknown codes return null. For example, fn "FV" with sym "MSFT"
        // gives "DCF · Fair value of MSFT", which checks the Pro tab and opens its "dcf" view.
        Palette.Mnemonic = (fn, sym) => fn switch
        {
            "GP" or "CHART" or "G" => new PaletteItem("📈", $"GP · Chart {sym}", "Price chart", "Enter",
                () => OpenChartAsync(sym)),
            "FA" or "EE" or "DES" or "ANR" or "HDS" or "OMON" => new PaletteItem("🔎", $"{fn} · Research {sym}",
                "Company research", "Enter", async () =>
                {
                    ResearchTab.IsChecked = true;
                    await Research.ShowAsync(sym);
                }),
            "RV" or "COMPS" or "COMP" => new PaletteItem("🏛", $"RV · {sym} vs peers", "Peer comps", "Enter", async () =>
            {
                ProTab.IsChecked = true;
                await ProPanel.OpenAsync("rv", sym);
            }),
            "AI" or "VERDICT" or "SIGNAL" or "V" => new PaletteItem("🧠", $"AI Verdict · {sym}",
                "News summary + buy/sell + long/short call", "Enter", async () =>
                {
                    ProTab.IsChecked = true;
                    await ProPanel.OpenAsync("ai", sym);
                }),
            "FV" or "DCF" => new PaletteItem("🏛", $"DCF · Fair value of {sym}", "Discounted cash flow", "Enter",
                async () =>
                {
                    ProTab.IsChecked = true;
                    await ProPanel.OpenAsync("dcf", sym);
                }),
            "EVT" or "EVTS" => new PaletteItem("🏛", $"EVTS · What happens next for {sym}", "Event study",
                "Enter", async () =>
                {
                    ProTab.IsChecked = true;
                    await ProPanel.OpenAsync("evts", sym);
                }),
            "NEWS" or "N" => new PaletteItem("📰", $"N · News for {sym}", "Research → news", "Enter", async () =>
            {
                ResearchTab.IsChecked = true;
                await Research.ShowAsync(sym);
            }),
            _ => null
        };
        Tape.OpenChart = OpenChartAsync;
        // With no host loaded, the tape gets an empty watchlist instead of null.
        Tape.Watchlist = () => _host?.Config.Watchlist ?? [];

        // Tunnel routing lets Shortcut_KeyDown see key presses before the focused control does.
        AddHandler(InputElement.KeyDownEvent, Shortcut_KeyDown, RoutingStrategies.Tunnel);
        // _loadingTape is true only while the toggle is set from the saved preference, and is
        // cleared right after.
        _loadingTape = true;
        TapeToggle.IsChecked = Tape.IsVisible = LoadTapePref();
        TapeToggle.Content = Tape.IsVisible ? "📊 Ticker: on" : "📊 Ticker: off";
        _loadingTape = false;

        // Core tabs are open; Pro is license-gated. Re-show the badge the moment a key is accepted.
        Licensing.Changed += () => Dispatcher.UIThread.Post(() =>
        {
            // Re-running Tab_Click for the checked tab applies the new license at once. A tab that
            // became unlocked activates its panel, and one that became locked shows the gate.
            ShowLicenseBadge();
            foreach (var tab in new[]
            {
                DashboardTab, PlaylistsTab, IndustriesTab, DirtyTab, HacksTab, TerminalTab,
                MarketsTab, ResearchTab, BotsTab, SmartTab, CollectTab, MoneyTab,
                PlanTab, PredictTab, ArenaTab, TarotTab, CashTab, ProTab, TrendTab, ForexTab
            })
                if (tab.IsChecked == true) Tab_Click(tab, new RoutedEventArgs());
        });

        // closing the window hides it to the tray (the bot keeps running)
        Closing += (_, e) =>
        {
            if (HandsFree.HideInsteadOfClose(this)) e.Cancel = true;
        };

        Closing += (_, _) =>
        {
            // Runs on every close attempt, including a hide to the tray, and writes counts that
            // CountTabUse held back by its throttle.
            try { File.WriteAllText(UsagePath, System.Text.Json.JsonSerializer.Serialize(_tabUse)); }
            catch (IOException) { /* locked by another instance — skip this session */ }
        };

        Opened += async (_, _) =>
        {
            // The order matters. Tab order and panel sizes are applied first, sizing waits for the
            // first layout, and the toast manager exists before LoadHost and the refresh run.
            OrderTabsByUse();
            ResizablePanels.Apply(this);
            Dispatcher.UIThread.Post(SizeToFitTabs, DispatcherPriority.Loaded); // after first layout
            ShowLicenseBadge();
            _toasts = new WindowNotificationManager(this) { Position = NotificationPosition.BottomRight, MaxItems = 3 };
            LoadHost();
            await RefreshAsync();
            await LoadChartAsync();
            _live.Start();
            // AutoStart only takes effect when the host can run; the click handler is called with
            // a null sender.
            if (_host?.Config is { AutoStart: true } && _host.CanRun) Start_Click(null!, new RoutedEventArgs());
            // From here on, strong new signals also raise an alert (the start-up backlog does not).
            ArmAlerts();
        };

        Closing += (_, e) =>
        {
            // Only a real close reaches this point. The loop is cancelled before state is saved,
            // so it cannot change state after the save.
            if (e.Cancel) return; // hidden to the tray — keep everything running
            _loop?.Cancel();
            _host?.State.Save();
        };
    }

    private void LoadHost()
    {
        // The old loop is stopped and its state saved before the host is dropped, so no loop keeps
        // running against a discarded host.
        _loop?.Cancel();
        _loop = null;
        _host?.State.Save();
        _host = null;
        var problems = new List<string>();
        try
        {
            _host = BotHost.Create(BotHost.EnsureUserConfig(), false, true);
            _watchlist = _host.Config.Watchlist.Select(s => new WatchNews(s)).ToList();
            problems.AddRange(FriendlyProblems(_host));
        }
        catch (Exception ex)
        {
            // A failed load leaves _host null; the exception text becomes a banner line and the
            // badge reads NOT READY.
            problems.Add(ex.Message);
        }
        BannerText.Text = string.Join(Environment.NewLine, problems.Select(p => $"•  {p}"));
        // A dismissal holds only while the banner text is identical to what was saved. Any added,
        // removed or reworded problem changes the text and shows the banner again.
        Banner.IsVisible = problems.Count > 0 && BannerText.Text != ReadDismissed();
        // Badge colour by priority: no host is muted, then live is red, dry run is blue, simulated
        // is amber, and anything else (paper) is green.
        var (fg, bg) = _host == null ? (Muted, MutedBg)
            : _host.Live ? (Red, RedBg)
            : _host.DryRun ? (Blue, BlueBg)
            : _host.Alpaca?.Sim != null ? (Amber, AmberBg)
            : (Green, GreenBg);
        ModeText.Text = _host?.ModeLabel ?? "NOT READY";
        // Any other label, including a null host, gets the dry-run text.
        ToolTip.SetTip(ModeBadge, _host?.ModeLabel switch
        {
            "SIMULATED" => "Practice account: $100K of play money traded at real live prices. Add Alpaca keys in Settings for paper/live.",
            "PAPER" => "Alpaca paper account (fake money, real broker).",
            "LIVE" => "REAL MONEY.",
            _ => "Dry run: logs what it would do, no trades."
        });
        ModeText.Foreground = fg;
        ModeBadge.Background = bg;
        // Source names must be unique, since ToDictionary throws on a duplicate key.
        var active = _host?.Sources.ToDictionary(s => s.Name) ?? [];
        _chips.Clear();
        foreach (var (label, keys) in new (string label, string[] keys)[]
        {
            ("Insiders (SEC)", ["Insider"]),
            ("Congress", ["Congress", "House"]),
            ("Funds 13F", ["Funds"]),
            ("Crypto whales", ["CryptoWhale"])
        })
        {
            // The first key with an active source wins. The Congress chip turns green if either a
            // "Congress" or a "House" source is loaded, and shows that source's interval.
            var src = keys.Select(k => active.GetValueOrDefault(k)).FirstOrDefault(s => s != null);
            _chips.Add(src != null
                ? new SourceChip($"{label} · every {Every(src.Interval)}", Green)
                : new SourceChip($"{label} — off", Muted));
        }
        Markets.SetHost(_host);
        OsNotify.Enabled = _host?.Config.DesktopNotifications ?? true;
        OsNotify.ModeLabel = _host?.ModeLabel ?? "";
        SmartMoney.SetHost(_host);
        Terminal.SetHost(_host);
        Research.SetHost(_host);
        Hacks.SetHost(_host);
        Bots.SetHost(_host);
        ArenaPanel.SetHost(_host);
        TarotPanel.SetHost(_host);
        CashPanel.SetHost(_host);
        ProPanel.SetHost(_host);
        Predictions.SetHost(_host);
        // Markets holds a reference to the host, so when it is already on screen it is
        // re-activated to load data for the new host.
        if (Markets.IsVisible) _ = Markets.ActivateAsync();
        var canRun = _host?.CanRun == true;
        StartButton.IsEnabled = canRun;
        ScanButton.IsEnabled = canRun;
        // The loop was cancelled above, so the run state is reset to stopped.
        SetRunning(false);
        if (_host != null) Log.Info($"Loaded in {_host.ModeLabel} mode. Sources: {(active.Count > 0 ? string.Join(", ", active.Keys) : "none")}.");
    }

    /// <summary>Reloads the host from the saved settings; a bot loop that was running starts again.</summary>
    private async Task ReloadKeepRunningAsync()
    {
        // Whether the bot was running must be read before LoadHost clears _loop.
        bool running = _loop != null;
        LoadHost();
        await RefreshAsync();
        // The loop restarts only if it was running and the new host can still run.
        if (running && _host?.CanRun == true) Start_Click(null, new RoutedEventArgs());
    }

    private void ToggleMaximise() =>
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    /// <summary>
    /// Rounds to whole units: 90 seconds gives "2m", 45 seconds gives "45s".
    /// </summary>
    private static string Every(TimeSpan t) =>
        t.TotalMinutes >= 1 ? $"{t.TotalMinutes:0}m" : $"{t.TotalSeconds:0}s";

    private static IEnumerable<string> FriendlyProblems(BotHost host)
    {
        // Problems are yielded lazily in a fixed order; LoadHost consumes them all inside its try
        // block.
        var cfg = host.Config;
        var active = host.Sources.Select(s => s.Name).ToHashSet();
        if (!host.Alpaca.HasKeys)
            yield return host.Alpaca.Sim != null
                ? "Trading a SIMULATED $100k account at live prices so you can see how the strategy does. Add Alpaca keys (Settings) to use your real paper or live account."
                : "Add your Alpaca API keys to place trades. Until then it's a watch-only dry run with a pretend $100k.";
        if (cfg.Insiders.Enabled && !active.Contains("Insider"))
            yield return "Add your email so the bot can read SEC insider filings (free).";
        if (cfg.Funds.Enabled && cfg.Funds.Follow.Count > 0 && !active.Contains("Funds"))
            yield return "Add your email in Settings so the bot can read fund (13F) filings from the SEC.";
        if (host.Sources.Count == 0)
            yield return "At least one data source has to be set up before the bot can start.";
    }

    private async void Tab_Click(object? sender, RoutedEventArgs e)
    {
        // Ignores the event for a tab being unchecked, and any click during start-up before the
        // panels exist.
        if (sender is not RadioButton { IsChecked: true } || BotView == null) return; // panels not built yet (startup)
        CountTabUse(sender as RadioButton);
        if (_sectionButtons.Count > 0) SyncSection(sender as RadioButton);
        // Each panel is shown only when its tab is the sender, so at most one panel stays visible.
        BotView.IsVisible = sender == DashboardTab;
        Markets.IsVisible = sender == MarketsTab;
        Terminal.IsVisible = sender == TerminalTab;
        Research.IsVisible = sender == ResearchTab;
        Bots.IsVisible = sender == BotsTab;
        Collectibles.IsVisible = sender == CollectTab;
        Planner.IsVisible = sender == PlanTab;
        Money.IsVisible = sender == MoneyTab;
        Industries.IsVisible = sender == IndustriesTab;
        Playlists.IsVisible = sender == PlaylistsTab;
        DirtyMoney.IsVisible = sender == DirtyTab;
        Hacks.IsVisible = sender == HacksTab;
        SmartMoney.IsVisible = sender == SmartTab;
        Predictions.IsVisible = sender == PredictTab;
        ArenaPanel.IsVisible = sender == ArenaTab;
        TarotPanel.IsVisible = sender == TarotTab;
        CashPanel.IsVisible = sender == CashTab;
        ProPanel.IsVisible = sender == ProTab;
        TrendPanel.IsVisible = sender == TrendTab;
        ForexPanel.IsVisible = sender == ForexTab;
        LicenseGate.IsVisible = false; // unlocked tab reveals its content; locked ones re-show their banner below

        // Pro tabs are locked for free. Evaluate the gate BEFORE kicking off work — otherwise a locked tab
        // would fetch its data and still pop the banner over it.
        var gatedTabs = new System.Collections.Generic.Dictionary<RadioButton, (Control Panel, string Name)>
        {
            [ResearchTab] = (Research, "Research"), [BotsTab] = (Bots, "Bots"),
            [SmartTab] = (SmartMoney, "Smart money"), [CollectTab] = (Collectibles, "Collectibles"),
            [MoneyTab] = (Money, "Make money"), [DirtyTab] = (DirtyMoney, "Dirty money"),
            [HacksTab] = (Hacks, "Hacks & leaks"), [ArenaTab] = (ArenaPanel, "AI Arena"),
            [ProTab] = (ProPanel, "Pro Tools")
        };
        // On a locked tab the panel is hidden and the method returns before any ActivateAsync, so
        // no data is fetched behind the gate.
        if (!Licensing.IsPro && gatedTabs.TryGetValue((RadioButton)sender, out var gated))
        {
            gated.Panel.IsVisible = false;
            LicenseGate.ShowLocked(gated.Name);
            LicenseGate.IsVisible = true;
            return;
        }

        // Only the visible panel passes its check, so at most one activation runs. Planner, Money
        // and Playlists receive the current host, which may be null.
        if (Markets.IsVisible) await Markets.ActivateAsync();
        if (Terminal.IsVisible) await Terminal.ActivateAsync();
        if (Research.IsVisible) await Research.ActivateAsync();
        if (Bots.IsVisible) await Bots.ActivateAsync();
        if (Collectibles.IsVisible) await Collectibles.ActivateAsync();
        if (Planner.IsVisible) await Planner.ActivateAsync(_host);
        if (Money.IsVisible) await Money.ActivateAsync(_host);
        if (Industries.IsVisible) await Industries.ActivateAsync();
        if (Playlists.IsVisible) await Playlists.ActivateAsync(_host);
        if (DirtyMoney.IsVisible) await DirtyMoney.ActivateAsync();
        if (Hacks.IsVisible) await Hacks.ActivateAsync();
        if (SmartMoney.IsVisible) await SmartMoney.ActivateAsync();
        if (Predictions.IsVisible) await Predictions.ActivateAsync();
        if (ArenaPanel.IsVisible) await ArenaPanel.ActivateAsync();
        if (TarotPanel.IsVisible) await TarotPanel.ActivateAsync();
        if (CashPanel.IsVisible) await CashPanel.ActivateAsync();
        if (ProPanel.IsVisible) await ProPanel.ActivateAsync();
        if (TrendPanel.IsVisible) await TrendPanel.ActivateAsync();
        if (ForexPanel.IsVisible) await ForexPanel.ActivateAsync();
    }

    // --- config problem banner: dismissal is per-problem-set, re-warns when config changes ---
    private static string DismissPath => Path.Combine(BotHost.UserDataDir, "banner-dismissed.txt");
    private static string ReadDismissed()
    {
        // A missing or unreadable file gives "". That never matches a non-empty banner, so the
        // banner shows.
        try { return File.Exists(DismissPath) ? File.ReadAllText(DismissPath) : ""; }
        catch (IOException) { return ""; }
    }
    private void HideBanner_Click(object? sender, RoutedEventArgs e)
    {
        // The current banner text itself is the dismissal key that LoadHost compares against.
        try { File.WriteAllText(DismissPath, BannerText.Text ?? ""); } catch (IOException) { }
        Banner.IsVisible = false;
    }

    // --- usage-ordered tabs (this machine's counts) ---
    private static string UsagePath => Path.Combine(BotHost.UserDataDir, "tab-usage.json");
    /// <summary>
    /// Loaded once when the window is built; tab names map to click counts.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, int> _tabUse = LoadTabUse();
    /// <summary>
    /// MinValue makes the first counted click write straight away.
    /// </summary>
    private DateTime _usageSaved = DateTime.MinValue;

    private static System.Collections.Generic.Dictionary<string, int> LoadTabUse()
    {
        // A missing file, an IO error, malformed JSON or a JSON null all give an empty dictionary.
        try { return File.Exists(UsagePath) ? System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, int>>(File.ReadAllText(UsagePath)) ?? [] : []; }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException) { return []; }
    }

    /// <summary>Persisted at most every 20s (clicking fast doesn't hammer the disk). Exits save any
    /// unflushed tail best-effort.</summary>
    private void CountTabUse(RadioButton? tab)
    {
        var name = tab?.Name;
        // Tabs without a Name are not counted.
        if (string.IsNullOrEmpty(name)) return;
        _tabUse[name] = _tabUse.GetValueOrDefault(name) + 1;
        // Example: a click at 0s writes the file, a click at 5s only updates memory, and a click
        // at 25s writes both counts.
        if (DateTime.Now - _usageSaved < TimeSpan.FromSeconds(20)) return;
        _usageSaved = DateTime.Now;
        try { File.WriteAllText(UsagePath, System.Text.Json.JsonSerializer.Serialize(_tabUse)); }
        catch (IOException) { /* locked by another instance — skip this write */ }
    }
}
