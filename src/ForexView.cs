/*
 * Drives the Forex page: a 10-second timer and page activation both run RefreshAsync, which
 * rebuilds the session board, quote board, ticker, account panel and positions list from freshly
 * fetched quotes. The account side runs in one of two modes chosen by the persisted OandaSettings:
 * a locally saved simulated ledger whose stops and targets are swept on each refresh, or an OANDA
 * account whose summary and trades are fetched on each refresh. Pair, range, group and chart-style
 * selections update shared fields such as _pair, _range and _group and redraw only the parts they
 * affect. Chart loads capture the selection first so a slower, outdated response cannot overwrite
 * a newer one.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace TalnoVio.Desktop;

/// <summary>The Forex page: session board, a live FX quote board, a chart pane, and a trade ticket on a
/// simulated account, or OANDA practice/live once a token is connected.</summary>
public partial class ForexView : UserControl
{
    /// <summary>
    /// The timer only refreshes while the page is visible, so a hidden page does no network work.
    /// </summary>
    public ForexView() { InitializeComponent(); _timer.Tick += async (_, _) => { if (IsVisible) await RefreshAsync(); };
        // _loadingMode makes Mode_Changed ignore the programmatic index change below, so startup
        // neither saves settings nor refreshes early.
        _loadingMode = true;
        // Index 0 is simulated, 1 is practice and 2 is live. A saved mode of "oanda" with a
        // non-empty token and Live false selects 1; an empty token selects 0 whatever the saved
        // mode.
        ModeBox.SelectedIndex = _oanda.Mode == "oanda" && _oanda.Token.Length > 0 ? _oanda.Live ? 2 : 1 : 0;
        _loadingMode = false; ApplyMode(); }

    /// <summary>Opens the verdict for the selected pair's symbol.</summary>
    public Func<string, Task>? OpenVerdict { get; set; }

    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(10) };
    private List<ForexData.FxQuote> _quotes = [];
    private Dictionary<string, double> _mids = new();
    private FxPair _pair = ForexData.Pairs[0];
    /// <summary>
    /// _busy stops a timer tick from starting a refresh while another refresh is still awaiting.
    /// </summary>
    private bool _busy, _loadingMode;
    /// <summary>
    /// Holds a trade awaiting confirmation. It is cleared whenever the pair changes, so a
    /// confirmation can never apply to a different pair.
    /// </summary>
    private (bool Buy, double Units, double? StopLoss, double? TakeProfit)? _pending;
    private string _range = "1D", _group = "All";
    private FxSimAccount _sim = ForexData.LoadSim();
    private OandaSettings _oanda = ForexData.LoadOanda();

    /// <summary>Called by MainWindow when the Forex page opens.</summary>
    public async Task ActivateAsync() { _timer.Start(); await RefreshAsync(); await LoadChartAsync(); }

    /// <summary>
    /// All three conditions must hold. A saved token with no account id still counts as simulated,
    /// so the sim ledger and its stop sweep stay in charge.
    /// </summary>
    private bool UsingOanda => _oanda.Mode == "oanda" && _oanda.Token.Length > 0 && _oanda.AccountId.Length > 0;

    private static IBrush B(string hex) => new SolidColorBrush(Color.Parse(hex));

    private void ApplyMode()
    {
        int i = ModeBox.SelectedIndex;
        // The token panel appears for practice or live unless that same account type is already
        // connected. For example, a connected practice account with live selected shows the panel
        // again, because Live is false while i == 2.
        OandaPanel.IsVisible = i > 0 && !(UsingOanda && _oanda.Live == (i == 2));   // already connected → hide the token box
        LivePhrasePanel.IsVisible = i == 2;
        // Resetting only applies to the local ledger, so the button is hidden while an OANDA
        // account is active.
        ResetSim.IsVisible = !UsingOanda;
        (string mode, IBrush fg, IBrush bg) = UsingOanda ? (_oanda.Live ? ("LIVE · OANDA", Red, RedBg) : ("PRACTICE · OANDA", Green, GreenBg))
                                                         : ("SIMULATED", Amber, AmberBg);
        ModeText.Text = mode; ModeText.Foreground = fg; ModeBadge.Background = bg;
    }

    private async void Mode_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // The null check covers the event firing during InitializeComponent, before ModeBox is
        // assigned.
        if (_loadingMode || ModeBox is null) return;
        // Choosing practice or live does not change the saved mode here. Only a successful connect
        // switches it to "oanda".
        if (ModeBox.SelectedIndex == 0) { _oanda.Mode = "sim"; ForexData.SaveOanda(_oanda); }   // back to simulated is always one click
        ApplyMode();                                                            // credentials survive — switching back reconnects instantly
        await RefreshAsync();
    }

    private void OandaSignup_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Shell.Open("https://www.oanda.com/us-en/trading/");

    private async void OandaConnect_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        bool live = ModeBox.SelectedIndex == 2;
        string token = (OandaToken.Text ?? "").Trim();
        // Tokens shorter than 20 characters are rejected before any network call.
        if (token.Length < 20) { TicketMsg.Foreground = Red; TicketMsg.Text = "Paste your OANDA API token first."; return; }
        if (live)
        {
            if (!Licensing.IsPro) { TicketMsg.Foreground = Red; TicketMsg.Text = "Live forex trading needs a PRO license."; return; }
            // The phrase is compared after trimming and must match exactly, including case.
            if ((LivePhrase.Text ?? "").Trim() != "I accept that I can lose real money")
            { TicketMsg.Foreground = Red; TicketMsg.Text = "Type the risk sentence exactly to enable live trading."; return; }
        }
        TicketMsg.Foreground = Muted; TicketMsg.Text = "Connecting to OANDA…";
        try
        {
            var cfg = new OandaSettings { Token = token, Live = live, Mode = "oanda" };
            // A bad token makes this call throw before _oanda is replaced or anything is saved, so
            // the previous connection stays in effect.
            cfg.AccountId = await new ForexData.Oanda(cfg).FirstAccountAsync();   // proves the token before anything is saved
            _oanda = cfg; ForexData.SaveOanda(cfg);
            // The token and phrase boxes are cleared once the settings are stored.
            OandaToken.Text = ""; LivePhrase.Text = "";
            TicketMsg.Foreground = Green; TicketMsg.Text = $"Connected to OANDA {(live ? "LIVE" : "practice")} account {cfg.AccountId}.";
            Log.Info($"💱 Forex connected to OANDA {(live ? "LIVE" : "practice")} account {cfg.AccountId}.");
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or TaskCanceledException)
        { TicketMsg.Foreground = Red; TicketMsg.Text = ex.Message.Contains("401") ? "OANDA rejected that token (check practice vs live - tokens only work on their own account type)." : ex.Message; }
        // This runs after both success and failure, so badge, panels and data always reflect
        // whatever _oanda now holds.
        ApplyMode(); await RefreshAsync();
    }

    private void ResetSim_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { _sim = new FxSimAccount(); ForexData.SaveSim(_sim); RefreshAsync(); }

    /// <summary>~10 s tick: session board, quotes, ticker, simulated stop/target sweep, account panels, matching ticket math.</summary>
    private async Task RefreshAsync()
    {
        if (_busy) return; _busy = true;
        try
        {
            SessionList.ItemsSource = ForexData.Sessions(DateTime.UtcNow).Select(s => new FxSessionRow(s.Flag, s.Name, s.Note,
                s.Open ? "OPEN" : "CLOSED", s.Open ? Green : Muted, s.Open ? GreenBg : MutedBg)).ToList();

            // A failed quote fetch leaves the previous _quotes in place, so the boards keep
            // showing the last good data.
            try { _quotes = await ForexData.QuotesAsync(); }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or System.Text.Json.JsonException) { }
            // Mid prices keyed by pair name feed the stop sweep, margin and pip math until the
            // next refresh.
            _mids = _quotes.ToDictionary(q => q.Pair.Name, q => q.Mid);
            ShowPairs(); ShowTicker();

            // Each position the sweep closes is logged with its sign split out. A PnlUsd of -12.5
            // is shown as "-$12.50".
            if (!UsingOanda) foreach (var closed in ForexData.SimCheckStops(_sim, _quotes, _mids))   // OANDA positions carry their own brackets
                Log.Trade($"💱 FX {closed.Why}: closed {(closed.Long ? "long" : "short")} {closed.Pair} {closed.Units:N0} @ {Find(closed.Pair).Format(closed.Exit)} ({(closed.PnlUsd >= 0 ? "+" : "-")}${Math.Abs(closed.PnlUsd):N2})");

            await ShowAccountAsync();
            UpdateTicketMath();
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// An unknown pair name falls back to the first pair, so formatting and lot math never see
    /// null.
    /// </summary>
    private static FxPair Find(string name) => ForexData.Find(name) ?? ForexData.Pairs[0];

    /// <summary>The quote board, filtered to the selected pair group.</summary>
    private void ShowPairs()
    {
        // "All" passes every quote; any other group keeps only quotes whose pair group matches
        // exactly.
        PairList.ItemsSource = _quotes.Where(q => _group == "All" || q.Pair.Group == _group)
            .Select(q => new FxPairRow(q.Pair.Name, q.Pair.Format(q.Bid) + " / " + q.Pair.Format(q.Ask),
                q.Pair.Format(q.Mid), $"{q.ChangePct:+0.00;-0.00}%", q.ChangePct >= 0 ? Green : Red)).ToList();
    }

    /// <summary>The ticket title + the big ticker header: bid / ask / typical spread / 24 h move.</summary>
    private void ShowTicker()
    {
        PairTitle.Text = _pair.Name;
        PairSub.Text = $"{_pair.Group} · 1 pip = {_pair.Pip} · leverage up to {_pair.Leverage}:1 · {(ForexData.WeekOpen(DateTime.UtcNow) ? "market open" : "closed for the weekend")}";
        // When the selected pair has no quote, the bid, ask, spread and day fields keep their
        // previous text.
        var q = _quotes.FirstOrDefault(q => q.Pair == _pair);
        if (q is not null)
        {
            BidText.Text = q.Pair.Format(q.Bid); AskText.Text = q.Pair.Format(q.Ask);
            SpreadText.Text = $"{q.Pair.TypicalSpreadPips:0.#} pips"; DayText.Text = $"{q.ChangePct:+0.00;-0.00}%";
            DayText.Foreground = q.ChangePct >= 0 ? Green : Red;
        }
        TicketTitle.Text = "New trade · " + _pair.Name;
    }

    /// <summary>The ticket's account panel + the trade panel (Open / History tabs): the sim ledger with each
    /// position's live pip P&amp;L and history built from stop/target exits, or OANDA's own trades + account.</summary>
    private async Task ShowAccountAsync()
    {
        if (UsingOanda)
        {
            try
            {
                var api = new ForexData.Oanda(_oanda);
                var (balance, equity, unrealized, usedMargin, ccy) = await api.SummaryAsync();
                // The equity colour follows the sign of unrealized P&L rather than comparing
                // equity with balance.
                BalText.Text = $"{balance:N2} {ccy}"; EqText.Text = $"{equity:N2} {ccy}"; EqText.Foreground = unrealized >= 0 ? Green : Red;
                // Free margin is equity minus used margin.
                MarginText.Text = $"{usedMargin:N2}"; FreeText.Text = $"{equity - usedMargin:N2}";
                // The positions list is only fetched for the Open tab. With History selected in
                // OANDA mode the list is left as it was.
                if (OpenTab.IsChecked == true)
                {
                    var trades = await api.TradesAsync();
                    PosList.ItemsSource = trades.Select(t => new FxPosRow(t.Id, t.Pair, t.Units > 0 ? "LONG" : "SHORT", t.Units > 0 ? Green : Red,
                        $"{Math.Abs(t.Units):N0} units @ {t.Entry}", $"{(t.Pnl >= 0 ? "+" : "-")}${Math.Abs(t.Pnl):N2}", t.Pnl >= 0 ? Green : Red, true)).ToList();
                    PosSummary.Text = $"{trades.Count} open · OANDA {(_oanda.Live ? "LIVE" : "practice")}";
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or TaskCanceledException) { PosSummary.Text = ex.Message; }
            // Returning here keeps the sim ledger from overwriting the OANDA figures.
            return;
        }
        // Unrealized P&L and margin are summed over open positions using the current mids.
        double unreal = _sim.Positions.Sum(p => PositionPnlUsd(p)), margin = _sim.Positions.Sum(p => ForexData.MarginUsd(Find(p.Pair), p.Units, _mids));
        BalText.Text = $"${_sim.Balance:N2}"; EqText.Text = $"${_sim.Balance + unreal:N2}"; EqText.Foreground = unreal >= 0 ? Green : Red;
        MarginText.Text = $"${margin:N2}"; FreeText.Text = $"${_sim.Balance + unreal - margin:N2}";
        if (OpenTab.IsChecked == true)
        {
            PosList.ItemsSource = _sim.Positions.Select(p =>
            {
                var pair = Find(p.Pair); double pnl = PositionPnlUsd(p);
                // Pips are the mid move divided by the pair's pip, with the sign flipped for
                // shorts. With a pip of 0.0001, an entry of 1.1000 and a mid of 1.1025, a short
                // shows -25 pips; a pair with no mid shows 0.
                double pips = _mids.TryGetValue(p.Pair, out double m) ? (m - p.Entry) / pair.Pip * (p.Long ? 1 : -1) : 0;
                string bracket = (p.StopLoss is { } sl ? " · SL " + pair.Format(sl) : "") + (p.TakeProfit is { } tp ? " · TP " + pair.Format(tp) : "");
                // Lots are units divided by LotSize, so 50,000 units with a lot size of 100,000
                // show 0.50 lots.
                return new FxPosRow(p.Id, p.Pair, p.Long ? "LONG" : "SHORT", p.Long ? Green : Red,
                    $"{p.Units / pair.LotSize:0.00} lots @ {pair.Format(p.Entry)}{bracket} · {pips:+0.0;-0.0} pips",
                    $"{(pnl >= 0 ? "+" : "-")}${Math.Abs(pnl):N2}", pnl >= 0 ? Green : Red, true);
            }).ToList();
            PosSummary.Text = $"{_sim.Positions.Count} open · unrealized {(unreal >= 0 ? "+" : "-")}${Math.Abs(unreal):N2}";
        }
        else
        {
            // History is listed newest first and capped at 100 rows. Rows get an empty id and
            // false as their last argument, unlike open positions.
            PosList.ItemsSource = _sim.History.AsEnumerable().Reverse().Take(100).Select(c => new FxPosRow("", c.Pair,
                c.Long ? "LONG" : "SHORT", c.Long ? Green : Red,
                $"{c.Units / Find(c.Pair).LotSize:0.00} lots · {Find(c.Pair).Format(c.Entry)} → {Find(c.Pair).Format(c.Exit)} · {c.Why} · {c.Closed:MMM d HH:mm}",
                $"{(c.PnlUsd >= 0 ? "+" : "-")}${Math.Abs(c.PnlUsd):N2}", c.PnlUsd >= 0 ? Green : Red, false)).ToList();
            // The total and the win count cover all of history, not just the 100 rows shown; a
            // trade counts as a win only if its P&L is strictly positive.
            double total = _sim.History.Sum(c => c.PnlUsd);
            PosSummary.Text = $"{_sim.History.Count} closed · {_sim.History.Count(c => c.PnlUsd > 0)} wins · total {(total >= 0 ? "+" : "-")}${Math.Abs(total):N2}";
        }
    }

    private void Group_Changed(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Only the newly checked button acts, and the PairList check skips events raised during
        // initialization. Any button not matched falls back to "All".
        if (sender is RadioButton { IsChecked: true } rb && PairList is not null)
        { _group = rb == GMaj ? "Majors" : rb == GMin ? "Minors" : rb == GExo ? "Exotics" : rb == GMet ? "Metals" : "All"; ShowPairs(); }
    }

    private async void Pair_Selected(object? sender, SelectionChangedEventArgs e)
    {
        // Reselecting the current pair does nothing. A new pair drops any pending confirmation and
        // hides its box before the ticker, ticket and chart are redrawn.
        if (PairList.SelectedItem is FxPairRow row && ForexData.Find(row.Name) is { } pair && pair != _pair)
        { _pair = pair; _pending = null; ConfirmBox.IsVisible = false; ShowTicker(); UpdateTicketMath(); await LoadChartAsync(); }
    }

    private async void Range_Changed(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    { if (sender is RadioButton { IsChecked: true } rb && rb.Tag is string tag && Chart is not null) { _range = tag; await LoadChartAsync(); } }

    /// <summary>The selected pair's chart over the chosen range; a load overtaken by a newer pick or range is dropped.</summary>
    private async Task LoadChartAsync()
    {
        // The selection is captured before awaiting so the result can be checked against the
        // selection current when it arrives.
        var (pair, range) = (_pair, _range);
        try
        {
            var history = await MarketData.GetAsync(pair.Yahoo, range);
            // A response for a pair or range that has since changed is discarded.
            if (pair != _pair || range != _range) return;
            Chart.Intraday = range is "1D" or "1W";
            // Fewer than two points clears the chart so the message is shown instead.
            Chart.Points = history.Points.Count >= 2 ? history.Points : null;
            Chart.Message = "No chart data for this range.";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or System.Text.Json.JsonException)
        { if (pair == _pair && range == _range) { Chart.Points = null; Chart.Message = ex.Message; } }
    }

    private void Style_Changed(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is RadioButton { IsChecked: true } rb && Chart is not null)
        { Chart.Candles = rb == FxCandles; Chart.ChartStyle = rb == FxCandles ? "candles" : "line"; }
    }

    private void PosTab_Changed(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    { if (sender == OpenTab && PosList is not null) _ = ShowAccountAsync(); }

    /// <summary>
    /// The verdict is opened with the pair's Yahoo symbol, the same one used for its chart.
    /// </summary>
    private async void Verdict_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    { if (OpenVerdict is not null) await OpenVerdict(_pair.Yahoo); }

    /// <summary>
    /// The null check skips events raised before the ticket controls exist.
    /// </summary>
    private void Ticket_Changed(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { if (TicketMath is not null) UpdateTicketMath(); }
}
