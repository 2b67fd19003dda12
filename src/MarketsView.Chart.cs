/*
 * Drives the market chart screen: overlay and chart-style toggles, an optional comparison series,
 * a dark terminal panel, the watchlist with its filter and top movers, and the loading of one
 * symbol's quotes and side panels. State is shared through fields: `_symbol` and `_range` choose
 * what is loaded, `_dayQuotes` caches 1D quotes per symbol, `_allRows` feeds the filtered `_watch`
 * and `_movers` lists, and `_suppress` stops selection handlers from reacting to changes made in
 * code. Async loads snapshot their inputs and check them again after each await, through
 * `_chartRequest`, `_symbol` or `_compareSymbol`, so a slower, older response never overwrites a
 * newer one. Preferences are kept as small text files under the user data folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using TalnoVio.Strategies;

namespace TalnoVio.Desktop;

public partial class MarketsView : UserControl
{
    /// <summary>
    /// Stores the enabled overlays as one comma-joined line; for example, MA and terminal on with
    /// compare symbol AAPL gives "ma,term,vs:AAPL". It returns early while `_loadingOverlays` is
    /// set, so restoring the toggles cannot rewrite the file halfway through.
    /// </summary>
    private void SaveOverlays()
    {
        if (_loadingOverlays) return;
        var parts = new List<string>();
        if (MaToggle.IsChecked == true) parts.Add("ma");
        if (FibToggle.IsChecked == true) parts.Add("fib");
        if (ChanToggle.IsChecked == true) parts.Add("chan");
        if (TermToggle.IsChecked == true) parts.Add("term");
        if (_compareSymbol.Length > 0) parts.Add("vs:" + _compareSymbol);
        try
        {
            Directory.CreateDirectory(BotHost.UserDataDir);
            File.WriteAllText(OverlayPrefPath, string.Join(",", parts));
        }
        catch (IOException) { }
    }

    /// <summary>
    /// Copies the toggle states onto BigChart and swaps the layout: terminal mode shows the three
    /// terminal panels and hides the stats grid and name. Otherwise the reverse holds. The candle
    /// legend appears only for candle-type styles outside terminal mode.
    /// </summary>
    private void ApplyOverlays()
    {
        if (BigChart == null) return;
        BigChart.ShowMA = MaToggle.IsChecked == true;
        BigChart.ShowFib = FibToggle.IsChecked == true;
        BigChart.ShowChannel = ChanToggle.IsChecked == true;

        var term = TermToggle.IsChecked == true;
        BigChart.Terminal = term;
        TermLeft.IsVisible = TermNews.IsVisible = TermBar.IsVisible = term;
        StatsGrid.IsVisible = !term;
        NameText.IsVisible = !term;
        if (term) ChartCard.Background = Brushes.Black;
        else ChartCard.ClearValue(Border.BackgroundProperty);
        CandleLegend.IsVisible = BigChart.Candles && !term;
    }

    private void Overlay_Changed(object? sender, RoutedEventArgs e)
    {
        if (_loadingOverlays || BigChart == null) return;
        // Read before ApplyOverlays so the off-to-on switch into terminal mode can be detected
        // afterwards.
        var wasTerminal = BigChart.Terminal;
        ApplyOverlays();
        SaveOverlays();
        if (!wasTerminal && BigChart.Terminal)
        {
            // Entered terminal mode: fill the side panels right away
            // instead of waiting for the next refresh.
            if (_current != null) UpdateTerminal(null, _current);
            _ = LoadTermNewsAsync(_symbol);
        }
    }

    private void Compare_KeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key != Avalonia.Input.Key.Enter) return;
        // Only Enter commits the entry. The text is trimmed and upper-cased, and an empty box
        // turns the comparison off, because LoadCompareAsync treats an empty symbol as none.
        _compareSymbol = (CompareBox.Text ?? "").Trim().ToUpperInvariant();
        SaveOverlays();
        _ = LoadCompareAsync();
    }

    private async Task LoadCompareAsync()
    {
        // Snapshot of the requested symbol. After the await it is compared with `_compareSymbol`
        // again to detect newer input.
        var other = _compareSymbol;
        // Comparing a symbol with itself is treated as no comparison, and both series are cleared.
        if (other.Length == 0 || MarketData.Normalize(other) == _symbol)
        {
            BigChart.Compare = null;
            BigChart.CompareLabel = "";
            return;
        }
        try
        {
            var q = await MarketData.GetAsync(MarketData.Normalize(other), _range, _host?.Alpaca);
            if (other != _compareSymbol) return; // a newer request won
            BigChart.CompareLabel = MarketData.Normalize(other);
            // A series needs at least two points; a shorter one is dropped, but the label set
            // above is kept.
            BigChart.Compare = q.Points.Count >= 2 ? q.Points : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or InvalidOperationException or KeyNotFoundException
            or System.Text.Json.JsonException)
        {
            // On the listed network or parse errors only the series is cleared, and the label is
            // left as set.
            BigChart.Compare = null;
        }
    }

    /// Bloomberg-style stats column for the dark terminal mode.
    private void UpdateTerminal(Quote? range, Quote day)
    {
        // The change is measured against the previous close, and zero counts as up. For example,
        // price 105 and previous close 100 give +5.00, shown in green.
        var change = day.Price - day.PrevClose;
        var up = change >= 0;
        TermTicker.Text = _symbol + " " + (MarketData.IsCrypto(_symbol) ? "Curncy" : "US Equity");
        // FormatValue output without its leading '$', because the terminal column shows bare
        // numbers.
        TermLast.Text = LineChart.FormatValue(day.Price).TrimStart('$');
        TermChg.Text = $"{(up ? "+" : "")}{change:0.00}  {day.ChangePct:+0.00;-0.00}%";
        TermChg.Foreground = up ? Green : Red;

        // White labels, amber values, red/green deltas.
        var stats = new List<TermStat>
        {
            new("Last", TermNum(day.Price), TermWhite),
            new("Net chg", $"{change:+0.00;-0.00}", up ? Green : Red),
            new("% chg", $"{day.ChangePct:+0.00;-0.00}%", up ? Green : Red),
            new("Prev close", TermNum(day.PrevClose), TermAmber),
            new("Day high", TermNum(day.DayHigh), TermAmber),
            new("Day low", TermNum(day.DayLow), TermAmber),
            new("Volume", day.Volume > 0 ? Compact(day.Volume) : "—", TermAmber),
            new("52w high", TermNum(day.High52), TermAmber),
            new("52w low", TermNum(day.Low52), TermAmber),
            new("vs 52w high", day.High52 > 0 ? $"{(day.Price / day.High52 - 1) * 100:+0.0;-0.0}%" : "—",
                day.Price >= day.High52 * 0.95 ? Green : Red),
        };
        // Without a range quote, as on entering terminal mode, the range rows use the day series
        // and are labelled 1D.
        var series = range ?? day;
        // Without a range quote the label reads 1D, so these rows match the day series used in
        // place of the range.
        var rangeLabel = range != null ? _range : "1D";
        if (series.Points.Count >= 2)
        {
            var first = series.Points[0].Value;
            var last = series.Points[^1].Value;
            // The change runs from the first point to the last; for example, 100 then 110 gives
            // +10.0%.
            var pct = (last / first - 1) * 100;
            stats.Add(new TermStat("Range (" + rangeLabel + ")", $"{pct:+0.0;-0.0}%", pct >= 0 ? Green : Red));
            // A point's High is used when positive, otherwise its Value, so points without
            // high/low data still count. The low is found the same way.
            stats.Add(new TermStat("Range high", TermNum(series.Points.Max(p => p.High > 0 ? p.High : p.Value)), TermAmber));
            stats.Add(new TermStat("Range low", TermNum(series.Points.Min(p => p.Low > 0 ? p.Low : p.Value)), TermAmber));
        }
        stats.Add(new TermStat("Exchange", day.Exchange.Length > 0 ? day.Exchange : "—", TermWhite));
        TermStats.ItemsSource = stats;
    }

    private async Task LoadTermNewsAsync(string symbol)
    {
        try
        {
            // The symbol is converted to its Yahoo form before the news request.
            var news = await TerminalData.TickerNewsAsync(new[] { History.YahooSymbol(symbol) });
            // The result is dropped if the user moved to another symbol while the news loaded.
            if (symbol != _symbol) return;
            // Keeps at most 12 items. Items from today show HH:mm and older ones show dd-MMM.
            TermNewsList.ItemsSource = news.Take(12).Select(n => new NewsRow(n.Time,
                n.Time.Date == DateTime.Today ? n.Time.ToString("HH:mm") : n.Time.ToString("dd-MMM"),
                n.Source, n.Title, n.Url, "")).ToList();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or System.Xml.XmlException) { }
    }

    private void TermNews_Selected(object? sender, SelectionChangedEventArgs e)
    {
        if (TermNewsList.SelectedItem is NewsRow n && n.Url.Length > 0) Shell.Open(n.Url);
        // Clearing the selection lets the same headline be clicked again and fire this handler
        // once more.
        TermNewsList.SelectedItem = null;
    }

    /// <summary>Symbol the host should trade (chart default, watchlist selection).</summary>
    public string CurrentSymbol => _symbol;

    private static string ChartPrefPath => Path.Combine(BotHost.UserDataDir, "chart-prefs.txt");

    /// <summary>Saved zoom (slot width) and volume visibility; (0, true) when none.</summary>
    private static (double SlotPx, bool ShowVolume) LoadChartPrefs()
    {
        try
        {
            if (File.Exists(ChartPrefPath))
            {
                // The expected form is "slotwidth|vol" or "slotwidth|novol"; for example,
                // "14.5|novol" gives (14.5, false). Any second token other than "novol" means the
                // volume is shown.
                var parts = File.ReadAllText(ChartPrefPath).Split('|');
                // The invariant culture keeps the decimal point stable whatever the system locale.
                // SaveChartPrefs writes the value the same way.
                if (parts.Length == 2
                    && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var slot))
                    return (slot, parts[1] != "novol");
            }
        }
        catch (IOException) { }
        // A missing or malformed file, or an IOException, falls back to a slot width of 0 with
        // volume shown.
        return (0, true);
    }

    private void SaveChartPrefs()
    {
        try
        {
            Directory.CreateDirectory(BotHost.UserDataDir);
            File.WriteAllText(ChartPrefPath,
                BigChart.SlotPx.ToString(CultureInfo.InvariantCulture) + "|" + (BigChart.ShowVolume ? "vol" : "novol"));
        }
        catch (IOException) { }
    }

    private void Volume_Changed(object? sender, RoutedEventArgs e)
    {
        // `_syncingZoom` blocks changes made in code to the toggle, so they are not written back
        // as preferences.
        if (_syncingZoom || BigChart == null) return;
        BigChart.ShowVolume = VolumeToggle.IsChecked == true;
        SaveChartPrefs();
    }

    /// <summary>Attaches the shared data/connection services.</summary>
    public void SetHost(BotHost host)
    {
        _host = host;
        // The watchlist depends on the selected account — rebuild it
        // from the new host.
        _watch.Clear();
        _movers.Clear();
        UpdateTradePanel();
    }

    /// <summary>Loads the list and the selected symbol (called on tab open).</summary>
    public async Task ActivateAsync()
    {
        if (_watch.Count == 0) await RefreshWatchlistAsync();
        await LoadSymbolAsync();
    }

    /// <summary>Live feed: every fourth tick refreshes the watchlist and,
    /// on the day range, the chart.</summary>
    public async Task LiveTickAsync()
    {
        // `_ticks` rises on every call, so only calls 4, 8, 12 and so on go on to refresh.
        if (++_ticks % 4 != 0) return;
        await RefreshWatchlistAsync();
        // The chart is reloaded live only on the 1D range, and the trade ticket is kept while it
        // reloads.
        if (_range == "1D") await LoadSymbolAsync(keepTradeState: true);
    }

    /// <summary>
    /// Without a host, the watchlist of a freshly constructed BotConfig is used.
    /// </summary>
    private List<string> Symbols => _host?.Config.Watchlist ?? new BotConfig().Watchlist;

    private async Task RefreshWatchlistAsync()
    {
        // This re-entrancy guard makes an overlapping call return at once instead of running a
        // second batch of fetches.
        if (_loadingWatch) return;
        _loadingWatch = true;
        try
        {
        // Symbols are normalized, empties are dropped and duplicates merged, so each symbol is
        // fetched and shown once.
        var symbols = Symbols.Select(MarketData.Normalize).Where(s => s.Length > 0).Distinct().ToList();
        // Allows at most six quote requests in flight at once.
        using var gate = new SemaphoreSlim(6);
        var quotes = await Task.WhenAll(symbols.Select(async s =>
        {
            await gate.WaitAsync();
            // Any fetch failure becomes a null quote, so one bad symbol gives an "unavailable" row
            // instead of failing the whole batch.
            try { return (s, await MarketData.GetAsync(s, "1D", _host?.Alpaca)); }
            catch { return (s, (Quote?)null); }
            finally { gate.Release(); }
        }));

        // Keep the day baseline for each symbol even while a range chart is
        // showing, so switching back to 1D doesn't blank the watchlist.
        _allRows.Clear();
        // Task.WhenAll returns results in input order, so the rows keep the watchlist order.
        foreach (var (s, q) in quotes)
        {
            if (q != null) _dayQuotes[s] = q;
            _allRows.Add(ToRow(s, q));
        }
        // Suppression stays on while the lists are rebuilt, so the selection resets done in code
        // do not start symbol loads.
        _suppress = true;
        ApplyFilter();

        _movers.Clear();
        // Rows whose quote failed have null Points and are left out of the movers.
        var loaded = _watch.Where(r => r.Points != null).ToList();
        foreach (var r in loaded.OrderByDescending(r => r.Pct).Take(5)) _movers.Add(r);
        // Adds the five worst performers, reversed so the list ends with the biggest loser,
        // skipping rows already added as gainers. With seven loaded rows, three overlap and the
        // list holds seven entries.
        foreach (var r in loaded.OrderBy(r => r.Pct).Take(5).Reverse())
            if (!_movers.Contains(r)) _movers.Add(r);
        _suppress = false;

        WatchUpdated.Text = $"updated {DateTime.Now:HH:mm:ss}";
        }
        finally { _suppress = false; _loadingWatch = false; }
    }

    /// <summary>Shows the rows of the selected category (keeps the selection).</summary>
    private void ApplyFilter()
    {
        var selected = (WatchList.SelectedItem as WatchRow)?.Symbol;
        // The caller's suppression state is saved and restored, so this also works inside callers
        // that already suppress.
        var wasSuppressed = _suppress;
        _suppress = true;
        _watch.Clear();
        // "Stocks" keeps non-crypto rows and "Crypto" keeps crypto rows; any other filter value
        // shows all of them.
        foreach (var r in _allRows.Where(r => _filter switch
        {
            "Stocks" => !MarketData.IsCrypto(r.Symbol),
            "Crypto" => MarketData.IsCrypto(r.Symbol),
            _ => true,
        })) _watch.Add(r);
        // Reselects the previous symbol if it is still visible, otherwise clears the selection.
        WatchList.SelectedItem = _watch.FirstOrDefault(r => r.Symbol == selected);
        _suppress = wasSuppressed;
    }

    private void Filter_Changed(object? sender, RoutedEventArgs e)
    {
        if (sender is not RadioButton { IsChecked: true, Tag: string f }) return;
        _filter = f;
        ApplyFilter();

        // Movers are rebuilt from the newly filtered rows, using the same top-five and bottom-five
        // rule as the refresh.
        _movers.Clear();
        var loaded = _watch.Where(r => r.Points != null).ToList();
        foreach (var r in loaded.OrderByDescending(r => r.Pct).Take(5)) _movers.Add(r);
        foreach (var r in loaded.OrderBy(r => r.Pct).Take(5).Reverse())
            if (!_movers.Contains(r)) _movers.Add(r);
    }

    private static WatchRow ToRow(string symbol, Quote? q)
    {
        // A failed quote gives a muted placeholder row with null Points and zero change.
        if (q == null) return new WatchRow(symbol, "unavailable", "—", "—", Muted, MutedBg, null, 0, 0);
        var pct = q.ChangePct;
        return new WatchRow(symbol, q.Name, LineChart.FormatValue(q.Price),
            $"{pct:+0.00;-0.00;0.00}%", pct >= 0 ? Green : Red, pct >= 0 ? GreenBg : RedBg,
            q.Points, q.PrevClose, pct);
    }

    private async void Watch_Selected(object? sender, SelectionChangedEventArgs e)
    {
        // Selections made in code run under `_suppress`, so they do not reload the symbol.
        if (!_suppress && WatchList.SelectedItem is WatchRow r) await SelectAsync(r.Symbol);
    }

    private async void Mover_Selected(object? sender, SelectionChangedEventArgs e)
    {
        if (!_suppress && MoversList.SelectedItem is WatchRow r) await SelectAsync(r.Symbol);
    }

    private async void Search_KeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key != Avalonia.Input.Key.Enter) return;
        // The box is cleared whether or not the entry normalizes to a usable symbol.
        var s = MarketData.Normalize(SearchBox.Text ?? "");
        SearchBox.Text = "";
        if (s.Length > 0) await SelectAsync(s);
    }

    public async Task SelectAsync(string symbol)
    {
        _symbol = MarketData.Normalize(symbol);
        // The watchlist is synced to the new symbol under suppression, so that selection does not
        // call back in here. Clearing the movers selection lets the same mover be clicked again.
        _suppress = true;
        WatchList.SelectedItem = _watch.FirstOrDefault(r => r.Symbol == _symbol);
        MoversList.SelectedItem = null;
        _suppress = false;
        await LoadSymbolAsync();
    }

    private async void Star_Click(object? sender, RoutedEventArgs e)
    {
        var path = BotHost.EnsureUserConfig();
        var cfg = BotConfig.Load(path);
        // The symbol is matched after normalization, so differently written entries for it still
        // count as one.
        var existing = cfg.Watchlist.FirstOrDefault(s => MarketData.Normalize(s) == _symbol);
        if (existing != null) cfg.Watchlist.Remove(existing);
        else cfg.Watchlist.Insert(0, _symbol);
        cfg.Save(path);
        // The host's in-memory config is updated too, so Symbols reflects the change without a
        // reload.
        if (_host != null) _host.Config.Watchlist = cfg.Watchlist;
        UpdateStar();
        await RefreshWatchlistAsync();
    }

    private void UpdateStar()
    {
        var watched = Symbols.Any(s => MarketData.Normalize(s) == _symbol);
        StarButton.Content = watched ? "★ Watching" : "☆ Watch";
    }

    private async void Range_Changed(object? sender, RoutedEventArgs e)
    {
        if (sender is RadioButton { IsChecked: true, Tag: string t } && t != _range)
        {
            _range = t;
            // Switching range keeps the trade ticket.
            await LoadSymbolAsync(keepTradeState: true);
        }
    }

    private void ChartType_Changed(object? sender, RoutedEventArgs e)
    {
        if (sender is not RadioButton { IsChecked: true } || BigChart == null) return;
        // Any checked button other than line, mountain or bars counts as candles.
        var mode = sender == LineMode ? "line"
            : sender == MountainMode ? "mountain"
            : sender == BarsMode ? "bars"
            : "candles";
        // Bars and candles both use OHLC drawing, and ChartStyle tells them apart.
        BigChart.Candles = mode is "candles" or "bars";
        BigChart.ChartStyle = mode;
        CandleLegend.IsVisible = BigChart.Candles && !BigChart.Terminal;
        try
        {
            Directory.CreateDirectory(BotHost.UserDataDir);
            File.WriteAllText(Path.Combine(BotHost.UserDataDir, "chart-style.txt"), mode);
        }
        catch (IOException) { }
    }

    private async Task LoadSymbolAsync(bool keepTradeState = false)
    {
        // Each call takes a new request number. After the awaits, only the call still holding the
        // latest number may write to the UI.
        var request = ++_chartRequest;
        var symbol = _symbol;
        SymText.Text = symbol;
        UpdateStar();
        if (!keepTradeState) ResetTicket();
        UpdateTradePanel(); // clear the previous symbol until the price arrives
        // "Loading…" appears only when no chart is showing yet, so refreshes keep the old chart
        // visible.
        if (BigChart.Points == null) BigChart.Message = "Loading…";

        Quote range, quote;
        double pct;
        string periodLabel;
        try
        {
            range = await MarketData.GetAsync(symbol, _range, _host?.Alpaca);
            // Day totals come from the 1D quote (cached when possible).
            quote = _range == "1D" ? range
                : _dayQuotes.TryGetValue(symbol, out var cached)
                    ? cached : await MarketData.GetAsync(symbol, "1D", _host?.Alpaca);
            // Returning here also skips the who-is-buying, holdings and trend steps below for
            // stale requests.
            if (request != _chartRequest) return; // a newer request won
            if (_range == "1D") _dayQuotes[symbol] = range;

            _current = quote;
            BigChart.Intraday = _range is "1D" or "1W";
            // The previous-close baseline is drawn only on the 1D chart.
            BigChart.Baseline = _range == "1D" ? range.PrevClose : 0;
            BigChart.Points = range.Points.Count >= 2 ? range.Points : null;
            BigChart.Message = "No chart data for this range.";
            NameText.Text = range.Name;
            PriceText.Text = LineChart.FormatValue(quote.Price);
            // Off 1D, the change is measured across the range, first point to last; for example,
            // 50 to 60 gives +20.00%. Day quotes use their own ChangePct.
            pct = _range != "1D" && range.Points.Count >= 2
                ? (range.Points[^1].Value - range.Points[0].Value) / range.Points[0].Value * 100
                : quote.ChangePct;
            // Any range not listed, including unexpected tags, is labelled "5 years".
            periodLabel = _range switch
            {
                "1D" => "today", "1W" => "1 week", "1M" => "1 month",
                "3M" => "3 months", "1Y" => "1 year", _ => "5 years",
            };
            ChangeText.Text = $"{pct:+0.00;-0.00;0.00}%  {periodLabel}";
            ChangeText.Foreground = pct >= 0 ? Green : Red;
            ChangeBadge.Background = pct >= 0 ? GreenBg : RedBg;

            // Stats always come from the day quote.
            StatPrev.Text = quote.PrevClose > 0 ? LineChart.FormatValue(quote.PrevClose) : "—";
            StatDay.Text = quote.DayLow > 0
                ? LineChart.FormatValue(quote.DayLow) + " – " + LineChart.FormatValue(quote.DayHigh) : "—";
            Stat52.Text = quote.Low52 > 0
                ? LineChart.FormatValue(quote.Low52) + " – " + LineChart.FormatValue(quote.High52) : "—";
            StatVol.Text = (quote.Volume > 0 ? Compact(quote.Volume) : "—") + " · " + quote.Exchange;

            UpdateEstimate();
            BigChart.SymbolLabel = symbol;
            // The range quote is passed in, so the terminal's range rows describe the selected
            // range rather than the day.
            UpdateTerminal(range, quote);
            _ = LoadCompareAsync();
            if (TermToggle.IsChecked == true) _ = LoadTermNewsAsync(symbol);
        }
        catch (Exception ex)
        {
            // A failure from an outdated request is ignored, so it cannot blank a newer chart.
            if (request != _chartRequest) return;
            _current = null;
            BigChart.Points = null;
            // Network errors get a friendly message, and other exceptions show their own text.
            BigChart.Message = ex is HttpRequestException
                    ? "Couldn't load data. Check your internet connection."
                    : ex.Message;
            NameText.Text = PriceText.Text = ChangeText.Text = "";
            ChangeBadge.Background = Brushes.Transparent;
        }

        // Runs after both success and failure of the current request, so the side panels follow
        // the symbol either way.
        ShowWhoIsBuying(symbol);
        // Holdings and trend load in parallel.
        await Task.WhenAll(LoadHoldingAsync(), ShowTrendAsync(symbol));
    }

    /// <summary>Trend caveat for the copy-buy (mirrors the bot's own guard).</summary>
    private async Task ShowTrendAsync(string symbol)
    {
        var risk = _host?.Config.Risk ?? new RiskConfig();
        var trend = await Trend.GetAsync(symbol, MarketData.IsCrypto(symbol));
        // The trend is discarded if the symbol changed while it loaded.
        if (symbol != _symbol) return;
        if (trend == null)
        {
            TrendBox.IsVisible = false;
            return;
        }
        // Reject returns a reason string when the bot's risk rules would skip the buy, and null
        // when the trend passes.
        var reject = Trend.Reject(trend, risk);
        TrendBox.Background = reject == null ? GreenBg : AmberBg;
        TrendText.Foreground = reject == null ? Green : Amber;
        TrendText.Text = $"{(reject == null ? "✓ Trend OK for a copy-buy" : "⚠ Bot would skip: " + reject)}\n"
                         + $"{trend.VsSma50Pct:+0.0;-0.0}% vs 50-day avg · {trend.Change10dPct:+0.0;-0.0}% over 10 days";
        TrendBox.IsVisible = true;
    }

    /// <summary>Who holds this ticker, from the local smart-money index.</summary>
    private void ShowWhoIsBuying(string symbol)
    {
        // Crypto symbols are not looked up in the index; a pointer to the Smart money tab is shown
        // instead.
        if (MarketData.IsCrypto(symbol))
        {
            WhoList.ItemsSource = null;
            WhoSummary.Text = "For crypto, see the ETH/BTC whales and Crypto firms sections on the Smart money tab.";
            return;
        }
        try
        {
            // Falls back to the cache folder under the user data directory when no host is
            // attached.
            var cacheDir = _host?.CacheDir ?? Path.Combine(BotHost.UserDataDir, "cache");
            var (rows, summary) = SmartMoneyIndex.ForTicker(symbol, cacheDir);
            // Shows at most 60 holders.
            WhoList.ItemsSource = rows.Take(60).ToList();
            WhoSummary.Text = symbol + ": " + summary;
        }
        catch (Exception ex)
        {
            // Any read failure is reported in the summary text instead of being thrown from the
            // symbol load.
            WhoSummary.Text = "Couldn't read local data: " + ex.Message;
        }
    }

    private void RightPanel_Changed(object? sender, RoutedEventArgs e)
    {
        if (sender is not RadioButton { IsChecked: true }) return;
        if (WhoPanel == null) return; // fired during InitializeComponent
        // Exactly one of the four panels is visible, matching the checked tab.
        WhoPanel.IsVisible = sender == WhoTab;
        MoversList.IsVisible = sender == MoversTab;
        AlertsPanel.IsVisible = sender == AlertsTab;
        OrdersPanel.IsVisible = sender == OrdersTab;
        // Alerts and orders are refreshed each time their tab is shown.
        if (AlertsPanel.IsVisible) ShowAlerts();
        if (OrdersPanel.IsVisible) _ = ShowOrdersAsync();
    }
}
