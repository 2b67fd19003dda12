/*
 * Fills the terminal's overview board, sector heat map, mood gauges, calendar preview, movers
 * lists, screens and daily brief. It fetches quotes and screener results through TerminalData,
 * maps them to row records and binds them to list controls. Row and tile clicks are passed to the
 * OpenSymbol callback. The loaders share StatusText for progress and results, share the economic
 * calendar loaded once via LoadEconAsync, and share the cache folder (the host's, else one under
 * the user data directory). The screen and desk radio bars are built on first use, and their
 * handlers either reload a screen or re-filter the news.
 */
namespace TalnoVio.Desktop;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using TalnoVio.Sources;

/// <summary>
/// The macro terminal: world markets board, sectors, VIX and crypto fear gauges, macro event
/// calendar, movers, screens, the daily brief and the story wire.
/// </summary>
public partial class TerminalView : UserControl
{
    /// <summary>
    /// Fetches every board and sector quote first, then binds the board, heat map, gauges and
    /// calendar preview from that one snapshot, so all panels show the same quotes.
    /// </summary>
    private async Task LoadOverviewAsync()
    {
        // Stops overlapping refreshes: a call made while a load is still awaiting returns at once.
        // The finally block clears the flag, so a failed load does not block later refreshes.
        if (_loading) return;
        _loading = true;
        try
        {
            // Only the first load shows the loading text; a timed refresh keeps the previous
            // "Updated" line until it finishes.
            if (!_overviewLoaded) StatusText.Text = "Loading world markets…";
            // Symbols are deduplicated, so a ticker that is both on the board and in the sectors
            // list is fetched once.
            var all = TerminalData.Groups.SelectMany(g => g.Items.Select(i => i.Symbol)).Concat(TerminalData.Sectors.Select(s => s.Symbol)).Distinct().ToList();
            // Allows at most eight quote requests in flight at the same time.
            using var gate = new SemaphoreSlim(8);
            var quotes = new Dictionary<string, TerminalData.LiteQuote>();
            // The lock serializes writes to the plain Dictionary. A null quote is still stored
            // under its symbol and handled as missing below.
            await Task.WhenAll(all.Select(async s => { await gate.WaitAsync(); try { var q = await TerminalData.QuoteAsync(s); lock (quotes) quotes[s] = q; } finally { gate.Release(); } }));

            Groups.ItemsSource = TerminalData.Groups.Select(g => new BoardGroup(g.Title, g.Items.Select(i =>
            {
                // A missing or null quote yields a placeholder row with dashes and muted colours
                // instead of dropping the instrument.
                if (!quotes.TryGetValue(i.Symbol, out var q) || q == null) return new BoardQuoteRow(i.Symbol, i.Name, "—", "—", Palette.Muted, Palette.MutedBg);
                var move = ChangeColors(q.ChangePct);
                // The format gives explicit signs: 1.234 becomes "+1.23%", -0.5 becomes "-0.50%"
                // and zero becomes "0.00%". A sparkline is passed only when there are at least two
                // points.
                return new BoardQuoteRow(i.Symbol, i.Name, TerminalData.FormatPrice(i.Symbol, q.Price), $"{q.ChangePct:+0.00;-0.00;0.00}%",
                    move.fg, move.bg, q.Points.Count >= 2 ? q.Points : null, q.PrevClose);
            }).ToList())).ToList();

            // Sector heat map: green/red by change, intensity by magnitude (2% = full brightness)
            SectorGrid.ItemsSource = TerminalData.Sectors.Select(s =>
            {
                // A sector with no quote counts as 0%, so it gets the dimmest green tile.
                var pct = quotes.GetValueOrDefault(s.Symbol)?.ChangePct ?? 0;
                // Brightness scales with the size of the move and is capped at 2%. For example,
                // -1% gives t = 0.5 and the colour (135,35,40), while any move of 2% or more gives
                // full green (20,170,60) or full red (200,40,45).
                double t = Math.Min(1, Math.Abs(pct) / 2);
                var bg = pct >= 0 ? Color.FromRgb((byte)(20 + 0 * t), (byte)(60 + 110 * t), (byte)(40 + 20 * t))
                                   : Color.FromRgb((byte)(70 + 130 * t), (byte)(30 + 10 * t), (byte)(35 + 10 * t));
                return new SectorTile(s.Symbol, s.Name, $"{pct:+0.00;-0.00;0.00}%", new SolidColorBrush(bg, 1));
            }).ToList();

            // Mood gauges: VIX level + label, crypto fear & greed index 0-100.
            var vix = quotes.GetValueOrDefault("^VIX")?.Price ?? 0;
            // A price of zero or less means no VIX quote. For example, 17.3 shows "17.3 · Normal"
            // in green, because the colour bands are green below 20, amber below 30 and red from
            // 30 up.
            VixMood.Text = vix <= 0 ? "—" : $"{vix:0.0} · " + (vix < 15 ? "Calm" : vix < 20 ? "Normal" : vix < 30 ? "Nervous" : "Fearful");
            VixMood.Foreground = vix <= 0 ? Palette.Muted : vix < 20 ? Palette.Green : vix < 30 ? Palette.Amber : Palette.Red;
            // This is awaited after the board is bound, so the quotes are already visible while
            // the fear and greed score loads.
            var crypto = await TerminalData.CryptoFearGreedAsync();
            CryptoMood.Text = crypto.HasValue ? $"{crypto.Value.Score} · {crypto.Value.Label}" : "—";
            // A score of 55 or more is green, 45 or less is red, and 46 to 54 is amber.
            CryptoMood.Foreground = crypto.HasValue ? (crypto.Value.Score >= 55 ? Palette.Green : crypto.Value.Score <= 45 ? Palette.Red : Palette.Amber) : Palette.Muted;
            MoodNote.Text = "VIX under 15 = calm, over 30 = fear. Crypto index runs 0 (extreme fear) to 100 (extreme greed).";

            // macro calendar (loaded once per session)
            if (!_econLoaded) await LoadEconAsync(false);
            // Keeps events from one hour ago onward, so a release that has just happened stays
            // listed. It takes the first five in _econ's order, since this query does not sort.
            NextEvents.ItemsSource = _econ.Where(e => e.Time >= DateTime.Now.AddHours(-1) && e.Impact == "HIGH" && e.Country == "USD").Take(5).ToList();

            // Set only after everything succeeds; after an exception, the next attempt shows the
            // loading text again.
            _overviewLoaded = true;
            StatusText.Text = $"Updated {DateTime.Now:HH:mm:ss} · refreshes every minute · click any row to open its chart";
        }
        finally { _loading = false; }
    }

