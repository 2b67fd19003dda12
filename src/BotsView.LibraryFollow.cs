using System.Net.Http;
using System.Text.Json;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using TalnoVio.Strategies;

namespace TalnoVio.Desktop;

/// <summary>
/// A "robot" you can configure, backtest and paper-trade.
/// </summary>
public partial class BotsView : UserControl
{
    private void ShowResult(BacktestResult r, Strategy s)
    {
        StatsPanel.Children.Clear();
        bool dca = s.Kind == StrategyKind.Dca;
        //# what it made vs what buy-and-hold would: the whole point of a bot
        AddStat(dca ? "PROFIT ON MONEY IN" : "BOT RETURN",
            $"{r.ReturnPct:+0.0;-0.0}%", r.ReturnPct >= 0 ? Green : Red);
        //# S&P 500 for a basket, and what this ticker did for a single-name bot
        AddStat(s.Kind == StrategyKind.Basket ? "S&P 500 (SPY)" : "BUY & HOLD",
            $"{r.BuyHoldPct:+0.0;-0.0}%", r.BuyHoldPct >= 0 ? Green : Red);
        // EDGE is hidden for DCA because its return is profit on money put in, which does not
        // compare directly with lump-sum buy-and-hold.
        if (!dca) AddStat("EDGE", $"{r.EdgePct:+0.0;-0.0} pts", r.EdgePct >= 0 ? Green : Red);
        AddStat(dca ? "BUYS" : "TRADES", r.Trades.ToString(), Text);
        if (!double.IsNaN(r.WinRatePct))
            AddStat("WIN RATE", $"{r.WinRatePct:0}%", r.WinRatePct >= 50 ? Green : Amber);
        if (!double.IsNaN(r.AvgTradePct))
            AddStat("AVG TRADE", $"{r.AvgTradePct:+0.00;-0.00}%", r.AvgTradePct >= 0 ? Green : Red);
        AddStat("MAX DRAWDOWN", $"{r.MaxDrawdownPct:0.0}%", Red);
        if (!dca && s.Kind == StrategyKind.Rules) AddStat("TIME IN MARKET", $"{r.ExposurePct:0}%", Text);

        //# the fair sentence: when a bot underperforms a hold, say so
        BtNote.Text = $"{r.Symbol} · {r.From:MMM d, yyyy} – {r.To:MMM d, yyyy} · "
            + (r.EdgePct >= 0 || dca
                ? "Past results don't guarantee future ones - paper-trade it first."
                : "Buy-and-hold did better here. Bots usually earn their keep by cutting drawdowns (see MAX DRAWDOWN) rather than raw return.");

        // Newest trades first, capped at 200 rows to keep the list light.
        TradeList.ItemsSource = r.TradeList.AsEnumerable().Reverse().Take(200)
            .Select(t => RowOf(t, dca))
            .ToList();
        DrawEquity();
    }

