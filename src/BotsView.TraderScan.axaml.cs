/*
 * Adds the trader view and the scanner actions to the bots panel. ShowTraderAsync fetches a
 * Hyperliquid account and its fills together, then fills the stat tiles and the position and fill
 * lists. It uses _selectedTrader to drop results that arrive after another trader was picked. The
 * scanner handlers save form settings to the user config and then raise ConfigChanged, open a
 * found symbol through OpenSymbol, or copy a scanner hit into _bots as a disabled bot and open it
 * in the editor with the hit's history shown.
 */
using System.Net.Http;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TalnoVio.Strategies;

namespace TalnoVio.Desktop;

/// <summary>The "Your bots" panel: bots you've made up or bought, their charts, trades and rules.</summary>
public partial class BotsView : UserControl
{
    /// <summary>
    /// Colour brushes shared by the stat tiles and list rows: green and red mark gains and losses
    /// or long and short, and the muted shades are for labels.
    /// </summary>
    private static readonly IBrush Green = B("#22C55E");
    private static readonly IBrush GreenBg = B("#14321F");
    private static readonly IBrush Red = B("#F85149");
    private static readonly IBrush Amber = B("#F5B83D");
    private static readonly IBrush AmberBg = B("#33280F");
    private static readonly IBrush Muted = B("#7D8590");
    private static readonly IBrush MutedBg = B("#1C2430");
    private static readonly IBrush Blue = B("#58A6FF");
    private static readonly IBrush Text = B("#E6EDF3");

    /// <summary>
    /// Series the rule editor can offer, each with its display label and a starting period value.
    /// </summary>
    private static readonly (Series Kind, string Label, double Period)[] SeriesChoices =
    {
        (Series.Price, "Price", 0),
        (Series.Sma, "SMA (simple avg)", 50),
        (Series.Ema, "EMA (exp. avg)", 21),
        (Series.Rsi, "RSI", 14),
        (Series.Macd, "MACD", 0),
        (Series.MacdSignal, "MACD signal", 0),
        (Series.BollUpper, "Upper Bollinger", 20),
        (Series.BollLower, "Lower Bollinger", 20),
        (Series.PriorHigh, "N-day high", 20),
        (Series.PriorLow, "N-day low", 10),
        (Series.ChangePct, "% change over N days", 5),
        (Series.Volume, "Volume", 0),
        (Series.AvgVolume, "Avg volume", 20),
        (Series.StochK, "Stochastic %K", 14),
        (Series.AtrPct, "ATR % (volatility)", 14),
        (Series.PctFromSma, "% from SMA", 50),
        (Series.Number, "Number", 30),
    };

    private static readonly string[] OpNames = { "is below", "is above", "crosses above", "crosses below" };

    /// <summary>
    /// Shows one trader's account summary, open positions and most recent fills, or an error in the
    /// title if loading fails.
    /// </summary>
    private async Task ShowTraderAsync(string addr)
    {
        // This is set before any await so the checks after loading can tell whether a newer
        // selection has replaced this one.
        _selectedTrader = addr;
        // A trader with no saved name is shown by the first eight characters of its address.
        var name = SavedTraders().FirstOrDefault(t => t.Address == addr)?.Name ?? addr[..8];
        TraderTitle.Text = name + " · loading…";

        void Stat(string label, string value, IBrush color) =>
            TraderStats.Children.Add(new StackPanel
            {
                Margin = new Thickness(0, 0, 24, 8),
                Children =
                {
                    new TextBlock { Text = label, FontSize = 11, Foreground = Muted },
                    new TextBlock { Text = value, FontSize = 18, FontWeight = FontWeight.SemiBold, Foreground = color },
                },
            });

        try
        {
            // Both requests start before either is awaited, so they run at the same time.
            var accountTask = Hyperliquid.AccountAsync(addr);
            var fillsTask = Hyperliquid.FillsAsync(addr);
            var acc = await accountTask;
            var orders = Hyperliquid.Orders(await fillsTask);
            // If another trader was selected while this one loaded, the stale results are dropped
            // rather than drawn over the newer view.
            if (_selectedTrader != addr) return;

            TraderTitle.Text = name;
            TraderStats.Children.Clear();
            // Only orders from the last 30 days in UTC count toward the stat tiles.
            var month = orders.Where(o => o.Time > DateTime.UtcNow.AddDays(-30)).ToList();
            var pnl = month.Sum(o => o.ClosedPnl);
            // Orders with zero closed P/L are openings, so only closing orders count toward the
            // win rate.
            var closes = month.Where(o => o.ClosedPnl != 0).ToList();
            Stat("ACCOUNT", Watchdog.Money((double)acc.AccountValue), Text);
            // The sign is added by hand in front of the absolute amount, so a P/L of -120 shows as
            // "-" followed by the formatted 120.
            Stat("30-DAY REALIZED P/L", (pnl >= 0 ? "+" : "-") + Watchdog.Money((double)Math.Abs(pnl)), pnl >= 0 ? Green : Red);
            // Integer percentage, rounded down: 7 winners out of 9 closes gives 700 / 9 = 77%. The
            // tile is skipped when there are no closes, which avoids dividing by zero.
            if (closes.Count > 0) Stat("WIN RATE (30D)", $"{closes.Count(o => o.ClosedPnl > 0) * 100 / closes.Count}%", Text);
            Stat("TRADES (30D)", month.Count.ToString(), Text);
            Stat("OPEN POSITIONS", acc.Positions.Count.ToString(), Text);

            PosList.ItemsSource = acc.Positions.Select(p => new HlPosRow(
                p.Coin, p.Long ? "LONG" : "SHORT", p.Long ? Green : Red,
                $"{Watchdog.Money((double)p.ValueUsd)} @ {p.Entry:0.####} · {p.Leverage:0}x" + (p.Liquidation is { } d ? $" · liq {d:0.####}" : ""),
                (p.UnrealizedPnl >= 0 ? "+" : "-") + Watchdog.Money((double)Math.Abs(p.UnrealizedPnl)),
                p.UnrealizedPnl >= 0 ? Green : Red)).ToList();
            // Only the first 150 orders are listed. Green marks directions containing "Long" or
            // equal to "Buy", and opening orders leave the P/L column blank.
            FillList.ItemsSource = orders.Take(150).Select(o => new HlFillRow(
                o.Time.ToLocalTime().ToString("MMM d HH:mm"),
                o.Direction, o.Direction.Contains("Long") || o.Direction == "Buy" ? Green : Red,
                o.Coin, $"{Watchdog.Money((double)o.ValueUsd)} @ {o.Price:0.####}",
                o.ClosedPnl != 0 ? (o.ClosedPnl >= 0 ? "+" : "-") + Watchdog.Money((double)Math.Abs(o.ClosedPnl)) : "",
                o.ClosedPnl >= 0 ? Green : Red)).ToList();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException
                                       or KeyNotFoundException or InvalidOperationException)
        {
            // The same staleness check applies on failure. Exception types not listed here are not
            // caught and pass on to the caller.
            if (_selectedTrader != addr) return;
            TraderTitle.Text = name + " · couldn't load (" + ex.Message + ")";
        }
    }

