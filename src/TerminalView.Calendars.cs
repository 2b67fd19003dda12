/*
 * Formats bond-yield moves and curve spreads and fills the news, economic-calendar and earnings
 * lists. LoadEconAsync fetches events into _econ and then calls ApplyEcon, which filters them by
 * two checkboxes; those checkboxes also rerun ApplyEcon. BuildEarnDays sets _earnDay and makes one
 * radio button per weekday, and checking a button reloads earnings for that day. Each selection
 * handler acts on the chosen row and then clears the selection so the same row can be chosen
 * again.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace TalnoVio.Desktop;

public partial class TerminalView : UserControl
{
    /// <summary>
    /// Static brushes shared by every view; YearBrush also serves as the neutral color in
    /// MoveBrush.
    /// </summary>
    private static readonly IBrush NowBrush = new SolidColorBrush(Color.Parse("#58A6FF"));
    private static readonly IBrush MonthBrush = new SolidColorBrush(Color.Parse("#F5B83D"));
    private static readonly IBrush YearBrush = new SolidColorBrush(Color.Parse("#7D8590"));
    private static readonly IBrush UpBrush = new SolidColorBrush(Color.Parse("#22C55E"));
    private static readonly IBrush DownBrush = new SolidColorBrush(Color.Parse("#F85149"));
    private static readonly IBrush GridBrush = new SolidColorBrush(Color.Parse("#1C2430"));

    // (screener query, name, plain-English blurb)
    private static readonly (string Key, string Label, string Blurb)[] Screens =
    {
        ("undervalued_growth_stocks", "Undervalued growth", "Earnings growing 25%+ a year with a low P/E and PEG under 1 - growth at a cheap price."),
        ("growth_technology_stocks", "Fast-growing tech", "Tech companies with revenue and earnings growth of 25%+."),
        ("undervalued_large_caps", "Cheap large caps", "Big companies trading at low P/E and PEG ratios."),
        ("aggressive_small_caps", "Aggressive small caps", "Small companies with earnings growth of 25%+. Higher risk, higher upside."),
        ("small_cap_gainers", "Small-cap gainers", "Small caps up the most today."),
        ("most_shorted_stocks", "Most shorted", "Highest short interest. Good news can trigger a short squeeze."),
        ("fifty_two_wk_gainers", "52-week highs", "Stocks breaking out to new 1-year highs (momentum)."),
        ("fifty_two_wk_losers", "52-week lows", "Stocks at 1-year lows. Bargains or falling knives - check the trend and smart money."),
        ("high_yield_high_return", "High yield", "High dividend yield with strong returns."),
        ("most_watched_tickers", "Most watched", "What everyone else is looking at."),
        ("top_etfs_us", "Top ETFs", "Best-performing US ETFs."),
        ("top_mutual_funds", "Top mutual funds", "Best-performing mutual funds."),
        ("all_cryptocurrencies_us", "Crypto (all)", "Cryptocurrencies by market cap."),
    };

    // curve color legend: now (blue), last month (gold), last year (gray)
    internal static string MoveLabel(double? now, double? then)
    {
        // Both values are needed. The difference is scaled by 100 into basis points: now 4.25 and
        // then 4.10 give 0.15, so the label is "+15bp", and an unchanged value gives "0bp".
        if (now is not double a || then is not double b)
            return "";
        return $"{(a - b) * 100:+0;-0;0}bp";
    }

    internal static IBrush MoveBrush(double? now, double? then)
    {
        // With either value missing there is no direction, so the neutral gray is used.
        if (now is not double a || then is not double b)
            return YearBrush;
        // Equal values also fall through to gray.
        return a > b ? DownBrush : a < b ? UpBrush : YearBrush;  // higher yields = sell-off = red
    }

    internal static string SpreadLabel(double? s)
    {
        if (s is not double a)
            return "—";
        // The format has no zero section, so 0 prints as "+0bp" and counts as normal; -0.35 gives
        // "-35bp (INVERTED ...)".
        return $"{a * 100:+0;-0}bp {(a < 0 ? "(INVERTED - historically a recession warning)" : "(normal)")}";
    }

    private void ApplyNews()
    {
        if (NewsSearch is null)
            return;
        // Text may be null, and trimming makes a blank or whitespace-only search match every
        // headline.
        var q = (NewsSearch.Text ?? "").Trim();
        // "All" lets every desk through, and the title match ignores case. At most 250 rows are
        // kept after filtering, in _news order.
        NewsList.ItemsSource =
            _news.Where(n => _desk == "All" || n.Desk == _desk)
                 .Where(n => q.Length == 0
                             || n.Title.Contains(q, StringComparison.OrdinalIgnoreCase))
                 .Take(250)
                 .ToList();
    }

    private void News_Selected(object? sender, SelectionChangedEventArgs e)
    {
        if (NewsList.SelectedItem is NewsRow n)
            Shell.Open(n.Url);
        // Clearing raises SelectionChanged again with no item, which the type check above ignores,
        // and lets the same headline be opened twice.
        NewsList.SelectedItem = null;
    }

    // ========== ECONOMIC CALENDAR ==========

    private async System.Threading.Tasks.Task LoadEconAsync(bool updateStatus = true)
    {
        if (updateStatus)
            StatusText.Text = "Loading economic calendar…";
        _econ = await TerminalData.EconAsync();
        // The flag is set only after the fetch returns; nothing here catches a failure.
        _econLoaded = true;
        ApplyEcon();
        if (updateStatus)
            StatusText.Text = $"{_econ.Count} events · source: Forex Factory calendar";
    }

    private void EconFilter_Changed(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => ApplyEcon();

    private void ApplyEcon()
    {
        if (EconUsdOnly is null)
            return;
        bool usd = EconUsdOnly.IsChecked == true;
        bool high = EconHighOnly.IsChecked == true;
        // Each unchecked box drops its condition, and when both are checked an event must be USD
        // and HIGH.
        var filtered = _econ.Where(r => (!usd || r.Country == "USD") && (!high || r.Impact == "HIGH")).ToList();
        EconList.ItemsSource = filtered;
        // This picks the first event in list order whose time is no more than two hours in the
        // past, so recent releases stay in view.
        var next = filtered.FirstOrDefault(r => r.Time >= DateTime.Now.AddHours(-2));
        if (next is not null)
            EconList.ScrollIntoView(next);
    }

    // ========== EARNINGS ==========

    private void BuildEarnDays()
    {
        // The next six weekdays, starting today
        var day = DateTime.Today;
        var days = new System.Collections.Generic.List<DateTime>();
        // Weekends are skipped, so on a Saturday the first day is Monday, shown as a date, and on
        // a Sunday it is Monday, labelled "Tomorrow".
        while (days.Count < 6)
        {
            if (day.DayOfWeek != DayOfWeek.Sunday && day.DayOfWeek != DayOfWeek.Saturday)
                days.Add(day);
            day = day.AddDays(1);
        }
        // This matches the IsChecked of the first button, which is set before the handler is
        // attached, so building the buttons triggers no load.
        _earnDay = days[0];
        foreach (var d in days)
        {
            var rb = new RadioButton
            {
                Content = d == DateTime.Today ? "Today" : d == DateTime.Today.AddDays(1) ? "Tomorrow" : d.ToString("ddd MMM d"),
                Tag = d,
                GroupName = "earnday",
                IsChecked = d == days[0],
                FontSize = 12,
            };
            rb.Classes.Add("range");
            // The event fires on both check and uncheck, and only the newly checked button
            // reloads.
            rb.IsCheckedChanged += async (s, _) =>
            {
                if (s is RadioButton r && r.IsChecked == true && r.Tag is DateTime dd)
                {
                    _earnDay = dd;
                    await LoadEarningsAsync();
                }
            };
            EarnDays.Items.Add(rb);
        }
    }

    private async System.Threading.Tasks.Task LoadEarningsAsync()
    {
        // On failure the previous list stays shown and only the status changes.
        StatusText.Text = $"Loading earnings for {_earnDay:ddd MMM d}…";
        try
        {
            var list = await TerminalData.EarningsAsync(_earnDay);
            EarnList.ItemsSource = list;
            // The loaded flag is set only on success.
            _earnLoaded = true;
            StatusText.Text = list.Count == 0 ? "No earnings scheduled that day."
                : $"{list.Count} companies report {_earnDay:dddd MMM d} · source: Nasdaq";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Couldn't load earnings: " + ex.Message;
        }
    }

    private async void Earn_Selected(object? sender, SelectionChangedEventArgs e)
    {
        // Without an OpenSymbol handler nothing opens, but the selection is still cleared.
        if (EarnList.SelectedItem is EarningsRow row && OpenSymbol is not null)
            await OpenSymbol(row.Symbol);
        EarnList.SelectedItem = null;
    }

    // Place a child control onto the fx tile grid
    private void PlaceFx(Control c, int r, int col)
    {
        // The row and column are set before the control is added to the grid.
        Grid.SetRow(c, r);
        Grid.SetColumn(c, col);
        FxGrid.Children.Add(c);
    }
}