    private void DrawEquity()
    {
        EquityCanvas.Children.Clear();
        // Needs at least two equity points, since one point cannot make a line.
        if (_result is not { Equity.Count: > 1 } r) return;
        double w = EquityCanvas.Bounds.Width, h = EquityCanvas.Bounds.Height;
        // Also returns on a canvas too small for the fixed margins to leave a usable plot area.
        if (w < 100 || h < 60) return;                              //# not laid out yet

        var bot = r.Equity.Select(p => (Time: p.Date, V: (p.Value - 1) * 100)).ToList();      //# % vs start
        var bnh = r.BuyHold.Select(p => (Time: p.Date, V: (p.Value - 1) * 100)).ToList();

        // Both lines share one scale, and 0 is always inside it so the 0% gridline is on the chart
        // even when every value is above or below zero.
        double lo = Math.Min(0, bot.Concat(bnh).Min(p => p.V)), hi = Math.Max(0, bot.Concat(bnh).Max(p => p.V));
        // Pads the range by 6% of the span plus a flat half point so the lines never touch the
        // edges and a perfectly flat curve still gets a nonzero height; from 0 to 20, m = 1.7 and
        // the axis runs -1.7 to 21.7.
        double m = (hi - lo) * 0.06 + 0.5;
        lo -= m; hi += m;
        DateTime t0 = r.From, t1 = r.To;

        // The 46 px left margin holds the percent labels and 10 px stays free on the right;
        // Math.Max guards against a zero-length date range dividing by zero.
        double xAt(DateTime t) => 46 + (w - 46 - 10) * (t - t0).TotalMilliseconds / Math.Max(1, (t1 - t0).TotalMilliseconds);
        // 10 px are kept on top and 20 at the bottom for the legend; higher values get smaller y
        // because screen y grows downward.
        double yAt(double v) => 10 + (h - 30) * (hi - v) / (hi - lo);

        //# gridlines + axis labels for the 0% line and the two extremes
        foreach (var v in new[] { lo + m, 0.0, hi - m }.Distinct())
        {
            EquityCanvas.Children.Add(new Line
            {
                StartPoint = new Point(46, yAt(v)), EndPoint = new Point(w, yAt(v)),
                Stroke = v == 0 ? Muted : MutedBg, StrokeThickness = 1
            });
            var lab = new TextBlock { Text = $"{v:+0;-0;0}%", FontSize = 10, Foreground = Muted };
            Canvas.SetLeft(lab, 0); Canvas.SetTop(lab, yAt(v) - 7);
            EquityCanvas.Children.Add(lab);
        }

        //# downsample to a few thousand points per line so daily bars don't mean one segment per pixel
        foreach (var (pts, brush, thick) in new[] { (bnh, Muted, 1.3), (bot, Blue, 2.4) })
        {
            // With 4,500 points step is 3, so about 1,500 points are drawn; under 3,000 points
            // step stays 1 and every point is kept.
            int step = Math.Max(1, pts.Count / 1500);
            EquityCanvas.Children.Add(new Polyline
            {
                Points = pts.Where((_, i) => i % step == 0 || i == pts.Count - 1).Select(p => new Point(xAt(p.Time), yAt(p.V))).ToList(),
                Stroke = brush, StrokeThickness = thick
            });
        }

        var key = new TextBlock { Text = "━ bot   ━ buy & hold", FontSize = 11, Foreground = Muted };
        // The plain Text set above is replaced by coloured runs, so each legend entry matches its
        // line colour.
        key.Inlines?.Clear();
        key.Inlines = new Avalonia.Controls.Documents.InlineCollection
        {
            new Avalonia.Controls.Documents.Run("━ bot   ") { Foreground = Blue },
            new Avalonia.Controls.Documents.Run("━ buy & hold") { Foreground = Muted }
        };
        Canvas.SetLeft(key, 52); Canvas.SetTop(key, h - 16);
        EquityCanvas.Children.Add(key);
    }

    //# ---------------------------------------------------------------- strategy library
    //# builds the category chips once
    private void BuildLibCats()
    {
        // Chips are built only once; the counts shown are from the first build.
        if (LibCats.Children.Count > 0) return;
        foreach (var cat in new[] { "All" }.Concat(Presets.Categories))
        {
            int n = cat == "All" ? _presets.Count : _presets.Count(p => p.Category == cat);
            var rb = new RadioButton
            {
                Content = $"{cat} ({n})", GroupName = "libcat", FontSize = 12.5, IsChecked = cat == _libCat
            };
            rb.Classes.Add("range");
            rb.IsCheckedChanged += (o, _) =>
            {
                // The handler fires for unchecking too; only the newly checked chip re-renders the
                // list.
                if (o is RadioButton { IsChecked: true })
                {
                    _libCat = cat;
                    // Re-renders with the last stored results, so switching category does not drop
                    // backtest numbers.
                    ShowLibrary(_libResults);
                }
            };
            LibCats.Children.Add(rb);
        }
    }

