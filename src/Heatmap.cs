/*
 * Draws a market heatmap onto an Avalonia Canvas from quotes grouped by sector. Draw first runs
 * Squarify over each sector's total market cap to split the canvas into sector panels. It then
 * runs Squarify again inside each panel, below a 16-pixel header, to place one Border cell per
 * quote. ColorFor turns each quote's percent change into a fill blended from a dark grey toward
 * green or red. Draw reads the canvas Bounds, so the canvas must already be laid out, and every
 * call rebuilds all of its children.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace TalnoVio.Desktop;

/// <summary>Finviz-style sector market map for the Markets page: squarified treemap of S&amp;P 500
/// names grouped by sector, sized by market cap, coloured by today's change (deep red → dark
/// neutral at 0% → deep green). Hover shows price/change/cap; click zooms into that ticker's
/// chart. Single Canvas with absolutely-positioned Border cells so layout stays plain pixel math.</summary>
public static class Heatmap
{
    /// <summary>
    /// Each entry pairs a sector label with its ticker symbols; readonly fixes only the array
    /// reference, so its elements can still be replaced.
    /// </summary>
    public static readonly (string Group, string[] Tickers)[] Universe =
    [
        ("Technology", ["AAPL","MSFT","NVDA","AVGO","ORCL","CRM","ADBE","AMD","CSCO","ACN","IBM",
                        "INTU","QCOM","TXN","NOW","AMAT","MU","ADI","LRCX","KLAC","PANW","SNPS",
                        "CDNS","INTC","PLTR","ANET","CRWD"]),
        ("Communication", ["GOOGL","META","NFLX","TMUS","DIS","VZ","T","CMCSA"]),
        ("Consumer disc.", ["AMZN","TSLA","HD","MCD","BKNG","LOW","TJX","SBUX","NKE","CMG","ABNB","GM","F"]),
        ("Consumer staples", ["WMT","COST","PG","KO","PEP","PM","MO","MDLZ","CL","TGT"]),
        ("Financials", ["BRK-B","JPM","V","MA","BAC","WFC","GS","MS","AXP","SCHW","BLK","C","SPGI","PGR","CB","COF"]),
        ("Health care", ["LLY","UNH","JNJ","ABBV","MRK","TMO","ABT","ISRG","AMGN","DHR","PFE","GILD","VRTX","BSX","SYK","CVS"]),
        ("Industrials", ["GE","CAT","RTX","UNP","HON","BA","LMT","DE","UPS","ETN","ADP","WM"]),
        ("Energy", ["XOM","CVX","COP","EOG","SLB","OXY","PSX","MPC"]),
        ("Utilities", ["NEE","SO","DUK","CEG"]),
        ("Real estate", ["PLD","AMT","EQIX","WELL"]),
        ("Materials", ["LIN","SHW","APD","FCX","NEM"]),
    ];

    /// <summary>
    /// Example: pct 1.5 gives n 0.5 and t 0.5, so red mixes 42 (neutral) toward 22 (green) to give
    /// 32; pct 0 yields the neutral colour exactly, and pct -6 clamps to full red.
    /// </summary>
    public static Avalonia.Media.IBrush ColorFor(double pct)
    {
        // ±3% saturates to full colour.
        var n = Math.Clamp(pct / 3, -1, 1);
        var neutral = Avalonia.Media.Color.Parse("#2A2F38");
        var accent = n >= 0 ? Avalonia.Media.Color.Parse("#16A34A") : Avalonia.Media.Color.Parse("#DC2626");
        var t = Math.Abs(n);
        // Because t lies in [0,1], the mix stays between a and b, so the byte cast cannot
        // overflow; the fraction is truncated.
        byte Mix(byte a, byte b) => (byte)(a + (b - a) * t);
        return new SolidColorBrush(Avalonia.Media.Color.FromRgb(Mix(neutral.R, accent.R), Mix(neutral.G, accent.G), Mix(neutral.B, accent.B)));
    }

    /// <summary>Squarified treemap layout (Bruls/Huijbrechts/van Wijk): returns one rect per input
    /// weight, filling <paramref name="area"/>. Worst-aspect-ratio greedy.</summary>
    public static List<Avalonia.Rect> Squarify(IReadOnlyList<double> weights, Avalonia.Rect area)
    {
        var result = new Avalonia.Rect[weights.Count];
        var sum = weights.Sum();
        // Zero-sum or empty-area input still returns Count entries, all default rects, so callers
        // indexing by position keep working.
        if (sum <= 0 || area.Width <= 0 || area.Height <= 0)
            return result.ToList();
        // Scale turns weights into pixel areas; for a 200x100 area with weights 3 and 1, scale is
        // 5000 and the areas are 15000 and 5000.
        var scale = area.Width * area.Height / sum;
        // Weights are visited largest first, but each rect is stored at its weight's original
        // index.
        var order = Enumerable.Range(0, weights.Count).OrderByDescending(i => weights[i]).ToList();
        var rect = area;

        // Returns the worst aspect ratio of row r laid as a strip along a side of this length; one
        // 15000 area on side 100 is a 150x100 strip, giving 1.5.
        double Worst(List<int> r, double side)
        {
            var s = r.Sum(i => weights[i] * scale);
            if (s <= 0) return double.MaxValue;
            var max = r.Max(i => weights[i] * scale);
            var min = r.Min(i => weights[i] * scale);
            // The 1e-9 floor keeps a zero weight from dividing by zero.
            return Math.Max(side * side * max / (s * s), s * s / (side * side * Math.Max(min, 1e-9)));
        }

        // Places the row as a strip against the shorter side of the remaining rect, then shrinks
        // rect past it. If the rect is wider than tall, the row becomes a column at the left edge;
        // otherwise it becomes a row along the top.
        void Layout(List<int> r)
        {
            var sum = r.Sum(i => weights[i] * scale);
            if (rect.Width >= rect.Height)
            {
                var w = rect.Height > 0 ? sum / rect.Height : 0;
                var y = rect.Y;
                foreach (var i in r)
                {
                    var h = w > 0 ? weights[i] * scale / w : 0;
                    result[i] = new Avalonia.Rect(rect.X, y, w, h);
                    y += h;
                }
                // Clamping to zero keeps rounding error from leaving a negative width; in the
                // 200x100 example the remainder becomes a 50x100 strip at x 150.
                rect = new Avalonia.Rect(rect.X + w, rect.Y, Math.Max(0, rect.Width - w), rect.Height);
            }
            else
            {
                var h = rect.Width > 0 ? sum / rect.Width : 0;
                var x = rect.X;
                foreach (var i in r)
                {
                    var w = h > 0 ? weights[i] * scale / h : 0;
                    result[i] = new Avalonia.Rect(x, rect.Y, w, h);
                    x += w;
                }
                rect = new Avalonia.Rect(rect.X, rect.Y + h, rect.Width, Math.Max(0, rect.Height - h));
            }
        }

        // Greedy step: a weight joins the current row while that does not worsen its worst ratio,
        // ties included. Otherwise the row is committed and the weight starts a new row, measured
        // against the shrunken rect.
        var row = new List<int>();
        foreach (var i in order)
        {
            var side = Math.Min(rect.Width, rect.Height);
            var candidate = new List<int>(row) { i };
            if (row.Count == 0 || Worst(candidate, side) <= Worst(row, side))
            {
                row = candidate;
                continue;
            }
            Layout(row);
            row = new List<int> { i };
        }
        // Flushes the last open row; without this the smallest weights would keep default rects.
        if (row.Count > 0) Layout(row);
        return result.ToList();
    }

    /// <summary>Renders the whole heatmap into <paramref name="canvas"/> (must already have definite
    /// width/height — wire to SizeChanged). Two nesting levels: sized panels per sector (label at
    /// the top edge with sector change %), then one cell per ticker inside the panel.</summary>
    public static void Draw(Canvas canvas, List<(string Sector, List<ResearchData.BatchQuote> Sym)> data, Action<string> onClick)
    {
        // Clearing first means repeated calls, such as on every resize, replace the cells rather
        // than stacking them.
        canvas.Children.Clear();
        var w = canvas.Bounds.Width;
        var h = canvas.Bounds.Height;
        // Below 100 pixels in either direction, or with no data, the canvas is left empty.
        if (w < 100 || h < 100 || data.Count == 0) return;

        // Sectors whose caps sum to zero or less are dropped so the division by sectorCap never
        // sees zero; sectorRects and sectors share indexes.
        var sectors = data.Where(d => d.Sym.Sum(q => q.MarketCap) > 0).ToList();
        var sectorRects = Squarify(sectors.Select(s => s.Sym.Sum(q => q.MarketCap)).ToList(), new Avalonia.Rect(0, 0, w, h));

        for (var s = 0; s < sectors.Count; s++)
        {
            var panel = sectorRects[s];
            var (sector, sym) = sectors[s];
            var sectorCap = sym.Sum(q => q.MarketCap);
            // Cap-weighted average: caps 300 and 100 at +2% and -2% give (600 - 200) / 400 = +1%.
            var sectorPct = sym.Sum(q => q.ChangePct * q.MarketCap) / sectorCap;
            // Leaves 16 pixels at the top for the header and a 1-pixel inset on the left, right
            // and bottom.
            var inner = new Avalonia.Rect(panel.X + 1, panel.Y + 16, Math.Max(0, panel.Width - 2), Math.Max(0, panel.Height - 16 - 1));

            // Sector header band.
            var label = new TextBlock
            {
                Text = $"{sector.ToUpperInvariant()}  {sectorPct:+0.00;-0.00}%",
                FontSize = 10.5,
                FontWeight = FontWeight.Bold,
                Foreground = sectorPct >= 0 ? Avalonia.Media.Brushes.LightGreen : Avalonia.Media.Brushes.LightSalmon,
                Width = panel.Width - 4,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Canvas.SetLeft(label, panel.X + 3);
            Canvas.SetTop(label, panel.Y + 1);
            canvas.Children.Add(label);

            // The rects come back in the same order as sym, so index i pairs each rect with its
            // quote.
            var rects = Squarify(sym.Select(q => q.MarketCap).ToList(), inner);
            for (var i = 0; i < sym.Count; i++)
            {
                var r = rects[i];
                var q = sym[i];
                // Cells under 2 pixels, such as those for zero-cap quotes, are skipped and get no
                // click target.
                if (r.Width < 2 || r.Height < 2) continue;
                // The shorter side decides the labels: under 22 shows no text, 22 to 33 shows the
                // symbol only, and 34 or more also shows the change. At 60 the fonts are 15 and
                // 10.
                var min = Math.Min(r.Width, r.Height);

                // Subtracting 1 from the width and height leaves a visible gap between
                // neighbouring cells.
                var cell = new Border
                {
                    Width = r.Width - 1,
                    Height = r.Height - 1,
                    Background = ColorFor(q.ChangePct),
                    Cursor = new Cursor(StandardCursorType.Hand),
                    BorderBrush = new SolidColorBrush(Avalonia.Media.Color.Parse("#0D1117")),
                    BorderThickness = new Thickness(0.5),
                    Child = min < 22 ? null : new StackPanel
                    {
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new TextBlock{ Text = q.Symbol, FontWeight = FontWeight.Bold, FontSize = Math.Clamp(min / 4, 9, 22), Foreground = Avalonia.Media.Brushes.White, HorizontalAlignment = HorizontalAlignment.Center },
                            new TextBlock{ Text = $"{q.ChangePct:+0.00;-0.00}%", FontSize = Math.Clamp(min / 6, 8, 15), Foreground = Avalonia.Media.Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, IsVisible = min >= 34 }
                        }
                    }
                };
                ToolTip.SetTip(cell, $"{q.Symbol} · {q.Name}\n${q.Price:N2}  {q.ChangePct:+0.00;-0.00}%\nMarket cap {ResearchData.Big(q.MarketCap)}\nClick for chart");
                var symbol = q.Symbol;
                // The handler does not check which pointer button was pressed; any press passes
                // this cell's symbol to onClick.
                cell.PointerPressed += (_, _) => onClick(symbol);
                Canvas.SetLeft(cell, r.X);
                Canvas.SetTop(cell, r.Y);
                canvas.Children.Add(cell);
            }
        }
    }
}
