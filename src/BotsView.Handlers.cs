/*
 * Event handlers and view helpers for the bots screen, covering backtesting, autopilot review and
 * approval, copy and alert settings for followed traders, and a market-wide setup scan.
 * Long-running handlers disable their button, write progress to a message or status line, await
 * the work, then show results or an error. Backtest results are kept in _result, scan hits in
 * _hits, and the selected autopilot run in _pilotRunIndex, which approval reads and a new run
 * resets.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using TalnoVio.Strategies;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace TalnoVio.Desktop;

public partial class BotsView : UserControl
{
        private void AddStat(string label, string value, IBrush fg)
        {
            var stack = new StackPanel { Margin = new Thickness(0, 0, 26, 4) };
            stack.Children.Add(new TextBlock { Text = label, FontSize = 11, Foreground = Muted });
            stack.Children.Add(new TextBlock { Text = value, FontSize = 18, FontWeight = FontWeight.Bold, Foreground = fg });
            StatsPanel.Children.Add(stack);
        }

        /// <summary>
        /// DCA rows show the buy date and price with no P&amp;L text; other rows show entry to
        /// exit, or "now" while open. Colour follows PnlPct's sign, so zero is green; 3.14 formats
        /// as "+3.1%".
        /// </summary>
        private BtTradeRow RowOf(BacktestTrade t, bool dca)
        {
            var when = !dca
                ? $"{t.Entry:MMM d, yy} → {(t.Open ? "now" : t.Exit.ToString("MMM d, yy"))}"
                : $"{t.Entry:MMM d, yyyy} buy @ {t.EntryPrice:0.##}";
            return new BtTradeRow(when,
                dca ? t.Reason : $"{t.EntryPrice:0.##} → {t.ExitPrice:0.##} · {t.Reason}",
                dca ? "" : $"{t.PnlPct:+0.0;-0.0}%",
                t.PnlPct >= 0 ? Green : Red);
        }

        /// <summary>
        /// Maps a time and value into a chart of width w and height h, with a 46-pixel left margin,
        /// 6 on the right, 4 on top and 18 at the bottom. For example, w = 452 and t halfway
        /// between t0 and t1 give x = 46 + 0.5 * 400 = 246. If t0 equals t1, the Math.Max keeps the
        /// divisor at one second and x stays at 46.
        /// </summary>
        private Point PointOf(DateTime t, double v, DateTime t0, DateTime t1, double w, double hi, double lo, double h) => new(
            46 + (t - t0).TotalSeconds / Math.Max(1, (t1 - t0).TotalSeconds) * (w - 46 - 6),
            4 + (hi - v) / (hi - lo) * (h - 22));

    private void OnToggleCopy(string addr, bool on)
    {
        // Every saved trader with this exact address is updated, so duplicate entries all change
        // together.
        SaveTraders(l =>
        {
            foreach (var f in l.Where(t => t.Address == addr))
                f.Copy = on;
        });
    }

    private void OnToggleAlerts(string addr, bool on)
    {
        SaveTraders(l =>
        {
            foreach (var f in l.Where(t => t.Address == addr))
                f.Alerts = on;
        });
    }

    /// <summary>A stat cell for a selected trader.</summary>
    private void AddTraderStat(string label, string value, IBrush fg)
    {
        var stack = new StackPanel { Margin = new Thickness(0, 0, 22, 4) };
        stack.Children.Add(new TextBlock { Text = label, FontSize = 10.5, Foreground = Muted });
        stack.Children.Add(new TextBlock { Text = value, FontSize = 16, FontWeight = FontWeight.Bold, Foreground = fg });
        TraderStats.Children.Add(stack);
    }

    private async void OnRunBacktest(object? sender, RoutedEventArgs e)
    {
        var error = ReadEditor();
        if (error != null)
        {
            EditorMsg.Text = error;
            EditorMsg.Foreground = Red;
            return;
        }
        // The range comes from the chosen item's Tag, falling back to "5y" when nothing is
        // selected or the Tag is not a string.
        var range = (RangeBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "5y";
        EditorMsg.Text = $"Backtesting {_edit.Symbol} over {range}…";
        EditorMsg.Foreground = Muted;
        try
        {
            _result = await Backtester.RunAsync(_edit, range);
            ShowResult(_result, _edit);
            EditorMsg.Text = "";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            EditorMsg.Text = ex is InvalidOperationException ? ex.Message : "Couldn't load prices for " + _edit.Symbol;
            EditorMsg.Foreground = Red;
        }
    }

    private async void OnPilotApprove(object? sender, RoutedEventArgs e)
    {
        if (_host == null || _pilotRunIndex < 0)
            return;
        // Disabling the button during the await blocks a second approval of the same run.
        PilotApproveButton.IsEnabled = false;
        await Autopilot.ApproveAsync(_host, _pilotRunIndex);
        PilotApproveButton.IsEnabled = true;
        await LoadPilotAsync();
    }

    private async void OnPilotRun(object? sender, RoutedEventArgs e)
    {
        if (_host == null)
        {
            PilotMsg.Foreground = Red;
            PilotMsg.Text = "The bot couldn't load - check Settings.";
            return;
        }
        PilotRunButton.IsEnabled = false;
        PilotMsg.Foreground = Muted;
        PilotMsg.Text = "Reviewing markets, crypto, news and smart money… (about a minute)";
        var run = await Autopilot.RunAsync(_host, true);
        PilotMsg.Foreground = run == null ? Red : Green;
        PilotMsg.Text = run == null ? "The review didn't finish - see the log at the bottom." : "Done.";
        // Resetting the index to -1 makes OnPilotApprove return early until it is set again.
        _pilotRunIndex = -1;
        await LoadPilotAsync();
    }

        private async void OnScan(object? sender, RoutedEventArgs e)
        {
            ScanMarketButton.IsEnabled = false;
            // Heatmap tickers have '-' swapped for '.', so "A-B" becomes "A.B".
            var universe = Heatmap.Universe.SelectMany(u => u.Tickers)
                .Select(s => s.Replace('-', '.'));
            // The case-insensitive Distinct drops repeats across the heatmap, watchlist and fixed
            // list.
            var assets = universe.Concat(_host?.Config.Watchlist ?? [])
                .Concat(new[] { "SPY", "QQQ", "IWM", "BTC/USD", "ETH/USD", "SOL/USD", "XRP/USD", "DOGE/USD", "COIN", "MSTR" })
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            // Progress is created on the UI thread, so its callback can set StatusText directly.
            var progress = new Progress<(int done, int total)>(p => StatusText.Text = $"Scanning {p.done}/{p.total}…");
            try
            {
                var hits = await Scanner.ScanAsync(assets, _presets, progress, 2);
                _hits = hits;
                ScanList.ItemsSource = hits.Select((h, i) => new ScanRow(
                    i, h.Symbol, LineChart.FormatValue(h.Price), h.Strategy.Name,
                    h.SignalDate.Date == DateTime.UtcNow.Date ? "fired today" : $"fired {h.SignalDate:MMM d}",
                    string.Join(" AND ", h.Strategy.Entry.Select(c => c.Text)),
                    $"{h.Score:0.0}", h.Score >= 5 ? Green : (h.Score > 0 ? Amber : Red),
                    $"{h.History.WinRatePct:0}%", $"{h.History.AvgTradePct:+0.0;-0.0}%",
                    h.History.AvgTradePct >= 0 ? Green : Red, h.History.Trades.ToString(), $"{h.History.MaxDrawdownPct:0}%")).ToList();
                StatusText.Text = $"{hits.Count} setups across {assets.Count} symbols · {DateTime.Now:HH:mm} · ranked by 5-year track record";
                // Takes the first hit in the order the scanner returned it that scores 5 or more.
                var top = hits.FirstOrDefault(h => h.Score >= 5);
                if (top != null)
                    Log.Info($"🔎 Scanner: top setup {top.Symbol} - {top.Strategy.Name} ({top.History.WinRatePct:0}% win rate over {top.History.Trades} past trades)");
            }
            finally { ScanMarketButton.IsEnabled = true; }
        }
}
