/*
 * Builds three valuation panels for the current `_symbol`: a peer-comparison table, a
 * discounted-cash-flow (DCF) model with a sensitivity grid, and reload buttons for the correlation
 * and portfolio panels. `LoadRvAsync` fetches company data for the symbol and its peers, colors
 * each metric against the peer median, and lets a row click switch `_symbol` and reload the
 * visible panel. `LoadDcfAsync` stores the company in `_dcfComp` and seeds the inputs through
 * `DcfReset_Click`. Every input change then reruns `RunDcf`, except while `_dcfLoading` is set.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace TalnoVio.Desktop;

public partial class ProToolsView : UserControl
{
    // ---------- RV · Peer comps ----------

    async Task LoadRvAsync()
    {
        RvTitle.Text = _symbol + " vs peers";
        // Splits on commas, spaces and semicolons and uppercases each part, so "msft, goog;amzn"
        // becomes MSFT, GOOG, AMZN.
        var peers = (PeersBox.Text ?? "").Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries)
                                  .Select(s => s.Trim().ToUpperInvariant()).Where(s => s.Length > 0).ToList();
        if (peers.Count == 0)
        {
            // Suggested peers are capped at seven and shown only as the watermark, so the box
            // stays empty and later loads fetch suggestions again.
            peers = (await ResearchData.PeersAsync(_symbol)).Take(7).ToList();
            PeersBox.Watermark = string.Join(", ", peers);
        }

        // Fetch every company concurrently.
        ResearchData.Comp?[] all = await Task.WhenAll(new[] { _symbol }.Concat(peers).Distinct().ToList().Select(async s =>
        {
            // A company that fails with one of these exceptions becomes null, so one bad ticker
            // does not fail the whole Task.WhenAll; other exception types still propagate.
            try { return await ResearchData.CompAsync(s); }
            catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException
                                            or System.Text.Json.JsonException or System.Collections.Generic.KeyNotFoundException or IndexOutOfRangeException)
            { return null; }
        }));
        var comps = all.Where(c => c != null).Select(c => c!).ToList();
        if (comps.Count == 0) throw new InvalidOperationException("No data for " + _symbol + ".");

        // Each row is a label, a value selector, a direction (true means lower is better, false
        // means higher is better, null means never colored) and a formatter for display.
        var rows = new[]
        {
            ("Price",      (Func<ResearchData.Comp,double?>)(c => c.Price),        (bool?)null, (Func<double?,string>)(v => v is { } d ? LineChart.FormatValue(d) : "—")),
            ("Mkt cap",    (c => c.MarketCap),    null, ResearchData.Big),
            ("P/E",        (c => c.TrailingPe),   true, X),
            ("Fwd P/E",    (c => c.ForwardPe),    true, X),
            ("PEG",        (c => c.Peg),          true, X),
            ("P/B",        (c => c.PriceToBook),  true, X),
            ("EV/EBITDA",  (c => c.EvEbitda),     true, X),
            ("Rev growth", (c => c.RevenueGrowth),(bool?)false, Pct),
            ("EPS growth", (c => c.EarningsGrowth),false, Pct),
            ("Gross m.",   (c => c.GrossMargin),  false, Pct),
            ("Op. margin", (c => c.OperatingMargin),false, Pct),
            ("Net margin", (c => c.ProfitMargin), false, Pct),
            ("ROE",        (c => c.Roe),          false, Pct),
            ("Debt/Eq",    (c => c.DebtToEquity), true, v => v is { } d ? $"{d / 100:0.00}" : "—"),
            ("Div yield",  (c => c.DividendYield),(bool?)null, Pct),
            ("Beta",       (c => c.Beta),         (bool?)null, v => v is { } d ? $"{d:0.00}" : "—"),
            ("1Y chg",     (c => c.Change52w),    false, Pct),
        };
        // One median per metric, taken across every loaded company including the selected one.
        var medians = rows.Select(r => ColumnStats.Median(comps.Select(r.Item2))).ToArray();
        var cells = new List<(string text, IBrush color, IBrush? bg)[]>();
        foreach (var c in comps)
        {
            bool sel = c.Symbol == _symbol;
            var rowCells = new List<(string, IBrush, IBrush?)> { (c.Symbol ?? "", sel ? Amber : Text, sel ? SelBg : null) };
            for (int j = 0; j < rows.Length; j++)
            {
                var (_, f, direction, fmt) = rows[j];
                var v = f(c); IBrush color = Text;
                // Coloring is skipped when the value or median is missing or the median is zero.
                // For lower-is-better metrics only positive values are colored, so a P/E of 15
                // against a median of 20 is green, while a negative P/E stays uncolored rather
                // than looking cheap.
                if (direction is { } lowerIsBetter && v is { } d && medians[j] is { } m && m != 0 && (!lowerIsBetter || d > 0))
                    color = (lowerIsBetter ? d < m : d > m) ? Green : Red;
                rowCells.Add((fmt(v), color, sel ? SelBg : null));
            }
            cells.Add(rowCells.ToArray());
        }
        // The median row is appended after all company rows, so its index equals comps.Count and
        // the click handler ignores it.
        var medRow = new List<(string, IBrush, IBrush?)> { ("Peer median", Muted, HeadBg) };
        for (int j = 0; j < rows.Length; j++) medRow.Add((rows[j].Item4(medians[j]), Muted, HeadBg));
        cells.Add(medRow.ToArray());

        Table(RvGrid, new[] { "Ticker" }.Concat(rows.Select(r => r.Item1)).ToList(), cells, 110, 88, row =>
        {
            if (row < 0 || row >= comps.Count) return;
            _symbol = comps[row].Symbol ?? _symbol;
            // Clearing `_loaded` marks every panel stale, so each one reloads for the new ticker
            // when shown.
            _loaded.Clear();
            _ = LoadVisibleAsync(false);   // reload whichever panel is showing for the new ticker
        });
        var t = comps.FirstOrDefault(c => c.Symbol == _symbol);
        // The peer count assumes the selected symbol is among the comps; if its fetch failed, `t`
        // is null and the status is blank.
        StatusText.Text = t == null ? "" : $"{t.Name} · {comps.Count - 1} peers · click a row to chart it · source: Yahoo Finance";
    }

    // ---------- DCF ----------

    void UpdateDcfLabels()
    {
        GrowthLabel.Text = $"GROWTH, YEARS 1–5: {GrowthSlider.Value:0}% A YEAR";
        DiscountLabel.Text = $"DISCOUNT RATE: {DiscountSlider.Value:0.0}%";
        ToolTip.SetTip(DiscountLabel, "Your required yearly return. Higher = more cautious = lower fair value.");
        TerminalLabel.Text = $"GROWTH FOREVER AFTER YEAR 10: {TerminalSlider.Value:0.0}%";
    }

    async Task LoadDcfAsync()
    {
        _dcfComp = await ResearchData.CompAsync(_symbol);
        DcfReset_Click(null, new Avalonia.Interactivity.RoutedEventArgs());
    }

    void DcfReset_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var c = _dcfComp;
        if (c == null) return;
        // While set, value changes on the box and sliders do not each rerun the model; it runs
        // once at the end.
        _dcfLoading = true;
        // Dollars are divided by 1e9, so 12,345,000,000 shows as 12.35.
        FcfBox.Value = (decimal)Math.Round((c.FreeCashFlow ?? 0) / 1e9, 2);   // NumericUpDown works in $bn
        // Falls back from revenue growth to earnings growth, then to 8%.
        double growth = c.RevenueGrowth ?? c.EarningsGrowth ?? 0.08;
        // Takes 80% of that growth, clamped to −5..40; revenue growth of 0.25 gives 20.
        GrowthSlider.Value = Math.Round(Math.Clamp(growth * 100 * 0.8, -5, 40));
        // A beta of 1.2 gives 8 + 1.8 = 9.8%, clamped to 7..14; a missing beta counts as 1, giving
        // 9.5%.
        DiscountSlider.Value = Math.Round(Math.Clamp(8 + (c.Beta ?? 1) * 1.5, 7, 14), 1);
        TerminalSlider.Value = 2.5;
        _dcfLoading = false;
        DcfInputsNote.Text = $"Company numbers: free cash flow {ResearchData.Big(c.FreeCashFlow)}, revenue growth {Pct(c.RevenueGrowth)}, " +
                             $"cash {ResearchData.Big(c.Cash)}, debt {ResearchData.Big(c.Debt)}, {(c.Shares ?? 0) / 1e9:0.00}B shares. Discount rate starts at 8% + 1.5 × beta.";
        RunDcf();
    }

    void Dcf_Changed(object? sender, NumericUpDownValueChangedEventArgs e) { if (!_dcfLoading) RunDcf(); }
    void DcfSlider_Changed(object? sender, Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        // Slider change events can arrive before the named controls are assigned; this returns
        // until then.
        if (GrowthLabel == null) return;
        UpdateDcfLabels();
        if (!_dcfLoading) RunDcf();
    }

    void RunDcf()
    {
        var c = _dcfComp;
        if (c == null) return;
        // Converts the box's billions back to dollars for the model.
        double fcf = (double)(FcfBox.Value ?? 0) * 1e9;
        double price = c.Price ?? 0;
        DcfTitle.Text = c.Symbol + " · " + c.Name;
        DcfPrice.Text = LineChart.FormatValue(price);
        // The model needs positive free cash flow and a positive share count; otherwise every
        // output is cleared.
        if (fcf <= 0 || (c.Shares ?? 0) <= 0)
        {
            DcfValue.Text = "n/a";
            DcfVerdict.Text = "Negative or missing free cash flow: a DCF doesn't work here. Try RV · Peer comps instead.";
            DcfVerdict.Foreground = Amber;
            DcfGrid.Children.Clear(); DcfYears.Children.Clear();
            DcfDetail.Text = "";
            return;
        }
        var r = ProData.Dcf(new ProData.DcfInputs(fcf, c.Shares ?? 0, c.Cash ?? 0, c.Debt ?? 0,
                            GrowthSlider.Value / 100, DiscountSlider.Value / 100, TerminalSlider.Value / 100));
        // A fair value of 120 against a price of 100 gives 20% upside; a missing price gives 0,
        // which shows as green.
        double upside = price > 0 ? (r.PerShare / price - 1) * 100 : 0;
        DcfValue.Text = LineChart.FormatValue(r.PerShare);
        DcfValue.Foreground = upside >= 0 ? Green : Red;
        DcfVerdict.Text = upside >= 0 ? $"▲ {upside:0}% upside (looks undervalued)" : $"▼ {-upside:0}% above fair value (looks expensive)";
        DcfVerdict.Foreground = upside >= 0 ? Green : Red;
        DcfDetail.Text = $"Enterprise value {ResearchData.Big(r.EnterpriseValue)} → equity value {ResearchData.Big(r.EquityValue)}. " +
            $"{r.TerminalShare:P0} of the value comes from after year 10, so the long-term assumptions matter most. " +
            $"To justify today's price you'd need about {ImpliedGrowth(fcf, c, price):0}% growth a year for 5 years.";

        // Discount rates are the slider ±1 and ±2 points, clamped to 3..25. The current rate
        // itself is dropped, so 9.8 yields 7.8, 8.8, 10.8 and 11.8; clamping can make neighbours
        // collapse onto the same rate.
        var discounts = new[] { -2, -1, 0, 1, 2 }.Select(d => Math.Clamp(DiscountSlider.Value + d, 3, 25)).Where(d => d != DiscountSlider.Value).ToList();
        // Growth columns include the current growth and are not clamped.
        var growths = new[] { -10, -5, 0, 5, 10 }.Select(g => GrowthSlider.Value + g).ToList();
        var sens = discounts.Select(d => new[] { ($"{d:0.#}%", Text, (IBrush?)null) }
            .Concat(growths.Select(g =>
            {
                // Shares is known to be positive here because of the check above.
                double v = ProData.Dcf(new ProData.DcfInputs(fcf, c.Shares!.Value, c.Cash ?? 0, c.Debt ?? 0,
                    g / 100, d / 100, TerminalSlider.Value / 100)).PerShare;
                // A cell is green only when that scenario's value is above the current price.
                return (LineChart.FormatValue(v), v > price ? Green : Red, (IBrush?)null);
            })).ToArray()).ToList();
        Table(DcfGrid, new[] { "Disc. \\ growth" }.Concat(growths.Select(g => $"{g:0}%")).ToList(), sens, 110, 92);

        var years = r.Years.Select(y => new[] { ($"Year {y.Year}", Text, (IBrush?)null), (ResearchData.Big(y.Fcf), Text, (IBrush?)null), (ResearchData.Big(y.PV), Muted, (IBrush?)null) }).ToList();
        Table(DcfYears, new[] { "", "Free cash flow", "Worth today" }, years, 90, 120);
        StatusText.Text = "DCF · assumptions are yours to change; nothing here is advice";
    }

    // The growth rate that makes the model land exactly on today's price (bisection).
    double ImpliedGrowth(double fcf, ResearchData.Comp c, double price)
    {
        // Searches growth between −30% and 120%. Each step keeps the half whose per-share value
        // brackets the price, which assumes value rises with growth.
        double lo = -30, hi = 120;
        // After 40 halvings the 150-point range is far below the 0% shown. A price outside the
        // range converges to the nearer bound.
        for (int i = 0; i < 40; i++)
        {
            double mid = (lo + hi) / 2;
            double v = ProData.Dcf(new ProData.DcfInputs(fcf, c.Shares ?? 0, c.Cash ?? 0, c.Debt ?? 0,
                                   mid / 100, DiscountSlider.Value / 100, TerminalSlider.Value / 100)).PerShare;
            // A value still below the price means more growth is needed, so the lower bound moves
            // up.
            if (v < price) lo = mid; else hi = mid;
        }
        return (lo + hi) / 2;
    }

    // ---------- Correlation ----------

    async void Corr_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { _loaded.Remove("corr"); await LoadVisibleAsync(true); }

    // ---------- Portfolio ----------

    async void Port_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { _loaded.Remove("port"); await LoadVisibleAsync(true); }
}
