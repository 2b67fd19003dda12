/*
 * Drives the bots screen: a list of strategy objects, a form that edits one of them, and the
 * autopilot settings and holdings panel. Picking a row calls Edit, which copies a Strategy into
 * the controls and builds one editable row per condition. ReadEditor copies the controls back and
 * validates them, and Save_Click writes clones of every bot to the user config, then raises
 * ConfigChanged. The autopilot handlers each load the stored state, change it, save it and then
 * call LoadPilotAsync to redraw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using TalnoVio.Strategies;

namespace TalnoVio.Desktop
{
    /// <summary>
    /// The bot marketplace - a plain-English list of ready-made bots (conditions you can
    /// tweak), each togglable (Enabled) and backtestable.
    /// </summary>
    public partial class BotsView : UserControl
    {
        /// <summary>
        /// Lists the autopilot's stock, crypto and forex holdings, summing unrealized P/L as it
        /// goes, then shows realized plus unrealized P/L in the title.
        /// </summary>
        private async Task ShowPilotHoldingsAsync(AutopilotState s)
        {
            List<Position> positions = [];
            if (_host != null)
            {
                // If the broker call throws one of these errors, positions stays empty, so every
                // stock or crypto row shows "-" and adds 0 to the total.
                try { positions = await _host.Alpaca.GetPositionsAsync(); }
                catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException) { }
            }
            decimal unreal = 0m;
            var rows = new List<PilotHoldRow>();
            // Stocks + crypto - matched to the broker's positions.
            rows.AddRange(s.Holdings.Values.Select(h =>
            {
                // Both symbols go through Util.Norm before comparing, and the first matching
                // broker position is used.
                var pos = positions.FirstOrDefault(x => Util.Norm(x.Symbol) == Util.Norm(h.Symbol));
                // P/L is broker market value minus the dollars put in: a 1,000 holding now worth
                // 1,180 gives +180, shown as "+$180". A holding with no matching position counts
                // as 0, so it is drawn green.
                decimal pl = pos == null ? 0m : pos.MarketValue - h.Usd;
                // AddRange runs the Select at once, so unreal holds the full stock and crypto sum
                // before the forex part adds to it.
                unreal += pl;
                return new PilotHoldRow(h.Symbol,
                    $"${h.Usd:N0} since {h.Opened:MMM d} · {h.Reason}",
                    pos == null ? "-" : $"{pl:+$#,0;-$#,0} ({pos.UnrealizedPlPct * 100:+0.0;-0.0}%)",
                    pl >= 0 ? Green : Red);
            }));
            // Forex - priced from the latest quotes.
            if (s.FxHoldings.Count > 0)
            {
                // If the quote fetch fails, mids stays empty and every forex row shows "-" and
                // adds 0.
                Dictionary<string, double> mids = [];
                try
                {
                    var quotes = await ForexData.QuotesAsync();
                    // Keyed by pair name, the same key each forex holding is looked up by below.
                    mids = quotes.ToDictionary(x => x.Pair.Name, x => x.Mid);
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { }
                foreach (var h in s.FxHoldings.Values)
                {
                    var pair = ForexData.Find(h.Pair);
                    // P/L is only computed when the pair is known and has a mid price; the whole
                    // mids map is passed to PnlUsd as well.
                    double? pl = pair != null && mids.TryGetValue(h.Pair, out var mid)
                        ? ForexData.PnlUsd(pair, h.Long, h.Units, h.Entry, mid, mids) : (double?)null;
                    unreal += (decimal)(pl ?? 0);
                    rows.Add(new PilotHoldRow(h.Pair + " " + (h.Long ? "LONG" : "SHORT"),
                        $"{h.Units:N0} units @ {pair?.Format(h.Entry)} · stop {pair?.Format(h.StopLoss)} · {(h.Venue == "oanda" ? "OANDA" : "sim FX")} · {h.Reason}",
                        pl == null ? "-" : $"{pl.Value:+$#,0.00;-$#,0.00}",
                        (pl ?? 0) >= 0 ? Green : Red));
                }
            }
            PilotHoldings.ItemsSource = rows;
            // Total is stock and crypto realized P/L, plus all unrealized P/L, plus forex realized
            // P/L converted from double.
            decimal total = s.RealizedPnl + unreal + (decimal)s.FxRealizedPnl;
            PilotHoldTitle.Text = $"AUTOPILOT HOLDINGS · {rows.Count} · TOTAL P/L {total:+$#,0;-$#,0}";
            PilotHoldTitle.Foreground = total >= 0 ? Green : Red;
        }

        /// <summary>
        /// Saves the autopilot settings from the form. wasOff is true only when the box is ticked
        /// and the stored settings were off, so the "ON" message and log line appear only on that
        /// switch.
        /// </summary>
        private void PilotSave_Click(object? sender, RoutedEventArgs e)
        {
            var s = Autopilot.Load();
            var p = s.Settings;
            bool wasOff = PilotOnBox.IsChecked == true && !p.Enabled;
            p.Enabled = PilotOnBox.IsChecked == true;
            // Index 1 means suggest only; any other index, including -1 for no selection, turns on
            // automatic trading.
            p.AutoExecute = PilotModeBox.SelectedIndex != 1;
            p.Budget = PilotBudgetBox.Value ?? 5000;
            // The per-trade cap never exceeds the budget: a budget of 500 with 1,000 per trade
            // stores 500.
            p.MaxPerTrade = Math.Min(PilotPerTradeBox.Value ?? 1000, p.Budget);
            p.MaxTradesPerDay = (int)(PilotTradesBox.Value ?? 4);
            // A parsable time is stored as two-digit hours and minutes, so "9:5" becomes "09:05";
            // anything unparsable falls back to "10:00".
            p.RunAt = TimeSpan.TryParse(PilotTimeBox.Text, out var t) ? $"{t.Hours:00}:{t.Minutes:00}" : "10:00";
            p.StopLossPct = (double)(PilotStopBox.Value ?? 10);
            p.KillSwitchPct = (double)(PilotKillBox.Value ?? 15);
            // Index 0 is Careful and 2 is Aggressive; every other index, including -1, gives
            // Balanced.
            p.Style = PilotStyleBox.SelectedIndex switch { 0 => "Careful", 2 => "Aggressive", _ => "Balanced" };
            p.AllowStocks = PilotStocksBox.IsChecked == true;
            p.AllowCrypto = PilotCryptoBox.IsChecked == true;
            p.AllowForex = PilotFxBox.IsChecked == true;
            p.FxRiskPct = (double)(PilotFxRiskBox.Value ?? 1);
            Autopilot.Save(s);
            PilotMsg.Foreground = Green;
            PilotMsg.Text = wasOff ? "Autopilot is ON. It reviews the market every day at " + p.RunAt + " while THRONE is open." : "Saved.";
            if (wasOff)
            {
                Log.Info($"🧠 Autopilot turned ON ({(p.AutoExecute ? "trades automatically" : "suggest only")}, ${p.Budget:N0} budget, {_host?.ModeLabel ?? "current"} mode).");
            }
            LoadPilotAsync();
        }

        /// <summary>
        /// Clears the pause and resets RealizedPnl to 0, so the loss counter starts over from
        /// nothing.
        /// </summary>
        private void PilotResume_Click(object? sender, RoutedEventArgs e)
        {
            var s = Autopilot.Load();
            s.Paused = false;
            s.PauseReason = "";
            s.RealizedPnl = 0;
            Autopilot.Save(s);
            Log.Info("🧠 Autopilot resumed (loss counter reset).");
            LoadPilotAsync();
        }
        private void PilotHistory_Selected(object? sender, SelectionChangedEventArgs e)
        {
            if (PilotHistory.SelectedItem is PilotRunRow row)
            {
                // State is read from storage again on each selection, and row.Index picks the run
                // to show.
                ShowPilotRun(Autopilot.Load(), row.Index);
            }
        }

        private void PilotSource_Click(object? sender, RoutedEventArgs e)
        {
            // Opens only when the sender is a Button whose Tag holds a string.
            if (sender is Button b && b.Tag is string url)
            {
                Shell.Open(url);
            }
        }

        /// <summary>
        /// Rebuilds every list row from _bots. Status takes the first match of OFF (disabled), IN
        /// TRADE, then ON.
        /// </summary>
        private void RefreshList()
        {
            var state = _host?.State;
            BotList.ItemsSource = _bots.Select(b =>
            {
                // A bot is in a trade if the running state has a position under its Id or a
                // non-empty grid holding list. Without a host, no bot is ever shown in a trade.
                bool inTrade = state != null
                    && (state.StrategyPositions.ContainsKey(b.Id) || state.GridHeld.TryGetValue(b.Id, out var held) && held.Count > 0);
                string status;
                IBrush bg, fg;
                if (!b.Enabled)
                {
                    status = "OFF"; bg = MutedBg; fg = Muted;
                }
                else if (inTrade)
                {
                    status = "IN TRADE"; bg = AmberBg; fg = Amber;
                }
                else
                {
                    status = "ON"; bg = GreenBg; fg = Green;
                }
                // Dca and Grid have their own labels, and every other kind is labelled "Rules".
                string kind = b.Kind switch { StrategyKind.Dca => "DCA", StrategyKind.Grid => "Grid", _ => "Rules" };
                return new BotRow(b.Name, $"{b.Symbol} · {kind} · ${b.UsdPerTrade:N0}", status, bg, fg, b);
            }).ToList();
            string? mode = _host?.ModeLabel;
            // Gives text such as "2 of 5 bots enabled"; the mode suffix is added only when a host
            // supplies a label.
            StatusText.Text = $"{_bots.Count(b => b.Enabled)} of {_bots.Count} bots enabled" + (mode != null ? " · mode: " + mode : "");
        }

        private void Bot_Selected(object? sender, SelectionChangedEventArgs e)
        {
            if (BotList.SelectedItem is BotRow row)
            {
                Edit(row.S);
            }
        }

        /// <summary>
        /// Creates an RSI(14) bot that buys below 30 and sells above 60. It joins _bots at once but
        /// reaches the config file only through Save_Click.
        /// </summary>
        private void New_Click(object? sender, RoutedEventArgs e)
        {
            var s = new Strategy
            {
                Name = "My strategy",
                Symbol = "SPY",
                Entry = { new Condition(new Operand(Series.Rsi, 14), Op.Below, Operand.Num(30)) },
                Exit = { new Condition(new Operand(Series.Rsi, 14), Op.Above, Operand.Num(60)) },
            };
            _bots.Add(s);
            RefreshList();
            Edit(s);
            EditorMsg.Text = "New bot - change the rules, then Backtest and Save.";
            EditorMsg.Foreground = Muted;
        }

        /// <summary>
        /// _edit points at the same Strategy, not a copy, so condition rows change it directly,
        /// while the other fields are copied back only by ReadEditor. _loading is true only while
        /// the controls are filled.
        /// </summary>
        private void Edit(Strategy s)
        {
            _loading = true;
            _edit = s;
            EditorEmpty.IsVisible = false;
            EditorBody.IsVisible = EditorButtons.IsVisible = true;
            NameBox.Text = s.Name;
            SymbolBox.Text = s.Symbol;
            // The combo index equals the StrategyKind value, and ShowKindPanels and ReadEditor
            // cast it back.
            KindBox.SelectedIndex = (int)s.Kind;
            UsdBox.Value = s.UsdPerTrade;
            EnabledBox.IsChecked = s.Enabled;
            StopBox.Value = (decimal)s.StopLossPct;
            TpBox.Value = (decimal)s.TakeProfitPct;
            HoldBox.Value = s.MaxHoldBars;
            DcaDaysBox.Value = s.DcaEveryDays;
            DcaDipBox.Value = (decimal)s.DcaDipBoostPct;
            GridLowBox.Value = (decimal)s.GridLow;
            GridHighBox.Value = (decimal)s.GridHigh;
            GridLevelsBox.Value = s.GridLevels;
            BasketBox.Text = string.Join(", ", s.Basket);
            TopNBox.Value = s.TopN;
            LookbackBox.Value = s.LookbackDays;
            RebalBox.Value = s.RebalanceDays;
            BuildRows(EntryRows, s.Entry);
            BuildRows(ExitRows, s.Exit);
            ShowKindPanels();
            EditorMsg.Text = s.Description;
            EditorMsg.Foreground = Muted;
            _loading = false;
        }

        private void ShowKindPanels()
        {
            // Math.Max turns an empty selection (-1) into kind 0.
            var kind = (StrategyKind)Math.Max(0, KindBox.SelectedIndex);
            RulesPanel.IsVisible = kind == StrategyKind.Rules;
            DcaPanel.IsVisible = kind == StrategyKind.Dca;
            GridPanel.IsVisible = kind == StrategyKind.Grid;
            BasketPanel.IsVisible = kind == StrategyKind.Basket;
            // The symbol box is disabled for baskets because ReadEditor takes the symbol from the
            // first basket entry.
            SymbolBox.IsEnabled = kind != StrategyKind.Basket;
            UsdLabel.Text = kind switch
            {
                StrategyKind.Dca => "$ PER BUY",
                StrategyKind.Grid => "$ PER LEVEL",
                StrategyKind.Basket => "$ TOTAL",
                _ => "$ PER TRADE",
            };
        }

        private void Kind_Changed(object? sender, SelectionChangedEventArgs e)
        {
            // While EditorBody is still null, the handler does nothing.
            if (EditorBody == null) { return; }
            ShowKindPanels();
        }

        /// <summary>
        /// Clears the panel and adds one row per condition, or a "(none)" note when the list is
        /// empty.
        /// </summary>
        private void BuildRows(StackPanel panel, List<Condition> list)
        {
            panel.Children.Clear();
            foreach (var c in list)
            {
                panel.Children.Add(ConditionRow(panel, list, c));
            }
            if (list.Count == 0)
            {
                panel.Children.Add(new TextBlock { Text = "(none)", Foreground = Muted, FontSize = 12 });
            }
        }

        /// <summary>
        /// Builds a six-column row whose handlers capture this Condition and its list, so edits
        /// change the Strategy directly. Removing a condition rebuilds the whole panel from the
        /// list.
        /// </summary>
        private Control ConditionRow(StackPanel panel, List<Condition> list, Condition c)
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("190,80,130,190,90,Auto"), ColumnSpacing = 6 };
            var leftSeries = BuildSeriesBox(false, c.Left);
            var leftPeriod = BuildPeriodBox(c.Left);
            var op = new ComboBox { ItemsSource = OpNames, SelectedIndex = (int)c.Op, HorizontalAlignment = HorizontalAlignment.Stretch };
            var rightSeries = BuildSeriesBox(true, c.Right);
            var rightPeriod = BuildPeriodBox(c.Right);
            var remove = new Button { Content = "✕", Padding = new Thickness(8, 2), Foreground = Red, Background = Brushes.Transparent };
            WireOperand(leftSeries, leftPeriod, c.Left);
            WireOperand(rightSeries, rightPeriod, c.Right);
            op.SelectionChanged += (_, _) =>
            {
                // A -1 index (nothing selected) is ignored, so the operator stays as it was.
                if (op.SelectedIndex >= 0) { c.Op = (Op)op.SelectedIndex; }
            };
            remove.Click += (_, _) =>
            {
                list.Remove(c);
                BuildRows(panel, list);
            };
            row.Children.Add(leftSeries);
            Grid.SetColumn(leftPeriod, 1);
            row.Children.Add(leftPeriod);
            Grid.SetColumn(op, 2);
            row.Children.Add(op);
            Grid.SetColumn(rightSeries, 3);
            row.Children.Add(rightSeries);
            Grid.SetColumn(rightPeriod, 4);
            row.Children.Add(rightPeriod);
            Grid.SetColumn(remove, 5);
            row.Children.Add(remove);
            // The row has no control for Mult, so a scale other than 1 is shown only as a tooltip.
            if (c.Right.Mult != 1)
            {
                ToolTip.SetTip(row, $"Right side is scaled ×{c.Right.Mult:0.##}");
            }
            return row;
        }

        /// <summary>
        /// True for every series except Price and Volume.
        /// </summary>
        private static bool NeedsPeriod(Series k) =>
            k is not (Series.Price or Series.Volume);

        private void AddEntry_Click(object? sender, RoutedEventArgs e)
        {
            if (_edit == null) { return; }
            // A new buy condition starts as price above the 50-period SMA; a new sell condition
            // uses price below it.
            _edit.Entry.Add(new Condition(new Operand(Series.Price, 0), Op.Above, new Operand(Series.Sma, 50)));
            BuildRows(EntryRows, _edit.Entry);
        }

        private void AddExit_Click(object? sender, RoutedEventArgs e)
        {
            if (_edit == null) { return; }
            _edit.Exit.Add(new Condition(new Operand(Series.Price, 0), Op.Below, new Operand(Series.Sma, 50)));
            BuildRows(ExitRows, _edit.Exit);
        }

        /// <summary>
        /// Sets the grid range to ±15% of the last daily close over one year: a close of 200 gives
        /// 170 to 230. Prices under 10 keep four decimals, so 8 gives 6.8 to 9.2. With no bars, the
        /// boxes are left unchanged.
        /// </summary>
        private async void GridAuto_Click(object? sender, RoutedEventArgs e)
        {
            string sym = (SymbolBox.Text ?? "").Trim();
            try
            {
                var bars = await History.DailyAsync(sym, "1y", CancellationToken.None);
                if (bars.Count == 0) { return; }
                double last = bars[^1].Close;
                int digits = last < 10 ? 4 : 2;
                GridLowBox.Value = (decimal)Math.Round(last * 0.85, digits);
                GridHighBox.Value = (decimal)Math.Round(last * 1.15, digits);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or KeyNotFoundException)
            {
                EditorMsg.Text = "Couldn't get a price for " + sym;
            }
        }

        /// <summary>
        /// Copies the form into _edit, then validates it, returning an error message or null when
        /// it can be saved. Fields are written before the checks, so a rejected save still leaves
        /// _edit changed. Empty boxes fall back to the defaults given here.
        /// </summary>
        private string? ReadEditor()
        {
            if (_edit == null) { return "Nothing selected."; }
            string sym = (SymbolBox.Text ?? "").Trim().ToUpperInvariant();
            if (sym.Length == 0) { return "Enter a symbol."; }
            // A crypto pair typed without the slash (BTCUSD) becomes BTC/USD.
            if (sym.EndsWith("USD") && !sym.Contains('/') && sym.Length is >= 6 and <= 8 && !sym.Contains('.'))
            {
                sym = sym[..^3] + "/USD";
            }
            string name = (NameBox.Text ?? "").Trim();
            _edit.Name = name.Length > 0 ? name : "My strategy";
            _edit.Symbol = sym;
            _edit.Kind = (StrategyKind)Math.Max(0, KindBox.SelectedIndex);
            _edit.UsdPerTrade = UsdBox.Value ?? 100;
            _edit.Enabled = EnabledBox.IsChecked == true;
            _edit.StopLossPct = (double)(StopBox.Value ?? 0);
            _edit.TakeProfitPct = (double)(TpBox.Value ?? 0);
            _edit.MaxHoldBars = (int)(HoldBox.Value ?? 0);
            _edit.DcaEveryDays = (int)(DcaDaysBox.Value ?? 7);
            _edit.DcaDipBoostPct = (double)(DcaDipBox.Value ?? 0);
            _edit.GridLow = (double)(GridLowBox.Value ?? 0);
            _edit.GridHigh = (double)(GridHighBox.Value ?? 0);
            _edit.GridLevels = (int)(GridLevelsBox.Value ?? 10);
            // Splits on commas, spaces or semicolons, then upper-cases and removes duplicates, so
            // "aapl, msft;AAPL" gives AAPL and MSFT.
            _edit.Basket = (BasketBox.Text ?? "")
                .Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim().ToUpperInvariant())
                .Distinct()
                .ToList();
            _edit.TopN = (int)(TopNBox.Value ?? 0);
            _edit.LookbackDays = (int)(LookbackBox.Value ?? 63);
            _edit.RebalanceDays = (int)(RebalBox.Value ?? 30);
            if (_edit.Kind == StrategyKind.Basket)
            {
                if (_edit.Basket.Count == 0) { return "Add symbols to the basket."; }
                // A basket bot takes its first basket symbol as its Symbol.
                _edit.Symbol = _edit.Basket[0];
            }
            if (_edit.Kind == StrategyKind.Rules && _edit.Entry.Count == 0)
            {
                return "Add at least one buy condition.";
            }
            // A rules bot must have some way to sell: a sell condition, a stop-loss, a take-profit
            // or a maximum hold.
            if (_edit.Kind == StrategyKind.Rules && _edit.Exit.Count == 0 && _edit.StopLossPct <= 0 && _edit.TakeProfitPct <= 0 && _edit.MaxHoldBars <= 0)
            {
                return "Add a sell condition, stop-loss, take-profit or max days - otherwise it never sells.";
            }
            // A grid needs a low above 0 and a high above the low.
            if (_edit.Kind == StrategyKind.Grid && (_edit.GridLow <= 0 || _edit.GridHigh <= _edit.GridLow))
            {
                return "Set the grid's low and high price (or press Set ±15%).";
            }
            return null;
        }

        /// <summary>
        /// Validates, adds a new bot to _bots, writes clones of all bots into the user config and
        /// then awaits ConfigChanged. A failed write shows the error and skips the event.
        /// </summary>
        private async void Save_Click(object? sender, RoutedEventArgs e)
        {
            string? error = ReadEditor();
            if (error != null)
            {
                EditorMsg.Text = error;
                EditorMsg.Foreground = Red;
                return;
            }
            // _edit is not null here, because ReadEditor returns an error when it is.
            if (!_bots.Contains(_edit!)) { _bots.Add(_edit!); }
            try
            {
                string path = BotHost.EnsureUserConfig();
                var cfg = BotConfig.Load(path);
                // Clones are stored, so the saved config does not share objects with _bots.
                cfg.Strategies = _bots.Select(b => b.Clone()).ToList();
                cfg.Save(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                EditorMsg.Text = "Couldn't save: " + ex.Message;
                EditorMsg.Foreground = Red;
                return;
            }
            string id = _edit!.Id;
            EditorMsg.Text = _edit.Enabled
                ? "Saved. It trades while the bot is running (Start bot)."
                : "Saved (not enabled - tick Enabled to let it trade).";
            EditorMsg.Foreground = Green;
            if (ConfigChanged != null)
            {
                await ConfigChanged.Invoke();
            }
            // After the event, the edited bot is looked up again by Id, and the old object is kept
            // if no bot in _bots has that Id.
            _edit = _bots.FirstOrDefault(b => b.Id == id) ?? _edit;
            RefreshList();
        }
    }
}
