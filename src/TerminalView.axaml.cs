/*
 * Loads market data only for the sections that are currently visible and binds it to Avalonia
 * controls, reporting progress and summaries through a shared StatusText. Call SetHost first, then
 * ActivateAsync, which runs each section's loader in turn; a flag skips some sections once it is
 * set, and rates are cached for ten minutes. The minerals loader runs its quote requests at most
 * eight at a time. The rates loader starts the curve and FX requests together and renders each one
 * separately, so one failing does not blank the other.
 */
using System.Net.Http;
using System.Text.Json;
using System.Xml;
using Avalonia.Controls;
using Avalonia.Media;

namespace TalnoVio.Desktop;

public partial class TerminalView : UserControl
{
    private BotHost? _host;
    /// <summary>
    /// When a flag is true, ActivateAsync skips reloading the matching section.
    /// </summary>
    private bool _overviewLoaded, _newsLoaded, _econLoaded, _earnLoaded;
    private bool _loading;
    private int _ticks;
    /// <summary>
    /// Null until the first successful curve load. Today is always present, while the month-ago and
    /// year-ago curves may be null.
    /// </summary>
    private (RatesData.Curve Today, RatesData.Curve? Month, RatesData.Curve? Year)? _curves;
    /// <summary>
    /// Time of the last successful curve load, used for the ten-minute cache in LoadRatesAsync.
    /// </summary>
    private DateTime _ratesAt;
    public Func<string, Task>? OpenSymbol { get; set; }

    private List<NewsRow> _news = [];
    private List<EconRow> _econ = [];
    private string _screen = Screens[0].Key;
    private string _desk = "All";
    private DateTime _earnDay = DateTime.Today;
    private List<(string Group, List<ResearchData.BatchQuote> Stocks)> _heat = [];
    private DateTime _heatAt;
    private bool _mediaLoaded;

    public TerminalView()
    {
        InitializeComponent();
        BuildEarnDays();
        HeatCanvas.SizeChanged += (_, _) => DrawHeat();
        CurveCanvas.SizeChanged += (_, _) => DrawCurve();
    }

    public void SetHost(BotHost host) => _host = host;

    /// <summary>
    /// Each loader is awaited before the next starts, so a slow section delays the ones after it.
    /// Brief, movers, heatmap, rates, screen and minerals are reloaded on every call, though rates
    /// may still return early from their own cache.
    /// </summary>
    public async Task ActivateAsync()
    {
        if (OverviewSection.IsVisible && !_overviewLoaded) await LoadOverviewAsync();
        if (BriefSection.IsVisible) await LoadBriefAsync();
        if (MoversSection.IsVisible) await LoadMoversAsync();
        if (NewsSection.IsVisible && !_newsLoaded) await LoadNewsAsync();
        if (EconSection.IsVisible && !_econLoaded) await LoadEconAsync(true);
        if (EarnSection.IsVisible && !_earnLoaded) await LoadEarningsAsync();
        if (MediaSection.IsVisible && !_mediaLoaded) await LoadMediaAsync();
        if (HeatSection.IsVisible) await LoadHeatmapAsync();
        if (RatesSection.IsVisible) await LoadRatesAsync();
        if (ScreenSection.IsVisible) await LoadScreenAsync();
        if (MineralsSection.IsVisible) await LoadMineralsAsync();
    }

