using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System.Net.Http;
using System.Text.Json;

namespace TalnoVio.Desktop;

public partial class MainWindow : Window
{
    public sealed record BellRow(AlertItem Item, string Title, string Body, string When, bool Unread);
    public sealed record HarvestRow(string Line, string Sub);
    public sealed record ExposureRow(string Label, string Members, IBrush Fill, double Width, string Pct);

    private async Task LoadNewsAsync()
    {
        if (_host is null) return;
        // Only names that actually trade — "BTC/USD" is a crypto filter, not a
        // ticker, so exclude it to stop pointless STOCK requests.
        var tickers = _host.Config.Watchlist.Where(s => !s.Contains('/')).ToList();
        if (tickers.Count == 0) return;
        var news = await TerminalData.TickerNewsAsync(tickers);

        // Announce ONLY genuinely new articles — not the backlog that is
        // already sitting there. The first pass after startup just records
        // what's already in the feed; after that, anything that is new (has
        // a URL we haven't seen) gets one quiet line. This is how a Reuters
        // or Bloomberg headline on a stock you're watching actually reaches
        // the log while you're heads-down, instead of sitting on a page.
        var fresh = news.Where(n => _seenNews.Add(n.Url) && n.Time > DateTime.Now.AddHours(-2)).ToList();
        // The list is built before this check so that the first pass still fills the seen set, and
        // the backlog never counts as fresh later.
        if (!_newsSeeded) { _newsSeeded = true; return; }
        foreach (var n in fresh.Take(3))
            Log.Info("📰 Watchlist news: " + n.Title);
    }

    private async Task LoadChartAsync()
    {
        if (_host is null) return;
        // Each call takes a new number, and results are dropped unless they belong to the newest
        // call, so a slow earlier fetch cannot overwrite a later range or symbol.
        var request = ++_chartRequest;
        var symbol = _chartSymbol;
        var intraday = _range == "1D" || _range == "1W";
        ChartTitle.Text = symbol?.Item1 ?? "Portfolio";
        BackButton.IsVisible = symbol.HasValue && !_host.Alpaca.Simulated;
        Chart.Intraday = intraday;
        // An existing chart stays on screen while reloading; the placeholder shows only when
        // nothing has been drawn yet.
        if (Chart.Points is null)
            Chart.Message = "Loading…";

        List<ChartPoint> points;
        try
        {
            if (symbol.HasValue)
            {
                var (name, crypto) = symbol.Value;
                var quote = await MarketData.GetAsync(crypto ? Util.ToPair(name) : name, _range, _host.Alpaca);
                points = quote.Points;
            }
            else if (_host.Alpaca.Simulated && _host.Alpaca.Sim is null)
            {
                // No simulated account history to draw — show the market instead.
                _chartSymbol = ("SPY", false);
                // The nested call takes a newer request number, so this call must return without
                // touching the chart.
                await LoadChartAsync();
                return;
            }
            else
            {
                // Any range not listed, such as a one-year choice, falls back to the "1A" period
                // with daily bars.
                var (period, timeframe) = _range switch
                {
                    "1D" => ("1D", "5Min"),
                    "1W" => ("1W", "1H"),
                    "1M" => ("1M", "1D"),
                    "3M" => ("3M", "1D"),
                    _ => ("1A", "1D"),
                };
                var history = await _host.Alpaca.GetPortfolioHistoryAsync(period, timeframe);
                // Portfolio history has only a time and a value, so the remaining point fields
                // stay zero.
                points = history.Select(d => new ChartPoint(d.Item1, d.Item2, 0, 0, 0, 0)).ToList();
            }
        }
        catch (Exception ex)
        {
            // A newer request has taken over the chart; drop this result.
            if (request != _chartRequest) return;
            ShowChart(new List<ChartPoint>(), ex is HttpRequestException
                ? "Couldn't load chart data. Check your connection and keys."
                : ex.Message);
            return;
        }

        if (request != _chartRequest) return;
        ShowChart(points, "Not enough history for this range yet.");
    }
}
