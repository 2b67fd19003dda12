using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;

namespace TalnoVio.Desktop;

/// <summary>The log, the alert bell, navigation and the command palette.</summary>
public partial class MainWindow
{
    // ─────────── LOG ───────────

    private void AddLog(string level, DateTime time, string msg)
    {
        // Picks the row colours from the level; any level other than TRADE, WARN or ERROR falls to
        // the blue default.
        IBrush fg, bg;
        switch (level)
        {
            case "TRADE": fg = Green; bg = GreenBg; break;
            case "WARN": fg = Amber; bg = AmberBg; break;
            case "ERROR": fg = Red; bg = RedBg; break;
            default: fg = Blue; bg = BlueBg; break;
        }
        // The time is shown on a 24-hour clock, and the list keeps only the newest 500 lines by
        // dropping from the front.
        _log.Add(new LogLine(time.ToString("HH:mm:ss"), level, msg, fg, bg));
        while (_log.Count > 500) _log.RemoveAt(0);
        // The scroll is posted at Background priority so it runs after the new row is laid out;
        // scrolling straight away would stop at the old end.
        Dispatcher.UIThread.Post(() => LogScroll.ScrollToEnd(), DispatcherPriority.Background);

        // --- THRONE Alerts ---
        bool armed = _alertsArmed && msg.StartsWith("New signal:", StringComparison.Ordinal)
                     && SignalAlertScore(msg) is >= 2;
        // The alert is armed only when alerts are armed, the message starts with "New signal:" and
        // SignalAlertScore gives at least 2; Classify gets that flag along with the level and
        // message.
        var kind = Alerts.Classify(level, msg, armed);
        // Matches only when Classify returns a result whose title, body and link are all non-null,
        // because a type pattern never matches null.
        if (kind is (AlertKind k, string title, string body, string link))
        {
            var item = Alerts.Raise(k, title, body, IsActive, link);
            // Returning here skips the error toast below, so an ERROR that is already shown as an
            // alert is not toasted twice; an inactive window or a null item falls through.
            if (item != null && IsActive) { ShowInApp(item); return; }
        }
        // Problems pop over whatever you're doing — a trade that didn't go
        // through must never fail in silence.
        if (level == "ERROR")
        {
            // Nothing shows while _toasts is null; otherwise the problem stays on screen for eight
            // seconds.
            _toasts?.Show(new Notification("Problem", msg, NotificationType.Error, TimeSpan.FromSeconds(8)));
        }
    }

    /// <summary>
    /// In-app alert. Drops and price alerts stay about twice as long,
    /// because those are moments you want to catch.
    /// </summary>
    private void ShowInApp(AlertItem item)
    {
        if (item.Kind == AlertKind.News) return; // the bell is enough
        // Restock, Drop, Hack and PriceAlert show as warnings, Trade as success, Problem as error,
        // and every other kind as information.
        var type = item.Kind switch
        {
            AlertKind.Trade => NotificationType.Success,
            AlertKind.Problem => NotificationType.Error,
            AlertKind.Restock or AlertKind.Drop or AlertKind.Hack or AlertKind.PriceAlert => NotificationType.Warning,
            _ => NotificationType.Information,
        };
        // Drop and PriceAlert stay for 20 seconds and the rest for 9; clicking the toast navigates
        // to the alert's link.
        _toasts?.Show(new Notification(item.Title, item.Body, type,
            TimeSpan.FromSeconds(item.Kind is AlertKind.Drop or AlertKind.PriceAlert ? 20 : 9),
            () => NavigateTo(item.Link)));
    }

    /// <summary>The red dot next to the title: gone when nothing is unread.</summary>
    private void UpdateBell()
    {
        int n = Alerts.Unread;
        BellBadge.IsVisible = n > 0;
        // The count text is capped, so 150 unread shows "99+".
        BellCount.Text = n > 99 ? "99+" : n.ToString();
    }

    /// <summary>
    /// Relative label from local time: 30 seconds ago gives "now", 45 minutes gives "45m", 5 hours
    /// gives "5h", and anything a day or older gives a month-and-day date.
    /// </summary>
    private static string Ago(DateTime t)
    {
        var d = DateTime.Now - t;
        return d.TotalMinutes < 1 ? "now"
             : d.TotalHours < 1 ? $"{d.TotalMinutes:0}m"
             : d.TotalDays < 1 ? $"{d.TotalHours:0}h"
             : t.ToString("MMM d");
    }