    // Raw materials: futures quotes straight to the screen.
    private async Task LoadMineralsAsync()
    {
        StatusText.Text = "Loading raw materials…";
        var symbols = TerminalData.MineralGroups.SelectMany(g => g.Items.Select(i => i.Symbol)).Distinct().ToList();
        // Limits quote requests to eight in flight at once.
        using var gate = new SemaphoreSlim(8);
        var quotes = new Dictionary<string, TerminalData.LiteQuote>();
        await Task.WhenAll(symbols.Select(async s =>
        {
            TerminalData.LiteQuote? q;
            lock (quotes) if (quotes.TryGetValue(s, out var cached)) q = cached; else q = null;
            if (q != null) return;
            await gate.WaitAsync();
            // A failed quote is swallowed, so its symbol has no entry and its row shows dashes.
            try { var fresh = await TerminalData.LiteQuoteAsync(s) with { Symbol = s }; lock (quotes) quotes[s] = fresh; }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or InvalidOperationException or KeyNotFoundException) { }
            finally { gate.Release(); }
        }));
        MineralGroupsList.ItemsSource = TerminalData.MineralGroups
            .Select(g => new BoardGroup(g.Name, g.Items.Select(i =>
            {
                // The change text reads "+1.23%" for 1.234, "-0.50%" for -0.5 and "0.00%" for 0.
                lock (quotes) if (quotes.TryGetValue(i.Symbol, out var q)) { var move = ChangeColors(q.ChangePct); return new BoardQuoteRow(i.Symbol, i.Label, TerminalData.FormatPrice(i.Symbol, q.Price), $"{q.ChangePct:+0.00;-0.00;0.00}%", move.fg, move.bg, q.Points, q.PrevClose); }
                return new BoardQuoteRow(i.Symbol, i.Label, "—", "—", Palette.Muted, Palette.MutedBg);
            }).ToList())).ToList();
        // Only fetched quotes are counted, and unchanged ones count as neither up nor down.
        var ups = quotes.Values.Count(q => q.ChangePct > 0);
        var downs = quotes.Values.Count(q => q.ChangePct < 0);
        StatusText.Text = $"{ups} up · {downs} down · futures + ETFs/miners as proxies where no free futures price exists · updated {DateTime.Now:HH:mm}";
    }

    // Global rates: the Treasury yield curve plus FX. An inverted curve (10Y-2Y or
    // 10Y-3M below zero) is flagged in the down colour.
    private async Task LoadRatesAsync(bool force = false)
    {
        // Suppose the last load finished at 9:00. An unforced call at 9:08 returns at once, while
        // one at 9:11 reloads.
        if (!force && _curves.HasValue && DateTime.Now - _ratesAt < TimeSpan.FromMinutes(10)) return;
        StatusText.Text = "Loading rates & FX…";
        // Both requests start before either is awaited, so they overlap.
        var curveTask = RatesData.CurvesAsync();
        var fxTask = RatesData.UsdRatesAsync();
        try
        {
            var curves = await curveTask;
            // The curve is replaced only on success. After a failure, the previous curve stays and
            // _ratesAt stays old, so the next activation retries.
            _curves = curves;
            _ratesAt = DateTime.Now;
            RenderCurve();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or XmlException or InvalidOperationException)
        {
            SpreadText.Text = "Couldn't load Treasury data.";
        }
        // An FX failure only clears the grid and leaves the curve as it is.
        try { RenderFx(await fxTask); }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or TaskCanceledException or JsonException or KeyNotFoundException)
        {
            FxGrid.Children.Clear();
        }
        // The date comes from whichever curve is held, which may be an older one after a failed
        // refresh.
        StatusText.Text = _curves is { } c
            ? $"Treasury curve as of {c.Today.Date:MMM d, yyyy} · FX live · updated {DateTime.Now:HH:mm}" : "";
    }

    private void RenderCurve()
    {
        if (_curves is not { } c) return;
        CurveLegendNow.Text = $"━ {c.Today.Date:MMM d, yyyy}";
        CurveLegendMonth.Text = c.Month is { } m ? $"━ 1 month ago ({m.Date:MMM d})" : "";
        CurveLegendYear.Text = c.Year is { } y ? $"━ 1 year ago ({y.Date:MMM d, yyyy})" : "";
        // Position i in Tenors matches index i in each curve's Yields. A missing month or year
        // curve passes null into the move columns.
        TenorTable.ItemsSource = RatesData.Tenors.Select((t, i) => new TenorCell(
            t.Label,
            c.Today.Yields[i] is { } v ? $"{v:0.00}%" : "—",
            MoveLabel(c.Today.Yields[i], c.Month?.Yields[i]), MoveBrush(c.Today.Yields[i], c.Month?.Yields[i]),
            MoveLabel(c.Today.Yields[i], c.Year?.Yields[i]), MoveBrush(c.Today.Yields[i], c.Year?.Yields[i]))).ToList();
        // With a 10Y yield of 4.20 and a 2Y yield of 4.60, the spread is -0.40, which means the
        // curve is inverted. If either yield is missing, the spread is null.
        var spread2 = c.Today["10Y"] is { } ten && c.Today["2Y"] is { } two ? ten - two : (double?)null;
        var spread3m = c.Today["10Y"] is { } ten2 && c.Today["3M"] is { } three ? ten2 - three : (double?)null;
        SpreadText.Text = $"10Y − 2Y: {SpreadLabel(spread2)}     10Y − 3M: {SpreadLabel(spread3m)}";
        // A null spread compares false with zero, so a missing spread never triggers the down
        // colour.
        SpreadText.Foreground = spread2 < 0 || spread3m < 0 ? DownBrush : Brushes.White;
        DrawCurve();
    }
}