    /// <summary>Renders the library, with each strategy's last backtest result when there is one.</summary>
    private void ShowLibrary(Dictionary<int, BacktestResult>? results)
    {
        BuildLibCats();
        _libResults = results;
        // The index i is the preset's position in _presets, which is the key used in the results
        // dictionary, so it is taken before the category filter.
        LibList.ItemsSource = _presets.Select((p, i) => (s: p, i))
            .Where(x => _libCat == "All" || x.s.Category == _libCat)
            .Select(x =>
            {
                var (s, i) = x;
                var b = results?.GetValueOrDefault(i);
                string perf; IBrush tint;
                if (b is null)
                {
                    perf = "Press ▶ Compare all to backtest.";
                    tint = Muted;
                }
                else if (s.Kind == StrategyKind.Basket)
                {
                    // Basket results compare with their own benchmark, so the text says so rather
                    // than naming the symbol box ticker.
                    perf = $"{b.ReturnPct:+0;-0}% vs S&P 500 {b.BuyHoldPct:+0;-0}% (5y, own basket) · max drawdown {b.MaxDrawdownPct:0}%";
                    tint = b.EdgePct >= 0 ? Green : Amber;
                }
                else if (s.Kind == StrategyKind.Dca)
                {
                    perf = $"DCA profit {b.ReturnPct:+0;-0}% on money in vs lump-sum buy & hold {b.BuyHoldPct:+0;-0}% · max drawdown {b.MaxDrawdownPct:0}%";
                    tint = b.ReturnPct >= 0 ? Green : Red;             //# "wins" measured in profit, the DCA way
                }
                else
                {
                    perf = $"{b.ReturnPct:+0;-0}% vs buy & hold {b.BuyHoldPct:+0;-0}% · {b.Trades} trades · {b.WinRatePct:0}% wins · max drawdown {b.MaxDrawdownPct:0}%";
                    tint = b.EdgePct >= 0 ? Green : (b.ReturnPct >= 0 ? Amber : Red);   //# green if it wins, amber if it's just profitable, red if it loses
                }
                return new LibRow(i, s.Name, s.Category, s.Description, s.Summary, perf, tint);
            })
            .ToList();
    }

