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

    string _symbol = "";
    readonly AiResearch _ai = new();                             // AI research engine
    readonly ObservableCollection<AiTurn> _thread = new();       // the conversation (user vs My AI)
    string _perfFor = "";
    string _perfRange = "1y";
    List<(string Name, IBrush Color, List<(DateTime T, double Ret)> Pts)> _perf = new();
    List<ResearchData.MonthStat> _season = new();   // seasonality data for the redraw
    string _holdersFor = "";                        // ticker the holders were loaded for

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
        // Only the first activation loads a default; later ones keep the current ticker.
        if (_symbol.Length == 0)
            await ShowAsync("NVDA");                  // a first default so the page isn't empty
    }

    public async Task ShowAsync(string symbol)
    {
        symbol = symbol.Trim().ToUpperInvariant();
        if (symbol.Length == 0) return;
        _symbol = symbol;
        TickerBox.Text = symbol;
        // Cleared before the await so sections refreshed for the new ticker never use the old
        // company or chain.
        _co = null; _chain = null;            // no stale company or chain for the new ticker
        StatusText.Text = $"Loading {symbol}…";
        try
        {
            var co = await ResearchData.CompanyAsync(symbol);
            // Another ShowAsync may have started while this one awaited; only the latest ticker
            // may write to the page, so an older reply returns here.
            if (symbol != _symbol) return;                       // superseded
            _co = co;
            Render(co);
            if (AiThread.ItemsSource != null) RefreshAiChips();   // chips re-facts per ticker
            // Fire-and-forget so the overview shows without waiting on history and insider
            // lookups; the rating checks the ticker itself before painting.
            _ = ShowGradeAsync(co);
            StatusText.Text = $"Updated {DateTime.Now:HH:mm} · source: Yahoo Finance";
        }
        catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or InvalidOperationException
                                       or TaskCanceledException or System.Text.Json.JsonException)
        {
            // A failure for a ticker already replaced must not clear or overwrite the status of
            // the newer one.
            if (symbol != _symbol) return;
            // InvalidOperationException carries a message meant for the user; network, timeout and
            // JSON errors get the generic text.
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
        GradeBadge.IsVisible = false;
        Candle[]? daily = null;
        // A failed history load leaves daily null, so the rating is still computed from stats and
        // insider counts alone.
        try { daily = (await History.DailyAsync(co.Symbol, "1y")).ToArray(); }
        catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or TaskCanceledException
                                        or System.Text.Json.JsonException or KeyNotFoundException) { }
        int aBuy = 0, aSell = 0;
        try
        {
            // Without a host yet, the cache folder falls back to the per-user data directory.
            var (who, _) = SmartMoneyIndex.ForTicker(co.Symbol, _host?.CacheDir
                           ?? System.IO.Path.Combine(BotHost.UserDataDir, "cache"));
            aBuy = who.Count(r => r.What == "BUY"); aSell = who.Count(r => r.What == "SELL");
        }
        catch (Exception ex) when (ex is System.IO.IOException or System.Text.Json.JsonException) { }
        // The rating's awaits may finish after the user moved on; painting now would put this
        // ticker's grade on another ticker's page.
        if (co.Symbol != _symbol) return;
        var g = StockRating.Compute(co, daily, aBuy, aSell);
        GradeText.Text = g.Letter;
        GradeText.Foreground = Sev(g.Score);
        // Thresholds: 65 and up green, 45 to 64 amber, below 45 red; for example a score of 50 is
        // amber.
        GradeBadge.Background = g.Score >= 65 ? GreenBg : g.Score >= 45 ? AmberBg : RedBg;
        GradeBadge.IsVisible = true;
        GradeTitle.Text = $"OUR RATING: {g.Letter} ({g.Score:0}/100) · {g.Verdict.ToUpperInvariant()}";
        // Bar width scales the 0–100 factor score to 180 pixels, so a score of 50 draws 90.
        GradeFactors.ItemsSource = g.Factors.Select(x => new FactorRow(x.Name, Sev(x.Score), 180.0 * x.Score / 100, $"{x.Score:0} · {x.Why}")).ToList();
    }

    // A ticker that fails to load paints a blank page, not the previous symbol's numbers.
    void Clear()
    {
        GradeBadge.IsVisible = false;
        GradeFactors.ItemsSource = null;
        // The symbol stays shown so the user sees which ticker failed.
        SymText.Text = _symbol; NameText.Text = SectorText.Text = PriceText.Text = TargetText.Text = VerdictText.Text = "";
        VerdictBadge.Background = Transparent;
        StatsList.ItemsSource = OfficersList.ItemsSource = RatingBars.ItemsSource =
            RatingsList.ItemsSource = EarnList.ItemsSource = null;
        SummaryText.Text = CompanyFacts.Text = TargetNote.Text = NextEarnText.Text = "";
        TargetCanvas.Children.Clear(); FinCanvas.Children.Clear();
    }
}