    /// <summary>Saves the scanner settings from the form.</summary>
    private async void ScanSave_Click(object? s, RoutedEventArgs e)
    {
        try
        {
            // The config is loaded fresh from disk and changed only in its scanner section, so
            // other settings in the file are saved back as they were.
            var path = BotHost.EnsureUserConfig();
            var cfg = BotConfig.Load(path);
            cfg.Scanner.AutoScan = AutoScanBox.IsChecked == true;
            // Empty boxes fall back to 4 hours, score 5, $300 per trade and 5 open trades. Casts
            // to int drop any fraction.
            cfg.Scanner.EveryHours = (int)(ScanHoursBox.Value ?? 4);
            cfg.Scanner.MinScore = (double)(ScanMinBox.Value ?? 5);
            cfg.Scanner.AutoTrade = AutoTradeBox.IsChecked == true;
            cfg.Scanner.UsdPerTrade = ScanUsdBox.Value ?? 300;
            cfg.Scanner.MaxOpenScanTrades = (int)(ScanMaxBox.Value ?? 5);
            cfg.Save(path);
            ScanSaveMsg.Text = cfg.Scanner.AutoTrade
                ? "Saved · auto-trading setups in " + (_host?.ModeLabel ?? "current") + " mode"
                : "Saved";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            ScanSaveMsg.Text = "Couldn't save: " + ex.Message;
            // Returning here means listeners are only told about a save that succeeded.
            return;
        }
        if (ConfigChanged is not null) await ConfigChanged();
    }

    /// <summary>A scanner setup's Chart button: opens that symbol in the terminal.</summary>
    private async void ScanChart_Click(object? s, RoutedEventArgs e)
    {
        // Nothing happens unless the sender is a button whose Tag holds a symbol string and a
        // handler is attached.
        if (s is Button { Tag: string sym } && OpenSymbol is not null) await OpenSymbol(sym);
    }

    /// <summary>A scanner setup's Use button: copies the found setup in as a new (disabled) bot to edit.</summary>
    private void ScanMake_Click(object? s, RoutedEventArgs e)
    {
        // The button's Tag is an index into _hits, and an index past the end is ignored.
        if (s is not Button { Tag: int idx } || idx >= _hits.Count) return;
        var hit = _hits[idx];
        var bot = hit.Strategy.Clone();
        // The new id is the first eight hex characters of a fresh GUID.
        bot.Id = Guid.NewGuid().ToString("N")[..8];
        bot.Name = hit.Strategy.Name + " · " + hit.Symbol;
        bot.Symbol = hit.Symbol;
        // The copy starts disabled so it cannot trade until the user enables and saves it.
        bot.Enabled = false;
        _bots.Add(bot);
        MineTab.IsChecked = true;
        RefreshList();
        Edit(bot);
        // The hit's stored history becomes the current result, so the editor shows it without
        // running anything again.
        _result = hit.History;
        ShowResult(hit.History, bot);
        EditorMsg.Text = "Made from the scanner. Tick Enabled and Save to let it trade.";
        EditorMsg.Foreground = Green;
    }
}