    /// <summary>
    /// Backtests every library strategy against the chosen symbol, then ranks them.
    /// One fetch of the symbol's prices, reused by every single-symbol bot.
    /// </summary>
    private async void LibCompare_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // An empty box falls back to SPY, but whitespace alone becomes an empty symbol after Trim.
        string sym = (LibSymbolBox.Text ?? "SPY").Trim().ToUpperInvariant();
        StatusText.Text = $"Backtesting {_presets.Count} bots on {sym}…";
        try
        {
            //# rules and DCA run on THIS ticker's prices; baskets run on their own universe and benchmark
            var bars = await History.DailyAsync(sym, "5y");
            // Roughly a year of trading days is the floor before any bot is run.
            if (bars.Count < 250) { StatusText.Text = "Not enough history for " + sym; return; }

            var results = new Dictionary<int, BacktestResult>();
            for (int i = 0; i < _presets.Count; i++)
            {
                // Each preset is cloned so setting the symbol here never changes the library copy.
                var bot = _presets[i].Clone();
                if (bot.Kind == StrategyKind.Basket)
                    results[i] = await Backtester.RunAsync(bot, "5y");
                else
                {
                    bot.Symbol = sym;
                    results[i] = Backtester.Run(bot, bars);
                }
            }
            ShowLibrary(results);

            //# the honest headline: the rule bot with the best return for its drawdown
            var best = results.Where(kv => _presets[kv.Key].Kind == StrategyKind.Rules)
                .OrderByDescending(kv => kv.Value.ReturnPct / (1 + Math.Abs(kv.Value.MaxDrawdownPct) / 20.0)).First();
            StatusText.Text = $"{sym}: best risk-adjusted bot = {_presets[best.Key].Name} ({best.Value.ReturnPct:+0;-0}%, max drawdown {best.Value.MaxDrawdownPct:0}%)";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            StatusText.Text = "Couldn't load prices for " + sym;
        }
    }

    /// <summary>Copies a library strategy into My bots, left disabled, and opens it under the symbol in the box.</summary>
    private void UsePreset_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is not Button { Tag: int idx }) return;
        var bot = _presets[idx].Clone();
        // First 8 hex characters of a new GUID serve as a short id.
        bot.Id = Guid.NewGuid().ToString("N")[..8];
        // Copied bots start disabled so nothing trades before the user saves and enables them.
        bot.Enabled = false;

        //# the symbol box says what the bot will be for; baskets and DCA keep their own
        string sym = (LibSymbolBox.Text ?? "").Trim().ToUpperInvariant();
        if (sym.Length > 0 && bot.Kind == StrategyKind.Rules)
            bot.Symbol = sym;

        _bots.Add(bot);
        MineTab.IsChecked = true;
        RefreshList();
        Edit(bot);
        EditorMsg.Text = "Copied from the library. Check the symbol, Backtest, tick Enabled and Save.";
        EditorMsg.Foreground = Green;
    }

    // ---------------------------------------------------------------------- traders

    /// <summary>The saved list, loaded through the engine's BotConfig (defaults when absent).</summary>
    private static List<FollowedTrader> SavedTraders()
        => BotConfig.Load(BotHost.EnsureUserConfig()).CopyTraders.Traders;

    /// <summary>Loads the saved config, applies a change to its trader list and saves it back.</summary>
    private void SaveTraders(Action<List<FollowedTrader>> change)
    {
        // Each change reloads the file first, so edits made elsewhere since the last load are
        // kept.
        string path = BotHost.EnsureUserConfig();
        var cfg = BotConfig.Load(path);
        change(cfg.CopyTraders.Traders);
        cfg.Save(path);
    }

    private void ShowFollowed()
    {
        FollowedList.ItemsSource = SavedTraders().Select(t => new FollowedRow(
            t.Name.Length > 0 ? t.Name : "Trader", t.Address,
            t.Address.Length > 14 ? t.Address[..8] + "…" + t.Address[^6..] : t.Address,
            t.Copy, t.Alerts)).ToList();
    }

    private async Task LoadTradersAsync()
    {
        ShowFollowed();
        // The leaderboard is fetched once per session; a failed fetch leaves ItemsSource null, so
        // the next call retries.
        if (LeaderList.ItemsSource is not null) return;            //# already rendered
        try
        {
            //# Hyperliquid's own leaderboard
            var leaders = await Hyperliquid.LeaderboardAsync();
            LeaderList.ItemsSource = leaders
                .Where(l => l.AccountValue > 50_000) //# filters out tiny accounts
                .OrderByDescending(l => l.PnlMonth).Take(40)    //# top 40 by 30-day PnL
                .Select(l => new HlLeaderRow(l.Name.Length > 0 ? l.Name : l.Address[..8] + "…" + l.Address[^4..],
                    l.Address,
                    $"30d {Watchdog.Money((double)Math.Abs(l.PnlMonth))}{(l.PnlMonth < 0 ? " loss" : "")} ({l.RoiMonth*100:+0;-0}%) · acct {Watchdog.Money((double)l.AccountValue)}"))
                .ToList();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or KeyNotFoundException)
        {
            //# leaderboard unreachable — they can still follow by address
        }
    }

    private async void FollowTrader_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        => await FollowAsync((TraderName.Text ?? "").Trim(), (TraderAddress.Text ?? "").Trim());

    private async void FollowLeader_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        //# row comes from the leaderboard: follow it by address, without a name
        if (sender is Button { Tag: string addr }) await FollowAsync("", addr);
    }

    private async Task FollowAsync(string name, string addr)
    {
        if (!Hyperliquid.IsAddress(addr))
        {
            TraderMsg.Text = "That's not a valid address (it should look like 0x followed by 40 letters/numbers).";
            TraderMsg.Foreground = Red;
            return;
        }
        // Duplicate check ignores case, so the same address in different letter case is not
        // followed twice.
        if (SavedTraders().Any(t => t.Address.Equals(addr, StringComparison.OrdinalIgnoreCase)))
        { TraderMsg.Text = "Already following."; return; }

        // New follows get alerts only; copying stays off until the user opts in.
        SaveTraders(l => l.Add(new FollowedTrader { Name = name.Length > 0 ? name : addr[..8], Address = addr, Alerts = true, Copy = false }));
        TraderName.Text = TraderAddress.Text = "";
        TraderMsg.Text = "Following with alerts. Tick \"Copy trades\" to copy their long trades into your account.";
        TraderMsg.Foreground = Green;
        // Lets the host reload the saved config before the list is redrawn.
        if (ConfigChanged is not null) await ConfigChanged();
        ShowFollowed();
        await ShowTraderAsync(addr);
    }

    private async void Unfollow_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string addr }) return;
        // Removal compares exactly, unlike the case-insensitive duplicate check; it uses the
        // address stored in the row, so it matches the saved entry.
        SaveTraders(l => l.RemoveAll(t => t.Address == addr));
        if (ConfigChanged is not null) await ConfigChanged();
        ShowFollowed();
    }

    /// <summary>Clicking a followed trader opens their holdings view.</summary>
    private async void Followed_Selected(object sender, Avalonia.Controls.SelectionChangedEventArgs e)
    {
        if (FollowedList.SelectedItem is FollowedRow r)
            await ShowTraderAsync(r.Address);
    }
}
