using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace TalnoVio.Desktop;

/// <summary>
/// Interactive price/equity chart with a hover crosshair, gridlines, value axis and
/// a floating tooltip.
/// </summary>
public sealed partial class LineChart : Control
{
    public static readonly StyledProperty<IReadOnlyList<ChartPoint>?> PointsProperty =
        AvaloniaProperty.Register<LineChart, IReadOnlyList<ChartPoint>?>(nameof(Points));
    public static readonly StyledProperty<string> MessageProperty =
        AvaloniaProperty.Register<LineChart, string>(nameof(Message), "");
    public static readonly StyledProperty<bool> IntradayProperty =
        AvaloniaProperty.Register<LineChart, bool>(nameof(Intraday));
    public static readonly StyledProperty<bool> CompactProperty =
        AvaloniaProperty.Register<LineChart, bool>(nameof(Compact));
    public static readonly StyledProperty<double> BaselineProperty =
        AvaloniaProperty.Register<LineChart, double>(nameof(Baseline));
    public static readonly StyledProperty<bool> CandlesProperty =
        AvaloniaProperty.Register<LineChart, bool>(nameof(Candles));
    public static readonly StyledProperty<double> SlotPxProperty =
        AvaloniaProperty.Register<LineChart, double>(nameof(SlotPx));
    public static readonly StyledProperty<int> PanProperty =
        AvaloniaProperty.Register<LineChart, int>(nameof(Pan));
    public static readonly StyledProperty<bool> ShowVolumeProperty =
        AvaloniaProperty.Register<LineChart, bool>(nameof(ShowVolume), true);
    /// <summary>Chart style: "line" draws the stroke without the area fill under it;
    /// "bars" is handed to the candle renderer. Any other value keeps the default look.</summary>
    public static readonly StyledProperty<string> ChartStyleProperty =
        AvaloniaProperty.Register<LineChart, string>(nameof(ChartStyle), "");
    /// <summary>Moving-average overlays (20/50/200), drawn only when enough bars are loaded.</summary>
    public static readonly StyledProperty<bool> ShowMAProperty =
        AvaloniaProperty.Register<LineChart, bool>(nameof(ShowMA));
    /// <summary>Fibonacci retracement lines across the visible range.</summary>
    public static readonly StyledProperty<bool> ShowFibProperty =
        AvaloniaProperty.Register<LineChart, bool>(nameof(ShowFib));
    /// <summary>Least-squares trend channel — a straight line of best fit with parallel
    /// upper/lower bands around it. Drawn only when the user has it on.</summary>
    public static readonly StyledProperty<bool> ShowChannelProperty =
        AvaloniaProperty.Register<LineChart, bool>(nameof(ShowChannel));
    /// <summary>Optional second asset to overlay for price comparison, rebased to the
    /// primary's first visible value so both start at the same point on the chart.</summary>
    public static readonly StyledProperty<IReadOnlyList<ChartPoint>?> CompareProperty =
        AvaloniaProperty.Register<LineChart, IReadOnlyList<ChartPoint>?>(nameof(Compare));
    public static readonly StyledProperty<string> CompareLabelProperty =
        AvaloniaProperty.Register<LineChart, string>(nameof(CompareLabel), "");
    /// <summary>Primary asset's symbol, shown with its change in the top-left legend.</summary>
    public static readonly StyledProperty<string> SymbolLabelProperty =
        AvaloniaProperty.Register<LineChart, string>(nameof(SymbolLabel), "");
    /// <summary>Switches the chart to a TradingView-style dark terminal look: black
    /// ground, orange axis labels, dotted gridlines with vertical lines too. Ignored in
    /// compact mode.</summary>
    public static readonly StyledProperty<bool> TerminalProperty =
        AvaloniaProperty.Register<LineChart, bool>(nameof(Terminal));

    private static readonly Color Up = Color.Parse("#22C55E");
    private static readonly Color Down = Color.Parse("#F85149");
    private static readonly IBrush GridBrush = new SolidColorBrush(Color.Parse("#1F2833"));
    private static readonly IBrush AxisText = new SolidColorBrush(Color.Parse("#7D8590"));
    private static readonly IBrush TipBg = new SolidColorBrush(Color.Parse("#0B0F14"));
    private static readonly IBrush TipBorder = new SolidColorBrush(Color.Parse("#2A3441"));
    private static readonly IBrush TermGrid = new SolidColorBrush(Color.Parse("#2A2A2A"));
    private static readonly IBrush TermText = new SolidColorBrush(Color.Parse("#FFA028"));

    private const double PadRight = 72; // value axis column

