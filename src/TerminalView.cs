/*
 * Renders parts of a market terminal: a hand-drawn yield-curve chart, a currency cross-rate grid
 * built from USD rates, a heatmap of index constituents, and live TV and podcast lists. Tab radio
 * buttons make one section visible and then call ActivateAsync. The Refresh button reloads only
 * the visible section, and the periodic LiveTickAsync reloads some visible sections. Section
 * visibility is the shared state that decides what gets loaded. Heatmap data is cached in _heat
 * with its fetch time in _heatAt, so a non-forced load within a minute redraws without fetching.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Controls.Shapes;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace TalnoVio.Desktop;

// An in-app market terminal: indexes, movers, news, rates, heatmap and media,
// refreshed while it's open. Shares the design tokens (Palette) with the rest of the app.
public partial class TerminalView : UserControl
{
    /// <summary>
    /// Plots the curves held in _curves on shared axes. The current curve is drawn thick and solid
    /// with dots, and the others thin and dashed. The canvas is cleared first, so every call
    /// replaces the previous drawing.
    /// </summary>
    private void DrawCurve()
    {
        CurveCanvas.Children.Clear();
        if (_curves is null) return;
        (RatesData.Curve cur, RatesData.Curve m1, RatesData.Curve y1) = _curves.Value;
        double w = CurveCanvas.Bounds.Width, h = CurveCanvas.Bounds.Height;
        if (w < 100 || h < 80) return; // the chart hasn't been laid out yet
        (RatesData.Curve, IBrush)[] series =
        {
            (y1, YearBrush), (m1, MonthBrush), (cur, NowBrush)
        };
        // Gathers every non-null yield from all present curves, so the axis range covers all of
        // them.
        List<double> vals = series.Where(x => x.Item1 != null)
            .SelectMany(x => x.Item1!.Yields).Where(v => v != null).Select(v => v!.Value).ToList();
        if (vals.Count == 0) return;
        // Rounds the range outward to a quarter point and pads it by 0.25. For example, a min of
        // 3.62 gives floor(14.48)/4 − 0.25 = 3.25, and a max of 4.81 gives ceil(19.24)/4 + 0.25 =
        // 5.25.
        double min = Math.Floor(vals.Min() * 4) / 4 - 0.25, max = Math.Ceiling(vals.Max() * 4) / 4 + 0.25;
        // The 44px left margin holds the % labels and the 22px bottom margin holds the tenor
        // labels.
        double left = 44, top = 8, right = w - 8, bottom = h - 22;
        int n = RatesData.Tenors.Length;
        // Tenors are spaced evenly by index, not by maturity. Y is inverted because canvas y grows
        // downward.
        double X(int i) => left + i * (right - left) / (n - 1);
        double Y(double v) => bottom - (v - min) / (max - min) * (bottom - top);
        // The step is 0.5 when the span exceeds 2, otherwise 0.25; the 1e-9 slack keeps the top
        // line despite float drift. A range of 3.25–5.25 has a span of exactly 2, so it gets a
        // 0.25 step and 9 lines.
        for (double g = min; g <= max + 1e-9; g += (max - min) > 2 ? 0.5 : 0.25)
        {
            CurveCanvas.Children.Add(new Line { StartPoint = new Point(left, Y(g)), EndPoint = new Point(w, Y(g)), Stroke = GridBrush, StrokeThickness = 1 });
            CurveCanvas.Children.Add(new TextBlock { Text = $"{g:0.00}%", FontSize = 10, Foreground = YearBrush });
            // Children[^1] is the label just added; raising it 7px sits it on its gridline.
            Canvas.SetLeft(CurveCanvas.Children[^1], 0); Canvas.SetTop(CurveCanvas.Children[^1], Y(g) - 7);
        }
        for (int i = 0; i < n; i++)
        {
            var lab = new TextBlock { Text = RatesData.Tenors[i].Label, FontSize = 11, Foreground = YearBrush };
            // Measured before placement so DesiredSize can centre the label under its tenor.
            lab.Measure(Size.Infinity);
            CurveCanvas.Children.Add(lab);
            Canvas.SetLeft(lab, X(i) - lab.DesiredSize.Width / 2); Canvas.SetTop(lab, bottom + 4);
        }
        foreach ((RatesData.Curve? c, IBrush b) in series)
        {
            if (c is null) continue;
            // Each yield keeps its tenor index, so a null yield is skipped while later points stay
            // at their own x; the line joins straight across the gap.
            var pts = c.Yields.Select((v, i) => (v, i)).Where(p => p.v != null)
                .Select(p => new Point(X(p.i), Y(p.v!.Value))).ToList();
            // A polyline needs at least two points.
            if (pts.Count < 2) continue;
            // An identity check picks out the current curve's entry from the series array.
            bool curveNow = ReferenceEquals(c, cur);
            CurveCanvas.Children.Add(new Polyline { Points = pts, Stroke = b, StrokeThickness = curveNow ? 3 : 1.5, StrokeDashArray = curveNow ? null : new() { 4, 3 } });
            if (curveNow) foreach (Point pt in pts)
            {
                // 7px dots, offset by half their size to centre them on each point.
                CurveCanvas.Children.Add(new Ellipse { Width = 7, Height = 7, Fill = b });
                Canvas.SetLeft(CurveCanvas.Children[^1], pt.X - 3.5); Canvas.SetTop(CurveCanvas.Children[^1], pt.Y - 3.5);
            }
        }
    }

    /// <summary>
    /// Rebuilds a square matrix with rows as base currencies and columns as quote currencies, all
    /// derived from per-USD rates.
    /// </summary>
    private void RenderFx(Dictionary<string, (double Rate, double Change)> usd)
    {
        FxGrid.Children.Clear();
        FxGrid.RowDefinitions.Clear();
        FxGrid.ColumnDefinitions.Clear();
        // Keeps RatesData.Currencies order but only currencies present in usd, so the lookups
        // below always find a key.
        var ccys = RatesData.Currencies.Where(usd.ContainsKey).ToList();
        // Row 0 and column 0 hold the headers; each currency adds one star column and one auto
        // row.
        FxGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        FxGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        foreach (string _ in ccys)
        {
            FxGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            FxGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        }
        for (int i = 0; i < ccys.Count; i++)   // column headers (quote) + row headers (base)
        {
            var h = new TextBlock { Text = ccys[i], FontWeight = FontWeight.Bold, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 6) };
            Grid.SetRow(h, 0); Grid.SetColumn(h, i + 1); FxGrid.Children.Add(h);
            var r = new TextBlock { Text = ccys[i], FontWeight = FontWeight.Bold, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            Grid.SetRow(r, i + 1); Grid.SetColumn(r, 0); FxGrid.Children.Add(r);
        }
        for (int i = 0; i < ccys.Count; i++)
            for (int j = 0; j < ccys.Count; j++)
            {
                string baseC = ccys[i], quoteC = ccys[j];
                double xb = usd[baseC].Rate, cb = usd[baseC].Change;       // base: units of baseC per 1 USD
                double xq = usd[quoteC].Rate, cq = usd[quoteC].Change;
                // For example, with EUR at 0.9 and JPY at 150 per USD, 1 EUR = 150/0.9 ≈ 166.67
                // JPY.
                double rate = xq / xb;                                      // 1 baseC = rate quoteC
                // Subtracting the two percent moves approximates the cross rate's percent move,
                // which is close when the moves are small.
                double change = cq - cb;                                    // baseC's move against quoteC today, in %
                bool diag = i == j;
                // Precision follows magnitude: 166.67 shows as "166.7", 12.3 as "12.30" and 0.9 as
                // "0.9000".
                string text = diag ? "—" : rate >= 100 ? rate.ToString("N1") : rate >= 10 ? rate.ToString("0.00") : rate.ToString("0.0000");
                // The change is tripled before colour mapping, so a 1% cross move is coloured like
                // a 3% stock move; diagonal cells stay neutral.
                var cell = new Border { Background = diag ? GridBrush : Heatmap.ColorFor(change * 3), CornerRadius = new CornerRadius(3), Margin = new Thickness(1), Padding = new Thickness(2, 6) };
                cell.Child = new TextBlock { Text = text, FontSize = 11.5, HorizontalAlignment = HorizontalAlignment.Center, Foreground = Avalonia.Media.Brushes.White };
                ToolTip.SetTip(cell, diag ? null : $"1 {baseC} = {rate:0.#####} {quoteC}\n{baseC} {change:+0.00;-0.00}% vs {quoteC} today");
                Grid.SetRow(cell, i + 1); Grid.SetColumn(cell, j + 1);
                FxGrid.Children.Add(cell);
            }
    }

    // The heatmap across the big US indexes.  Driven by the Heat tab.
    private async Task LoadHeatmapAsync(bool force = false)
    {
        // Reuses data under a minute old unless forced; LiveTickAsync and Refresh both force.
        if (!force && _heat.Count > 0 && DateTime.Now - _heatAt < TimeSpan.FromMinutes(1)) { DrawHeat(); return; }
        StatusText.Text = "Loading heatmap…";
        try
        {
            string[] syms = Heatmap.Universe.SelectMany(u => u.Tickers).ToArray();
            List<ResearchData.BatchQuote> exact = await ResearchData.QuotesAsync(syms);
            var quotes = exact.ToDictionary(q => q.Symbol, StringComparer.OrdinalIgnoreCase);
            // Keeps group order and drops tickers missing from the response or without a positive
            // market cap.
            _heat = Heatmap.Universe.Select(u => (u.Group,
                (from s in u.Tickers let q = quotes.GetValueOrDefault(s) where q != null && q.MarketCap > 0 select q).ToList())).ToList();
            // Stamped only after a successful fetch; on failure the previous cache and timestamp
            // remain.
            _heatAt = DateTime.Now;
            DrawHeat();
            List<ResearchData.BatchQuote> all = _heat.SelectMany(h => h.Stocks).ToList();
            // Stocks with zero change count as neither up nor down.
            StatusText.Text = $"{all.Count(q => q.ChangePct > 0)} up · {all.Count(q => q.ChangePct < 0)} down · updated {DateTime.Now:HH:mm}";
        }
        catch (Exception e) when (e is HttpRequestException or InvalidOperationException or TaskCanceledException or JsonException or KeyNotFoundException)
        { StatusText.Text = "Couldn't load the heatmap (check your connection)."; }
    }

    /// <summary>
    /// Hyphens become dots before the symbol is passed to OpenSymbol, so BRK-B opens as BRK.B.
    /// </summary>
    private void DrawHeat() => Heatmap.Draw(HeatCanvas, _heat, sym => OpenSymbol?.Invoke(sym.Replace('-', '.')));

    // Live TV + podcasts.
    private async Task LoadMediaAsync()
    {
        // Set before any await.
        _mediaLoaded = true;
        StatusText.Text = "Checking who's live…";
        // Falls back to a "cache" folder under the user data directory when there is no host.
        string dir = _host?.CacheDir ?? System.IO.Path.Combine(BotHost.UserDataDir, "cache");
        // Both requests start before either is awaited, so they run concurrently.
        Task<List<LiveChannel>> tvLoad = MediaData.LiveTvAsync();
        Task<List<PodcastShow>> podsLoad = MediaData.PodcastsAsync(dir);
        List<LiveChannel> channels = await tvLoad;
        TvList.ItemsSource = channels;
        PodList.ItemsSource = await podsLoad;
        StatusText.Text = $"{channels.Count(c => c.IsLive)} channels live now · updated {DateTime.Now:HH:mm} · click a channel to watch";
    }

    private void Media_Selected(object? sender, SelectionChangedEventArgs e)
    {
        if (TvList.SelectedItem is LiveChannel c) Shell.Open(c.Url);
        // Clearing the selection lets the same channel fire again on its next click. The resulting
        // change event finds no LiveChannel, so it opens nothing.
        TvList.SelectedItem = null;   // watching again later = one more click, always fresh
    }

    private void Episode_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The episode URL comes from the button's Tag; an empty one is ignored.
        if (sender is Button b && b.Tag is string url && url.Length > 0) Shell.Open(url);
    }

    // Live updates: overview, heatmap and minerals every 4th tick; news every 20th.
    // Small enough not to hammer any of these feeds.
    public async Task LiveTickAsync()
    {
        // Counts every call but acts on ticks 4, 8, 12 and so on. News also needs a multiple of
        // 20, which is always a multiple of 4.
        if (++_ticks % 4 != 0) return;
        if (OverviewSection.IsVisible) await LoadOverviewAsync();
        if (HeatSection.IsVisible) await LoadHeatmapAsync(true);
        if (MineralsSection.IsVisible) await LoadMineralsAsync();
        if (_ticks % 20 == 0)
        {
            if (NewsSection.IsVisible) await LoadNewsAsync();
        }
    }

    // --- Sections ------------------------------------------------------------
    private async void Section_Changed(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is not RadioButton rb || rb.IsChecked != true || OverviewSection is null) return;  // also fires during XAML init, before the sections are wired up
        // Exactly one section becomes visible, matching the checked tab; unchecked buttons were
        // filtered out above.
        OverviewSection.IsVisible = rb == OverviewTab;
        BriefSection.IsVisible = rb == BriefTab;
        MoversSection.IsVisible = rb == MoversTab;
        NewsSection.IsVisible = rb == NewsTab;
        EconSection.IsVisible = rb == EconTab;
        EarnSection.IsVisible = rb == EarnTab;
        MediaSection.IsVisible = rb == MediaTab;
        HeatSection.IsVisible = rb == HeatTab;
        RatesSection.IsVisible = rb == RatesTab;
        ScreenSection.IsVisible = rb == ScreenTab;
        MineralsSection.IsVisible = rb == MineralsTab;
        StatusText.Text = "";
        await ActivateAsync();
    }

    private async void Refresh_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The first visible section wins. Earnings is the fallback when none of the listed
        // sections is visible. Econ, heatmap and rates reloads are forced past their caches.
        if (OverviewSection.IsVisible) await LoadOverviewAsync();
        else if (BriefSection.IsVisible) await LoadBriefAsync();
        else if (MoversSection.IsVisible) await LoadMoversAsync();
        else if (NewsSection.IsVisible) await LoadNewsAsync();
        else if (EconSection.IsVisible) await LoadEconAsync(true);
        else if (MediaSection.IsVisible) await LoadMediaAsync();
        else if (HeatSection.IsVisible) await LoadHeatmapAsync(true);
        else if (RatesSection.IsVisible) await LoadRatesAsync(true);
        else if (ScreenSection.IsVisible) await LoadScreenAsync();
        else if (MineralsSection.IsVisible) await LoadMineralsAsync();
        else await LoadEarningsAsync();
    }

    /// <summary>
    /// A change of exactly zero counts as green.
    /// </summary>
    private static (IBrush fg, IBrush bg) ChangeColors(double pct) =>
        pct >= 0 ? (Palette.Green, Palette.GreenBg) : (Palette.Red, Palette.RedBg);
}