    /// <summary>
    /// Fills the inbox with the latest alerts when it opens, then marks everything read.
    /// </summary>
    private void Bell_Opening(object? sender, EventArgs e)
    {
        List<AlertItem> recent;
        // Copies the newest 120 items, newest first, while holding the lock on Alerts.Items, so
        // code that locks the same list cannot change it mid-copy.
        lock (Alerts.Items) recent = Alerts.Items.AsEnumerable().Reverse().Take(120).ToList();
        // The unread flag comes from Read before MarkAllRead runs, so rows show their dots for
        // this opening.
        BellList.ItemsSource = recent.Select(i => new BellRow(i, i.Title, i.Body, Ago(i.Time), !i.Read)).ToList();
        BellEmpty.IsVisible = recent.Count == 0;
        LoadBellSettings();
        // Mark read a beat after it opens, so the dots clear behind the panel.
        Dispatcher.UIThread.Post(() => Alerts.MarkAllRead(), DispatcherPriority.Background);
    }

    /// <summary>
    /// Rebuilds one checkbox per Alerts.Info entry and fills the other controls; _bellLoading must
    /// be true during this and false at the end, or the handlers would save half-filled settings or
    /// ignore real clicks.
    /// </summary>
    private void LoadBellSettings()
    {
        _bellLoading = true;
        var cfg = Alerts.Settings;
        BellKinds.Children.Clear();
        foreach (var (kind, info) in Alerts.Info)
        {
            var cb = new CheckBox { Content = info.Label + "  ·  " + info.Description, IsChecked = cfg.IsOn(kind), FontSize = 12, Tag = kind };
            // Each handler captures its own kind and checkbox, stores the choice under the kind's
            // name, turns a null check state into false and saves at once.
            cb.IsCheckedChanged += (_, _) =>
            {
                if (_bellLoading) return;
                Alerts.Settings.Enabled[kind.ToString()] = cb.IsChecked ?? false;
                Alerts.SaveSettings();
            };
            BellKinds.Children.Add(cb);
        }
        BellSoundBox.IsChecked = cfg.Sound;
        BellQuietBox.IsChecked = cfg.QuietHours;
        BellQuietFrom.Text = cfg.QuietFrom;
        BellQuietTo.Text = cfg.QuietTo;
        BellTradesBox.IsChecked = cfg.TradesIgnoreQuiet;
        _bellLoading = false;
    }

    /// <summary>
    /// Shows the settings panel only while the toggle is checked; a null check state hides it.
    /// </summary>
    private void BellSettings_Toggled(object? sender, RoutedEventArgs e)
        => BellSettingsPanel.IsVisible = BellSettingsToggle.IsChecked ?? false;

    /// <summary>
    /// All three checkboxes share this handler, so any one change writes all three values and
    /// saves.
    /// </summary>
    private void BellPref_Changed(object? sender, RoutedEventArgs e)
    {
        if (_bellLoading) return;
        var cfg = Alerts.Settings;
        cfg.Sound = BellSoundBox.IsChecked ?? false;
        cfg.QuietHours = BellQuietBox.IsChecked ?? false;
        cfg.TradesIgnoreQuiet = BellTradesBox.IsChecked ?? false;
        Alerts.SaveSettings();
    }

    private void BellQuietTime_Changed(object? sender, RoutedEventArgs e)
    {
        if (_bellLoading) return;
        // Both times go through ValidTime with their defaults ("22:00" and "07:00"), and each
        // result is written back to the text box and to the settings, whichever box changed.
        Alerts.Settings.QuietFrom = BellQuietFrom.Text = ValidTime(BellQuietFrom.Text, "22:00");
        Alerts.Settings.QuietTo = BellQuietTo.Text = ValidTime(BellQuietTo.Text, "07:00");
        Alerts.SaveSettings();
    }

    /// <summary>
    /// Calling Bell_Opening again refreshes the open list so it shows the new read state; the clear
    /// button below does the same after emptying the list.
    /// </summary>
    private void BellRead_Click(object? sender, RoutedEventArgs e) { Alerts.MarkAllRead(); Bell_Opening(sender, e); }

    private void BellClear_Click(object? sender, RoutedEventArgs e) { Alerts.Clear(); Bell_Opening(sender, e); }