    /// <summary>Simple moving average over each bar's .Value (the same series the line is
    /// drawn from) — the same SMA20/50/200 TradingView and StockCharts agree on. The first
    /// n-1 bars have too little history to average and stay null.</summary>
    private static double?[] Sma(IReadOnlyList<ChartPoint> pts, int n)
    {
        // The first n−1 entries stay null, and so does every entry when n exceeds the count.
        var o = new double?[pts.Count];
        double sum = 0;
        for (int i = 0; i < pts.Count; i++)
        {
            sum += pts[i].Value;
            // A rolling window: after the first n bars, the bar that leaves the window is
            // subtracted, keeping each step O(1).
            if (i >= n) sum -= pts[i - n].Value;
            if (i >= n - 1) o[i] = sum / n;
        }
        return o;
    }

    private static readonly Color MaColor20 = Color.Parse("#3FB9C5");
    private static readonly Color MaColor50 = Color.Parse("#F5B83D");
    private static readonly Color MaColor200 = Color.Parse("#E05BD1");
    private static readonly Color CompareColor = Color.Parse("#FF8A1F");
    private static readonly (double Pct, string Label, string Color)[] FibLevels =
    {
        (0.0, "0.0", "#9DA7B3"), (0.236, "23.6", "#E05BD1"), (0.382, "38.2", "#58A6FF"),
        (0.5, "50.0", "#22C55E"), (0.618, "61.8", "#F5B83D"), (0.764, "76.4", "#FF8A1F"),
        (1.0, "100.0", "#F85149"),
    };
    private const double PadTop = 12, PadBottom = 26;

    private Point? _hover;
    private int _lastCount;
    private double _lastSlot = 1;
    private double _lastW = 1;
    private Point? _dragStart;
    private int _dragPan;

    public IReadOnlyList<ChartPoint>? Points
    {
        get => GetValue(PointsProperty);
        set => SetValue(PointsProperty, value);
    }

    public string Message
    {
        get => GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    public bool Intraday
    {
        get => GetValue(IntradayProperty);
        set => SetValue(IntradayProperty, value);
    }

    /// <summary>Sparkline mode: smooth fill, no axes, no hover — used on tiles and metric cards.</summary>
    public bool Compact
    {
        get => GetValue(CompactProperty);
        set => SetValue(CompactProperty, value);
    }

    /// <summary>Reference level (account start) line, drawn when set above zero.</summary>
    public double Baseline
    {
        get => GetValue(BaselineProperty);
        set => SetValue(BaselineProperty, value);
    }

    /// <summary>Draw bars with a real open-high-low-close body (close above open = green)
    /// instead of the line + area fill — the price-action view charting desks use.</summary>
    public bool Candles
    {
        get => GetValue(CandlesProperty);
        set => SetValue(CandlesProperty, value);
    }

    /// <summary>Pixels per candle slot; 0 = fit everything. Set by the pan/zoom surface.</summary>
    public double SlotPx
    {
        get => GetValue(SlotPxProperty);
        set => SetValue(SlotPxProperty, value);
    }

    /// <summary>Slots hidden on the right (scrolled back in time).</summary>
    public int Pan
    {
        get => GetValue(PanProperty);
        set => SetValue(PanProperty, value);
    }

    /// <summary>Volume bars along the bottom (candle charts only — banked bars have no volume).</summary>
    public bool ShowVolume
    {
        get => GetValue(ShowVolumeProperty);
        set => SetValue(ShowVolumeProperty, value);
    }

    /// <summary>Raised whenever the view is zoomed/reset, so re-renders keep the level.</summary>
    public event Action<double>? ZoomChanged;

    /// <summary>Mouse wheel zooms in/out (anchored on the right/live edge) in steps of
    /// ×1.18 and ÷1.18, clamped to 1..60 px per slot; zooming out past fit-all returns
    /// to fit-all.</summary>
    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        var pts = Points;
        // With five bars or fewer there is nothing to zoom. This also matches the five-slot
        // minimum window.
        if (Compact || pts is null || pts.Count <= 5) return;
        // When the view is fit-all (SlotPx 0), zooming starts from the current effective width per
        // slot, so the first step doesn't jump.
        double current = SlotPx > 0 ? SlotPx : _lastW / pts.Count;
        double next = Math.Clamp(current * (e.Delta.Y > 0 ? 1.18 : 1 / 1.18), 1, 60);
        // If the zoomed slots would fit in the plot width anyway, SlotPx resets to 0 so the chart
        // stays in fit-all mode instead of a redundant fixed zoom.
        SlotPx = next * pts.Count <= _lastW ? 0 : next; // back to fit-all
        ZoomChanged?.Invoke(SlotPx);
        e.Handled = true;
    }

