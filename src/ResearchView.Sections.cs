/*
 * Loads and draws the research view's sections: an options chain with a strategy analyzer and
 * payoff chart, a return chart against SPY with seasonality, holders, and an AI research chat.
 * Section_Changed shows one section and loads its data the first time it is needed.
 * LoadOptionsAsync fills _chain and then calls RunStrategy, which stores _stats and calls
 * DrawPayoff. LoadPerfAsync fills _perf for DrawPerf. Each async load captures _symbol first and
 * drops its result if the symbol has changed by the time the data arrives.
 */
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace TalnoVio.Desktop;

public partial class ResearchView : UserControl
{
    /// <summary>Redraw the curve from current expiry + strategy + underlying. Cheap; called on input changes and resize.</summary>
    private void DrawPayoff()
    {
        // The canvas is cleared before any early return, so a failed draw leaves it empty instead
        // of showing a stale curve.
        PayoffCanvas.Children.Clear();
        if (_stats is null || _chain?.Underlying is not double S) return;
        double w = PayoffCanvas.Bounds.Width, h = PayoffCanvas.Bounds.Height; if (w < 100 || h < 80) return;
        // When the chain has no expected move, 10% of spot stands in for it: S=200 gives em=20.
        double em = _chain.ExpectedMove ?? S * 0.1;
        // The window is ±3.5 expected moves, floored at zero. For S=200 and em=20 it runs from 130
        // to 270.
        double lo = Math.Max(0, S - 3.5 * em), hi = S + 3.5 * em;
        var pts = _stats.Curve.Where(p => p.Spot >= lo && p.Spot <= hi).ToList();
        // If fewer than two curve points fall inside the window, the whole curve is plotted
        // instead.
        if (pts.Count < 2) pts = _stats.Curve;
        // The x range is taken from the first and last plotted points, so Curve is expected to be
        // in ascending spot order.
        lo = pts[0].Spot; hi = pts[^1].Spot;
        // Zero is forced into the P&L range so the breakeven axis always lands on the chart.
        double pmin = Math.Min(0, pts.Min(p => p.Pnl)), pmax = Math.Max(0, pts.Max(p => p.Pnl));
        // Adds 10% padding plus $1, so a flat curve still has a nonzero range. With pmin -500 and
        // pmax 1500, pad is 201 and the range becomes -701..1701.
        double pad = (pmax - pmin) * 0.10 + 1; pmin -= pad; pmax += pad;
        // Higher P&L maps to a smaller y, so profits plot upward.
        double Py(double p) => MT + (pmax - p) / (pmax - pmin) * (h - MT - MB);
        double X(double s) => ML + (s - lo) / (hi - lo) * (w - ML - MR);
        PayoffCanvas.Children.Add(new Line { StartPoint = new Point(ML, Py(0)), EndPoint = new Point(w, Py(0)), Stroke = Muted, StrokeThickness = 1 });
        // The two labels show the unpadded extremes at their own heights. A zero value prints as
        // "+$0".
        foreach (double yl in new[] { pmax - pad, pmin + pad })
            PayoffCanvas.Children.Add(new TextBlock
            {
                Text = (yl >= 0 ? "+" : "-") + "$" + Math.Abs(yl).ToString("N0"),
                FontSize = 10,
                Foreground = Muted
            }.At(left: 0, top: Py(yl) - 7));
        // Each segment takes one colour from the sign of its two endpoints' average, so a segment
        // that crosses zero is drawn entirely green or entirely red.
        for (int i = 1; i < pts.Count; i++)
        {
            // Each curve point deconstructs into a (spot, pnl) pair.
            var (a, b) = pts[i - 1]; var (c, d) = pts[i];
            PayoffCanvas.Children.Add(new Line
            {
                StartPoint = new Point(X(a), Py(b)), EndPoint = new Point(X(c), Py(d)),
                Stroke = (b + d) / 2 >= 0 ? Green : Red, StrokeThickness = 2.5
            });
        }

        // Mark draws a full-height vertical line at a spot price, with its label placed near the
        // top when up is true and near the bottom otherwise.
        void Mark(double x, IBrush brush, string text, bool up)
        { double cx = X(x); PayoffCanvas.Children.Add(new Line { StartPoint = new Point(cx, MT), EndPoint = new Point(cx, h - MB), Stroke = brush, StrokeThickness = 2, Opacity = .75 }); PayoffCanvas.Children.Add(new TextBlock { Text = text, Foreground = brush, FontSize = 10.5, FontWeight = FontWeight.SemiBold }.At(left: cx + 4, top: up ? MT - 2 : h - MB - 16)); }
        // The "now" label sits at the bottom and the breakeven labels at the top, so they do not
        // overlap.
        Mark(S, Blue, $"now {S:0.##}", false);
        foreach (double be in _stats.Breakevens) Mark(be, Amber, $"breakeven {be:0.##}", true);
    }

