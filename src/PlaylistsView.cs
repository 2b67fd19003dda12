/*
 * Builds the playlists screen, which shows a list of ticker baskets, a detail pane with stats and
 * a growth chart, and a tab switcher. It also lets the user turn the selected basket into orders
 * or a rebalancing bot. Live playlists are fetched once on the first ActivateAsync and combined
 * with the user's own and the curated sets. Selecting a row fills the detail pane and clears any
 * pending order. Investing is two steps: Invest_Click stages equal-dollar orders in
 * _pendingOrders, and ConfirmInvest_Click submits them through the host's Alpaca client.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using TalnoVio;
using TalnoVio.Strategies;

namespace TalnoVio.Desktop;

public partial class PlaylistsView : UserControl
{
    private BotHost? _host;
    private Playlist? _sel;
    /// <summary>
    /// ConfigChanged is awaited after Auto_Click saves a new strategy, so the host can reload the
    /// configuration.
    /// </summary>
    public Func<string, Task>? OpenSymbol { get; set; } public Func<Task>? ConfigChanged { get; set; }
    private List<Playlist> _live = new();
    /// <summary>
    /// The user's saved playlists are loaded once, when the view is constructed.
    /// </summary>
    private List<Playlist> _mine = PlaylistsData.LoadMine();
    private PlaylistStats? _stats;
    private List<(Playlist P, int Pct)> _mix = new();
    /// <summary>
    /// Orders staged by Invest_Click and waiting for confirmation; cancelling, executing or picking
    /// another playlist sets this back to null.
    /// </summary>
    private List<(string Symbol, decimal Usd)>? _pendingOrders;
    private double _tmAmount;
    private readonly List<CheckBox> _interests = new();

    public PlaylistsView()
    {
        InitializeComponent();
        // DrawGrowth reads the canvas Bounds, so both charts are redrawn whenever their canvas is
        // resized.
        PlCanvas.SizeChanged += (_, _) => DrawPlaylist();
        TmCanvas.SizeChanged += (_, _) => DrawMachine();
        LessonList.ItemsSource = PlaylistsData.Lessons.Select(l => new { l.Emoji, l.Title, l.Body }).ToList();
        BuildQuiz();
    }

    public async Task ActivateAsync(BotHost host)
    {
        _host = host;
        // Live data is fetched only once; later activations reuse _live and only rebuild the list
        // and picker.
        if (_live.Count == 0)
        {
            // Showing the list before the await makes the curated and saved playlists visible
            // while live data loads.
            ShowList();
            StatusText.Text = "Building live playlists from Congress, insider and Reddit data…";
            _live = await PlaylistsData.LiveAsync(_host?.CacheDir ?? System.IO.Path.Combine(BotHost.UserDataDir, "cache"));
            StatusText.Text = $"{PlaylistsData.Curated.Length + _live.Count + _mine.Count} playlists · tap one to see how it's done";
        }
        ShowList();
        // The picker text is built from the same AllPlaylists order, so a picker index maps to the
        // matching playlist.
        TmWhat.ItemsSource = (Playlists = AllPlaylists().ToList()).Select(p => $"{p.Emoji} {p.Name}").ToList();
        if (TmWhat.SelectedIndex < 0) TmWhat.SelectedIndex = 0;
    }

    /// <summary>
    /// The order is live, then mine, then curated, which sets the row order and the cover-colour
    /// rotation in ShowList.
    /// </summary>
    private IEnumerable<Playlist> AllPlaylists() => _live.Concat(_mine).Concat(PlaylistsData.Curated);

    private static IBrush B(string hex) => new SolidColorBrush(Color.Parse(hex));

    private void Section_Changed(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Unchecking a radio button also raises this event, so only the newly checked tab is
        // handled.
        if (sender is not RadioButton { IsChecked: true }) return;
        // The event can fire before the named sections are assigned, and this guard skips that
        // case.
        if (DiscoverSection == null) return;
        DiscoverSection.IsVisible = sender == DiscoverTab;
        MachineSection.IsVisible = sender == MachineTab;
        QuizSection.IsVisible = sender == QuizTab;
        LearnSection.IsVisible = sender == LearnTab;
    }

    private void ShowList()
    {
        int i = 0;
        // ToList runs the lambda once per row in order, so i cycles through Covers; with five
        // covers, the sixth row gets the first colour again.
        PlaylistList.ItemsSource = AllPlaylists().Select(p => new PlaylistRow(p, p.Emoji, p.Name,
            $"{p.Tickers.Count} picks · {p.Risk} risk · {string.Join(" ", p.Tickers.Take(4))}",
            p.Kind == "Live" ? "LIVE" : p.Kind == "Mine" ? "MINE" : "", p.Kind == "Live" ? Green : Gold,
            B(Covers[i++ % Covers.Length]))).ToList();
    }

    private async void Playlist_Selected(object? sender, SelectionChangedEventArgs e)
    {
        if (PlaylistList.SelectedItem is not PlaylistRow row) return;
        _sel = row.Pl;
        // The staged orders and the confirmation panel are reset so orders built for the previous
        // playlist can't be confirmed.
        InvestMsg.Text = ""; ConfirmPanel.IsVisible = false; _pendingOrders = null; _sel = row.Pl;
        CoverEmoji.Text = row.Pl.Emoji; CoverBox.Background = row.Cover;
        PlTitle.Text = $"{row.Pl.Emoji}  {row.Pl.Name}"; PlDesc.Text = row.Pl.Description;
        TickerChips.Children.Clear();
        foreach (var t in row.Pl.Tickers)
        {
            var b = new Border { Classes = { "chip" }, Margin = new Thickness(0, 0, 6, 6) };
            b.Child = new TextBlock { Text = t, FontWeight = FontWeight.SemiBold };
            TickerChips.Children.Add(b);
        }
        PlStats.Children.Clear();
        // The four performance chips are shown only for a live playlist with exactly three Why
        // entries; every other playlist shows just its pick count.
        if (row.Pl.Kind == "Live" && row.Pl.Why.Count == 3)
        {
            PlStats.Children.Add(StatChip(row.Pl.TotalReturn, "total return", Gold));
            PlStats.Children.Add(StatChip($"{row.Pl.WinRate}%", "win rate", Green));
            PlStats.Children.Add(StatChip($"{row.Pl.BestDay:P1}", "best day", Amber));
            PlStats.Children.Add(StatChip($"{row.Pl.WorstDay:P1}", "worst day", Red));
        }
        else PlStats.Children.Add(StatChip($"{row.Pl.Tickers.Count}", "picks", Gold));
        PlCanvas.Children.Clear();
        InvestButton.IsEnabled = AutoButton.IsEnabled = ShareButton.IsEnabled = true;
        DeleteButton.IsVisible = row.Pl.Kind == "Mine";
        // Stats are fetched without awaiting, and only when the playlist has no Cagr value yet.
        if (string.IsNullOrEmpty(row.Pl.Cagr)) _ = LoadStatsAsync(row.Pl);
    }

    private void DrawPlaylist()
    {
        PlCanvas.Children.Clear();
        // At least two points on the one-year curve are needed to draw a line.
        if (_stats is not { Curve1Y.Count: > 1 } s) return;
        DrawGrowth(PlCanvas, s.Curve1Y, s.Spy1Y, _sel?.Name ?? "Playlist");
    }

    // Growth chart of a playlist, with the S&P 500 for comparison in muted grey.
    private static void DrawGrowth(Canvas c, List<(DateTime d, double g)> main, List<(DateTime d, double g)> bench, string label, double basis = 100)
    {
        double w = c.Bounds.Width, h = c.Bounds.Height;
        // Drawing is skipped on a canvas too small for the axis margins and labels.
        if (w < 100 || h < 80 || main.Count < 2) return;
        var all = main.Select(x => x.g).Concat(bench.Select(x => x.g)).ToList();
        // The padding adds 8% of the range plus 0.01, so a flat series still gets height: lo 0.9
        // and hi 1.3 give pad 0.042, for an axis from 0.858 to 1.342.
        double lo = all.Min(), hi = all.Max(), pad = (hi - lo) * 0.08 + 0.01;
        lo -= pad; hi += pad;
        // The time axis spans only the main series, so benchmark points outside those dates fall
        // outside the plot area.
        DateTime t0 = main[0].d, t1 = main[^1].d;
        double left = 64, right = 10, bottom = 24, top = 14;
        // Math.Max prevents division by zero when the first and last dates are the same.
        double TimeToX(DateTime t) => left + (t - t0).TotalDays / Math.Max(1e-9, (t1 - t0).TotalDays) * (w - left - right);
        // Y is inverted so that higher growth appears nearer the top.
        double GrowthToY(double g) => top + (1 - (g - lo) / Math.Max(1e-12, hi - lo)) * (h - top - bottom);

        for (int i = 0; i <= 4; i++)
        {
            double g = lo + (hi - lo) * i / 4, y = GrowthToY(g);
            c.Children.Add(new Line { StartPoint = new Point(left, y), EndPoint = new Point(w, y), Stroke = Grid1, StrokeThickness = 1 });
            // With the default basis, g is a growth multiple, so 1.25 is labelled "+25%"; any
            // other basis shows a dollar value, g times basis.
            var t = new TextBlock { Text = basis == 100 ? $"{(g - 1) * 100:+0;-0;0}%" : $"${g * basis:N0}", FontSize = 10, Foreground = Muted };
            Canvas.SetLeft(t, 0); Canvas.SetTop(t, y - 7); c.Children.Add(t);
        }
        Point ToPoint((DateTime d, double g) x) => new(TimeToX(x.d), GrowthToY(x.g));
        // The benchmark is drawn first so the thicker gold main line lies on top of it.
        foreach (var (pts, brush, th) in new[] { (bench, Muted, 1.4), (main, Gold, 3) })
        {
            if (pts.Count < 2) continue;
            // Long series are thinned to about 800 points: 2000 points give step 2, which keeps
            // every other point plus the last one.
            int step = Math.Max(1, pts.Count / 800);
            c.Children.Add(new Polyline { Points = pts.Where((_, i) => i % step == 0 || i == pts.Count - 1).Select(ToPoint).ToList(),
                Stroke = brush, StrokeThickness = th });
        }
        var lab = new TextBlock { FontSize = 11.5 };
        lab.Inlines = new InlineCollection { new Run("━ " + label + "   ") { Foreground = Gold }, new Run("━ S&P 500") { Foreground = Muted } };
        Canvas.SetLeft(lab, left + 6); Canvas.SetTop(lab, 4); c.Children.Add(lab);
        foreach (var d in new[] { t0, t0 + (t1 - t0) / 2, t1 })
        {
            var t = new TextBlock { Text = d.ToString((t1 - t0).TotalDays > 500 ? "MMM yyyy" : "MMM d"), FontSize = 10, Foreground = Muted };
            t.Measure(Size.Infinity);
            // The clamp keeps the start and end date labels inside the plot's horizontal bounds.
            Canvas.SetLeft(t, Math.Clamp(TimeToX(d) - t.DesiredSize.Width / 2, left, w - t.DesiredSize.Width));
            Canvas.SetTop(t, h - bottom + 5); c.Children.Add(t);
        }
    }

    /// <summary>
    /// Live takes precedence over a simulator, and paper is the fallback.
    /// </summary>
    private string AccountLabel => _host?.Live == true ? "your LIVE account (REAL MONEY)"
        : _host?.Alpaca.Sim != null ? "your SIMULATED account" : "your PAPER account";

    private void Invest_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_sel == null) return;
        decimal total = InvestAmount.Value ?? 0;
        // Each pick needs at least one dollar, so three tickers need at least $3.
        if (total < _sel.Tickers.Count) { InvestMsg.Text = $"Use at least ${_sel.Tickers.Count} (one dollar per pick)."; InvestMsg.Foreground = Red; return; }
        // Rounding toward zero keeps the total at or below the amount entered: $100 over 3 picks
        // is $33.33 each, $99.99 in total.
        decimal each = Math.Round(total / _sel.Tickers.Count, 2, MidpointRounding.ToZero);
        _pendingOrders = _sel.Tickers.Select(t => (t, each)).ToList();
        ShowConfirm($"Buy ${each:N2} each of {string.Join(", ", _sel.Tickers)} (${each * _sel.Tickers.Count:N2} total) in {AccountLabel}?");
    }

    private void ShowConfirm(string text)
    {
        // Without a host, the confirmation panel is never shown.
        if (_host == null) { InvestMsg.Text = "The trading account isn't ready yet - check Settings."; InvestMsg.Foreground = Red; return; }
        ConfirmText.Text = text; ConfirmPanel.IsVisible = true; InvestMsg.Text = "";
    }
    private void CancelInvest_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    { ConfirmPanel.IsVisible = false; _pendingOrders = null; }

    private async void ConfirmInvest_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => await ExecuteAsync(InvestMsg);

    private async Task ExecuteAsync(TextBlock msg)
    {
        // The staged orders are taken and cleared before any await, so a second confirm click
        // finds null and submits nothing twice.
        var orders = _pendingOrders; if (orders == null || _host == null) return;
        ConfirmPanel.IsVisible = false; _pendingOrders = null;
        int ok = 0; var failed = new List<string>();
        foreach (var (sym, usd) in orders)
        {
            bool crypto = MarketData.IsCrypto(sym);
            // Crypto symbols are normalised and flagged for the order call; stock symbols are
            // passed as they are.
            try { await _host.Alpaca.SubmitOrderAsync(crypto ? MarketData.Normalize(sym) : sym, Side.Buy, crypto, usd); ok++;
                Log.Trade($"Playlist BUY ${usd:N2} of {sym}"); }
            catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException)
            { failed.Add(sym + " (" + (ex.Message.Contains("closed", StringComparison.OrdinalIgnoreCase) ? "market closed" : ex.Message.Split('\n')[0]) + ")"); }
        }
        msg.Text = (ok > 0 ? $"✔ Bought {ok} of {orders.Count}. " : "") +
                   (failed.Count > 0 ? "Not filled: " + string.Join("; ", failed) + ". Stock orders fill 9:30am–4pm ET weekdays." : "");
        // Green means every order went through, amber means some did, and red means none did.
        msg.Foreground = failed.Count == 0 ? Green : (ok > 0 ? Amber : Red);
    }

    private async void Auto_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_sel == null) return;
        // The config file is created if needed, loaded, given one more basket strategy and saved
        // again.
        string configPath = BotHost.EnsureUserConfig();
        var config = BotConfig.Load(configPath);
        // TopN 0 and a 30-day rebalance make a monthly basket over every ticker; the trade size
        // falls back to 100 when no amount is entered.
        config.Strategies.Add(new Strategy
        {
            Name = $"{_sel.Emoji} {_sel.Name} (playlist)", Kind = StrategyKind.Basket, Symbol = _sel.Tickers[0],
            Basket = _sel.Tickers.ToList(), TopN = 0, RebalanceDays = 30, UsdPerTrade = InvestAmount.Value ?? 100,
            StopLossPct = 0, Enabled = true, Description = _sel.Description
        });
        config.Save(configPath);
        InvestMsg.Text = $"🔁 Created a monthly-rebalancing bot for {_sel.Name} with ${InvestAmount.Value:N0}. It buys while the bot is running (▶ Start bot) - manage it in 🤖 Bots.";
        InvestMsg.Foreground = Green;
        if (ConfigChanged != null) await ConfigChanged();
    }

    private async void Share_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_sel == null) return;
        string code = PlaylistsData.ShareCode(_sel);
        var clip = TopLevel.GetTopLevel(this)?.Clipboard;
        // The clipboard can be null, and the confirmation message is shown either way.
        if (clip != null) await clip.SetTextAsync(code);
        InvestMsg.Text = "🔗 Share code copied - send it to a friend; they paste it under Import in their THRONE.";
        InvestMsg.Foreground = Green;
    }

    private List<(DateTime d, double g)> _tmCurve = new(), _tmSpy = new();
    private string _tmLabel = "";
}

/// <summary>
/// A list row holds the source playlist in Pl, a summary line in Sub, a "LIVE" or "MINE" badge in
/// Tag (empty for curated), and the rotating cover brush.
/// </summary>
public record PlaylistRow(Playlist Pl, string Emoji, string Name, string Sub, string Tag, IBrush TagColor, IBrush Cover);