    /// <summary>Drag to pan back in time; double-click resets to fit-all.</summary>
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        if (Compact) return;
        // A double-click clears both zoom and pan and reports 0 so that listeners also return to
        // fit-all.
        if (e.ClickCount == 2) { SlotPx = 0; Pan = 0; ZoomChanged?.Invoke(0); return; }
        _dragStart = e.GetPosition(this);
        _dragPan = Pan;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e) => _dragStart = null;

    /// <summary>Moving-average overlays (20/50/200) — indicator, drawn only when turned on.</summary>
    public bool ShowMA
    {
        get => GetValue(ShowMAProperty);
        set => SetValue(ShowMAProperty, value);
    }

    /// <summary>Fibonacci retracement overlay toggle.</summary>
    public bool ShowFib
    {
        get => GetValue(ShowFibProperty);
        set => SetValue(ShowFibProperty, value);
    }

    /// <summary>Least-squares trend channel toggle.</summary>
    public bool ShowChannel
    {
        get => GetValue(ShowChannelProperty);
        set => SetValue(ShowChannelProperty, value);
    }

    /// <summary>Optional second asset to overlay, rebased for comparison (full chart only).</summary>
    public IReadOnlyList<ChartPoint>? Compare
    {
        get => GetValue(CompareProperty);
        set => SetValue(CompareProperty, value);
    }

    public string CompareLabel
    {
        get => GetValue(CompareLabelProperty);
        set => SetValue(CompareLabelProperty, value);
    }

    public string SymbolLabel
    {
        get => GetValue(SymbolLabelProperty);
        set => SetValue(SymbolLabelProperty, value);
    }

    public bool Terminal
    {
        get => GetValue(TerminalProperty);
        set => SetValue(TerminalProperty, value);
    }

    /// <summary>Chart style: "line" (stroke only, no area fill), "bars" (passed to the
    /// candle renderer) or anything else for the default look.</summary>
    public string ChartStyle
    {
        get => GetValue(ChartStyleProperty);
        set => SetValue(ChartStyleProperty, value);
    }

    static LineChart()
    {
        AffectsRender<LineChart>(PointsProperty, MessageProperty, IntradayProperty, CompactProperty, BaselineProperty,
            CandlesProperty, SlotPxProperty, PanProperty, ShowVolumeProperty, ShowMAProperty, ShowFibProperty, ShowChannelProperty, CompareProperty, CompareLabelProperty, SymbolLabelProperty, TerminalProperty, ChartStyleProperty);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        _hover = e.GetPosition(this);
        // Panning works only while zoomed in. In fit-all mode every bar is already visible.
        if (_dragStart is {} ds && SlotPx > 0 && Points is {} dpts)
        {
            // The drag distance is converted to whole slots. The Math.Max(1, …) guards against a
            // tiny slot width. Dragging right (positive delta) scrolls back in time.
            int delta = (int)Math.Round((_hover.Value.X - ds.X) / Math.Max(1, _lastSlot));
            // Pan is capped so the window can't scroll past the oldest bar.
            Pan = Math.Clamp(_dragPan + delta, 0, Math.Max(0, dpts.Count - _lastCount));
        }
        InvalidateVisual();
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        _hover = null;
        InvalidateVisual();
    }

    /// <summary>Full plain value (e.g. $208.77 / $0.1245) — formatted fresh from the
    /// double each time. Locale-invariant dot decimal regardless of the machine's
    /// regional settings.</summary>
    public static string FormatValue(double v) =>
        "$" + (v >= 1 ? v.ToString("N2", CultureInfo.InvariantCulture)
             : v >= 0.01 ? v.ToString("0.0000", CultureInfo.InvariantCulture)
             : v.ToString("0.00000000", CultureInfo.InvariantCulture));

    private FormattedText Text(string s, IBrush brush, double size = 11, FontWeight weight = FontWeight.Regular) =>
        new(s, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(FontFamily.Default, weight: weight), size, brush);

    public override void Render(DrawingContext ctx)
    {
        var bounds = Bounds;
        var size = bounds.Size;
        bool fancy = Terminal && !Compact;
        // Opaque backdrop only for the terminal look; elsewhere the themed surface shows through.
        ctx.FillRectangle(fancy ? Brushes.Black : Brushes.Transparent, new Rect(size));

        IBrush grid = fancy ? TermGrid : GridBrush;
        IBrush label = fancy ? TermText : AxisText;

        var pts = Points;
        if (pts is null || pts.Count < 2)
        {
            if (Compact) return;
            var msg = Text(string.IsNullOrEmpty(Message) ? "No chart data yet." : Message, AxisText, 13);
            ctx.DrawText(msg, new Point((size.Width - msg.Width) / 2, (size.Height - msg.Height) / 2));
            return;
        }
        var full = pts;

        // Compact tiles reuse the full renderer with tighter padding and without the
        // axes, grid and overlays.
        bool compact = Compact;
        bool candles = Candles && !compact;
        double padR = compact ? 0 : PadRight;
        double padTop = compact ? 2 : PadTop, padBottom = compact ? 2 : PadBottom;
        // The plot width has a 10 px floor, so a very narrow control never gives zero or negative
        // coordinates.
        double w = Math.Max(10, size.Width - padR);
        _lastW = w;
        // Pan/zoom WINDOW: show `slots` candles ending at the right edge minus pan.
        int winStart = 0;
        if (!compact && SlotPx > 0)
        {
            // The window is at least 5 slots wide (or all bars when fewer) and never wider than the
            // data. Example: w = 600 and SlotPx = 12 give 50 slots.
            int slots = Math.Clamp((int)(w / SlotPx), Math.Min(5, pts.Count), pts.Count);
            // Pan is clamped again here because Points may have shrunk since it was set. Offset 0
            // keeps the newest bar at the right edge.
            int offset = Math.Clamp(Pan, 0, pts.Count - slots);
            winStart = pts.Count - offset - slots;
            pts = pts.Skip(winStart).Take(slots).ToList();
        }
        // This stores the window size so that drag panning can cap Pan at Count − visible bars.
        _lastCount = pts.Count;
        if (pts.Count < 2) return;
        double chartH = Math.Max(4, size.Height - padTop - padBottom);
        // The volume pane takes 16% of the chart height, plus a 10 px gap taken from the price
        // area.
        double volH = candles && ShowVolume ? chartH * 0.16 : 0;
        double h = Math.Max(4, chartH - (volH > 0 ? volH + 10 : 0));
        double baseline = Baseline;

        // ── Indicators ──────────────────────────────────────
        // Full-surface only: tiles stay clean sparklines. SMAs average the bar closes
        // (each point's .Value) over the whole series, then are cut to the visible window
        // so the first visible bars still have their history.
        var mas = new List<(double?[] Arr, Color Color, string Label)>();
        if (!compact && ShowMA)
            foreach (var (period, col) in new[] { (20, MaColor20), (50, MaColor50), (200, MaColor200) })
                if (full.Count >= period + 2)
                    mas.Add((Sma(full, period).Skip(winStart).Take(pts.Count).ToArray(), col, $"SMA {period}"));

        // Comparison overlay, rebased so it starts at the same price as the primary's
        // first visible bar — otherwise two different price levels can't be compared by eye.
        double?[]? cmp = null;
        if (!compact && Compare is {} other && other.Count > 1)
        {
            DateTime[] times = other.Select(p => p.Time).ToArray();
            double? At(DateTime t)
            {
                // BinarySearch needs `times` sorted ascending, so Compare must arrive in time
                // order. On a miss it returns the complement of the insertion point, and ~i − 1
                // then picks the last compare bar at or before t. Example: times [10:00, 11:00], t
                // = 10:30 gives ~i = 1, so i = 0 and the 10:00 value is used.
                int i = Array.BinarySearch(times, t);
                if (i < 0) i = ~i - 1;
                // A primary bar that is earlier than every compare bar gives i = −1, which yields
                // null. That leaves a gap in the overlay instead of a made-up value.
                return i < 0 ? null : other[i].Value;
            }
            // The rebase anchor is the first visible bar that has a positive compare value. Null
            // and zero are skipped, so the division below never divides by zero.
            var first = Enumerable.Range(0, pts.Count).Select(i => At(pts[i].Time)).FirstOrDefault(v => v is not null and > 0);
            if (first is not null and > 0)
                cmp = Enumerable.Range(0, pts.Count).Select(i => At(pts[i].Time) is {} v ? pts[0].Value * v / first.Value : (double?)null).ToArray();
        }

        // Trend channel fit chosen FIRST so its band extremes can feed the Y scale below,
        // instead of being computed after and clipped against already-fixed bounds.
        (double A, double B, double Up, double Dn)? ch = null;
        if (!compact && ShowChannel && pts.Count >= 5)
        {
            // Ordinary least squares over bar index i (0..n-1) and close: slope b = (n·Σxy −
            // Σx·Σy) / (n·Σx² − (Σx)²), intercept a = (Σy − b·Σx) / n. The 1e-9 floor on the
            // denominator keeps the division finite; with n ≥ 5 the real denominator is already
            // positive.
            double n = pts.Count, sx = 0, sy = 0, sxy = 0, sxx = 0;
            for (int i = 0; i < pts.Count; i++) { sx += i; sy += pts[i].Value; sxy += i * pts[i].Value; sxx += (double)i * i; }
            double b = (n * sxy - sx * sy) / Math.Max(1e-9, n * sxx - sx * sx), a = (sy - b * sx) / n;
            double above = 0, below = 0;
            // Band widths are the largest distance of any bar's high above the fit line and of any
            // bar's low below it, so every bar's full range lies inside the channel. Both start at
            // 0, so neither band ever crosses the center line. High and Low are local functions
            // declared further down; C# lets this block call them before their declaration.
            for (int i = 0; i < pts.Count; i++) { above = Math.Max(above, High(i) - (a + b * i)); below = Math.Max(below, a + b * i - Low(i)); }
            ch = (a, b, above, below);
        }

        double min = candles ? Enumerable.Range(0, pts.Count).Min(Low) : pts.Min(p => p.Value);
        double max = candles ? Enumerable.Range(0, pts.Count).Max(High) : pts.Max(p => p.Value);
        // These are captured before the baseline, MAs, comparison or channel widen the scale, so
        // the Fibonacci levels span only the price data itself.
        double closeMax = max, closeMin = min; // close/line data, before MAs/baseline/channel widen the scale
        if (baseline > 0) { min = Math.Min(min, baseline); max = Math.Max(max, baseline); }
        foreach (var (arr, _, _) in mas)
            foreach (var v in arr) if (v is { } gv) { min = Math.Min(min, gv); max = Math.Max(max, gv); }
        if (cmp is not null)
            foreach (var v in cmp) if (v is { } gv) { min = Math.Min(min, gv); max = Math.Max(max, gv); }
        if (ch is (var ca, var cb, var cup, var cdn))
        {
            // The channel edges are straight lines, so their extremes sit at the two ends (i = 0
            // and i = n-1). Checking both ends is enough to fit the whole channel into the Y
            // scale.
            min = Math.Min(min, Math.Min(ca - cdn, ca + cb * (pts.Count - 1) - cdn));
            max = Math.Max(max, Math.Max(ca + cup, ca + cb * (pts.Count - 1) + cup));
        }
        // A flat series, or one whose range is under a millionth of max, would give max − min ≈ 0
        // and divide by zero in Y. It is widened by ±1% of max, with a floor of 1e-9 when max is
        // 0.
        if (max - min < max * 1e-6) { min -= Math.Max(1e-9, max * 0.01); max += Math.Max(1e-9, max * 0.01); }
        // Headroom is a fraction of the range: 4% for compact, 2.5% for candles, 5% for lines.
        // Example: a range of 100 with a line chart adds 5 above and 5 below.
        double pad = (max - min) * (compact ? .04 : candles ? .025 : .05);
        min -= pad;
        max += pad;

        double slot = w / pts.Count;
        _lastSlot = slot;
        // Candles center each bar in its slot, (i + 0.5)·slot. Lines span edge to edge, i·w/(n−1),
        // which needs n ≥ 2 as guaranteed above.
        double X(int i) => candles ? slot * (i + 0.5) : i * w / (pts.Count - 1);
        // Y is inverted (a higher value sits nearer the top) and maps min..max onto
        // padTop..padTop+h. The volume pane is excluded from h.
        double Y(double v) => padTop + (1 - (v - min) / (max - min)) * h;
        // Full candle range per bar. An old snapshot can lack open/high/low; substitute
        // sanely (high/low default to the bar close) rather than feeding NaN/zero into layout.
        double Open(int i) => pts[i].Open > 0 ? pts[i].Open : (i > 0 ? pts[i - 1].Value : pts[i].Value);
        // High is forced to be at least max(open, close) and low at most min(open, close), so a
        // bad stored high or low can never leave the candle body outside its wick.
        double High(int i) => Math.Max(pts[i].High > 0 ? pts[i].High : pts[i].Value, Math.Max(Open(i), pts[i].Value));
        double Low(int i) => Math.Min(pts[i].Low > 0 ? pts[i].Low : pts[i].Value, Math.Min(Open(i), pts[i].Value));

        // Candles colour by the last bar's open versus close. Lines colour by the last value
        // versus the baseline, or versus the first visible value when no baseline is set.
        bool up = candles ? pts[^1].Value >= Open(pts.Count - 1) : pts[^1].Value >= (baseline > 0 ? baseline : pts[0].Value);
        var color = up ? Up : Down;
        var lineBrush = new SolidColorBrush(color);

        if (!compact)
        {
            // Grid: gridlines + value labels down the right column (6 lines; the terminal
            // look uses 8 dotted ones and adds vertical gridlines too).
            int gridLines = fancy ? 8 : 6;
            var gridPen = fancy
                ? new Pen(grid, 1, new DashStyle(new double[] { 1, 3 }, 0))
                : new Pen(grid);
            for (int i = 0; i <= gridLines; i++)
            {
                double v = min + (max - min) * i / gridLines;
                double y = Y(v);
                ctx.DrawLine(gridPen, new Point(0, y), new Point(w, y));
                // Skip the label when the live-value pill is about to sit on top of it.
                if (Math.Abs(y - Y(pts[^1].Value)) >= 16)
                {
                    var tl = Text(FormatValue(v), label, 11);
                    ctx.DrawText(tl, new Point(w + 8, y - tl.Height / 2));
                }
            }
            if (fancy)
            {
                // Vertical gridlines with the same dotted pen.
                for (int i = 1; i < 6; i++) ctx.DrawLine(gridPen, new Point(w * i / 6, padTop), new Point(w * i / 6, padTop + chartH));
            }

            // Time axis labels along the bottom.
            foreach (int idx in new[] { 0, pts.Count / 4, pts.Count / 2, pts.Count * 3 / 4, pts.Count - 1 }.Distinct())
            {
                DateTime t = pts[idx].Time;
                string fmt = Intraday ? "HH:mm" 
                    : (pts[^1].Time - pts[0].Time).TotalDays > 400 ? "MMM yy" : "MMM d";
                var tl = Text(t.ToString(fmt, CultureInfo.CurrentCulture), label, 11);
                double tx = Math.Clamp(X(idx) - tl.Width / 2, 0, Math.Max(0, w - tl.Width));
                ctx.DrawText(tl, new Point(tx, padTop + chartH + 8));
            }

            // Volume pane divider and caption.
            if (volH > 0)
            {
                double vTop = padTop + chartH - volH;
                ctx.DrawLine(new Pen(grid), new Point(0, vTop - 5), new Point(w, vTop - 5));
                ctx.DrawText(Text("VOLUME", label, 9.5, FontWeight.Bold), new Point(4, vTop - 5 + 2));
            }

            // Trend channel drawn first so the price line/candles read ON TOP of it.
            if (ch is (var chA, var chB, var chUp, var chDn))
            {
                // Shade the channel's interior first, then outline the two bands and the
                // center line — so the shading reads as "in channel" vs "outside it".
                var channelFill = new StreamGeometry();
                using (var s = channelFill.Open())
                {
                    s.BeginFigure(new Point(X(0), Y(chA + chUp)), true);
                    s.LineTo(new Point(X(pts.Count - 1), Y(chA + chB * (pts.Count - 1) + chUp)));
                    s.LineTo(new Point(X(pts.Count - 1), Y(chA + chB * (pts.Count - 1) - chDn)));
                    s.LineTo(new Point(X(0), Y(chA - chDn)));
                    s.EndFigure(true);
                }
                ctx.DrawGeometry(new SolidColorBrush(Color.FromArgb(28, 230, 237, 243)), null, channelFill);
                var big = new Pen(new SolidColorBrush(Color.FromArgb(170, 230, 237, 243)), 1.2);
                ctx.DrawLine(big, new Point(X(0), Y(chA + chUp)), new Point(X(pts.Count - 1), Y(chA + chB * (pts.Count - 1) + chUp)));
                ctx.DrawLine(big, new Point(X(0), Y(chA - chDn)), new Point(X(pts.Count - 1), Y(chA + chB * (pts.Count - 1) - chDn)));
                ctx.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(110, 230, 237, 243)), 1, new DashStyle(new double[] { 4, 4 }, 0)),
                    new Point(X(0), Y(chA)), new Point(X(pts.Count - 1), Y(chA + chB * (pts.Count - 1))));
            }

            // Fibonacci retracement across the visible close range.
            if (ShowFib && closeMax > closeMin)
            {
                // The swing direction comes from which extreme came first. A low before the high
                // means an uptrend, and levels are measured down from the high.
                int hiI = Enumerable.Range(0, pts.Count).MaxBy(High), loI = Enumerable.Range(0, pts.Count).MinBy(Low);
                bool upTrend = loI < hiI; // low came before the high → levels measured down from the high
                double? prevY = null;
                // Levels are walked from the top of the chart down; a label that would land
                // on the one drawn above it is skipped — its line stays visible.
                foreach (var (pct, name, hex) in upTrend ? FibLevels : Enumerable.Reverse(FibLevels))
                {
                    double v = upTrend ? closeMax - (closeMax - closeMin) * pct : closeMin + (closeMax - closeMin) * pct;
                    double y = Y(v);
                    var brush = new SolidColorBrush(Color.Parse(hex));
                    ctx.DrawLine(new Pen(brush), new Point(0, y), new Point(w, y));
                    var tag = Text($"{name} ({FormatValue(v).TrimStart('$')})", brush, 10.5, FontWeight.SemiBold);
                    // The line is already drawn at this point; only the label is dropped when it
                    // would overlap the previous label.
                    if (prevY is not null && y - prevY.Value < tag.Height + 1) continue;
                    prevY = y;
                    // Dark translucent ground so the line behind the label doesn't run through the text.
                    ctx.FillRectangle(new SolidColorBrush(Color.FromArgb(170, 0, 0, 0)), new Rect(w - tag.Width - 8, y - tag.Height - 1, tag.Width + 6, tag.Height));
                    ctx.DrawText(tag, new Point(w - tag.Width - 5, y - tag.Height - 1));
                }
            }
        }

        // Baseline (account start) as a dotted line across the plot.
        if (baseline > 0)
            ctx.DrawLine(new Pen(label, 1,
                new DashStyle(new double[] { 2, 3 }, 0)), new Point(0, Y(baseline)), new Point(w, Y(baseline)));

        if (candles)
            DrawCandles(ctx, pts, slot, w, padTop + chartH, volH, X, Y, Open, High, Low, ChartStyle == "bars");
        else
        {
            DrawLineAndArea(ctx, pts, color, lineBrush, compact, padTop + h, X, Y, fillArea: compact || ChartStyle != "line");
            // Compact tiles stop after the line: no overlays, legend, pill or tooltip.
            if (compact) return;
        }

        // Moving-average overlays.
        foreach (var (arr, col, _) in mas) DrawSeries(arr, col, 1.4);
        // Comparison overlay, drawn after MAs/behind the end-of-line dot so it never steals focus.
        if (cmp is not null) DrawSeries(cmp, CompareColor, 1.8);

        // Symbol badge + MA/compare legend, top-left, each naming what it measures.
        var badges = new List<(string Str, IBrush Brush)>();
        if (SymbolLabel.Length > 0 && (cmp is not null || mas.Count > 0))
            badges.Add(($"{SymbolLabel} {(pts[^1].Value / pts[0].Value - 1) * 100:+0.0;-0.0}%", new SolidColorBrush(color)));
        if (cmp is { } cm && Enumerable.LastOrDefault(cm, v => v is not null) is { } lastCm)
            badges.Add(($"{CompareLabel} {(lastCm / pts[0].Value - 1) * 100:+0.0;-0.0}%", new SolidColorBrush(CompareColor)));
        foreach (var (_, maColor, maLabel) in mas) badges.Add((maLabel, new SolidColorBrush(maColor)));
        double lx = 6;
        foreach (var (str, brush) in badges)
        {
            var ft = Text(str, brush, 11, FontWeight.Bold);
            ctx.FillRectangle(new SolidColorBrush(Color.FromArgb(150, 0, 0, 0)), new Rect(lx - 3, padTop + 1, ft.Width + 6, ft.Height + 2));
            ctx.DrawText(ft, new Point(lx, padTop + 2));
            lx += ft.Width + 14;
        }

        // "Current value" pill on the value axis at the true last price (candle/plain both).
        var last = Text(FormatValue(pts[^1].Value), Brushes.Black, 11, FontWeight.Bold);
        double lastY = Y(pts[^1].Value);
        var pill = new Rect(w + 4, lastY - last.Height / 2 - 3, last.Width + 10, last.Height + 6);
        ctx.DrawRectangle(new SolidColorBrush(color), null, new RoundedRect(pill, 5));
        ctx.DrawText(last, new Point(pill.X + 5, pill.Y + 3));

        if (!candles)
            ctx.DrawEllipse(new SolidColorBrush(color), null, new Point(X(pts.Count - 1), lastY), 3.5, 3.5);

        // ── Crosshair + tooltip ─────────────────────────────
        if (_hover is not { } hp || hp.X < 0 || hp.X > w) return;

        // Candles hit-test by slot, so anywhere inside a bar's slot selects it. Lines snap to the
        // nearest point.
        int hoverIdx = candles ? Math.Clamp((int)(hp.X / slot), 0, pts.Count - 1)
                        : Math.Clamp((int)Math.Round(hp.X / w * (pts.Count - 1)), 0, pts.Count - 1);
        var p = pts[hoverIdx];
        double px = X(hoverIdx), py = Y(p.Value);

        ctx.DrawLine(new Pen(AxisText, 1, new DashStyle(new double[] { 3, 3 }, 0)),
            new Point(px, padTop), new Point(px, padTop + chartH));
        if (!candles) ctx.DrawEllipse(TipBg, new Pen(new SolidColorBrush(color), 2), new Point(px, py), 5, 5);

        // Change vs the pan/zoom window's first candle, so the delta agrees with what's
        // actually being charted right now.
        var pctChange = (p.Value - pts[0].Value) / pts[0].Value * 100;
        var when = p.Time.ToString(Intraday ? "MMM d, HH:mm" : "ddd, MMM d yyyy", CultureInfo.CurrentCulture);
        var lines = new List<FormattedText>();
        if (candles)
        {
            bool rising = p.Value >= Open(hoverIdx);
            lines.Add(Text((rising ? "▲ Buyers" : "▼ Sellers") + "  " + FormatValue(p.Value), new SolidColorBrush(rising ? Up : Down), 13, FontWeight.Bold));
            lines.Add(Text($"O {FormatValue(Open(hoverIdx))}   H {FormatValue(High(hoverIdx))}", AxisText));
            lines.Add(Text($"L {FormatValue(Low(hoverIdx))}   C {FormatValue(p.Value)}", AxisText));
            if (p.Volume > 0) lines.Add(Text($"Volume {CompactNumber(p.Volume)}", AxisText));
            lines.Add(Text(when, AxisText));
        }
        else
        {
            lines.Add(Text(FormatValue(p.Value), Brushes.White, 13, FontWeight.Bold));
            lines.Add(Text($"{when}   {pctChange:+0.00;-0.00}%", AxisText));
        }
        double boxW = lines.Max(l => l.Width) + 20;
        double boxH = lines.Sum(l => l.Height + 2) + PadTop;
        // The tooltip sits right of the cursor and flips to the left when it would run past the
        // plot's right edge.
        double boxX = px + 14 + boxW > w ? px - 14 - boxW : px + 14;
        // The tooltip is clamped to the plot's height. The outer Max keeps the range valid when
        // the box is taller than the chart.
        double boxY = Math.Clamp(py - boxH - 10, padTop, Math.Max(padTop, padTop + chartH - boxH));
        ctx.DrawRectangle(TipBg, new Pen(TipBorder), new RoundedRect(new Rect(boxX, boxY, boxW, boxH), 8));
        double ty = boxY + 7;
        foreach (var l in lines) { ctx.DrawText(l, new Point(boxX + 10, ty)); ty += l.Height + 2; }

        // Polyline through every non-null value, broken at gaps — shared by each MA
        // and the two-asset comparison.
        void DrawSeries(IReadOnlyList<double?> vals, Color c, double thick)
        {
            var g = new StreamGeometry();
            using (var s = g.Open())
            {
                // A null value closes the current figure, so the next non-null value starts a new
                // segment. That leaves real gaps, for example in an SMA's warm-up bars.
                bool open = false;
                for (int k = 0; k < vals.Count; k++)
                    if (vals[k] is { } v)
                    {
                        var pt = new Point(X(k), Y(v));
                        if (!open) { s.BeginFigure(pt, false); open = true; } else s.LineTo(pt);
                    }
                    else open = false;
            }
            ctx.DrawGeometry(null, new Pen(new SolidColorBrush(c), thick), g);
        }
    }

    /// <summary>Compact number (volume, etc.) for tooltips: 1.23M, 4.5K, 980.</summary>
    public static string CompactNumber(double v) =>
        v >= 1e9 ? $"{v / 1e9:0.##}B" : v >= 1e6 ? $"{v / 1e6:0.##}M" : v >= 1e3 ? $"{v / 1e3:0.#}K" : $"{v:0.##}";

    /// <summary>The two halves of a line/area chart: an optional translucent fill under the
    /// plot, and the stroke on top.</summary>
    private static void DrawLineAndArea(DrawingContext ctx, IReadOnlyList<ChartPoint> pts, Color color, IBrush lineBrush,
        bool compact, double bottom, Func<int, double> X, Func<double, double> Y, bool fillArea = true)
    {
        if (fillArea) DrawArea(ctx, pts, color, bottom, X, Y);
        DrawPriceLine(ctx, pts, lineBrush, compact, X, Y);
    }

    /// <summary>Translucent gradient fill under the line (compact tiles + full chart).</summary>
    private static void DrawArea(DrawingContext ctx, IReadOnlyList<ChartPoint> pts, Color color, double bottom, Func<int, double> X, Func<double, double> Y)
    {
        var area = new StreamGeometry();
        using (var s = area.Open())
        {
            // The fill polygon starts and ends at the plot's bottom edge, so the area closes under
            // the line.
            s.BeginFigure(new Point(X(0), bottom), true);
            for (int i = 0; i < pts.Count; i++) s.LineTo(new Point(X(i), Y(pts[i].Value)));
            s.LineTo(new Point(X(pts.Count - 1), bottom));
            s.EndFigure(true);
        }
        var fill = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(Color.FromArgb(90, color.R, color.G, color.B), 0),
                new GradientStop(Color.FromArgb(0, color.R, color.G, color.B), 1),
            },
        };
        ctx.DrawGeometry(fill, null, area);
    }

    /// <summary>The stroked price line itself, with round caps and joins; thinner on
    /// compact tiles.</summary>
    private static void DrawPriceLine(DrawingContext ctx, IReadOnlyList<ChartPoint> pts, IBrush lineBrush, bool compact,
        Func<int, double> X, Func<double, double> Y)
    {
        var stroke = new StreamGeometry();
        using (var s = stroke.Open())
        {
            s.BeginFigure(new Point(X(0), Y(pts[0].Value)), false);
            for (int i = 1; i < pts.Count; i++)
                s.LineTo(new Point(X(i), Y(pts[i].Value)));
            s.EndFigure(false);
        }
        ctx.DrawGeometry(null, new Pen(lineBrush, compact ? 1.5 : 2,
            lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round), stroke);
    }
}