    /// <summary>
    /// Clearing the selection lets the same row be clicked again. The SelectionChanged event that
    /// this raises has a null item and fails the type check.
    /// </summary>
    private async void Quote_Selected(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is ListBox lb && lb.SelectedItem is BoardQuoteRow item)
        {
            lb.SelectedItem = null;
            if (OpenSymbol != null) await OpenSymbol(item.Symbol);
        }
    }

    private async void Sector_Click(object? sender, RoutedEventArgs e)
    {
        // Each sector tile's Button carries its symbol in Tag.
        if (sender is Button { Tag: string symbol } && OpenSymbol != null) await OpenSymbol(symbol);
    }

    /// <summary>
    /// Runs three screeners at once with 25 rows each. Each list fails on its own and counts an
    /// error, and a failed list keeps its previous items.
    /// </summary>
    private async Task LoadMoversAsync()
    {
        StatusText.Text = "Scanning the market…";
        var cache = _host?.CacheDir ?? System.IO.Path.Combine(BotHost.UserDataDir, "cache");
        int errors = 0;
        async Task Run(ListBox box, string scrId)
        {
            try
            {
                box.ItemsSource = (await TerminalData.MoversAsync(scrId, 25)).Select(m =>
                {
                    // Looks up insider and Congress trades for the ticker in the local cache to
                    // set the badge and tooltip.
                    var smart = SmartMoneyIndex.ForTicker(m.Symbol, cache).rows;
                    return new MoverRow(m.Symbol, m.Name, LineChart.FormatValue(m.Price), $"{m.ChangePct:+0.00;-0.00}%", m.ChangePct >= 0 ? Palette.Green : Palette.Red,
                        "", m.RelVolume > 0 ? $"{m.RelVolume:0.0}x" : "—", m.RelVolume >= 3 ? Palette.Amber : Palette.Muted,
                        smart.Count > 0, smart.Count == 0 ? "" : $"{smart.Count} trades by insiders or Congress");
                }).ToList();
            }
            catch { errors++; }
        }
        // Reports failure only when all three screeners fail; a partial failure still shows the
        // "Updated" line.
        await Task.WhenAll(Run(GainersList, "day_gainers"), Run(LosersList, "day_losers"), Run(ActiveList, "most_actives"));
        StatusText.Text = errors == 3 ? "Couldn't load movers (Yahoo screener unavailable)." : $"Updated {DateTime.Now:HH:mm} · source: Yahoo Finance screeners";
    }

    private async void Mover_Selected(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is ListBox lb && (lb.SelectedItem is MoverRow || lb.SelectedItem is ScreenRow))
        {
            // The cast is safe because the condition above has already ruled out every type except
            // these two.
            var symbol = (lb.SelectedItem as MoverRow)?.Symbol ?? ((ScreenRow)lb.SelectedItem!).Symbol;
            lb.SelectedItem = null;
            if (OpenSymbol != null) await OpenSymbol(symbol);
        }
    }

    // One-click idea generators: the serious chartist's watchlists. Results come with
    // U.S. equity columns, so the cross-reference badge works the same.
    private void BuildScreenPresets()
    { if (ScreenPresets.Children.Count > 0) return; foreach (var (key, label, _) in Screens) { var rb = new RadioButton { Content = label, GroupName = "screens", FontSize = 13, IsChecked = key == _screen, HorizontalAlignment = HorizontalAlignment.Stretch }; rb.Classes.Add("range"); rb.IsCheckedChanged += async (_, __) => { if (rb.IsChecked == true) { _screen = key; await LoadScreenAsync(); } }; ScreenPresets.Children.Add(rb); } }
    private async Task LoadScreenAsync()
    {
        // Builds the preset radio buttons on the first call. Checking a preset sets _screen and
        // calls this method again.
        BuildScreenPresets();
        var screen = _screen;
        // First throws if _screen matches no entry in Screens.
        var info = Screens.First(s => s.Key == screen);
        ScreenBlurb.Text = info.Blurb + "  🔥 = insiders or Congress have also traded it. Click a row for its chart.";
        StatusText.Text = "Running " + info.Label + "…";
        var cache = _host?.CacheDir ?? System.IO.Path.Combine(BotHost.UserDataDir, "cache");
        try
        {
            var rows = await TerminalData.MoversAsync(screen, 100);
            if (screen != _screen) return;
            var green = new SolidColorBrush(Color.Parse("#22C55E")); var red = new SolidColorBrush(Color.Parse("#F85149")); var amber = new SolidColorBrush(Color.Parse("#F5B83D")); var muted = new SolidColorBrush(Color.Parse("#7D8590"));
            ScreenList.ItemsSource = rows.Select(m =>
            {
                // cross-reference: insiders / Congress trading the same ticker
                var smart = m.Symbol.EndsWith("-USD") ? new System.Collections.Generic.List<WhoRow>() : SmartMoneyIndex.ForTicker(m.Symbol, cache).rows;
                // Counts trades marked "BUY"; every other trade is reported as "other".
                var smartBuys = smart.Count(r => r.What == "BUY");
                // Prefers trailing P/E and falls back to forward P/E, which is marked "fwd". If
                // neither is positive, it shows a dash.
                var pe = m.TrailingPe > 0 ? m.TrailingPe : m.ForwardPe;
                return new ScreenRow(m.Symbol, m.Name, LineChart.FormatValue(m.Price), $"{m.ChangePct:+0.00;-0.00}%",
                m.ChangePct >= 0 ? green : red, m.MarketCap > 0 ? ResearchData.Big(m.MarketCap) : "—", pe > 0 ? $"{pe:0.0}" + (m.TrailingPe > 0 ? "" : " fwd") : "—",
                m.YearChangePct != 0 ? $"{m.YearChangePct:+0;-0}%" : "—", m.YearChangePct >= 0 ? green : red,
                m.RelVolume > 0 ? $"{m.RelVolume:0.0}x" : "—", m.RelVolume >= 3 ? amber : muted,
                smart.Count > 0, smart.Count == 0 ? "" : $"{smartBuys} buys / {smart.Count - smartBuys} other trades by insiders or Congress");
            }).ToList();
            // Shows the number of rows returned, which is at most the 100 requested.
            StatusText.Text = $"{info.Label}: {rows.Count} results · source: Yahoo Finance screeners";
        }
        catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or KeyNotFoundException or IndexOutOfRangeException) { StatusText.Text = "Couldn't run that screen."; }
    }

    private async Task LoadBriefAsync()
    {
        StatusText.Text = "Building today's brief…";
        // Invalidates the index before reading. Per the status text below, the arguments ask for
        // seven days of Congress trades and two days of insider buys.
        var cache = _host?.CacheDir ?? System.IO.Path.Combine(BotHost.UserDataDir, "cache"); SmartMoneyIndex.Invalidate();
        var (congress, insiders) = SmartMoneyIndex.Recent(cache, 7, 2);
        BriefInsiders.ItemsSource = insiders.Take(25).Select(i => new BriefRow(i.Ticker, $"{i.Owner} ({i.Role}) · {i.Company}", "$" + LineChart.CompactNumber((double)i.Bought), Palette.Green, i.Ticker)).ToList();
        BriefInsidersEmpty.IsVisible = insiders.Count == 0;
        // A StateDst of four or more characters is labelled "Rep.", a shorter one "Sen.".
        BriefCongress.ItemsSource = congress.Take(30).Select(t => { var tk = t.Ticker; return new BriefRow(tk, $"{(t.StateDst.Length >= 4 ? "Rep." : "Sen.")} {t.Member} {t.TxType.ToLowerInvariant()} · traded {t.TradeDate:MMM d}", t.AmountText, t.TxType == "Buy" ? Palette.Green : Palette.Red, t.Ticker); }).ToList();
        BriefCongressEmpty.IsVisible = congress.Count == 0;

        // catalysts: upcoming US high-impact releases + the next session's earnings
        if (!_econLoaded) await LoadEconAsync(false);
        // Keeps high-impact USD releases dated today or later and no later than midnight two days
        // ahead, with a maximum of eight.
        var catalysts = _econ.Where(e => e.Country == "USD" && e.Impact == "HIGH" && e.Time.Date >= DateTime.Today && e.Time <= DateTime.Today.AddDays(2)).Take(8)
            .Select(e => new BriefRow("ECON", $"{e.Day} {e.When} · {e.Title}", e.Forecast.Length > 0 ? "fcst " + e.Forecast : "", Palette.Muted)).ToList();
        // If the earnings fetch fails, the error is ignored and the economic catalysts are still
        // shown.
        try
        {
            // From 17:00 on, it looks ahead to the next session. For example, Friday 18:00 checks
            // Saturday and moves on to Monday; Saturday at noon also gives Monday.
            var day = DateTime.Now.Hour >= 17 ? NextWeekday(DateTime.Today.AddDays(1)) : NextWeekday(DateTime.Today);
            var earnings = await TerminalData.EarningsAsync(day);
            // The label says "today" when the earnings day is today, otherwise the weekday
            // abbreviation, such as "Mon".
            catalysts.AddRange(earnings.Take(10).Select(r => new BriefRow(r.Symbol, $"Earnings {(day == DateTime.Today ? "today" : day.ToString("ddd"))} {r.When.ToLowerInvariant()} · {r.Name}", "EPS " + r.EpsForecast, Palette.Muted, r.Symbol)));
        }
        catch { }
        BriefCatalysts.ItemsSource = catalysts;

        // what moved: the sectors plus bitcoin, ether, gold and oil
        var movers = TerminalData.Sectors.ToList(); movers.Add(("BTC-USD", "Bitcoin")); movers.Add(("ETH-USD", "Ethereum")); movers.Add(("GC=F", "Gold")); movers.Add(("CL=F", "Oil"));
        var moves = new List<(string sym, string name, double pct)>();
        // Instruments whose quote comes back null are left out of the ranking.
        await Task.WhenAll(movers.Select(async s => { var q = await TerminalData.QuoteAsync(s.Symbol); if (q != null) lock (moves) moves.Add((s.Symbol, s.Name, q.ChangePct)); }));
        var ranked = moves.OrderByDescending(m => m.pct).ToList();
        // Takes the top four as leading. It takes the bottom four in reverse order, so the worst
        // comes first, and keeps only those that are actually down as lagging.
        BriefMovers.ItemsSource = ranked.Take(4).Select(m => new { m, tag = "leading" }).Concat(ranked.TakeLast(4).Reverse().Where(m => m.pct < 0).Select(m => new { m, tag = "lagging" }))
            .Select(x => new BriefRow(x.m.sym.Replace("-USD", ""), x.m.name + " · " + x.tag, $"{x.m.pct:+0.00;-0.00}%", x.m.pct >= 0 ? Palette.Green : Palette.Red, x.m.sym)).ToList();

        StatusText.Text = $"Brief for {DateTime.Now:dddd, MMM d} · {insiders.Count} insider buys (2 days) · {congress.Count} Congress trades filed (7 days) · click anything to chart it";
    }
    /// <summary>
    /// Moves a weekend date forward to Monday and returns a weekday unchanged.
    /// </summary>
    private static DateTime NextWeekday(DateTime d) { while (d.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) d = d.AddDays(1); return d; }
    private async void BriefRow_Selected(object? sender, SelectionChangedEventArgs e)
    {
        // Rows with an empty or null Symbol, such as calendar entries, do not open a chart and
        // stay selected.
        if (sender is ListBox lb && lb.SelectedItem is BriefRow row && row.Symbol is { Length: > 0 } sym) { lb.SelectedItem = null; if (OpenSymbol != null) await OpenSymbol(sym); }
    }

    // Desk filter for the story wire: "All", the curated desks and the user's watchlist.
    private void BuildDeskBar()
    {
        // Builds the desk bar only once; later calls return because the children already exist.
        if (DeskBar.Children.Count > 0) return;
        // The order is "All", then the TerminalData desks, then "Watchlist".
        foreach (var desk in new[] { "All" }.Concat(TerminalData.Desks).Append("Watchlist"))
        {
            var rb = new RadioButton { Content = desk, GroupName = "desk", FontSize = 12, IsChecked = desk == _desk };
            rb.Classes.Add("range");
            // Changing desk only re-filters the stories already loaded, through ApplyNews.
            rb.IsCheckedChanged += (s, _) => { if (s is RadioButton r && r.IsChecked == true) { _desk = desk; ApplyNews(); } };
            DeskBar.Children.Add(rb);
        }
    }

    /// <summary>
    /// Every text change in the search box re-filters the stories at once.
    /// </summary>
    private void NewsSearch_Changed(object? sender, TextChangedEventArgs e) => ApplyNews();
}
