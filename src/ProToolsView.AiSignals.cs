/*
 * Fills the AI Analyst and Signals Scanner tabs of the pro tools view. LoadAiAsync fetches a full
 * verdict for the current _symbol through VerdictData.FullAsync and writes it into the named
 * controls, building level cards, source buttons, factor rows and headline rows along the way.
 * LoadSignalsAsync parses tickers from SigBox and scores each one with VerdictData.RulesAsync, at
 * most five at a time. It then renders the results as a table sorted by score. Clicking a row
 * stores that ticker in _symbol, removes "ai" from the _loaded set and checks AiTab. SigScan_Click
 * likewise removes "sig" before calling LoadVisibleAsync with force.
 */
using System.Net.Http.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace TalnoVio.Desktop;

// Throne — 🧠 AI Analyst / 📡 Signals / 🔍 Scanner / 🌍 Macro / 👥 Insiders / 🔁 Flow / 📰 News / 💧 Liquidity
public partial class ProToolsView : UserControl
{
    // ——— 🧠 AI Analyst ———
    async Task LoadAiAsync()
    {
        // The status text depends only on whether AiResearch.ApiKey returns null for the host
        // config.
        StatusText.Text = AiResearch.ApiKey(_host?.Config) == null
            ? $"Analyzing {_symbol} (rules engine - add an Anthropic key in Settings for Claude + live news)…"
            : $"Claude is reading the latest {_symbol} news and the chart…";
        var v = await VerdictData.FullAsync(_symbol, _host);

        // CallColors yields a foreground and background pair; the foreground is reused for the
        // call, stance and confidence so they share one colour.
        var (vBrush, vBg) = CallColors(v.Call);
        AiTitle.Text = $"🧠 {v.Symbol} · {v.Name}";
        AiSub.Text = $"{LineChart.FormatValue(v.Price)} · engine: {v.Engine} · {DateTime.Now:MMM d, HH:mm}";
        AiCallBox.IsVisible = true;
        AiCallBox.Background = vBg;
        AiCall.Text = v.Call.ToUpperInvariant();
        AiCall.Foreground = vBrush;
        AiStance.Text = "Stance: " + v.Stance;
        AiStance.Foreground = vBrush;
        // With the two-section format, positives and zero get a plus sign: 3.4 shows "+3.4", 0
        // shows "+0.0" and -1.2 shows "-1.2".
        AiMeta.Text = $"Horizon: {v.Horizon} · rules score {v.Score:+0.0;-0.0} (−10 = strong sell, +10 = strong buy)";
        AiConf.Text = $"{v.Confidence}%";
        AiConf.Foreground = vBrush;
        AiNewsLabel.IsVisible = v.NewsSummary.Count > 0;
        AiNews.ItemsSource = v.NewsSummary;

        AiCases.IsVisible = true;
        AiBull.Text = v.BullCase.Length > 0 ? v.BullCase : "Nothing strongly bullish right now.";
        AiBear.Text = v.BearCase.Length > 0 ? v.BearCase : "Nothing strongly bearish right now.";

        AiLevels.Children.Clear();
        // A score of exactly 0 counts as long, because the test is >= 0.
        foreach (var (label, price, color) in new[] {
            ("SUPPORT", v.Support, "#22C55E"),
            ("RESISTANCE", v.Resistance, "#F85149"),
            (v.Score >= 0 ? "STOP (LONG)" : "STOP (SHORT)", v.Stop, "#F5B83D") })
        {
            AiLevels.Children.Add(new Border
            {
                Background = RowBg, CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 8), Margin = new Thickness(0, 0, 8, 0),
                Child = new StackPanel { Children =
                {
                    new TextBlock { Text = label, Classes = { "label" } },
                    new TextBlock { Text = LineChart.FormatValue(price), FontSize = 17, FontWeight = FontWeight.Bold, Foreground = B(color) }
                } }
            });
        }

        AiWatch.Text = v.Watch.Length > 0 ? "👀 " + v.Watch : "";
        AiSources.Children.Clear();
        foreach (var url in v.Sources)
        {
            var b = new Button
            {
                Content = Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host.Replace("www.", "") : url,
                Padding = new Thickness(6, 1), FontSize = 11, Foreground = B("#58A6FF"),
                Background = Brushes.Transparent
            };
            b.Click += (_, _) => Shell.Open(url);
            AiSources.Children.Add(b);
        }

