/*
 * Price alerts are checked by grouping untriggered alerts by symbol, reading one quote per symbol,
 * stamping each alert the price has crossed, and copying only those stamps into a freshly loaded
 * config file. Tables for tone brushes, tab order, tab sections and sector fund tickers sit beside
 * window event handlers. Log lines and bell changes can arrive off the UI thread, so they are
 * posted to the dispatcher before any control is touched. Navigation helpers check a tab's toggle
 * first, then ask that tab's panel to show a symbol or topic.
 */
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using AvaloniaThreading = Avalonia.Threading;

namespace TalnoVio.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each tone has a foreground brush and a darker background brush, plus one plain text brush.
    /// </summary>
    private static readonly IBrush Green = B("#22C55E");
    private static readonly IBrush GreenBg = B("#14321F");
    private static readonly IBrush Red = B("#F85149");
    private static readonly IBrush RedBg = B("#3A1517");
    private static readonly IBrush Amber = B("#F5B83D");
    private static readonly IBrush AmberBg = B("#33280F");
    private static readonly IBrush Blue = B("#58A6FF");
    private static readonly IBrush BlueBg = B("#0F2440");
    private static readonly IBrush Muted = B("#7D8590");
    private static readonly IBrush MutedBg = B("#1C2430");
    private static readonly IBrush TextBrush = B("#E6EDF3");

    /// <summary>
    /// Entries are tab control names held as strings, so renaming a tab control means renaming it
    /// here too.
    /// </summary>
    private static readonly string[] DefaultTabOrder =
    {
        "DashboardTab", "PlaylistsTab", "MarketsTab", "TerminalTab", "SmartTab", "BotsTab", "ResearchTab",
        "IndustriesTab", "PredictTab", "ProTab", "TrendTab", "CashTab", "ArenaTab", "MoneyTab", "CollectTab",
        "DirtyTab", "HacksTab", "PlanTab", "TarotTab"
    };

    /// <summary>
    /// Each section pairs a display name and blurb with the tab control names it groups, again as
    /// plain strings.
    /// </summary>
    private static readonly (string Name, string Blurb, string[] Tabs)[] Sections =
    {
        ("Portfolio", "Your account, positions and plans", new[] { "DashboardTab", "PlanTab" }),
        ("Markets", "Monitor, charts, FX, sectors and prediction markets",
            new[] { "TerminalTab", "MarketsTab", "ForexTab", "IndustriesTab", "PredictTab" }),
        ("Research", "Company research, analytics, smart-money flow and sentiment",
            new[] { "ResearchTab", "ProTab", "SmartTab", "TrendTab" }),
        ("Automation", "Trading bots, strategy lab and thematic baskets", new[] { "BotsTab", "ArenaTab", "PlaylistsTab" }),
        ("Risk & Intelligence", "Money flows, lobbying, sanctions and cyber risk", new[] { "DirtyTab", "HacksTab" }),
        ("Alternatives", "Collectibles, cards, skins, game items and NFTs", new[] { "CollectTab" }),
        ("Earn", "Income ideas and the creator studio", new[] { "CashTab", "MoneyTab" }),
        ("More", "Extras", new[] { "TarotTab" }),
    };

    /// <summary>
    /// Keys compare case-insensitively, so "technology" finds the "Technology" entry; each value
    /// holds two tickers in one string.
    /// </summary>
    private static readonly Dictionary<string, string> SectorSwap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Technology"] = "XLK or VGT",
        ["Financial Services"] = "XLF or VFH",
        ["Healthcare"] = "XLV or VHT",
        ["Consumer Cyclical"] = "XLY or VCR",
        ["Communication Services"] = "XLC or VOX",
        ["Industrials"] = "XLI or VIS",
        ["Consumer Defensive"] = "XLP or VDC",
        ["Energy"] = "XLE or VDE",
        ["Utilities"] = "XLU or VPU",
        ["Real Estate"] = "XLRE or VNQ",
        ["Basic Materials"] = "XLB or VAW",
    };

    /// <summary>Check open price alerts against the latest quote. A triggered alert marks
    /// itself fired and is logged.</summary>
    private async Task CheckAlertsAsync()
    {
        // A tick that arrives while an earlier check is still awaiting quotes returns at once
        // instead of checking the same alerts twice.
        if (_checkingAlerts || _host == null) return;
        // The list is a snapshot, so stamping Triggered below doesn't change which alerts this
        // pass walks.
        var open = _host.Config.Alerts.Where(a => a.Triggered is null).ToList();
        if (open.Count == 0) return;
        _checkingAlerts = true;
        try
        {
            var fired = new List<PriceAlert>();
            // One quote read per symbol no matter how many alerts sit on it.
            foreach (var group in open.GroupBy(a => a.Symbol))
            {
                Quote quote;
                // A failed quote skips only that symbol; its alerts stay open for the next check.
                try { quote = await MarketData.GetAsync(group.Key, "1D", _host.Alpaca); }
                catch { continue; }
                // A zero or negative price is treated as no data; otherwise a "below 50" alert
                // would fire on a missing quote of 0.
                if (quote.Price <= 0) continue;
                var price = (decimal)quote.Price;
                foreach (var alert in group)
                {
                    // Both bounds are inclusive: an above-alert at 100 fires at exactly 100, while
                    // a below-alert at 100 does not fire at 101.
                    var hit = alert.Above ? price >= alert.Price : price <= alert.Price;
                    if (!hit) continue;
                    // Once stamped, the alert fails the Triggered-is-null filter and is never
                    // checked again.
                    alert.Triggered = DateTime.Now;
                    fired.Add(alert);
                    var verb = alert.Above ? "rose to" : "fell to";
                    var message = $"{alert.Symbol} {verb} {LineChart.FormatValue((double)price)} "
                                  + $"(your alert: {LineChart.FormatValue((double)alert.Price)})";
                    Log.Info($"🔔 Price alert: {message}");
                }
            }
            // Write back only what fired, so an alert added elsewhere meanwhile
            // isn't clobbered by this window's copy.
            if (fired.Count > 0)
            {
                var path = BotHost.EnsureUserConfig();
                // The file is reloaded and matched by Id, so a fired alert whose Id is no longer
                // in the file is simply not written.
                var latest = BotConfig.Load(path);
                foreach (var a in latest.Alerts)
                {
                    var match = fired.FirstOrDefault(f => f.Id == a.Id);
                    if (match != null) a.Triggered = match.Triggered;
                }
                latest.Save(path);
            }
        }
        finally { _checkingAlerts = false; }
    }

    /// <summary>A bell entry for a high-score setup, if this message is one — the `(score NN)`
    /// stamp carried for scoring alerts, null for everything else. A single parse point,
    /// so the bell writer and its readers always agree on how the stamp is written.</summary>
    private static double? SignalAlertScore(string msg)
    {
        // "(score 82.5)" yields 82.5; a message without the stamp, or with digits like "1.2.3"
        // that TryParse rejects, yields null.
        var match = System.Text.RegularExpressions.Regex.Match(msg, @"\(score ([\d.]+)\)");
        return match.Success && double.TryParse(match.Groups[1].Value,
            System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture,
            out var score) ? score : null;
    }

    private void OnLogLine(string level, DateTime time, string msg)
    {
        // The log callback can come from any thread, so AddLog is queued onto the UI thread.
        AvaloniaThreading.Dispatcher.UIThread.Post(() => AddLog(level, time, msg));
    }

    private void OnClockTick(object? sender, EventArgs e)
    {
        UpdateClock();
    }

    private async void OnLiveTick(object? sender, EventArgs e)
    {
        await LiveTickAsync();
    }

    private async Task OpenInMarketsAsync(string symbol)
    {
        // Checking the tab first switches the visible view before the panel starts loading the
        // symbol.
        MarketsTab.IsChecked = true;
        await Markets.SelectAsync(symbol);
    }

    private async Task OpenProAiAsync(string symbol)
    {
        ProTab.IsChecked = true;
        await ProPanel.OpenAsync("ai", symbol);
    }

    private void OpenMoneyTopic(string topic)
    {
        MoneyTab.IsChecked = true;
        Money.UseTopic(topic);
    }

    private string CurrentMarketSymbol()
    {
        return Markets.CurrentSymbol;
    }

    private void OnMusicLink(string link)
    {
        // The flyout is closed before navigating so it doesn't stay open over the new view.
        MusicButton.Flyout?.Hide();
        NavigateTo(link);
    }

    private void OnMoneyTopicRequested(string topic)
    {
        MoneyTab.IsChecked = true;
        Money.UseTopic(topic);
    }

    private async Task OnProAiRequestedAsync(string symbol)
    {
        ProTab.IsChecked = true;
        await ProPanel.OpenAsync("ai", symbol);
    }

    private async Task OpenResearchAsync(string symbol)
    {
        ResearchTab.IsChecked = true;
        await Research.ShowAsync(symbol);
    }

    private void OnTitleStripPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Buttons on the strip keep their own clicks.
        if (e.Source is Visual source && source.FindAncestorOfType<Button>(true) != null) return;
        // Only the left button drags or maximizes; other buttons fall through untouched.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        // The second click of a double click toggles maximize and returns, so it never also starts
        // a drag.
        if (e.ClickCount == 2)
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            return;
        }
        BeginMoveDrag(e);
    }

    private void OnBellChanged()
    {
        // The bell can change from non-UI code, so UpdateBell runs through the dispatcher.
        AvaloniaThreading.Dispatcher.UIThread.Post(UpdateBell);
    }

    private void OnTabBarSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // Changes of one pixel or less are ignored, and Background priority lets FitTabs run after
        // pending layout work.
        if (Math.Abs(e.NewSize.Width - _tabBarWidth) > 1)
            AvaloniaThreading.Dispatcher.UIThread.Post(FitTabs, AvaloniaThreading.DispatcherPriority.Background);
    }
}
