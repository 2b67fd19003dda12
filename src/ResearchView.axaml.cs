/*
 * Draws a twelve-month seasonality chart, fills the holder and news lists for the current symbol,
 * and handles the lookup, news and chart events. DrawSeason reads the twelve-entry _season list
 * and writes both a text note and bars. LoadHoldersAsync loads ownership and news in separate try
 * blocks, so a failure in one leaves the other filled. Tick and Fin draw markers on the
 * price-target and financials canvases, taking their layout through the Band and FinGeometry
 * structs. Colour brushes, AI prompt templates and the sector-to-ETF map are shared static fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;

namespace TalnoVio.Desktop;

public partial class ResearchView : UserControl
{
    /// <summary>
    /// Rebuilds the canvas from scratch on every call, so it can be called again whenever _season
    /// or the canvas size changes.
    /// </summary>
    private void DrawSeason()
    {
        SeasonCanvas.Children.Clear();
        double width = SeasonCanvas.Bounds.Width, height = SeasonCanvas.Bounds.Height;
        // _season is indexed by month below, so anything other than exactly twelve entries, or a
        // year count of zero in every entry, counts as no data.
        if (_season.Count != 12 || _season.All(s => s.Years == 0))
        {
            SeasonNote.Text = "Not enough history."; return;
        }
        var best = _season.MaxBy(s => s.AvgPct)!;
        var worst = _season.MinBy(s => s.AvgPct)!;
        var nowMonth = _season[DateTime.Today.Month - 1];
        // Month % 12 gives the next month's index and wraps December (12 % 12 = 0) back to
        // January.
        var nextMonth = _season[DateTime.Today.Month % 12];
        SeasonNote.Text = $"Best month: {MonthName(best.Month)} ({best.AvgPct:+0.0;-0.0}%). Worst: {MonthName(worst.Month)} ({worst.AvgPct:+0.0;-0.0}%).\n"
            + $"This month ({MonthName(nowMonth.Month)}) has risen {nowMonth.Up} of {nowMonth.Years} years; next month ({MonthName(nextMonth.Month)}) {nextMonth.Up} of {nextMonth.Years}.";
        // The note is already written at this point, so it still shows when the canvas is too
        // small to draw bars.
        if (width < 100 || height < 80) return;

        // One vertical bar per month around a zero line, with the average move above and the up-year count below.
        double maxAbs = Math.Max(0.5, _season.Max(s => Math.Abs(s.AvgPct)));
        // The bottom 34 pixels hold two label rows (at +2 and +17), and the zero line sits midway
        // above them; for example, a height of 200 gives zeroY = 83.
        double zeroY = (height - 34) / 2;
        double slot = width / 12, barWidth = slot * 0.62;
        SeasonCanvas.Children.Add(new Avalonia.Controls.Shapes.Line { StartPoint = new Point(0, zeroY), EndPoint = new Point(width, zeroY), Stroke = Muted, StrokeThickness = 1 });
        foreach (var stat in _season)
        {
            double x = (stat.Month - 1) * slot + (slot - barWidth) / 2;
            // The largest move reaches zeroY - 14, which leaves 14 pixels for its label; with
            // maxAbs = 2, a 1% month fills half that height. The 0.5 floor on maxAbs keeps very
            // small moves from growing to full height.
            double barHeight = Math.Abs(stat.AvgPct) / maxAbs * (zeroY - 14);
            bool current = stat.Month == DateTime.Today.Month;
            // The one-pixel minimum keeps a month with a zero average visible.
            var bar = new Avalonia.Controls.Shapes.Rectangle { Width = barWidth, Height = Math.Max(1, barHeight), Fill = stat.AvgPct >= 0 ? Green : Red, Opacity = current ? 1 : 0.75, RadiusX = 2, RadiusY = 2 };
            Canvas.SetLeft(bar, x);
            // Positive bars grow up from the zero line, and negative bars grow down from it.
            Canvas.SetTop(bar, stat.AvgPct >= 0 ? (zeroY - barHeight) : zeroY);
            bar.SetValue(ToolTip.TipProperty, $"{MonthName(stat.Month)}: average {stat.AvgPct:+0.00;-0.00}%, up {stat.Up} of {stat.Years} years");
            SeasonCanvas.Children.Add(bar);
            var pct = new TextBlock { Text = $"{stat.AvgPct:+0.0;-0.0}", FontSize = 9.5, Foreground = Muted };
            pct.Measure(Size.Infinity);
            Canvas.SetLeft(pct, x + barWidth / 2 - pct.DesiredSize.Width / 2);
            // The percentage sits 13 pixels above a positive bar's top, or 1 pixel below a
            // negative bar's bottom.
            Canvas.SetTop(pct, stat.AvgPct >= 0 ? (zeroY - barHeight - 13) : (zeroY + barHeight + 1));
            SeasonCanvas.Children.Add(pct);
            // Only the first letter of the culture's short month name is shown; the year is only
            // there to build a valid date.
            var label = new TextBlock { Text = new DateTime(2000, stat.Month, 1).ToString("MMM")[..1], FontSize = 11.5, FontWeight = current ? FontWeight.Bold : FontWeight.Normal, Foreground = current ? Blue : Text };
            label.Measure(Size.Infinity);
            Canvas.SetLeft(label, x + barWidth / 2 - label.DesiredSize.Width / 2);
            Canvas.SetTop(label, height - 34 + 2);
            SeasonCanvas.Children.Add(label);
            // Green when the month rose in at least half of its years; the Years > 0 test keeps
            // 0/0 red.
            var win = new TextBlock { Text = $"{stat.Up}/{stat.Years}", FontSize = 9.5, Foreground = (stat.Years > 0 && stat.Up * 2 >= stat.Years) ? Green : Red };
            win.Measure(Size.Infinity);
            Canvas.SetLeft(win, x + barWidth / 2 - win.DesiredSize.Width / 2);
            Canvas.SetTop(win, height - 34 + 17);
            SeasonCanvas.Children.Add(win);
        }
    }

    /// <summary>
    /// _holdersFor is set only after a successful load, so it names the symbol the holder lists
    /// actually show.
    /// </summary>
    private async Task LoadHoldersAsync()
    {
        if (_symbol.Length == 0) return;
        try
        {
            var owners = await Ownership.GetAsync(_symbol);
            InstList.ItemsSource = owners.Institutional; FundList.ItemsSource = owners.Fund; InsiderTxList.ItemsSource = owners.InsiderTransactions;
            _holdersFor = _symbol;
        }
        catch { InstList.ItemsSource = null; FundList.ItemsSource = null; InsiderTxList.ItemsSource = null; }
        try
        {
            var pulse = await NewsFeed.CompanyPulseAsync(_symbol, _company);
            // A placeholder row stands in for an empty result, so the list never appears blank
            // after a successful call.
            CoNewsList.ItemsSource = pulse.Count == 0 ? new[] { new NewsRow(DateTime.Now, "", "", "(no recent news found)", "") } : pulse;
        }
        catch { CoNewsList.ItemsSource = null; }
    }

    private void CoNews_Selected(object? sender, SelectionChangedEventArgs e)
    {
        // Clearing the selection lets the same headline be clicked again; the change back to null
        // re-enters this handler, and the type test skips it.
        if (CoNewsList.SelectedItem is NewsRow row) Shell.Open(row.Url);
        CoNewsList.SelectedItem = null;
    }

    private async void Lookup_Click(object? sender, RoutedEventArgs e) => await ShowAsync(TickerBox.Text ?? "");
    private async void Ticker_KeyDown(object? sender, Avalonia.Input.KeyEventArgs e) { if (e.Key == Avalonia.Input.Key.Enter) await ShowAsync(TickerBox.Text ?? ""); }
    /// <summary>
    /// Does nothing until a symbol has been looked up and a handler is attached to OpenSymbol.
    /// </summary>
    private async void Chart_Click(object? sender, RoutedEventArgs e) { if (_symbol.Length > 0 && OpenSymbol != null) await OpenSymbol(_symbol); }

    private static readonly IBrush Green = B("#22C55E"), GreenBg = B("#14321F"), Red = B("#F85149"), RedBg = B("#3A1517");
    private static readonly IBrush Amber = B("#F5B83D"), AmberBg = B("#33280F"), Muted = B("#7D8590"), MutedBg = B("#1C2430");
    private static readonly IBrush Blue = B("#58A6FF"), Text = B("#E6EDF3"), ItmBg = B("#16202C"), Transparent = Brushes.Transparent;

    /// <summary>
    /// {0} is a format slot for the ticker; the last prompt has none and reads the same for every
    /// symbol.
    /// </summary>
    private static readonly string[] AiPrompts =
    {
        "Why is {0} moving today?",
        "Bull vs bear case for {0}",
        "Summarize {0}'s last earnings call",
        "Is the insider / Congress activity in {0} meaningful?",
        "Biggest risks for {0} in the next 6 months",
        "How does {0} compare to its competitors on valuation?",
        "What are the next catalysts for {0}?",
        "What moved the stock market today?",
    };

    /// <summary>
    /// Keys must match the sector text exactly, because the dictionary uses the default
    /// case-sensitive comparer.
    /// </summary>
    private static readonly Dictionary<string, string> SectorEtf = new()
    {
        ["Technology"] = "XLK",
        ["Financial Services"] = "XLF",
        ["Healthcare"] = "XLV",
        ["Consumer Cyclical"] = "XLY",
        ["Communication Services"] = "XLC",
        ["Industrials"] = "XLI",
        ["Consumer Defensive"] = "XLP",
        ["Energy"] = "XLE",
        ["Utilities"] = "XLU",
        ["Real Estate"] = "XLRE",
        ["Basic Materials"] = "XLB",
    };

    /// <summary>
    /// Scores of 65 and above are green, 45 to 64.9 amber, and anything lower red; for example, 50
    /// gives amber.
    /// </summary>
    internal static IBrush Sev(double s) => s >= 65 ? Green : s >= 45 ? Amber : Red;

    /// <summary>
    /// Maps a price linearly onto the band with 8 pixels of padding on each side; with min 100, max
    /// 200 and w 316, the value 150 lands at 8 + 0.5 × 300 = 158.
    /// </summary>
    private double BandX(double v, ref Band b) => 8 + (v - b.min) / (b.max - b.min) * (b.w - 16);

    /// <summary>
    /// Centres a 14-pixel dot on the value, then puts its label above (y 6) or below (y 44) the
    /// dot.
    /// </summary>
    private void Tick(double v, IBrush brush, string label, bool above, ref Band b)
    {
        var dot = new Avalonia.Controls.Shapes.Ellipse { Width = 14, Height = 14, Fill = brush };
        Canvas.SetLeft(dot, BandX(v, ref b) - 7);
        Canvas.SetTop(dot, 25);
        TargetCanvas.Children.Add(dot);
        var lab = new TextBlock { Text = label, FontSize = 11, Foreground = brush, FontWeight = FontWeight.SemiBold };
        lab.Measure(Size.Infinity);
        // The label is centred on the dot but clamped to the band's width; Math.Max keeps the
        // upper bound at zero or more when the label is wider than the band.
        Canvas.SetLeft(lab, Math.Clamp(BandX(v, ref b) - lab.DesiredSize.Width / 2, 0, Math.Max(0, b.w - lab.DesiredSize.Width)));
        Canvas.SetTop(lab, above ? 6 : 44);
        TargetCanvas.Children.Add(lab);
    }

    /// <summary>
    /// A null value draws nothing. A value's bar height is its magnitude times g.scale, with a
    /// minimum of 1 pixel, and its label goes above a positive bar or below a negative one.
    /// </summary>
    private void Fin(double x, double? v, IBrush fill, string label, ref FinGeometry g)
    {
        if (v is not { } n) return;
        double h = Math.Max(1, Math.Abs(n) * g.scale);
        var bar = new Avalonia.Controls.Shapes.Rectangle { Width = g.bar, Height = h, Fill = fill, RadiusX = 3, RadiusY = 3 };
        Canvas.SetLeft(bar, x);
        Canvas.SetTop(bar, n >= 0 ? g.baseY - h : g.baseY);
        FinCanvas.Children.Add(bar);
        var tb = new TextBlock { Text = label, FontSize = 10, Foreground = fill };
        tb.Measure(Size.Infinity);
        Canvas.SetLeft(tb, x + g.bar / 2 - tb.DesiredSize.Width / 2);
        Canvas.SetTop(tb, n >= 0 ? g.baseY - h - 15 : g.baseY + h + 2);
        FinCanvas.Children.Add(tb);
    }
    /// <summary>The price-target band: its price range and its width in pixels.</summary>
    private struct Band { public double min, max, w; }
    /// <summary>The financials chart: pixels per dollar, bar width and the zero line's y.</summary>
    private struct FinGeometry { public double scale, bar, baseY; }
    /// <summary>Chart margins (left for the value labels, bottom for the date labels).</summary>
    private const double ML = 60, MR = 12, MT = 14, MB = 24;
    string _company = "";                           // the looked-up company's name, for its news

    internal static string MonthName(int m) => new DateTime(2000, m, 1).ToString("MMMM");
    /// <summary>
    /// Items from today show the time, and older ones show the month and day.
    /// </summary>
    internal static string Ago(NewsRow n) => n.Time.Date == DateTime.Today ? n.Time.ToString("HH:mm") : n.Time.ToString("MMM d");
}