    private void BellTest_Click(object? sender, RoutedEventArgs e)
    {
        // Sends a sample notification linked to the Dashboard tab; the last argument is the
        // negation of the Sound setting.
        OsNotify.Show("✅ Alerts are working", "This is what THRONE notifications look like. Click to open THRONE.",
            AlertKind.Trade, "throne://tab/Dashboard", !Alerts.Settings.Sound);
    }

    private void BellItem_Selected(object? sender, SelectionChangedEventArgs e)
    {
        // Jumps to whatever the selected alert was about.
        if (BellList.SelectedItem is not BellRow row) return;
        // The flyout is hidden before navigating, so it does not stay open over the tab it jumps
        // to.
        BellButton.Flyout?.Hide();
        NavigateTo(row.Item.Link);
    }

    // ─────────── NAVIGATION ───────────

    /// <summary>Brings the window up when a second launch hands it over.</summary>
    public void HandleExternal(string message)
    {
        // Restores a minimized window, puts it back in the taskbar and activates it.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        ShowInTaskbar = true;
        Show();
        Activate();
        // Setting Topmost on and then off brings the window above other windows without leaving it
        // pinned there.
        Topmost = true;
        Topmost = false;
        if (message.StartsWith("throne://", StringComparison.OrdinalIgnoreCase)) NavigateTo(message);
    }