        // Factor colours use a dead band around zero: 0.5 is green, -0.5 is red, and 0.1 or -0.2
        // stay muted.
        AiFactors.ItemsSource = v.Factors.Select(f => new FactorRow(
            f.Name,
            $"{f.Score:+0.0;-0.0}",
            f.Score > 0.2 ? Green : f.Score < -0.2 ? Red : Muted,
            f.Why)).ToList();
        AiHeadlines.ItemsSource = v.Headlines.Select(h => new HeadlineRow(
            (h.Dir > 0 ? "▲ " : h.Dir < 0 ? "▼ " : "") + h.Title,
            $"{h.Source} · {h.At:MMM d HH:mm}",
            h.Dir > 0 ? Green : h.Dir < 0 ? Red : Text,
            h.Url)).ToList();

        AiChartButton.IsVisible = true;
        StatusText.Text = "Not financial advice · always use a stop";
    }

    void AiChart_Click(object? sender, RoutedEventArgs e) => Navigate?.Invoke("throne://symbol/" + _symbol);

    void AiHeadline_Selected(object? sender, SelectionChangedEventArgs e)
    {
        // Clearing the selection lets the same headline be clicked again, since SelectionChanged
        // only fires when the selection changes. The resulting null selection fails the pattern
        // test and does nothing.
        if (AiHeadlines.SelectedItem is HeadlineRow h && h.Url.Length > 0) Shell.Open(h.Url);
        AiHeadlines.SelectedItem = null;
    }

    // ——— 📡 Signals Scanner ———
    async void SigScan_Click(object? sender, RoutedEventArgs e)
    {
        // Dropping "sig" from _loaded marks the scanner as not loaded before the forced reload.
        _loaded.Remove("sig");
        await LoadVisibleAsync(force: true);
    }

    async Task LoadSignalsAsync()
    {
        // Separators are commas, spaces and semicolons, and tickers are upper-cased, de-duplicated
        // and capped at 30. For example, "aapl, msft;aapl" becomes AAPL and MSFT.
        var symbols = (SigBox.Text ?? "").Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim().ToUpperInvariant()).Where(s => s.Length > 0).Distinct().Take(30).ToList();
        StatusText.Text = $"Scoring {symbols.Count} markets…";

        // score every market in parallel, at most 5 at a time
        using var gate = new SemaphoreSlim(5);
        // Task.WhenAll returns results in input order, and a failed ticker contributes null
        // instead of faulting the whole batch.
        var results = await Task.WhenAll(symbols.Select(async s =>
        {
            await gate.WaitAsync();
            try { return await VerdictData.RulesAsync(s, _host, true, false); }
            // one bad ticker must not blank the whole scan
            catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or TaskCanceledException
                                          or System.Text.Json.JsonException or KeyNotFoundException) { return null; }
            finally { gate.Release(); }
        }));
        // Null results are dropped, so row index r in the click callback lines up with ok, highest
        // score first.
        var ok = results.Where(r => r != null).Select(r => r!).OrderByDescending(r => r.Score).ToList();

        var rowsData = ok.Select(v =>
        {
            var (fg, bg) = CallColors(v.Call);
            // The biggest reason is the factor with the largest absolute score; with no factors,
            // top is null and the cell is empty.
            var top = v.Factors.OrderByDescending(f => Math.Abs(f.Score)).FirstOrDefault();
            return new[]
            {
                (v.Symbol, Text, (IBrush?)null), (LineChart.FormatValue(v.Price), Text, (IBrush?)null),
                (v.Call.ToUpperInvariant(), fg, bg), (v.Stance, fg, null), ($"{v.Score:+0.0;-0.0}", fg, null),
                ($"{v.Confidence}%", Text, null), (top == null ? "" : top.Name + ": " + top.Why, Muted, null)
            };
        }).ToList();
        // The row callback checks r against ok.Count before indexing.
        Table(SigGrid, new[] { "Ticker", "Price", "Signal", "Stance", "Score", "Confidence", "Biggest reason" }, rowsData,
            100, 120, r => { if (r < ok.Count) { _symbol = ok[r].Symbol; TickerBox.Text = _symbol; _loaded.Remove("ai"); AiTab.IsChecked = true; } });
        // give the "Biggest reason" column a wide fixed width so the long text is readable
        if (SigGrid.ColumnDefinitions.Count == 7) SigGrid.ColumnDefinitions[6].Width = new GridLength(520);

        // A score of 2 or more counts as buy, -2 or less as sell, and anything between as hold.
        // For example, scores 3, 2, 0.5, -1 and -2.5 give 2 buy, 2 hold and 1 sell.
        int buys = ok.Count(v => v.Score >= 2), sells = ok.Count(v => v.Score <= -2);
        StatusText.Text = $"{ok.Count} scored · {buys} buy, {ok.Count - buys - sells} hold, {sells} sell · rules engine (chart + news + smart money) · click a row for the full AI verdict";
    }

}