    private async void Expiry_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // _settingExpiry is raised while LoadOptionsAsync refills ExpiryBox, so those programmatic
        // selections do not start another load.
        if (_settingExpiry || _chain is null) return;
        // The index can be -1 while the item source is being replaced.
        if (ExpiryBox.SelectedIndex < 0 || ExpiryBox.SelectedIndex >= _chain.Expirations.Count) return;
        var date = _chain.Expirations[ExpiryBox.SelectedIndex];
        if (date.Date == _chain.Expiry.Date) return;   // initial / unchanged selection
        await LoadOptionsAsync(date);
    }

    /// <summary>One expiry's chain (the nearest without a date): calls, puts, put/call OI, max pain, expected move.</summary>
    private async Task LoadOptionsAsync(DateTime? expiry = null)
    {
        // Keeps the requested symbol so that a response for a symbol the user has already left is
        // discarded.
        var mine = _symbol;
        if (mine.Length == 0) return;
        PcText.Text = "Loading options…"; MaxPainText.Text = MoveText.Text = "";
        // An InvalidOperationException shows its message and empties both lists. Errors that
        // HttpGuard.Recoverable accepts show a network line. Any other exception propagates to the
        // caller.
        try
        {
            var ch = await ResearchData.OptionChainAsync(mine, expiry);
            if (mine != _symbol) return;                 // superseded
            _chain = ch;
            // The guard covers both the ItemsSource swap and the SelectedIndex assignment. If
            // FindIndex returns -1, nothing is selected.
            _settingExpiry = true;
            ExpiryBox.ItemsSource = ch.Expirations.Select(d => d.ToString("ddd, MMM d yyyy")).ToList();
            ExpiryBox.SelectedIndex = ch.Expirations.FindIndex(d => d.Date == ch.Expiry.Date);
            _settingExpiry = false;
            // A missing underlying becomes 0. Then no call counts as in the money, every put with
            // a positive strike does, and the expected-move text stays empty.
            double s = ch.Underlying ?? 0;
            string N(long? v) => v is long n ? n.ToString("N0") : "—";
            // In-the-money strikes are shaded; volume above open interest (fresh positions) is highlighted.
            OptRow Row(ResearchData.OptionRow o, bool itm) => new(o.Strike.ToString("0.##"), o.Last is double l ? $"{l:0.00}" : "—",
                $"{o.Bid:0.00} / {o.Ask:0.00}", N(o.Volume), o.Volume > o.OpenInterest ? Amber : Text,
                o.Volume > o.OpenInterest ? FontWeight.Bold : FontWeight.Normal, N(o.OpenInterest), o.Iv is double iv ? $"{iv:P0}" : "—", itm ? ItmBg : Transparent);
            // Calls are in the money below spot and puts above it.
            CallsList.ItemsSource = ch.Calls.Select(o => Row(o, o.Strike < s)).ToList();
            PutsList.ItemsSource = ch.Puts.Select(o => Row(o, o.Strike > s)).ToList();
            PcText.Text = ch.PutCallOi is double pc ? $"Put/call OI {pc:0.00}" : "Put/call OI —";
            MaxPainText.Text = ch.MaxPain is double mp ? $"Max pain {mp:0.##}" : "";
            MoveText.Text = ch.ExpectedMove is double em && s > 0 ? $"Expected move ±{em:0.00} (±{em / s:P1})" : "";
            // The strategy list is assigned only once, and the first strategy is selected by
            // default.
            StratBox.ItemsSource ??= OptionsMath.Strategies;
            if (StratBox.SelectedIndex < 0) StratBox.SelectedIndex = 0;
            RunStrategy();
        }
        catch (InvalidOperationException ex) { PcText.Text = ex.Message; CallsList.ItemsSource = PutsList.ItemsSource = null; }
        catch (Exception ex) when (HttpGuard.Recoverable(ex)) { PcText.Text = NetDebug.Line("Couldn't reach Yahoo", ex); }
    }

    private void OptMode_Changed(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Fired while the XAML is still loading, before the panels exist.
        if (AnalyzerPanel is null || ChainPanel is null) return;
        // The chain panel is always the inverse of the analyzer panel.
        AnalyzerPanel.IsVisible = AnalyzeMode.IsChecked == true;
        ChainPanel.IsVisible = !AnalyzerPanel.IsVisible;
        // A hidden canvas can report a size below DrawPayoff's minimum, so the strategy is
        // recomputed and redrawn when the analyzer is shown.
        if (AnalyzerPanel.IsVisible) RunStrategy();
    }

    /// <summary>
    /// Every strategy input change rebuilds the legs, stats and chart from scratch.
    /// </summary>
    private void Strat_Changed(object? sender, SelectionChangedEventArgs e) => RunStrategy();
    private void StratParam_Changed(object? sender, NumericUpDownValueChangedEventArgs e) => RunStrategy();

    /// <summary>The chosen strategy's legs at mid prices, its stats at expiry and the payoff chart.</summary>
    private void RunStrategy()
    {
        // Returns quietly when there is no chain with an underlying, no selected strategy name, or
        // no leg list yet.
        if (_chain is not { Underlying: double s } ch || StratBox?.SelectedItem is not string name || LegList is null) return;
        // Empty boxes fall back to a width of 5 and 1 contract.
        var legs = OptionsMath.Build(name, ch, (double)(WidthBox.Value ?? 5), (int)(ContractsBox.Value ?? 1));
        LegList.ItemsSource = legs;
        StratStats.Children.Clear();
        // _stats is cleared first, so the no-legs path's DrawPayoff only clears the canvas.
        _stats = null;
        if (legs.Count == 0) { StratNote.Text = "No priced strikes for this strategy at this expiry."; DrawPayoff(); return; }
        // The at-the-money implied volatility prices the odds.
        double iv = ch.Calls.Concat(ch.Puts).Where(o => o.Iv > 0).MinBy(o => Math.Abs(o.Strike - s))?.Iv ?? 0.3;
        // The IV above comes from the option with positive IV whose strike is nearest spot, across
        // calls and puts, or 0.3 if none qualifies. Time is calendar days over 365, so 30 days
        // gives about 0.082 years.
        var st = _stats = OptionsMath.Analyze(legs, s, iv, (ch.Expiry - DateTime.Today).TotalDays / 365);
        // A positive NetCost reads as a debit. A negative one reads as a credit, so -250 shows
        // "$250 credit".
        foreach (var (label, value, brush) in new[]
        {
            ("NET COST", st.NetCost >= 0 ? $"${st.NetCost:N0} debit" : $"${-st.NetCost:N0} credit", Text),
            ("MAX PROFIT", st.UnlimitedProfit ? "Unlimited" : $"+${st.MaxProfit:N0}", Green),
            ("MAX LOSS", st.UnlimitedLoss ? "Unlimited" : $"-${Math.Abs(st.MaxLoss):N0}", Red),
            ("CHANCE OF PROFIT", $"{st.ProbProfit:P0}", Blue),
            ("BREAKEVEN", st.Breakevens.Count == 0 ? "—" : string.Join(" / ", st.Breakevens.Select(b => b.ToString("0.##"))), Amber),
        })
            StratStats.Children.Add(new StackPanel { Margin = new Thickness(0, 0, 16, 8), Children =
                { new TextBlock { Text = label, Classes = { "label" } }, new TextBlock { Text = value, FontSize = 15, FontWeight = FontWeight.Bold, Foreground = brush } } });
        StratNote.Text = $"Expiry {ch.Expiry:MMM d, yyyy} · implied volatility {iv:P0} · chance of profit from a lognormal price model, not a forecast.";
        DrawPayoff();
    }

    private async void Section_Changed(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Unchecking the previous tab also raises this event, so only the newly checked button is
        // handled. OverviewSection is null while the XAML loads.
        if (sender is not RadioButton { IsChecked: true } r || OverviewSection is null) return;
        OverviewSection.IsVisible = r == OverviewTab;
        AnalystSection.IsVisible = r == AnalystTab;
        EarnSection.IsVisible = r == EarnTab;
        OptionsSection.IsVisible = r == OptionsTab;
        HoldersSection.IsVisible = r == HoldersTab;
        PerfSection.IsVisible = r == PerfTab;
        AiSection.IsVisible = r == AiTab;
        if (AiSection.IsVisible) InitAi();
        // Options load only while no chain exists. Performance and holders reload whenever their
        // cached symbol differs from the current one.
        if (OptionsSection.IsVisible && _chain is null) await LoadOptionsAsync();
        if (PerfSection.IsVisible && _perfFor != _symbol) await LoadPerfAsync();
        if (HoldersSection.IsVisible && _holdersFor != _symbol) await LoadHoldersAsync();
    }

    private void InitAi()
    {
        // A non-null ItemsSource means setup already ran, so the binding and chips are built once.
        if (AiThread.ItemsSource is not null) return;
        AiThread.ItemsSource = _thread;
        RefreshAiChips();
    }

    private void RefreshAiChips()
    {
        AiChips.Children.Clear();
        // Without a symbol, the prompts use a fixed fallback ticker.
        var t = _symbol.Length > 0 ? _symbol : "NVDA";
        foreach (var tpl in AiPrompts)
        {
            // Each template receives the ticker as {0}.
            var q = string.Format(tpl, t);
            var b = new Button { Content = q, FontSize = 12, Padding = new Thickness(10, 4), Margin = new Thickness(0, 0, 6, 6) };
            b.Classes.Add("btn");
            // Each handler captures its own q, so every chip asks its own question.
            b.Click += async (_, _) => await AskAsync(q);
            AiChips.Children.Add(b);
        }
        // The key check only picks the hint text and colour. The chips stay clickable, and
        // AskAsync answers a missing key itself.
        var key = AiResearch.ApiKey(_host?.Config) != null;
        AiHint.Text = key
            ? $"Answers come from live web search with numbered sources, plus this app's own data on {t} (Congress & insider trades, analyst targets, options flow, trend). Follow-up questions keep the context."
            : "Add your Anthropic API key in Settings → AI research to turn this on (console.anthropic.com · you pay Anthropic per question, usually a few cents).";
        AiHint.Foreground = key ? Muted : Amber;
    }

    /// <summary>The grounding block — everything this app already knows about the symbol, in the model's language.</summary>
    private string BuildAppData()
    {
        var s = _symbol;
        // Without a symbol, no context is added to the question.
        if (s.Length == 0) return "";
        var sb = new StringBuilder();
        var c = _co;
        // Company data is included only when the cached _co belongs to the current symbol, so a
        // previous ticker's data is never sent.
        if (c != null && c.Symbol == s)
        {
            sb.AppendLine($"{c.Symbol} ({c.Name}) · {c.Sector} / {c.Industry}");
            sb.AppendLine($"Price {c.Price:0.##}; analyst consensus {c.Recommendation} ({c.Analysts} analysts), mean target {c.TargetMean:0.##} (low {c.TargetLow:0.##}, high {c.TargetHigh:0.##}).");
            sb.AppendLine("Key stats: " + string.Join("; ", c.Stats.Select(x => x.Label + " " + x.Value)));
            if (c.NextEarnings is { } ne) sb.AppendLine($"Next earnings: {ne:yyyy-MM-dd}.");
            // The format gives an explicit sign, so 4.27 becomes "+4.3%".
            if (c.Earnings.Count > 0) sb.AppendLine("Recent EPS surprises: " + string.Join("; ", c.Earnings.Select(e => $"{e.Quarter} {e.SurprisePct:+0.0;-0.0}%")));
            // At most the first six rating changes are listed.
            if (c.Ratings.Count > 0) sb.AppendLine("Latest rating changes: " + string.Join("; ", c.Ratings.Take(6).Select(r => $"{r.Date:MMM d} {r.Firm} {r.Action} {r.To}")));
        }
        // Smart money: the cached Congress disclosures + insider filings for this ticker, as evidence rows for the model.
        try
        {
            // Uses the host's cache directory, or a "cache" folder under the user data directory
            // when there is no host.
            var (sm, note) = SmartMoneyIndex.ForTicker(s, _host?.CacheDir ?? System.IO.Path.Combine(BotHost.UserDataDir, "cache"));
            sb.AppendLine($"Smart money (Congress + insider filings in app): {note}");
            // At most 12 smart-money rows are sent.
            foreach (var r in sm.Take(12))
                sb.AppendLine($"  {r.Date} {r.Who} {r.What} {r.Amount} {r.Detail}");
        }
        catch (Exception ex) when (ex is IOException or JsonException) { }
        var ch = _chain;
        // The options line appears only after a chain has loaded. Missing nullable values print as
        // empty text.
        if (ch != null) sb.AppendLine($"Options ({ch.Expiry:yyyy-MM-dd} expiry): put/call OI {ch.PutCallOi:0.00}, max pain {ch.MaxPain:0.##}, expected move ±{ch.ExpectedMove:0.00}.");
        return sb.ToString();
    }

    private async Task AskAsync(string question)
    {
        question = question.Trim();
        // Blank input and a second question while a request is in flight are both ignored.
        if (question.Length == 0 || _ai.Busy) return;
        // Without a key, a local reply is added, nothing is sent, and the input box keeps its
        // text.
        if (AiResearch.ApiKey(_host?.Config) is null)
        {
            _thread.Add(ChatMessage.Assistant("I need an Anthropic API key to do this — add it in Settings, under AI research. It's stored locally and only sent to Anthropic."));
            AiThread.ScrollIntoView(_thread[^1]);
            return;
        }
        AskBox.Text = "";
        _thread.Add(ChatMessage.User(question));
        _thread.Add(ChatMessage.Assistant("")); // placeholder the tokens land in
        var bubble = _thread[^1];
        AiThread.ScrollIntoView(bubble);
        // Each streamed chunk is marshalled to the UI thread, appended to the placeholder bubble
        // and scrolled into view.
        var ok = await _ai.AskAsync(_host!.Config, question, _symbol, BuildAppData(),
            d => Dispatcher.UIThread.InvokeAsync(() => { bubble.Text += d; AiThread.ScrollIntoView(bubble); }));
        // On failure, the bubble's text is replaced, and the message chosen depends on whether the
        // service's ThreadLength is zero.
        if (!ok) bubble.Text = _ai.ThreadLength == 0 ? "Couldn't reach the research service — check the key, then retry." : "(the request failed before any text arrived)";
    }

    private async void Ask_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => await AskAsync(AskBox.Text ?? "");
    private async void Ask_KeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    { if (e.Key == Avalonia.Input.Key.Enter) await AskAsync(AskBox.Text ?? ""); }
    /// <summary>
    /// Resets the service's conversation and the visible thread together, so they stay in step.
    /// </summary>
    private void AiReset_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { _ai.Reset(); _thread.Clear(); }

    /// <summary>
    /// The button's string Tag is the link that gets opened.
    /// </summary>
    private void Source_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    { if (sender is Button { Tag: string url }) Shell.Open(url); }

    /// <summary>Fetch the range's closes for the ticker + SPY; the chart rebases both to 0% at the window start.</summary>
    private async Task LoadPerfAsync()
    {
        PerfMsg.Text = "Loading…";
        // Clearing _perf first means a redraw during the fetch draws nothing.
        _perf.Clear();
        // Both the symbol and the range are captured and rechecked at the superseded check.
        var mine = _symbol; var range = _perfRange;
        // Window length in days for each range. "ytd" counts days since 1 January UTC plus one,
        // and unknown ranges get 5500 days.
        int days = range switch { "1mo" => 31, "3mo" => 92, "ytd" => (int)(DateTime.UtcNow - new DateTime(DateTime.UtcNow.Year, 1, 1)).TotalDays + 1, "1y" => 365, "2y" => 730, "3y" => 1096, "5y" => 1826, _ => 5500 };
        try
        {
            // Yahoo has no 3y range: it comes from the 5y closes, cut to the window.
            async Task<(string, IBrush, List<(DateTime, double)>)> Leg(string ticker, IBrush b) =>
                (ticker, b, (await ResearchData.ClosesAsync(ticker, range == "3y" ? "5y" : range, "1d")).Where(p => p.Item1 >= DateTime.UtcNow.AddDays(-days)).ToList());
            // SPY comes first when present, and is skipped when the ticker itself is SPY, ignoring
            // case.
            var legs = new List<(string, IBrush, List<(DateTime, double)>)>();
            if (!string.Equals(mine, "SPY", StringComparison.OrdinalIgnoreCase))
                legs.Add(await Leg("SPY", Muted));
            legs.Add(await Leg(mine, Amber));
            // Seasonality is reused when performance data already belongs to this symbol, and
            // fetched otherwise.
            var season = _perfFor == mine ? _season : await ResearchData.SeasonalityAsync(mine);
            if (_symbol != mine || _perfRange != range) return; // superseded
            _season = season;
            DrawSeason();
            // Series with fewer than two closes are dropped.
            foreach (var (label, b, raw) in legs)
                if (raw.Count >= 2) _perf.Add((label, b, raw));
            if (_perf.Count == 0) { PerfMsg.Text = "No price history for " + mine + "."; return; }
            // _perfFor is set only once data exists, so an empty result is fetched again the next
            // time the section opens.
            _perfFor = mine;
            DrawPerf();
            PerfMsg.Text = _perf.Count > 1 ? $"{mine} vs SPY · each rebased to 0% over the range" : $"{mine} return over the range";
        }
        catch (Exception ex) when (HttpGuard.Recoverable(ex)) { PerfMsg.Text = NetDebug.Line("Couldn't reach Yahoo", ex); }
        catch (Exception ex) { PerfMsg.Text = "Issue: " + ex.GetType().Name; }
    }

    private void PerfRange_Changed(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Acts only on a newly checked button whose string Tag differs from the current range.
        if (sender is RadioButton { IsChecked: true } rb && rb.Tag is string r && r != _perfRange)
        {
            _perfRange = r;
            // Fire-and-forget: the load's own superseded check handles rapid range changes.
            if (PerfSection.IsVisible) { _ = LoadPerfAsync(); }
        }
    }

    private void DrawPerf()
    {
        PerfCanvas.Children.Clear();
        PerfLegend.Children.Clear();
        double w = PerfCanvas.Bounds.Width, h = PerfCanvas.Bounds.Height; if (_perf.Count == 0 || w < 100 || h < 80) return;
        // Each series is rebased to its first close: closes of 100 then 112 give +12%.
        var series = _perf.Select(s => (s.Symbol, s.Brush, Pts: s.Pts.Select(p => (p.t, pct: (p.y / s.Pts[0].y - 1) * 100)).ToList())).ToList();
        // The time axis spans from the earliest start to the latest end across all series.
        DateTime t0 = series.Min(s => s.Pts[0].t), t1 = series.Max(s => s.Pts[^1].t);
        double lo = Math.Min(0, series.Min(s => s.Pts.Min(p => p.pct))), hi = Math.Max(0, series.Max(s => s.Pts.Max(p => p.pct)));
        // Adds 8% padding plus one point, so a flat series still has a nonzero range.
        double pad = (hi - lo) * 0.08 + 1; lo -= pad; hi += pad;
        double Cx(DateTime t) => ML + (t - t0).TotalDays / (t1 - t0).TotalDays * (w - ML - MR);
        double Cy(double v) => MT + (hi - v) / (hi - lo) * (h - MT - MB);
        // Aims for about five gridlines. A range of 37 points gives a raw step of 7.4, which
        // NiceStep rounds to 10.
        double span = NiceStep((hi - lo) / 5);
        // Gridlines start at the first multiple of the step at or above lo.
        for (double v = Math.Ceiling(lo / span) * span; v <= hi; v += span)
        {
            // The zero line gets the Muted brush. The 1e-9 tolerance absorbs floating-point drift
            // from repeatedly adding the step.
            PerfCanvas.Children.Add(new Line { StartPoint = new Point(48, Cy(v)), EndPoint = new Point(w, Cy(v)), Stroke = Math.Abs(v) < 1e-9 ? Muted : MutedBg, StrokeThickness = 1 });
            PerfCanvas.Children.Add(new TextBlock { Text = $"{v:+0;-0;0}%", FontSize = 10, Foreground = Muted }.At(left: 0, top: Cy(v) - 7));
        }
        // Places five date labels at 0, 25, 50, 75 and 100% of the span, with the year shown when
        // the span exceeds 400 days.
        for (int k = 0; k <= 4; k++)
        {
            DateTime t = t0 + (t1 - t0) * (k / 4d);
            var lbl = new TextBlock { Text = t.ToString((t1 - t0).TotalDays > 400 ? "MMM yyyy" : "MMM d"), FontSize = 10, Foreground = Muted };
            // The label is measured so it can be centred on its date and clamped between x=48 and
            // the right edge.
            lbl.Measure(Size.Infinity);
            PerfCanvas.Children.Add(lbl.At(left: Math.Clamp(Cx(t) - lbl.DesiredSize.Width / 2, 48, w - lbl.DesiredSize.Width), top: h - 20 + 4));
        }
        // Drawing in reverse puts the first series, SPY when present, on top.
        foreach (var s in series.AsEnumerable().Reverse())
        {
            bool main = s.Symbol == _symbol;
            PerfCanvas.Children.Add(new Polyline { Points = s.Pts.Select(p => new Point(Cx(p.t), Cy(p.pct))).ToList(), Stroke = s.Brush, StrokeThickness = main ? 2.5 : 1.3 });
        }
        foreach (var s in series)
            PerfLegend.Children.Add(new TextBlock { Text = $"━ {s.Symbol} {s.Pts[^1].pct:+0.0;-0.0}%", Foreground = s.Brush, FontSize = 12.5, Margin = new Thickness(0, 0, 18, 0), FontWeight = s.Symbol == _symbol ? FontWeight.Bold : FontWeight.Normal });
        // Relative read: how much the stock's run beat (or lagged) the index — the whole point of charting it against SPY.
        var hero = series.FirstOrDefault(s => s.Symbol == _symbol); var bench = series.FirstOrDefault(s => s.Symbol == "SPY");
        // A default tuple has null Pts, which marks a missing series. The delta is in percentage
        // points: 25% against 10% reads "Beat the S&P 500 by 15.0 pts".
        if (hero.Pts is not null && bench.Pts is not null && _symbol != "SPY")
        {
            double delta = hero.Pts[^1].pct - bench.Pts[^1].pct;
            PerfLegend.Children.Add(new TextBlock { Text = delta >= 0 ? $"Beat the S&P 500 by {delta:0.0} pts" : $"Lagged the S&P 500 by {-delta:0.0} pts", Foreground = delta >= 0 ? Green : Red, FontSize = 12.5, FontWeight = FontWeight.SemiBold });
        }
    }

    /// <summary>
    /// Rounds a step to 1, 2, 5 or 10 times a power of ten: 7.4 becomes 10 and 0.23 becomes 0.2.
    /// Non-positive input returns 1.
    /// </summary>
    private static double NiceStep(double raw)
    {
        if (raw <= 0) return 1;
        double mag = Math.Pow(10, Math.Floor(Math.Log10(raw))), n = raw / mag;
        return (n < 1.5 ? 1 : n < 3 ? 2 : n < 7 ? 5 : 10) * mag;
    }
}
