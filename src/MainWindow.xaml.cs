/*
 * Part of the main window: it turns typed function codes into palette commands that switch tabs
 * and open panels, and it handles the window's open and close events. Opening orders and sizes the
 * tabs, creates the toast manager, loads the host, refreshes, loads the chart, starts live updates
 * and may auto-start the run. Closing may hide the window instead, writes tab usage to disk and,
 * unless the close was cancelled, stops the loop and saves host state. StopOnClosing sees the hide
 * decision only if HideOnClosing has already run for the same event. Smaller helpers dedupe news,
 * normalise times and build risk stat tiles.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System.Collections.Generic;
using System;
using System.IO;
using System.Text.Json;

namespace TalnoVio.Desktop;

public partial class MainWindow : Window
{
    /// <summary>Maps a function code (the kind used on a terminal: DES, GP, ANR, VERDICT…) to a
    /// runnable command row, so the Bloomberg bar understands the command itself instead of merely picking a
    /// symbol. `Null` means the code is unknown and the bar should say so rather than pretend.</summary>
    PaletteItem? CommandFor(string fn, string sym) => fn switch {
      "GP" or "CHART" or "G" => new PaletteItem("📈", "GP · Chart " + sym, "Price chart", "Enter",
        () => OpenChartAsync(sym)),
      "FA" or "EE" or "DES" or "ANR" or "HDS" or "OMON" => new PaletteItem("🔎", fn + " · Research " + sym,
        "Company research", "Enter", async () => { ResearchTab.IsChecked = true; await Research.ShowAsync(sym); }),
      "RV" or "COMPS" or "COMP" => new PaletteItem("🏛", "RV · " + sym + " vs peers", "Peer comps", "Enter",
        async () => { ProTab.IsChecked = true; await ProPanel.OpenAsync("rv", sym); }),
      "AI" or "VERDICT" or "SIGNAL" or "V" => new PaletteItem("🧠", "AI Verdict · " + sym,
        "News summary + buy/sell + long/short call", "Enter",
        async () => { ProTab.IsChecked = true; await ProPanel.OpenAsync("ai", sym); }),
      "FV" or "DCF" => new PaletteItem("🏛", "DCF · Fair value of " + sym, "Discounted cash flow", "Enter",
        async () => { ProTab.IsChecked = true; await ProPanel.OpenAsync("dcf", sym); }),
      "EVT" or "EVTS" => new PaletteItem("🏛", "EVTS · What happens next for " + sym, "Event study", "Enter",
        async () => { ProTab.IsChecked = true; await ProPanel.OpenAsync("evts", sym); }),
      "NEWS" or "N" => new PaletteItem("📰", "N · News for " + sym, "Research → news", "Enter",
        async () => { ResearchTab.IsChecked = true; await Research.ShowAsync(sym); }),
      _ => null,
    };

    /// <summary>
    /// An empty list stands in when no host is loaded, so callers can enumerate without a null
    /// check.
    /// </summary>
    IEnumerable<string> WatchlistSymbols() => _host?.Config.Watchlist ?? new List<string>();

    /// <summary>
    /// Posting to the UI thread lets background code call this; replaying Tab_Click on the checked
    /// tab rebuilds its content after the badge update.
    /// </summary>
    void RefreshCheckedTab() => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
    {
      ShowLicenseBadge();
      foreach (var t in new[] { DashboardTab, PlaylistsTab, IndustriesTab, DirtyTab, HacksTab, TerminalTab, MarketsTab,
                                ResearchTab, BotsTab, SmartTab, CollectTab, MoneyTab, PlanTab, PredictTab, ArenaTab,
                                TarotTab, CashTab, ProTab, TrendTab, ForexTab })
        if (t.IsChecked == true) Tab_Click(t, new Avalonia.Interactivity.RoutedEventArgs());
    });

    void HideOnClosing(object? sender, WindowClosingEventArgs e)
    {
      // Hands-free -> hide instead of closing; otherwise quit.
      if (HandsFree.HideInsteadOfClose(this)) e.Cancel = true;
    }

    void SaveTabUsage(object? sender, WindowClosingEventArgs e)
    {
      // Only IOException is swallowed, so a disk failure never blocks closing; other exceptions
      // still propagate.
      try { File.WriteAllText(UsagePath, JsonSerializer.Serialize(_tabUse)); } catch (IOException) { }
    }

    async void OnOpened(object? sender, System.EventArgs e)
    {
      OrderTabsByUse();
      ResizablePanels.Apply(this);
      // Loaded priority defers sizing until layout has measured the tabs.
      Dispatcher.UIThread.Post(SizeToFitTabs, DispatcherPriority.Loaded);
      ShowLicenseBadge();
      _toasts = new Avalonia.Controls.Notifications.WindowNotificationManager(this) { Position = Avalonia.Controls.Notifications.NotificationPosition.BottomRight, MaxItems = 3 };
      LoadHost();
      await RefreshAsync();
      // Awaiting here puts a chart on screen before the live loop starts.
      await LoadChartAsync();      // the chart is the main event - don't leave it for a tab click
      _live.Start();
      // Auto-start needs both the config flag and a runnable host, and reuses the Start button
      // handler with a null sender.
      if (_host is { Config.AutoStart: true, CanRun: true }) Start_Click(null, new Avalonia.Interactivity.RoutedEventArgs());
    }

    void StopOnClosing(object? sender, WindowClosingEventArgs e)
    {
      // A cancelled close means the window was only hidden, so the loop and state stay as they
      // are.
      if (e.Cancel) return;                 // hands-free: keep running, just hidden
      _loop?.Cancel();
      _host?.State.Save();
    }

    bool IsFreshNews(NewsRow n)
    {
      // The URL is recorded before the age test, so an item too old on first sight stays not fresh
      // on every later call.
      var isNew = _seenNews.Add(n.Url);
      // Example: a new URL stamped three hours ago returns false, and the same URL seen again
      // always returns false.
      return isNew && n.Time > DateTime.Now.AddHours(-2);
    }

    void ArmAlerts() => _alertsArmed = true;

    // "16:15:00" -> the field shows "16:15"; anything unparsable gets the fallback.
    internal static string ValidTime(string? t, string fallback)
    {
      // Null or unparsable input returns the fallback; "1.02:30:00" parses with a day part, which
      // is dropped, giving "02:30".
      if (!TimeSpan.TryParse(t, out var ts)) return fallback;
      return $"{ts.Hours:00}:{ts.Minutes:00}";
    }

    void Stat(string label, string value, IBrush fg, string tip)
    {
      // Right and bottom margins space consecutive tiles in RiskStats.
      var panel = new StackPanel { Margin = new Avalonia.Thickness(0, 0, 22, 6) };
      panel.Children.Add(new TextBlock { Text = label, FontSize = 10.5, Foreground = Muted });
      panel.Children.Add(new TextBlock { Text = value, FontSize = 17, FontWeight = Avalonia.Media.FontWeight.Bold, Foreground = fg });
      ToolTip.SetTip(panel, tip);                       // the hover definition on the panel itself
      RiskStats.Children.Add(panel);
    }
}
