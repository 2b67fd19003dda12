/*
 * Loads and shows research for one ticker. ShowAsync normalises the symbol and records it in
 * _symbol before any await. After each awaited fetch, ShowAsync and ShowGradeAsync compare their
 * ticker with _symbol and drop results once a newer ticker has taken over. Render fills the text
 * and lists, while the target and financial charts redraw from the cached _co whenever their
 * canvas resizes. After each lookup that is still current, the options, holders and performance
 * sections reload only if they are visible.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using TalnoVio.Strategies;

namespace TalnoVio.Desktop;

/// <summary>
/// Stock Research page: overview and rating, analysts, earnings, options, performance,
/// holders and the AI conversation for one ticker.
/// </summary>
public partial class ResearchView : UserControl
{
    BotHost? _host;
    ResearchData.Company? _co;
    ResearchData.OptionChain? _chain;
    bool _loadingChain;                     // chain load in flight
    bool _settingExpiry;                    // guard: programmatic expiry selection must not reload
    StrategyStats? _stats;                  // AI backtest stats
    bool _asking;                           // an AI answer is generating
    public Func<string, Task>? OpenSymbol { get; set; }

    // colour helper
    static IBrush B(string hex) => new SolidColorBrush(Color.Parse(hex));

    /// <summary>
    /// An empty symbol means nothing has been shown yet, which ActivateAsync checks before loading
    /// its default.
    /// </summary>
    string _symbol = "";
    readonly AiResearch _ai = new();                             // AI research engine
    readonly ObservableCollection<ChatMessage> _thread = new();  // the conversation (user vs My AI)
    string _perfFor = "";
    string _perfRange = "1y";
    List<(string Symbol, IBrush Brush, List<(DateTime t, double y)> Pts)> _perf = new();
    List<ResearchData.MonthStat> _season = new();   // seasonality data for the redraw
    string _holdersFor = "";                        // ticker the holders were loaded for

    /// <summary>
    /// Each SizeChanged handler redraws from data already held, so a resize never triggers a fetch.
    /// </summary>
    public ResearchView()
    {
        InitializeComponent();
        FinCanvas.SizeChanged += (_, _) => DrawFinancials();
        TargetCanvas.SizeChanged += (_, _) => DrawTargets();
        PerfCanvas.SizeChanged += (_, _) => DrawPerf();      // cached draw — no refetch/flicker
        PayoffCanvas.SizeChanged += (_, _) => DrawPayoff();
        SeasonCanvas.SizeChanged += (_, _) => DrawSeason();
    }

    public void SetHost(BotHost host) => _host = host;

    public async Task ActivateAsync()
    {
        if (_symbol.Length == 0)
            await ShowAsync("NVDA");                  // a first default so the page isn't empty
    }

    public async Task ShowAsync(string symbol)
    {
        // Trimming and upper-casing make "nvda " and "NVDA" the same ticker, and whitespace-only
        // input returns without touching the page.
        symbol = symbol.Trim().ToUpperInvariant();
        if (symbol.Length == 0) return;
        // Set before the first await so later continuations can tell whether they have been
        // superseded.
        _symbol = symbol;
        TickerBox.Text = symbol;
        _co = null; _chain = null;            // no stale company or chain for the new ticker
        StatusText.Text = $"Loading {symbol}…";
        try
        {
            var co = await ResearchData.CompanyAsync(symbol);
            if (symbol != _symbol) return;                       // superseded
            _co = co;
            Render(co);
            if (AiThread.ItemsSource != null) RefreshAiChips();   // chips re-facts per ticker
            // Deliberately not awaited, so the page and status appear before the slower rating,
            // which checks _symbol itself before painting.
            _ = ShowGradeAsync(co);
            StatusText.Text = $"Updated {DateTime.Now:HH:mm} · source: Yahoo Finance";
        }
        catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or InvalidOperationException
                                       or TaskCanceledException or System.Text.Json.JsonException)
        {
            if (symbol != _symbol) return;
            // An InvalidOperationException message is shown as-is, while network, timeout and JSON
            // failures get a generic hint.
            StatusText.Text = ex is InvalidOperationException ? ex.Message
                                                            : "Couldn't load research (check your connection).";
            Clear();
        }
        // every active section refreshes; an untouched tab stays lazy
        if (OptionsSection.IsVisible) await LoadOptionsAsync();
        if (HoldersSection.IsVisible) await LoadHoldersAsync();
        if (PerfSection.IsVisible) await LoadPerfAsync();
    }

    // Our rating — company stats + 1yr daily history + the smart-money index's
    // insider BUY/SELL counts for the ticker.
    async Task ShowGradeAsync(ResearchData.Company co)
    {
        // Hidden until the new grade is ready, so the previous ticker's rating never sits beside
        // the new company.
        GradeBadge.IsVisible = false;
        Candle[]? daily = null;
        // A failed history fetch leaves daily null, and the rating is still computed without it.
        try { daily = (await History.DailyAsync(co.Symbol, "1y")).ToArray(); }
        catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or TaskCanceledException
                                        or System.Text.Json.JsonException or KeyNotFoundException) { }
        // Insider counts stay at zero when the index can't be read.
        int aBuy = 0, aSell = 0;
        try
        {
            // Without a host, the cache directory falls back to a cache folder under the user data
            // directory.
            var (who, _) = SmartMoneyIndex.ForTicker(co.Symbol, _host?.CacheDir
                           ?? System.IO.Path.Combine(BotHost.UserDataDir, "cache"));
            aBuy = who.Count(r => r.What == "BUY"); aSell = who.Count(r => r.What == "SELL");
        }
        catch (Exception ex) when (ex is System.IO.IOException or System.Text.Json.JsonException) { }
        if (co.Symbol != _symbol) return;
        var g = StockRating.Compute(co, daily, aBuy, aSell);
        GradeText.Text = g.Letter;
        GradeText.Foreground = Sev(g.Score);
        // A score of 70 gives green, 50 gives amber and 30 gives red.
        GradeBadge.Background = g.Score >= 65 ? GreenBg : g.Score >= 45 ? AmberBg : RedBg;
        GradeBadge.IsVisible = true;
        GradeTitle.Text = $"OUR RATING: {g.Letter} ({g.Score:0}/100) · {g.Verdict.ToUpperInvariant()}";
        // Factor bars scale to 180 px at a score of 100, so a score of 75 draws 135 px.
        GradeFactors.ItemsSource = g.Factors.Select(x => new FactorRow(x.Name, Sev(x.Score), 180.0 * x.Score / 100, $"{x.Score:0} · {x.Why}")).ToList();
    }

    // Header, overview, analysts and earnings from one company lookup.
    void Render(ResearchData.Company co)
    {
        _company = co.Name;
        SymText.Text = co.Symbol; NameText.Text = co.Name;
        // Empty parts are dropped so no dangling separator appears.
        SectorText.Text = string.Join(" · ", new[] { co.Sector, co.Industry }.Where(x => x.Length > 0));
        PriceText.Text = LineChart.FormatValue(co.Price);
        // The custom format always signs the upside, so 12.34 shows as "+12.3%".
        TargetText.Text = co.TargetMean is double t ? $"{LineChart.FormatValue(t)} ({co.UpsidePct:+0.0;-0.0;0.0}%)" : "—";
        VerdictText.Text = co.Recommendation.Length > 0 ? co.Recommendation : "—";
        // Yahoo's mean runs from 1 (strong buy) to 5 (strong sell).
        VerdictBadge.Background = co.RecommendationMean is not double m ? Transparent : m <= 2.2 ? GreenBg : m <= 3.2 ? AmberBg : RedBg;
        StatsList.ItemsSource = co.Stats.Select(x => $"{x.Label}: {x.Value}").ToList();
        SummaryText.Text = co.Summary;
        OfficersList.ItemsSource = co.Officers.Select(o => $"{o.Name} · {o.Title}" + (o.Pay is double p ? $" · {ResearchData.Big(p)}" : "")).ToList();
        CompanyFacts.Text = string.Join(" · ", new[] { co.Location, co.Employees is int n ? $"{n:N0} employees" : "", co.Website }.Where(x => x.Length > 0));

        string[] names = ["Strong buy", "Buy", "Hold", "Sell", "Strong sell"];
        IBrush[] fills = [Green, Green, Amber, Red, Red];
        // Bars scale to the largest count, with a floor of 1 so all-zero counts don't divide by
        // zero. Counts 10,20,5,0,0 give widths 120,240,60,0,0, matched by position to the five
        // labels.
        int top = Math.Max(1, co.RatingCounts.Max());
        RatingBars.ItemsSource = co.RatingCounts.Select((c, i) => new RatingBar(names[i], fills[i], 240.0 * c / top, c)).ToList();
        RatingsList.ItemsSource = co.Ratings.Select(r => new RatingRow(r.Date.ToString("MMM d, yyyy"), r.Firm, r.Action,
            r.Action == "Upgrade" ? Green : r.Action == "Downgrade" ? Red : Muted, r.From.Length > 0 && r.From != r.To ? $"{r.From} → {r.To}" : r.To)).ToList();
        TargetNote.Text = co.TargetMean is null ? "No analyst price targets."
            : $"{co.Analysts} analysts · low {co.TargetLow:0.##} · average {co.TargetMean:0.##} · high {co.TargetHigh:0.##} · now {co.Price:0.##}";
        DrawTargets();

        // The day count is rounded and goes negative if the date has already passed.
        NextEarnText.Text = co.NextEarnings is DateTime ne ? $"Next earnings: {ne:ddd, MMM d, yyyy} (in {(ne - DateTime.Today).TotalDays:0} days)" : "Next earnings date not announced";
        // Rows show in reverse of their source order, and a zero surprise counts as green.
        EarnList.ItemsSource = co.Earnings.AsEnumerable().Reverse().Select(e => new EarnRow(e.Quarter, e.Est is double x ? $"{x:0.00}" : "—",
            e.Actual is double a ? $"{a:0.00}" : "—", $"{e.SurprisePct:+0.0;-0.0;0.0}%", e.SurprisePct >= 0 ? Green : Red)).ToList();
        DrawFinancials();
    }

    // The analysts' low, average and high target against today's price, on one band.
    void DrawTargets()
    {
        TargetCanvas.Children.Clear();
        // All three targets and a canvas at least 100 wide are needed, otherwise the cleared
        // canvas stays empty.
        if (_co is not { TargetLow: double lo, TargetMean: double mean, TargetHigh: double hi } co || TargetCanvas.Bounds.Width < 100) return;
        // The band stretches to include today's price, so low 80, high 120 and price 130 give a
        // band of 80–130.
        var b = new Band { min = Math.Min(lo, co.Price), max = Math.Max(hi, co.Price), w = TargetCanvas.Bounds.Width };
        // Equal ends would leave no width to scale across.
        if (b.max <= b.min) return;
        TargetCanvas.Children.Add(new Avalonia.Controls.Shapes.Rectangle { Width = BandX(hi, ref b) - BandX(lo, ref b), Height = 6, RadiusX = 3, RadiusY = 3, Fill = MutedBg }.At(left: BandX(lo, ref b), top: 29));
        Tick(lo, Red, $"Low {lo:0.##}", false, ref b);
        Tick(hi, Green, $"High {hi:0.##}", false, ref b);
        Tick(mean, Blue, $"Avg {mean:0.##}", true, ref b);
        Tick(co.Price, Text, $"Now {co.Price:0.##}", true, ref b);
    }

    // Revenue and net income per year, as pairs of bars around a zero line.
    void DrawFinancials()
    {
        // Clearing first keeps repeated resizes from stacking bars.
        FinCanvas.Children.Clear();
        double w = FinCanvas.Bounds.Width, h = FinCanvas.Bounds.Height;
        // Needs at least one year and a canvas of at least 100 by 80.
        if (_co is not { Financials.Count: > 0 } co || w < 100 || h < 80) return;
        var fin = co.Financials;
        // up is the tallest value with a floor of 1, and down is the deepest loss as a positive
        // number, or 0 when all years are profitable.
        double up = Math.Max(1, fin.Max(f => Math.Max(f.Revenue, f.NetIncome))), down = Math.Max(0, -fin.Min(f => f.NetIncome));
        double slot = w / fin.Count;
        var g = new FinGeometry { bar = Math.Min(40, slot * 0.32) };
        // 18 px is reserved above, 22 px below for year labels, and 16 px more when losses exist.
        // With h 200, up 100 and down 0, scale is 1.6 and baseY is 178.
        g.scale = (h - 18 - 22 - (down > 0 ? 16 : 0)) / (up + down);
        g.baseY = 18 + up * g.scale;
        for (int i = 0; i < fin.Count; i++)
        {
            // Each pair is centred in its year's slot, with the revenue bar ending 2 px left of
            // centre and net income starting 2 px right of it.
            double x = i * slot + slot / 2 - g.bar - 2;
            Fin(x, fin[i].Revenue, Blue, ResearchData.Big(fin[i].Revenue), ref g);
            Fin(x + g.bar + 4, fin[i].NetIncome, fin[i].NetIncome >= 0 ? Green : Red, ResearchData.Big(fin[i].NetIncome), ref g);
            FinCanvas.Children.Add(new TextBlock { Text = fin[i].Year.ToString(), FontSize = 11, Foreground = Muted }.At(left: i * slot + slot / 2 - 14, top: h - 18));
        }
    }

    // A ticker that fails to load paints a blank page, not the previous symbol's numbers.
    void Clear()
    {
        GradeBadge.IsVisible = false;
        GradeFactors.ItemsSource = null;
        // The symbol stays visible so the user can see which ticker failed.
        SymText.Text = _symbol; NameText.Text = SectorText.Text = PriceText.Text = TargetText.Text = VerdictText.Text = "";
        VerdictBadge.Background = Transparent;
        StatsList.ItemsSource = OfficersList.ItemsSource = RatingBars.ItemsSource =
            RatingsList.ItemsSource = EarnList.ItemsSource = null;
        SummaryText.Text = CompanyFacts.Text = TargetNote.Text = NextEarnText.Text = "";
        // _co is already null, so later resizes redraw these canvases empty as well.
        TargetCanvas.Children.Clear(); FinCanvas.Children.Clear();
    }
}