    /// <summary>
    /// Takes you straight to whatever an alert was about.
    /// </summary>
    public async void NavigateTo(string link)
    {
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri) || uri.Scheme != "throne") return;
        string target = Uri.UnescapeDataString(uri.AbsolutePath.Trim('/'));
        switch (uri.Host.ToLowerInvariant())
        {
            // A symbol link with an empty path matches no case and does nothing.
            case "symbol" when target.Length > 0:
                MarketsTab.IsChecked = true;
                await Markets.SelectAsync(target.ToUpperInvariant());
                break;
            // This case must come before the plain "tab" case, or these three names would fall to
            // Dashboard; for example "Traders" opens the Bots tab at its "trader" section.
            case "tab" when target.ToLowerInvariant() is "autopilot" or "traders" or "scanner":
                BotsTab.IsChecked = true;
                Bots.SelectSection(target.ToLowerInvariant() switch
                {
                    "autopilot" => "pilot", "traders" => "trader", _ => "scan",
                });
                break;
            case "tab":
                // Names are matched in lower case, and any unknown or empty name opens the
                // Dashboard tab.
                RadioButton tab = target.ToLowerInvariant() switch
                {
                    "collectibles" => CollectTab,
                    "arena" => ArenaTab,
                    "hacks" => HacksTab,
                    "candles" => MarketsTab,
                    "terminal" => TerminalTab,
                    "bots" => BotsTab,
                    "research" => ResearchTab,
                    "tarot" => TarotTab,
                    "smart" => SmartTab,
                    "playlists" => PlaylistsTab,
                    "predictions" => PredictTab,
                    "fastcash" or "cash" => CashTab,
                    "pro" => ProTab,
                    "memes" or "trending" => TrendTab,
                    "forex" or "fx" => ForexTab,
                    "dirty" => DirtyTab,
                    "industries" => IndustriesTab,
                    "money" => MoneyTab,
                    "plan" => PlanTab,
                    _ => DashboardTab,
                };
                tab.IsChecked = true;
                break;
        }
    }

    /// <summary>Opens a ticker's chart in the Markets tab.</summary>
    private async System.Threading.Tasks.Task OpenChartAsync(string symbol)
    {
        // Unlike a symbol link, the symbol is passed to the Markets tab as given, without
        // upper-casing.
        MarketsTab.IsChecked = true;
        await Markets.SelectAsync(symbol);
    }

    // ─────────── COMMAND PALETTE ───────────

    private List<RadioButton> TabsInOrder()
        => TabBar.Children.OfType<RadioButton>().ToList();

    /// <summary>
    /// Runs a synchronous action and returns a completed task, so plain actions fit the async
    /// callback that PaletteItem takes.
    /// </summary>
    private static System.Threading.Tasks.Task Done(Action a) { a(); return System.Threading.Tasks.Task.CompletedTask; }

    /// <summary>Every tab, section and command THRONE has, searchable.</summary>
    private IEnumerable<PaletteItem> PaletteCommands()
    {
        // Every tab, so ctrl+K is always one step to anywhere.
        foreach (var tab in TabsInOrder())
        {
            // The section name comes from the tab's name, and the keys add extra search words for
            // a few tabs.
            string section = SectionOf(tab.Name ?? "");
            string keys = tab.Name switch
            {
                "SmartTab" => "politicians congress senate house pelosi smart money insiders funds whales",
                "DirtyTab" => "super pac lobbying dirty money sanctions pharma politics",
                "MarketsTab" => "candles chart quick trade",
                "TerminalTab" => "terminal news movers screener heatmap",
                "ProTab" => "pro tools dcf rv verdict signals",
                "TrendTab" => "trending memes viral",
                "CashTab" => "fast cash",
                "MoneyTab" => "make money content",
                _ => "",
            };
            // The last argument is the search text, which combines fixed words, the section and
            // the extra keys.
            yield return new("🧭", LabelOf(tab), section + " section", "",
                () => Done(() => tab.IsChecked = true), "go to open tab page " + section + " " + keys);
        }

        // One entry per section.
        for (int i = 0; i < Sections.Length; i++)
        {
            var s = Sections[i];
            // Shortcut labels count from one: the first section shows Ctrl+1. Each closure
            // captures its own s.
            yield return new("🗂", s.Name + " section", s.Blurb, $"Ctrl+{i + 1}",
                () => Done(() => ShowSection(s.Name, true)), "section menu");
        }

        // The bot's label and icon reflect whether _loop is set at the moment the list is
        // enumerated, so the list must be enumerated again to show a change.
        bool on = _loop != null;
        yield return new(on ? "■" : "▶", on ? "Stop the bot" : "Start the bot",
            "Copy Congress, insiders, funds and whales automatically", "Ctrl+B",
            () => Done(() => Start_Click(null, new RoutedEventArgs())), "run go copy");
        yield return new("⚡", "Check for new signals now", "Scan every source once", "",
            () => Done(() => ScanNow_Click(null, new RoutedEventArgs())), "scan refresh");
        // The Autopilot section is selected before and after the run; the run happens only when
        // _host is set.
        yield return new("🧠", "Run today's Autopilot review", "AI reviews stocks + crypto and manages its budget", "",
            async () => { BotsTab.IsChecked = true; Bots.SelectSection("pilot"); if (_host != null) await Autopilot.RunAsync(_host, true); Bots.SelectSection("pilot"); },
            "ai automate autopilot daily");
        yield return new("🧠", "Open Autopilot", "", "",
            () => Done(() => NavigateTo("throne://tab/Autopilot")), "ai automate");
        yield return new("🏟", "Play today's AI Arena round", "Every agent trades its paper account", "",
            () => Done(() => { ArenaTab.IsChecked = true; ArenaPanel.PlayRound(); }), "agents compete leaderboard");
        yield return new("🔎", "AI scanner: setups firing today", "", "",
            () => Done(() => NavigateTo("throne://tab/Scanner")), "scan setups");
        yield return new("📚", "Bot library", "52 ready-made strategies", "",
            () => Done(() => { BotsTab.IsChecked = true; Bots.SelectSection("library"); }), "strategies presets");
        yield return new("👤", "Copy a crypto trader", "Follow Hyperliquid wallets", "",
            () => Done(() => NavigateTo("throne://tab/Traders")), "hyperliquid wallet whale");
        yield return new("🔮", "Card of the day", "", "",
            () => Done(() => { TarotTab.IsChecked = true; TarotPanel.SelectSection("daily"); }), "tarot daily");
        yield return new("🔢", "Numerology", "Life Path number", "",
            () => Done(() => { TarotTab.IsChecked = true; TarotPanel.SelectSection("numerology"); }), "life path");

        // Every numbered function runs straight out of the palette.
        foreach (var (fn, icon, name, what) in new[]
        {
            ("ai", "🧠", "AI Verdict", "News summary + buy / sell + long / short for any ticker"),
            ("sig", "📡", "Signals board", "Buy / hold / sell for your watchlist and big markets"),
            ("rv", "🏛", "RV · Peer comps", "Valuation, growth and margins vs competitors"),
            ("dcf", "🏛", "DCF · Fair value", "Discounted cash flow model with a sensitivity grid"),
            ("corr", "🏛", "CORR · Correlation matrix", "How your assets move together"),
            ("port", "🏛", "PORT · Portfolio risk & stress test", "Value at Risk, beta, 2008 / COVID / 2022 replays"),
            ("ecst", "🏛", "ECST · Economy dashboard", "Inflation, jobs, Fed, yield curve, recession signals"),
            ("evts", "🏛", "EVTS · What happens next", "History after big drops, new highs, oversold…"),
        })
        {
            // Each function opens on the Pro tab by passing its short code, with null as the
            // second argument, to ProPanel.OpenAsync.
            yield return new(icon, name, what, "", async () =>
            {
                ProTab.IsChecked = true;
                await ProPanel.OpenAsync(fn, null);
            }, fn + " pro bloomberg function");
        }

        yield return new("💱", "WCRS · Currency matrix", "Cross rates (Terminal → Rates & FX)", "",
            () => Done(() => TerminalTab.IsChecked = true), "fx currency forex wcrs");
        yield return new("⚡", "Fast cash plan", "Legit ways to raise money quickly, ranked for you", "",
            () => Done(() => CashTab.IsChecked = true), "money quick cash need gig sell");
        yield return new("💸", "Find money you're owed", "Unclaimed property, refunds, settlements", "",
            () => Done(() => CashTab.IsChecked = true), "unclaimed settlement refund");
        yield return new("↔", "Reset layout", "Put every resized panel back to its original size", "",
            () => Done(ResizablePanels.Reset), "panels boxes size resize default");

        yield return new("💬", "Discord", "Open Discord or your server", "",
            () => Done(() => DiscordButton.Flyout?.ShowAt(DiscordButton)), "chat community server");
        yield return new("𝕏", "X (Twitter)", "Open X or post the stock you're viewing", "",
            () => Done(() => XButton.Flyout?.ShowAt(XButton)), "twitter tweet post share");
        yield return new("🎧", "Music", "Spotify · Apple Music · YouTube Music · YouTube", "",
            () => Done(() => MusicButton.Flyout?.ShowAt(MusicButton)), "spotify apple youtube songs play");
        yield return new("⏯", "Play / pause music", "Works with whatever's playing", "",
            () => Done(() => MediaKeys.Send(MediaKeys.K.PlayPause)), "music pause resume");
        yield return new("⏭", "Next song", "", "",
            () => Done(() => MediaKeys.Send(MediaKeys.K.Next)), "music skip track");

        // The unread count in the description is read when the list is built and does not update
        // afterwards.
        yield return new("🔔", "Open alerts", $"{Alerts.Unread} unread", "",
            () => Done(() => BellButton.Flyout?.ShowAt(BellButton)), "notifications inbox bell");
        yield return new(_privacy ? "👁" : "🙈", _privacy ? "Show my balances" : "Privacy mode: hide my balances",
            "Blur dollar amounts for screenshots and streams", "Ctrl+H",
            () => Done(TogglePrivacy), "hide blur stream screenshot");
        yield return new("📊", Tape.IsVisible ? "Hide the stock ticker" : "Show the stock ticker",
            "Scrolling live prices at the top", "Ctrl+T",
            () => Done(() => SetTape(!Tape.IsVisible)), "tape ticker marquee prices toggle");
        yield return new("🔊", "Send a test notification", "", "",
            () => Done(() => BellTest_Click(null, new RoutedEventArgs())), "toast alert");
        yield return new("⚙", "Settings", "Keys, risk, sources, AI", "Ctrl+,",
            () => Done(() => Settings_Click(null, new RoutedEventArgs())), "options keys api");
        yield return new("⌨", "Keyboard shortcuts", "Ctrl+K search · Ctrl+1-9 tabs · Ctrl+B bot · Ctrl+H privacy · Ctrl+T ticker · F5 refresh", "",
            () => Done(ShowShortcuts), "keys hotkeys help");
        yield return new("📖", "Open the guide", "THRONE for dummies", "",
            () => Done(() => Shell.Open("https://guide.example/throne")), "help manual booklet");
        // The description shows the data folder's path, which is the same path the entry opens.
        yield return new("📁", "Open data folder", BotHost.UserDataDir, "",
            () => Done(() => Shell.Open(BotHost.UserDataDir)), "files config");
        yield return new("📜", "Open logs folder", "", "",
            () => Done(() => OpenLogs_Click(null, new RoutedEventArgs())), "errors debug");
        yield return new("ⓘ", "About THRONE", "Version " + AppInfo.Version, "",
            () => Done(() => About_Click(null, new RoutedEventArgs())), "version install uninstall update");
    }
}
