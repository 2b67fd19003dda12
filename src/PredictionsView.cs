/*
 * Shows live prediction markets from Kalshi and Polymarket, finds price gaps between matching
 * markets, and lets the user bet on Kalshi or save auto-bet rules. LoadAsync fetches both sources
 * into _all, and Apply filters and ranks that list into the bound cards. Picking a card or an edge
 * fills the bet slip through LoadSlipAsync, which fetches quotes for the slip. Bet_Click stages an
 * order in _pending, and ConfirmBet_Click places it. Betting and rule status need SetHost to have
 * been called, because the Kalshi client comes from the host; rules are written to the config file
 * via EditConfigAsync.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace TalnoVio.Desktop;

public partial class PredictionsView : UserControl
{
    /// <summary>
    /// Badge foreground/background pairs; Apply picks the Kalshi pair when Source is "Kalshi" and
    /// the Poly pair for anything else.
    /// </summary>
    private static readonly IBrush KalshiFg = Palette.B("#34D399"),
        KalshiBg = Palette.B("#0F2E24"),
        PolyFg = Palette.B("#60A5FA"),
        PolyBg = Palette.B("#0F2440");

    /// <summary>
    /// Cycled by outcome index in Apply; since at most four outcomes are shown per card, each row
    /// on a card gets its own brush.
    /// </summary>
    private static readonly IBrush[] OutcomeBrushes =
        [Palette.Green, Palette.Blue, Palette.Amber, Palette.B("#C084FC")];

    /// <summary>
    /// The three collections are bound as ItemsSource once in the constructor, so they are cleared
    /// and refilled in place rather than replaced.
    /// </summary>
    private readonly ObservableCollection<MarketCard> _cards = [];
    private readonly ObservableCollection<SlipOutcome> _slip = [];
    private readonly ObservableCollection<RuleRow> _rules = [];
    /// <summary>
    /// _loaded is set after the first load, _loading drops overlapping loads, and _betting blocks a
    /// second confirm while an order is in flight.
    /// </summary>
    private bool _loaded, _loading, _betting;
    /// <summary>
    /// Unfiltered result of the last load; Apply filters it for the cards and ShowEdges scans it
    /// for gaps.
    /// </summary>
    private List<PredictionEvent> _all = [];
    private BotHost? _host;
    private PredictionEvent? _selected;        // market loaded in the bet slip
    private int _slipRequest;                  // cancels stale quote refreshes
    /// <summary>
    /// Order staged by Bet_Click and consumed by ConfirmBet_Click; ResetTicket nulls it whenever
    /// the ticket changes.
    /// </summary>
    private (string Ticker, bool Yes, int Count, decimal MaxPrice, string Label)? _pending;
    /// <summary>
    /// An empty string means no filter in Apply.
    /// </summary>
    private string _source = "", _category = "";

    /// <summary>Raised after a rule is added/removed so the bot can reload its config.</summary>
    public Func<Task>? ConfigChanged { get; set; }

    public PredictionsView()
    {
        // The bindings and the category bar need the named controls that InitializeComponent
        // creates.
        InitializeComponent();
        Markets.ItemsSource = _cards;
        OutcomeList.ItemsSource = _slip;
        RuleList.ItemsSource = _rules;
        BuildCategoryBar();
    }

    /// <summary>
    /// Null until SetHost supplies a host, so every use checks for a connected client.
    /// </summary>
    private KalshiClient? Kalshi => _host?.Kalshi;
    /// <summary>True while Kalshi is showing DEMO practice markets (rather than real ones).</summary>
    private bool DemoMarkets => Kalshi is { Connected: true, Live: false };

    public void SetHost(BotHost host)
    {
        // Captured before the host is swapped so a change between demo and live markets can be
        // detected.
        var hadDemoMarkets = DemoMarkets;
        _host = host;
        UpdateAccountHeader();
        // Rebuilds the rule list from the new host's config.
        LoadRules();
        // Kalshi's DEMO exchange has its own markets and prices, so a switch needs them re-fetched.
        if (_loaded && hadDemoMarkets != DemoMarkets) _ = LoadAsync();
    }

    private void BuildCategoryBar()
    {
        // A leading empty category becomes "All topics" and starts checked, matching the empty
        // _category filter.
        foreach (var cat in new[] { "" }.Concat(PredictionData.Categories))
        {
            var radio = new RadioButton
            {
                Content = cat.Length == 0 ? "All topics" : cat,
                Tag = cat,
                GroupName = "pcat",
                IsChecked = cat.Length == 0,
                Classes = { "range" },
                Margin = new Thickness(0, 0, 4, 4)
            };
            // The button being unchecked also fires this event; only the newly checked one updates
            // the filter.
            radio.IsCheckedChanged += (s, _) =>
            {
                if (s is RadioButton { IsChecked: true, Tag: string c })
                {
                    _category = c;
                    Apply();
                }
            };
            CategoryBar.Items.Add(radio);
        }
    }

    public async Task ActivateAsync()
    {
        // Only the first activation fetches markets; the account is refreshed every time.
        if (!_loaded) await LoadAsync();        // auto-load on first open
        await RefreshAccountAsync();
    }

    // ---------------- data

    private async void Refresh_Click(object? sender, RoutedEventArgs e)
    {
        await LoadAsync();
        await RefreshAccountAsync();
    }

    private async Task LoadAsync()
    {
        // A second load started while one is running returns at once instead of queuing.
        if (_loading) return;
        _loading = true;
        // The endpoint follows the demo state at call time, which is why SetHost reloads when that
        // state flips.
        var kalshiBase = DemoMarkets ? "https://external-api.demo.kalshi.co/trade-api/v2" : "https://api.elections.kalshi.com/trade-api/v2";
        StatusText.Text = "Loading live odds from Kalshi and Polymarket…";
        // Both fetches start before either is awaited, so they run concurrently.
        var kalshi = Task.Run(() => PredictionData.GetKalshiAsync(kalshiBase));
        var poly = Task.Run(() => PredictionData.GetPolymarketAsync());
        var errors = new List<string>();
        var all = new List<PredictionEvent>();
        // Each source is awaited in its own try, so one failing still shows the other and its
        // message is appended to the status line.
        try { all.AddRange(await kalshi); } catch (Exception ex) { errors.Add("Kalshi: " + ex.Message); }
        try { all.AddRange(await poly); } catch (Exception ex) { errors.Add("Polymarket: " + ex.Message); }
        _all = all;
        _loaded = true;
        _loading = false;
        Apply();
        // Keeps the edge list in step with the new data when the edge view is open.
        if (EdgePanel.IsVisible) ShowEdges();
        // Counts per source are taken from the merged list, so a failed source shows as 0.
        StatusText.Text = $"{all.Count(e => e.Source == "Kalshi")} Kalshi{(DemoMarkets ? " DEMO" : "")} + {all.Count(e => e.Source == "Polymarket")} Polymarket markets · " +
                          $"updated {DateTime.Now:HH:mm}" + (errors.Count > 0 ? " · " + string.Join("; ", errors) : "");
    }

    private void Filter_Changed(object? sender, RoutedEventArgs e)
    {
        // Ignores the button being unchecked and calls made while EdgePanel is still null; Tag
        // "EDGE" opens the edge view, any other tag is a source filter.
        if (sender is not RadioButton { IsChecked: true } r || r.Tag is not string src || EdgePanel is null) return;
        var edges = src == "EDGE";
        EdgePanel.IsVisible = edges;
        Markets.IsVisible = !edges;
        CategoryBar.IsVisible = !edges;
        // The source filter is only changed for non-edge tags, so returning from the edge view
        // restores the list with the clicked source.
        if (edges) ShowEdges();
        else { _source = src; Apply(); }
    }

    private void ShowEdges()
    {
        // 0.05 is the 5-point gap threshold that the status text describes.
        var edges = EdgeFinder.Find(_all, 0.05);
        EdgeList.ItemsSource = edges;
        if (DemoMarkets)
            EdgeNote.Text = "You're connected to Kalshi's DEMO exchange, which has its own practice markets and prices — gaps against Polymarket aren't meaningful there. Switch Kalshi to Live in Settings to hunt real edges.";
        StatusText.Text = edges.Count == 0
            ? "No price gaps of 5+ points between matching markets right now."
            : $"{edges.Count} possible edges · biggest gap {Math.Abs(edges[0].Gap) * 100:0} pts · compare the rules before betting";
    }

    private async void Edge_Selected(object? sender, SelectionChangedEventArgs e)
    {
        // Only EdgeRow selections act; clearing the selection does nothing.
        if (EdgeList.SelectedItem is not EdgeRow row) return;
        // Loads the Kalshi side with its price pre-filled; the reference price opposite is little use
        // on its own (it's someone's overall odds, not yours), so it goes in the result note.
        await LoadSlipAsync(row.KalshiEvent, row.KalshiTicker, row.BuyYes);
        // Written after LoadSlipAsync, because that method clears BetResult.
        BetResult.Text = $"Polymarket says {row.PolyProb * 100:0}% for this. Check its rules match: {row.PolyTitle}";
    }

    private void Search_Changed(object? sender, TextChangedEventArgs e) => Apply();

    private void Apply()
    {
        // Apply can be reached before the Search control exists; without this it would throw.
        if (Search is null) return;
        var q = (Search.Text ?? "").Trim();
        // Keeps events matching the source, category and search text (title or any outcome name,
        // case-insensitive), ranks them by scaled 24h volume and keeps the top 90. For example,
        // Kalshi at 10,000 ranks as 5,000 and so falls below Polymarket at 6,000.
        var shown = _all
            .Where(e => _source.Length == 0 || e.Source == _source)
            .Where(e => _category.Length == 0 || e.Category == _category)
            .Where(e => q.Length == 0 || e.Title.Contains(q, StringComparison.OrdinalIgnoreCase)
                        || e.Outcomes.Any(o => o.Name.Contains(q, StringComparison.OrdinalIgnoreCase)))
            // Kalshi's number is contracts (1 ≈ 1¢ of volume), Polymarket's is dollars — rank fairly.
            .OrderByDescending(e => e.Source == "Kalshi" ? e.Volume24 * 0.5 : e.Volume24)
            .Take(90);
        _cards.Clear();
        foreach (var ev in shown)
        {
            // Probabilities are clamped to 0–1 for the bar; labels read "<1%" below 0.01, so 0.004
            // shows "<1%" and 0.237 shows "24%".
            var outcomes = ev.Outcomes.Take(4).Select((o, i) => new OutcomeRow(
                o.Name,
                Math.Clamp(o.Prob, 0, 1),
                o.Prob < 0.01 ? "<1%" : $"{o.Prob * 100:0}%",
                OutcomeBrushes[i % OutcomeBrushes.Length])).ToList();
            // Seven outcomes give " · +3 more" after the four shown.
            var more = ev.Outcomes.Count > 4 ? $" · +{ev.Outcomes.Count - 4} more" : "";
            // A close date more than five years past the current year reads "long-term"; no date
            // leaves this part empty.
            var closes = ev.Closes is { } c ? (c.Year > DateTime.Now.Year + 5 ? "long-term" : $"closes {c.ToLocalTime():MMM d, yyyy}") : "";
            _cards.Add(new MarketCard(ev,
                ev.Source.ToUpperInvariant(), ev.Source == "Kalshi" ? KalshiFg : PolyFg, ev.Source == "Kalshi" ? KalshiBg : PolyBg,
                ev.Category.ToUpperInvariant(),
                ev.Title,
                ev.VolumeLabel + " · " + closes + more,
                outcomes));
        }
    }

    // ---------------- account + betting

    /// <summary>Who you're about to place bets on — the biggest safety information in the app.</summary>
    private void UpdateAccountHeader()
    {
        // Live accounts get red, demo accounts green, and a missing or disconnected client is
        // muted.
        var k = Kalshi;
        var (fg, bg) = k is { Connected: true }
            ? (k.Live ? (Palette.Red, Palette.RedBg) : (Palette.Green, Palette.GreenBg))
            : (Palette.Muted, Palette.MutedBg);
        KalshiModeText.Text = Kalshi?.ModeLabel ?? "NOT CONNECTED";
        KalshiModeText.Foreground = fg;
        KalshiModeBadge.Background = bg;
        // When connected, the balance line is left for RefreshAccountAsync to fill.
        if (Kalshi is not { Connected: true })
            BalanceText.Text = "Connect your Kalshi account in Settings to bet (start on Kalshi's demo exchange with fake money).";
    }

    private async Task RefreshAccountAsync()
    {
        UpdateAccountHeader();
        var k = Kalshi;
        // Without a connected client there is nothing to query, so positions show a dash.
        if (k is null || !k.Connected) { PositionsText.Text = "—"; return; }
        try
        {
            var balance = await k.GetBalanceAsync();
            var cfg = _host!.Config.Kalshi;
            // Spending only counts when the stored day equals today's UTC date, so a new day reads
            // as $0.
            var spent = _host.State.KalshiDay == DateTime.UtcNow.ToString("yyyy-MM-dd") ? _host.State.KalshiSpentToday : 0m;
            BalanceText.Text = $"Balance ${balance:N2} · max ${cfg.MaxBetUsd:N0}/bet · auto-bets ${spent:N2} of ${cfg.MaxDailyUsd:N0} today";
            var positions = await k.GetPositionsAsync();
            // Negative contract counts are shown as NO with the sign dropped.
            PositionsText.Text = positions.Count == 0
                ? "No open positions."
                : string.Join(Environment.NewLine, positions.Select(p =>
                    $"{p.Ticker}: {Math.Abs(p.Contracts):0.##} {(p.Contracts > 0 ? "YES" : "NO")} · ${p.Exposure:N2} at risk"));
        }
        catch (Exception ex)
        {
            // Either call failing replaces both lines, so a stale balance isn't left next to an
            // error.
            BalanceText.Text = "Couldn't reach your Kalshi account: " + ex.Message;
            PositionsText.Text = "—";
        }
    }

    private async void Market_Selected(object? sender, SelectionChangedEventArgs e)
    {
        if (Markets.SelectedItem is MarketCard card) await LoadSlipAsync(card.Event);
    }

    private async Task LoadSlipAsync(PredictionEvent ev, string? preferTicker = null, bool? preferYes = null)
    {
        _selected = ev;
        // Each call takes a new request number; quote results from an older call compare unequal
        // and are discarded.
        var request = ++_slipRequest;
        SlipEmpty.IsVisible = false;
        SlipPanel.IsVisible = true;
        SlipTitle.Text = ev.Title;
        OpenSiteButton.Content = "Open on " + ev.Source;
        BetResult.Text = "";
        ResetTicket();
        _slip.Clear();

        // Non-Kalshi markets get a read-only slip with the bet controls hidden.
        if (ev.Source != "Kalshi")
        {
            BetControls.IsVisible = false;
            SlipNote.IsVisible = true;
            SlipNote.Text = "Polymarket isn't open to US bettors and trades through crypto wallets, so this app can't bet there. Use its odds to compare with Kalshi.";
            return;
        }
        BetControls.IsVisible = true;
        // The note only shows when not connected, but prices are still fetched below for preview.
        SlipNote.IsVisible = Kalshi is not { Connected: true };
        SlipNote.Text = "Connect Kalshi in Settings to place bets. You can still preview prices.";

        // Only outcomes with a ticker can be quoted or bought; at most 12 are listed.
        foreach (var o in ev.Outcomes.Where(o => !string.IsNullOrEmpty(o.Ticker)).Take(12))
            _slip.Add(new SlipOutcome { Name = o.Name, Ticker = o.Ticker! });
        // An edge picks a specific market (which may fall outside the 12 shown above) — make sure
        // it's in the list so the row that was clicked actually appears selected.
        if (preferTicker is not null && _slip.FirstOrDefault(s => s.Ticker == preferTicker) is null)
        {
            var outcome = ev.Outcomes.FirstOrDefault(o => o.Ticker == preferTicker);
            if (outcome is not null) _slip.Insert(0, new SlipOutcome { Name = outcome.Name, Ticker = outcome.Ticker! });
        }
        // Falls back to the first row when there is no preferred ticker or it wasn't found.
        OutcomeList.SelectedItem = _slip.FirstOrDefault(s => s.Ticker == preferTicker) ?? _slip.FirstOrDefault();
        // Only an edge passes a side; a plain card selection keeps the current one.
        if (preferYes is bool y) { SideYes.IsChecked = y; SideNo.IsChecked = !y; }

        // Prices: reuse the connected account's client if there is one, otherwise read them with a default one.
        var reader = Kalshi ?? new KalshiClient(new KalshiConfig());
        // Iterates over a snapshot because a newer LoadSlipAsync can clear _slip during an await;
        // quotes are fetched one at a time and a failure leaves that row without a quote.
        foreach (var item in _slip.ToList())
        {
            try { var q = await reader.GetQuoteAsync(item.Ticker); if (request == _slipRequest) item.Quote = q; }
            catch { /* quote unavailable */ }
        }
        // A superseded call skips the estimate so it doesn't overwrite the newer slip.
        if (request == _slipRequest) UpdateEstimate();
    }

    private void OpenSite_Click(object? sender, RoutedEventArgs e)
    {
        if (_selected is not null) Shell.Open(_selected.Url);
    }

    private void Outcome_Selected(object? sender, SelectionChangedEventArgs e)
    {
        // Changing outcome cancels any staged order before the new estimate is shown.
        ResetTicket();
        UpdateEstimate();
    }

    // ResetTicket (not bare UpdateEstimate) on every change, so a confirmation
    // only ever reflects the exact order on screen.
    private void Ticket_Changed(object? sender, RoutedEventArgs e) { ResetTicket(); UpdateEstimate(); }
    private void Stake_Changed(object? sender, NumericUpDownValueChangedEventArgs e) { ResetTicket(); UpdateEstimate(); }
    private SlipOutcome? Chosen => OutcomeList.SelectedItem as SlipOutcome;
    /// <summary>
    /// Anything other than an explicit false counts as YES, including an unset state.
    /// </summary>
    private bool Yes => SideYes.IsChecked != false;
    /// <summary>Your cost per contract on the chosen side — buying YES means paying the ask.</summary>
    private decimal CurrentCost => Chosen?.Quote is not { } q ? 0 : (Yes ? q.YesCost : q.NoCost);

    private void UpdateEstimate()
    {
        // Value-change events can arrive before the estimate controls exist.
        if (EstimateText is null) return;
        var cost = CurrentCost;
        var stake = StakeBox.Value ?? 0;
        // Falls back to $25 per bet when no host is set.
        var cap = _host?.Config.Kalshi.MaxBetUsd ?? 25m;
        if (Chosen is null) { EstimateText.Text = ""; return; }
        if (cost <= 0) { EstimateText.Text = "Nobody is selling this side right now. Try the other side or set an auto-bet."; return; }
        // Contracts are floored from the smaller of stake and cap: stake $30, cap $25, cost 37¢
        // gives 67 contracts, $24.79 spent, $67 payout, $42.21 profit and a cap note.
        var contracts = (int)Math.Floor(Math.Min(stake, cap) / cost);
        var spend = contracts * cost;
        EstimateText.Text = contracts >= 1
            ? $"{contracts} contracts × {cost * 100:0}¢ = ${spend:N2}. Pays ${contracts:N0} if {(Yes ? "YES" : "NO")} wins (profit ${contracts - spend:N2}, before fees)."
              + (stake > cap ? $" Capped at your ${cap:N0} max per bet." : "")
            : $"One contract costs {cost * 100:0}¢. Raise your stake.";
        BetButton.Content = "Bet " + (Yes ? "YES" : "NO") + " now";
        // Start the auto-bet target five points below the current price.
        TargetBox.Value = Math.Max(1m, Math.Min(99m, Math.Floor(cost * 100) - 5m));
    }

    private void ResetTicket()
    {
        _pending = null;
        // ResetTicket can run before the confirm controls exist; _pending is still cleared first.
        if (ConfirmPanel is null) return;
        ConfirmPanel.IsVisible = false;
        BetButton.IsVisible = true;
    }

    private void Bet_Click(object? sender, RoutedEventArgs e)
    {
        if (Kalshi is not { Connected: true }) { BetResult.Text = "Connect Kalshi in Settings first."; return; }
        if (Chosen is not { } pick) return;
        var cost = CurrentCost;
        if (cost <= 0) { BetResult.Text = "No price available for that side right now."; return; }
        // Ask for one cent more per contract than the cheapest ask showing, so the
        // order still fills if the price ticks up.
        var maxPrice = Math.Min(0.99m, cost + 0.01m);
        var budget = Math.Min(StakeBox.Value ?? 0, _host!.Config.Kalshi.MaxBetUsd);
        // Counted at the bid price, not the ask, so the worst-case spend stays within budget: $25
        // / 0.38 gives 65 contracts, at most $24.70, two fewer than the estimate shows.
        var count = (int)Math.Floor(budget / maxPrice);
        if (count < 1) { BetResult.Text = "Stake is less than one contract."; return; }
        var label = $"{count} {(Yes ? "YES" : "NO")} on \"{pick.Name}\" at up to {maxPrice * 100:0}¢ (max ${count * maxPrice:N2})";
        _pending = (pick.Ticker, Yes, count, maxPrice, label);
        // The prompt names live or demo mode so the user sees whether real money is at stake.
        ConfirmText.Text = $"Buy {label} on your {(Kalshi.Live ? "LIVE Kalshi account — REAL MONEY" : "Kalshi DEMO account (fake money)")}?";
        // Demo confirms get the "go" style and live ones the "danger" style.
        ConfirmButton.Classes.Set("go", !Kalshi.Live);
        ConfirmButton.Classes.Set("danger", Kalshi.Live);
        ConfirmPanel.IsVisible = true;
        BetButton.IsVisible = false;
    }

    private void CancelBet_Click(object? sender, RoutedEventArgs e) => ResetTicket();

    private async void ConfirmBet_Click(object? sender, RoutedEventArgs e)
    {
        // Needs a staged order, a connected client and no order already in flight.
        if (_pending is not { } p || Kalshi is not { Connected: true } k || _betting) return;
        _betting = true;
        // Hidden before the await so the same order can't be confirmed twice.
        ConfirmPanel.IsVisible = false;
        BetResult.Text = "Placing bet…";
        try
        {
            var fill = await k.BuyAsync(p.Ticker, p.Yes, p.Count, p.MaxPrice);
            if (fill.Filled > 0)
            {
                // A partial fill reports the unfilled remainder as cancelled.
                BetResult.Text = $"✔ Filled {fill.Filled:0.##} @ {fill.AvgPrice * 100:0.#}¢" + (fill.Remaining > 0 ? $" ({fill.Remaining:0.##} didn't fill at your price and were cancelled)" : "");
                Log.Trade($"Kalshi ({k.ModeLabel}) bet: {p.Label} → filled {fill.Filled:0.##} @ {fill.AvgPrice * 100:0.#}¢");
            }
            else BetResult.Text = "Nothing filled — the price moved. Try again or set an auto-bet.";
        }
        catch (Exception ex)
        {
            BetResult.Text = "Bet failed: " + ex.Message;
            Log.Error("Kalshi bet failed: " + ex.Message);
        }
        finally { _betting = false; ResetTicket(); }
        // Runs after the order so the balance and positions reflect it.
        await RefreshAccountAsync();
    }

    public void RefreshRules() => LoadRules();

    private void LoadRules()
    {
        if (RuleList is null) return;
        _rules.Clear();
        var rules = _host?.Config.Kalshi.Rules ?? [];
        // Ordering on Done puts open rules before finished ones.
        foreach (var r in rules.OrderBy(r => r.Done))
            _rules.Add(new RuleRow(r, $"{(r.Done ? "✔ " : "")}{r.Side.ToUpperInvariant()} ≤ {r.MaxPrice * 100:0}¢ · ${r.StakeUsd:N0} · {r.Outcome} — {r.Title}", r.Status));
        NoRulesText.IsVisible = _rules.Count == 0;
        RemoveRuleButton.IsVisible = _rules.Count > 0;
    }

    private async void AddRule_Click(object? sender, RoutedEventArgs e)
    {
        // A rule needs a slip outcome and the market it came from.
        if (Chosen is not { } pick || _selected is null) return;
        var rule = new BetRule
        {
            Ticker = pick.Ticker, Title = _selected.Title, Outcome = pick.Name,
            Side = Yes ? "yes" : "no",
            MaxPrice = (TargetBox.Value ?? 40m) / 100m,
            StakeUsd = StakeBox.Value ?? 10m
        };
        await EditConfigAsync(cfg => cfg.Kalshi.Rules.Add(rule));
        BetResult.Text = Kalshi is { Connected: true }
            ? $"Auto-bet added. Start the bot and it buys {rule.Side.ToUpperInvariant()} when the price is ≤ {rule.MaxPrice * 100:0}¢."
            : "Auto-bet saved. Connect Kalshi in Settings and start the bot for it to run.";
    }

    private async void RemoveRule_Click(object? sender, RoutedEventArgs e)
    {
        if (RuleList.SelectedItem is not RuleRow row) return;
        // Matches by Id, so the rule is removed even if the config object was reloaded from disk.
        await EditConfigAsync(cfg => cfg.Kalshi.Rules.RemoveAll(r => r.Id == row.Rule.Id));
    }

    /// <summary>
    /// Loads the config file fresh, applies the edit, and saves it; ConfigChanged then lets the
    /// owner reload, or the list is rebuilt here when no handler is set.
    /// </summary>
    private async Task EditConfigAsync(Action<BotConfig> edit)
    {
        var path = BotHost.EnsureUserConfig();
        var cfg = BotConfig.Load(path);
        edit(cfg);
        cfg.Save(path);
        if (ConfigChanged is not null) await ConfigChanged();
        else LoadRules();
    }
}
