using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;

namespace TalnoVio.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Tabs whose content has been swapped for an icon label no longer hold a string, so the label
    /// stored by BuildSections is preferred over Content.
    /// </summary>
    private string LabelOf(RadioButton r) =>
        _tabLabels.TryGetValue(r.Name ?? "", out var l) ? l : (r.Content as string ?? r.Name ?? "");

    // --- Section groups ------------------------------------------------------

    private static string SectionOf(string tabName) =>
        Sections.FirstOrDefault(s => s.Tabs.Contains(tabName)).Name ?? "Portfolio";

    /// <summary>The group bar toggles which tabs are visible (so adding a page
    /// puts it in the right group without a new code path), then sorts the tab
    /// bar by section order.</summary>
    private void BuildSections()
    {
        GroupBar.Children.Clear();
        _sectionButtons.Clear();
        foreach (var (name, key, tabs) in Sections)
        {
            var color = NavIcons.SectionColor.GetValueOrDefault(name, "#9DA7B3");
            // BuildSections runs again on every OrderTabsByUse. On a rebuild Content is already an
            // icon control, so the label comes back from _tabLabels rather than from Content.
            foreach (var r in TabBar.Children.OfType<RadioButton>().Where(r => tabs.Contains(r.Name)))
            {
                // Captured before the icon is prepended.
                var label = r.Content as string ?? _tabLabels.GetValueOrDefault(r.Name ?? "", "");
                _tabLabels[r.Name ?? ""] = label;
                r.Content = NavIcons.Label(r.Name ?? "", label, color, 13);
            }
            var b = new RadioButton
            {
                Content = NavIcons.Label(name, name, color, 15),
                GroupName = "sections",
                Classes = { "range" },
                FontSize = 13.5, FontWeight = FontWeight.SemiBold,
                Padding = new Thickness(16, 6), Tag = name,
            };
            ToolTip.SetTip(b, key);
            // While ShowSection sets IsChecked itself, _syncingSection stops each change from
            // re-entering ShowSection and jumping to that section's last page.
            b.IsCheckedChanged += (_, _) => { if (b.IsChecked == true && !_syncingSection) ShowSection(name, true); };
            _sectionButtons.Add(b);
            GroupBar.Children.Add(b);
        }

        // Sort the tab bar by section order. Group membership is unchanged, so
        // ShowSection's visibility logic keeps working untouched.
        var buttons = TabBar.Children.OfType<RadioButton>()
            .ToDictionary(r => r.Name ?? "");
        // Clearing and re-adding the same button instances keeps their handlers and checked state.
        // Only their order changes.
        TabBar.Children.Clear();
        foreach (var (_, _, tabs) in Sections)
            foreach (var tab in tabs)
                if (buttons.TryGetValue(tab, out var b)) TabBar.Children.Add(b);
        // Tabs that no section lists are appended at the end so they stay in the bar. They are
        // hidden by ShowSection, since no section's tab list contains them.
        foreach (var leftover in buttons.Values.Where(r => !TabBar.Children.Contains(r)))
            TabBar.Children.Add(leftover); // anything no section knows about, so nothing is orphaned

        // On first build the checked tab decides the starting section. With nothing checked it is
        // DashboardTab's section. The page is not switched.
        ShowSection(SectionOf(TabBar.Children.OfType<RadioButton>()
                                  .FirstOrDefault(r => r.IsChecked == true)?.Name ?? "DashboardTab"), false);
    }

    /// <summary>Shows section <paramref name="name"/>; when <paramref name="selectPage"/>
    /// is set it also switches to the last page that was open in it.</summary>
    private void ShowSection(string name, bool selectPage)
    {
        _section = name;
        // This throws if the name matches no section. Callers pass names taken from Sections.
        var tabs = Sections.First(s => s.Name == name).Tabs;
        foreach (var r in TabBar.Children.OfType<RadioButton>())
            r.IsVisible = tabs.Contains(r.Name);

        // This must stay set across the whole loop. Unchecking the old button and checking the new
        // one would otherwise each fire IsCheckedChanged.
        _syncingSection = true;
        foreach (var b in _sectionButtons)
            b.IsChecked = (string?)b.Tag == name;
        _syncingSection = false;

        if (selectPage)
        {
            // A section never visited opens on its first listed tab.
            var target = _lastPage.TryGetValue(name, out var last) ? last : tabs[0];
            var tab = TabBar.Children.OfType<RadioButton>().FirstOrDefault(r => r.Name == target);
            if (tab is not null) tab.IsChecked = true;
        }
    }

    /// <summary>A direct click on a page keeps its section in sync
    /// without re-showing the section's first page.</summary>
    private void SyncSection(RadioButton tab)
    {
        var section = SectionOf(tab.Name ?? "");
        _lastPage[section] = tab.Name ?? "";
        // Only a change of section re-runs the visibility pass. Staying inside a section costs
        // nothing more.
        if (section != _section) ShowSection(section, false);
    }

    private void OrderTabsByUse()
    {
        BuildSections(); // also re-sorts the bar by section order
        Dispatcher.UIThread.Post(FitTabs, Avalonia.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Widens the window so the group bar fits (at least 1500px of content),
    /// never beyond the screen's working area, and centres it there;
    /// <see cref="FitTabs"/> then sizes the tabs to the bar.
    /// </summary>
    private void SizeToFitTabs()
    {
        // Maximized or minimized windows are left alone. A tab bar with no width yet means layout
        // has not run, so chrome cannot be measured.
        if (WindowState != WindowState.Normal || TabBar.Bounds.Width <= 0) return;
        double need = 0;
        foreach (var b in _sectionButtons)
        {
            b.Measure(Avalonia.Size.Infinity);
            // The 2px per button allows for spacing between section buttons.
            need += b.DesiredSize.Width + 2;
        }

        // Everything that is not the tab bar: group bar, window borders, title bar.
        var chrome = Bounds.Width - TabBar.Bounds.Width;
        // For example, buttons needing 1200px with 40px of chrome give ceil(1500 + 40 + 16) =
        // 1556, because the 1500 floor wins.
        var want = Math.Ceiling(Math.Max(need, 1500) + chrome + 16);

        // If there is no screen at all, no size can be clamped, so nothing is changed.
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (screen is null) return;
        var scale = screen.Scaling;
        var work = screen.WorkingArea;
        // The width never drops below what the content was laid out for at
        // startup: making the window narrower would wrap the group bar into a
        // second row.
        Width = Math.Min(Math.Max(Width, want), work.Width / scale - 24);
        Height = Math.Min(Math.Max(Height, 900), work.Height / scale - 24);
        // Position is in physical pixels, so Width and Height are multiplied back by scale before
        // centring.
        Position = new PixelPoint(work.X + (int)((work.Width - Width * scale) / 2),
                                  work.Y + (int)((work.Height - Height * scale) / 2));
        // FitTabs waits for a Background-priority post so the tab bar has been laid out at the new
        // width.
        Dispatcher.UIThread.Post(FitTabs, Avalonia.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Keeps the whole menu on one line. The tabs are measured at roomier
    /// settings and the first one that fits into the bar wins, so a narrower
    /// window gets smaller tabs. If even the smallest setting is too wide every
    /// tab is still there, one scrollbar away.
    /// </summary>
    private void FitTabs()
    {
        var width = TabBar.Bounds.Width;
        if (width <= 0) return;
        _tabBarWidth = width;
        var tabs = TabsInOrder();
        (double Pad, double Font)[] ladder = [(12, 13), (10, 13), (8, 13), (6, 13)];
        foreach (var (pad, font) in ladder)
        {
            double total = 0;
            foreach (var b in tabs)
            {
                b.Padding = new Thickness(pad, 6);
                b.FontSize = font;
                b.Measure(Avalonia.Size.Infinity);
                total += b.DesiredSize.Width + b.Margin.Left + b.Margin.Right;
            }
            // A 6px margin keeps rounding in the measured widths from tipping the bar into
            // overflow.
            if (total <= width - 6) return;
        }
    }


    private void ShowLicenseBadge()
    {
        var info = Licensing.Current;
        LicenseBadge.Content = info.Badge;
        LicenseBadge.Foreground = info.Effective == LicenseTier.God
            ? Amber : info.Effective == LicenseTier.Pro ? Green : Muted;
    }

    private void LicenseBadge_Click(object? sender, RoutedEventArgs e)
    {
        foreach (Control panel in new Control[] { Playlists, BotView, Markets, Terminal, Research, Bots, Collectibles, Planner, Money,
                                                   Industries, DirtyMoney, Hacks, SmartMoney, Predictions, ArenaPanel, TarotPanel, CashPanel,
                                                   ProPanel, TrendPanel, ForexPanel })
            panel.IsVisible = false;
        LicenseGate.ShowLocked("PRO");
        LicenseGate.IsVisible = true;
    }

    // --- Buttons -------------------------------------------------------------

    private async void Start_Click(object? sender, RoutedEventArgs e)
    {
        // A second click on a running loop only cancels it. The finally block of the running call
        // does the cleanup.
        if (_loop is not null) { _loop.Cancel(); return; }
        if (_host is null) return;
        var cts = _loop = new CancellationTokenSource();
        // The loop never runs more often than every 15 seconds, whatever LoopSeconds is configured
        // to.
        var every = TimeSpan.FromSeconds(Math.Max(15, _host.Config.LoopSeconds));

        SetRunning(true);
        Log.Info($"Bot started ({_host.ModeLabel}).");
        try
        {
            while (!cts.IsCancellationRequested)
            {
                await RunCycleAsync(cts.Token);
                // The countdown shown by UpdateClock starts after a cycle finishes, not when it
                // starts.
                _nextScan = DateTime.Now + every;
                await Task.Delay(every, cts.Token);
            }
        }
        catch (OperationCanceledException) { /* expected */ }
        finally
        {
            // A newer run may already have replaced _loop. Only the owner clears it.
            if (ReferenceEquals(_loop, cts)) _loop = null;
            cts.Dispose();
            // Only the run that still owned the loop resets the ui, so a run
            // that was replaced meanwhile neither declares "stopped" nor drops
            // the countdown the new run is showing.
            if (_loop is null)
            {
                _nextScan = null;
                SetRunning(false);
                Log.Info("Bot stopped.");
            }
        }
    }

    private async void ScanNow_Click(object? sender, RoutedEventArgs e)
    {
        // With no token a manual scan cannot be cancelled by Stop. It still joins a running cycle
        // through RunCycleAsync.
        try { await RunCycleAsync(CancellationToken.None); }
        catch (OperationCanceledException) { }
    }

    private async void Settings_Click(object? sender, RoutedEventArgs e)
    {
        var path = BotHost.EnsureUserConfig();
        if (await new SettingsWindow(path).ShowDialog<bool>(this))
        {
            LoadHost();
            await RefreshAsync();
            await LoadChartAsync();
        }
    }

    private void OpenLogs_Click(object? sender, RoutedEventArgs e)
    {
        var dir = Path.Combine(BotHost.UserDataDir, "logs");
        Directory.CreateDirectory(dir);
        try
        {
            if (OperatingSystem.IsWindows())
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dir) { UseShellExecute = true });
            else System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open") { ArgumentList = { dir } });
            Log.Info($"Logs folder: {dir}");
        }
        catch (Exception ex) { Log.Warn($"Could not open {dir}: {ex.Message}"); }
    }

    private async void Range_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is RadioButton r && r.Tag is string range)
        {
            _range = range;
            await LoadChartAsync();
        }
    }

    private async void Back_Click(object? sender, RoutedEventArgs e)
    {
        _chartSymbol = null;
        ClearSelection();
        await LoadChartAsync();
    }

    private async void Position_Selected(object? sender, SelectionChangedEventArgs e)
    {
        // Selection changes made by code (SetSelected, RefreshAsync) set _suppressSelection, so
        // only user picks load a chart.
        if (_suppressSelection || PositionsList.SelectedItem is not PositionRow p) return;
        // Positions and signals share one chart, so picking in one list clears the other.
        SetSelected(SignalsList, null);
        _chartSymbol = (p.Symbol, p.IsCrypto);
        await LoadChartAsync();
    }

    private async void Signal_Selected(object? sender, SelectionChangedEventArgs e)
    {
        if (_suppressSelection || SignalsList.SelectedItem is not SignalRow c) return;
        SetSelected(PositionsList, null);
        _chartSymbol = (c.Symbol, c.IsCrypto);
        await LoadChartAsync();
    }

    private void SetSelected(ListBox list, object? item)
    {
        // The flag is reset straight after the assignment. The SelectionChanged handlers run
        // synchronously inside it and see it set.
        _suppressSelection = true;
        list.SelectedItem = item;
        _suppressSelection = false;
    }

    private void ClearSelection()
    {
        SetSelected(PositionsList, null);
        SetSelected(SignalsList, null);
    }

    // --- Chart ---------------------------------------------------------------

    private void ShowChart(List<ChartPoint> data, string emptyMessage)
    {
        // At least two points are needed to draw a line and compute a change. For example, 100 to
        // 105 shows +5.00%.
        Chart.Points = data.Count >= 2 ? data : null;
        Chart.Message = emptyMessage;
        if (data.Count >= 2)
        {
            var pct = (data[^1].Value - data[0].Value) / data[0].Value * 100;
            ChartValue.Text = LineChart.FormatValue(data[^1].Value);
            ChartChange.Text = $"{pct:+0.00;-0.00;0.00}%  {RangeLabel()}";
            ChartChange.Foreground = pct >= 0 ? Green : Red;
            ChartChangeBadge.Background = pct >= 0 ? GreenBg : RedBg;
            ChartChangeBadge.IsVisible = true;
        }
        else
        {
            ChartValue.Text = "";
            ChartChangeBadge.IsVisible = false;
        }
    }

    private string RangeLabel() => _range switch
    {
        "1D" => "today", "1W" => "1 week", "1M" => "1 month", "3M" => "3 months", _ => "1 year",
    };

    // --- Live data -----------------------------------------------------------

    private async Task LiveTickAsync()
    {
        if (_host is null) return;
        if (Markets.IsVisible) await Markets.LiveTickAsync();
        if (_liveTicks % 4 == 0) await CheckAlertsAsync();
        if (_liveTicks % 20 == 0) await CheckWatchlistNewsAsync();
        // The modulo phases spread work across ticks. Alerts run on phase 0, Autopilot on 1,
        // HandsFree on 2 and Arena on 3. Arena is also held back while Autopilot runs.
        if (_liveTicks % 4 == 1 && !Autopilot.IsRunning) Autopilot.TickAsync(_host);
        if (_liveTicks % 4 == 3 && !Arena.IsRunning && !Autopilot.IsRunning) Arena.TickAsync(_host);
        // Hands-free ticks on its own phase.
        if (_liveTicks % 4 == 2) HandsFree.TickAsync(_host);
        if (Terminal.IsVisible) await Terminal.LiveTickAsync();
        if (Predictions.IsVisible) Predictions.RefreshRules();
        if (_busy) return;
        await RefreshAsync();
        // The counter only advances when no cycle is busy. While a cycle runs, the phase-based
        // work repeats at the same phase.
        if (++_liveTicks % 4 == 0 && _range == "1D" && BotView.IsVisible) await LoadChartAsync();
    }

    private async Task CheckWatchlistNewsAsync()
    {
        try
        {
            // Results come back in task order, so results[i] belongs to _watchlist[i]. Any failed
            // lookup fails the whole batch into the catch.
            var tasks = _watchlist.Select(w => _host!.Alpaca.GetNewsAsync(w.Symbol)).ToList();
            var results = await Task.WhenAll(tasks);
            for (var i = 0; i < _watchlist.Count; i++)
            {
                var latest = results[i].MaxBy(n => n.UpdatedAt);
                var item = _watchlist[i];
                item.Headline = latest?.Headline ?? "";
                // A symbol with no news gets an empty headline but keeps its previous time text.
                if (latest is not null) item.Time = $"{latest.Source} · {latest.UpdatedAt.ToLocalTime():HH:mm}";
            }
        }
        catch (Exception ex) { Log.Warn($"Watchlist news failed: {ex.Message}"); }
    }

    /// <summary>Runs one bot cycle; a call while one is running waits for it.</summary>
    private async Task RunCycleAsync(CancellationToken ct)
    {
        if (_host is null) return;
        // A caller arriving mid-cycle awaits the current run instead of starting a second one.
        if (_busy) { await _cycle; return; }

        _busy = true;
        try
        {
            _busyGate = new CancellationTokenSource();
            // A fresh _busyGate is made for each cycle. The caller's token is only linked in when
            // it can actually cancel.
            var ctk = ct.CanBeCanceled
                ? CancellationTokenSource.CreateLinkedTokenSource(ct, _busyGate.Token).Token
                : _busyGate.Token;
            var run = _host.RunAsync(ctk);
            _cycle = run;
            await run;
        }
        finally
        {
            _busy = false;
        }
    }

    // --- Refresh (runs after every cycle and on a light timer) ---

    /// <summary>
    /// Pulls account, positions and signals from the bot host and repaints the
    /// dashboard. The lists are rebuilt and the selection is restored by symbol.
    /// </summary>
    private async Task RefreshAsync()
    {
        // _refreshing rejects overlapping refreshes from the timer and cycles. It is cleared only
        // at the end of the method.
        if (_host is null || _refreshing) return;
        _refreshing = true;
        var host = _host;
        var risk = host.Config.Risk;
        try
        {
            List<Position> positions;
            try
            {

            var account = await host.Alpaca.GetAccountAsync();
            positions = await host.Alpaca.GetPositionsAsync();
            EquityText.Text = $"${account.Equity:N2}";
            CashText.Text = $"${account.Cash:N2}";
            DayText.Text = $"{account.DayChangePct:+0.00;-0.00;0.00}%";
            DayText.Foreground = account.DayChangePct > 0 ? Green : account.DayChangePct < 0 ? Red : TextBrush;
            DaySub.Text = $"{account.Equity - account.LastEquity:+$#,0.00;-$#,0.00;$0.00} since yesterday's close";

            // Rows are rebuilt as new objects, so the selection is restored by symbol rather than
            // by reference.
            var selected = (PositionsList.SelectedItem as PositionRow)?.Symbol;
            _suppressSelection = true;
            _positions.Clear();
            foreach (var p in positions.OrderByDescending(p => p.MarketValue))
            {
                // A position counts as the bot's only if its normalised symbol is in the bot's
                // state. Anything else is shown as the user's.
                var botOwned = host.State.Entries.ContainsKey(Util.Norm(p.Symbol));
                var gain = p.UnrealizedPlPct * 100;
                _positions.Add(new PositionRow(
                    p.Symbol, p.IsCrypto,
                    $"${p.MarketValue:N2}",
                    $"{gain:+0.0;-0.0;0.0}%",
                    gain > 0 ? Green : gain < 0 ? Red : TextBrush,
                    botOwned ? "BOT" : "YOURS",
                    botOwned ? Green : Muted,
                    botOwned ? GreenBg : MutedBg));
            }
            PositionsList.SelectedItem = _positions.FirstOrDefault(r => r.Symbol == selected);
            _suppressSelection = false;
            NoPositionsText.IsVisible = _positions.Count == 0;
            ShowJournal();
            }
            catch (Exception ex)
            {
                // Account/positions unavailable (bad keys, offline): note it in the
                // log so the rest of the dashboard still refreshes.
                Log.Warn($"Could not load account: {ex.Message}");
            }
        }
        finally
        {
            // This ensures a failed account load cannot leave the positions list ignoring user
            // clicks.
            _suppressSelection = false;
        }
        PositionsCountText.Text = $"{host.State.Entries.Count}";
        PositionsCountSub.Text = $"of {risk.MaxOpenPositions} max";
        // The stored count belongs to another UTC day once TradeDay differs, so it reads as 0.
        TradesText.Text = (host.State.TradeDay == DateTime.UtcNow.ToString("yyyy-MM-dd")
            ? host.State.TradesToday : 0).ToString();
        TradesSub.Text = $"of {risk.MaxNewTradesPerDay} max per day";

        // Group by normalised ticker, so the same name from several sources is
        // one idea.
        var groups = host.State.Signals
            .Where(s => !s.Consumed && s.Side == Side.Buy)
            .GroupBy(s => Util.Norm(s.Symbol))
            .Select(g => (Members: g.ToList(), Score: g.Sum(s => s.Score)))
            .OrderByDescending(g => g.Score)
            .Take(40)
            .ToList();

        // The strongest group relative to the conviction the bot actually needs,
        // so "READY" means it is acting on it, not on a fixed number nobody set.
        var ceiling = Math.Max(risk.MinScoreToTrade * 2, groups.Count > 0 ? groups[0].Score : 0);

        var selectedSignal = (SignalsList.SelectedItem as SignalRow)?.Symbol;
        _suppressSelection = true;
        _signals.Clear();
        foreach (var (members, score) in groups)
        {
            var ready = score >= risk.MinScoreToTrade;
            // One chip per signal; the bar uses the combined score for the group.
            var owners = members
                .Select(s => $"{s.Source}: {s.Actor} ${s.ValueUsd:N0}")
                .ToList();
            // The first member supplies the displayed symbol and asset class for the whole group.
            _signals.Add(new SignalRow(
                members[0].Symbol, members[0].Asset == AssetClass.Crypto,
                score.ToString("0.00"), Math.Clamp(score / ceiling, 0.02, 1),
                string.Join("  ·  ", owners),
                ready ? "READY" : "BUILDING",
                ready ? Green : Amber, ready ? GreenBg : AmberBg));
        }
        SignalsList.SelectedItem = _signals.FirstOrDefault(r => r.Symbol == selectedSignal);
        _suppressSelection = false;
        NoSignalsText.IsVisible = _signals.Count == 0;
        _refreshing = false;
    }

    // --- Status display ------------------------------------------------------

    private void SetRunning(bool running)
    {
        StartButton.Content = running ? "■  Stop bot" : "▶  Start bot";
        StartButton.Classes.Set("go", !running);
        StartButton.Classes.Set("danger", running);
        // The button still flips during a cycle, but the status text and dot are left for the
        // cycle to set.
        if (_busy) return; // the running flag must not overwrite a cycle's "Checking…"
        StatusText.Text = running ? "Running" : "Stopped";
        StatusDot.Fill = running ? Green : Muted;
    }

    private void UpdateClock()
    {
        var (label, open, soon) = MarketClock.Status(DateTime.UtcNow);
        MarketClockText.Text = label;
        MarketDot.Fill = open ? Green : soon ? Amber : Muted;
        // While a cycle is busy the countdown text is left unchanged. After the deadline passes it
        // reads "Checking…" until the next _nextScan is set.
        if (_nextScan is { } next && !_busy)
        {
            var left = next - DateTime.Now;
            NextScanText.Text = left > TimeSpan.Zero ? $"Next check in {left:mm\\:ss}" : "Checking…";
        }
        else NextScanText.Text = "";
    }
}
