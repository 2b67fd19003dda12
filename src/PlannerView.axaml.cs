/*
 * Runs a Monte Carlo projection of savings growing under monthly market returns, then shows the
 * odds of reaching a goal, summary figures, a suggested monthly saving and a percentile chart. The
 * constructor hooks canvas resizing to Draw and runs Recalc once; input handlers and ActivateAsync
 * also call Recalc. Recalc simulates, fills the stats panel and advice, then stores the
 * p10/p50/p90 yearly series and the goal in fields. Draw reads only those fields, so it can redraw
 * on resize without re-simulating. All amounts are in today's dollars because returns are reduced
 * by inflation.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace TalnoVio.Desktop;

public partial class PlannerView : UserControl
{
    private static readonly IBrush Green = B("#22C55E");
    private static readonly IBrush Red = B("#F85149");
    private static readonly IBrush Amber = B("#F5B83D");
    private static readonly IBrush Blue = B("#58A6FF");
    private static readonly IBrush Muted = B("#7D8590");
    private static readonly IBrush Grid1 = B("#1C2430");
    private static readonly IBrush TextB = B("#E6EDF3");
    private static IBrush B(string hex) => new SolidColorBrush(Color.Parse(hex));

    // investment mixes: (annual return, annual volatility) — long-run history
    private static readonly (double mean, double vol, string note)[] Mixes = new[]
    {
        (0.055, 0.070, "Mostly bonds: smoother ride, slower growth."),
        (0.070, 0.110, "Classic 60/40: historically ~7%/yr with moderate swings."),
        (0.080, 0.145, "Mostly stocks: ~8%/yr long-run, expect some -30% years."),
        (0.090, 0.170, "All stocks: ~9-10%/yr long-run, can drop 40-50% in a crash."),
        (0.110, 0.260, "Stocks + ~15% crypto: higher upside, much bigger crashes.")
    };

    public PlannerView()
    {
        InitializeComponent();
        // Chart coordinates come from the canvas bounds, so each size change rebuilds the drawing.
        PlanCanvas.SizeChanged += (_, _) => Draw();
        // Recalc does nothing until this flag is set, so handlers that fire during
        // InitializeComponent are ignored.
        _ready = true;
        Recalc();
    }
    private BotHost? _host;
    private double[]? _p10, _p50, _p90;
    private bool _ready;
    private double _goal;

    /// <summary>
    /// Completes at once; the host is only needed later by the account button.
    /// </summary>
    public Task ActivateAsync(BotHost host) { _host = host; Recalc(); return Task.CompletedTask; }

    /// <summary>Monte Carlo over months. Returns the sorted ending values and the per-year p10, p50 and p90 series.</summary>
    private static (double[] ending, double[] p10, double[] p50, double[] p90) Simulate(
        double start, double monthly, int years, double mean, double vol, double infl, int paths = 3000, int seed = 7)
    {
        // A fixed seed makes identical inputs give identical results on every Recalc.
        var rng = new Random(seed);
        int months = years * 12;
        // real (inflation-adjusted) monthly return
        double mu = Math.Log(1 + mean) / 12 - Math.Log(1 + infl) / 12;
        // Annual volatility is scaled by √12 to monthly, e.g. 0.11 → about 0.0318; mu for 7% with
        // 2.5% inflation is about 0.00358 per month.
        double sigma = vol / Math.Sqrt(12);
        // path[y][p] is the value of path p at the end of year y; row 0 is the starting amount.
        var path = new double[years + 1][];
        for (int y = 0; y <= years; y++) path[y] = new double[paths];
        var ending = new double[paths];
        for (int p = 0; p < paths; p++)
        {
            double v = start;
            path[0][p] = v;
            for (int m = 1; m <= months; m++)
            {
                // Box-Muller normal draw; 1 - NextDouble lies in (0,1], so Log never receives
                // zero.
                double u1 = 1 - rng.NextDouble(), u2 = rng.NextDouble();
                double z = Math.Sqrt(-2 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2);
                // Log-normal growth step, with -σ²/2 so the mean growth factor is exp(mu); the
                // contribution is added after that month's growth.
                v = v * Math.Exp(mu - sigma * sigma / 2 + sigma * z) + monthly;
                // Every 12th month is a year boundary, so month 24 fills row 2.
                if (m % 12 == 0) path[m / 12][p] = v;
            }
            ending[p] = v;
        }
        // Sorted ascending; callers only count entries at or above the goal.
        Array.Sort(ending);
        return (ending,
            path.Select(a => Quantile(a, 0.10)).ToArray(),
            path.Select(a => Quantile(a, 0.50)).ToArray(),
            path.Select(a => Quantile(a, 0.90)).ToArray());
    }

    /// <summary>
    /// Picks the element at floor(q·(n-1)) with no interpolation, e.g. n=3000, q=0.10 → index 299.
    /// </summary>
    internal static double Quantile(double[] a, double q)
    {
        // Works on a copy, so the caller's per-year row keeps its path order.
        var s = (double[])a.Clone(); Array.Sort(s);
        return s[(int)Math.Clamp(q * (s.Length - 1), 0, s.Length - 1)];
    }

    private async void UseAccount_Click(object? sender, RoutedEventArgs e)
    {
        // Before ActivateAsync there is no host, so the click does nothing.
        if (_host == null) return;
        try
        {
            var account = await _host.Alpaca.GetAccountAsync();
            // Equity is rounded to whole dollars; HTTP or invalid-operation failures leave the box
            // unchanged.
            StartBox.Value = Math.Round(account.Equity);
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException) { }
    }

    private void Input_Changed(object? sender, NumericUpDownValueChangedEventArgs e) => Recalc();
    private void Mix_Changed(object? sender, SelectionChangedEventArgs e) => Recalc();

    private void Recalc()
    {
        if (!_ready) return;
        // Empty boxes fall back to these defaults.
        double goal = (double)(GoalBox.Value ?? 1000000);
        double start = (double)(StartBox.Value ?? 0);
        double monthly = (double)(MonthlyBox.Value ?? 0);
        int years = (int)(YearsBox.Value ?? 25);
        // The box holds a percentage, so 2.5 becomes 0.025.
        double infl = (double)(InflBox.Value ?? 2.5m) / 100;
        // SelectedIndex is -1 when nothing is chosen; that falls back to the first mix.
        var mix = Mixes[Math.Max(0, MixBox.SelectedIndex)];
        MixNote.Text = mix.note;

        var (end, p10, p50, p90) = Simulate(start, monthly, years, mix.mean, mix.vol, infl);
        _p10 = p10;
        _p50 = p50;
        _p90 = p90;
        // Percentage of the 3000 paths whose ending value reaches the goal.
        double pct = end.Count(f => f >= goal) * 100.0 / end.Length;
        // Plain sum of contributions with no growth.
        double put = start + monthly * 12 * years;

        // reverse-solve the monthly needed for an 80% chance of the goal at this mix
        double lo = 0, hi = Math.Max(goal / (years * 12.0), 100) * 3, ans = hi;
        for (int i = 0; i < 18; i++)
        {
            double mid = (lo + hi) / 2;
            // Uses 600 paths with its own seed so the 18 trial runs stay cheap.
            var s = Simulate(start, mid, years, mix.mean, mix.vol, infl, 600, 11);
            if (s.ending.Count(x => x >= goal) >= 0.80 * s.ending.Length) hi = mid; else lo = mid;
            // ans is the smallest tested amount that met 80%. If none did, it stays at the
            // starting upper bound.
            ans = hi;
        }

        PlanStats.Children.Clear();
        void Stat(string l, string v, IBrush fg)
        {
            var sp = new StackPanel { Margin = new Avalonia.Thickness(0, 0, 26, 4) };
            sp.Children.Add(new TextBlock { Text = l, FontSize = 10.5, Foreground = Muted });
            sp.Children.Add(new TextBlock { Text = v, FontSize = 19, FontWeight = Avalonia.Media.FontWeight.Bold, Foreground = fg });
            PlanStats.Children.Add(sp);
        }
        // Colour bands: at least 80% green, at least 50% amber, otherwise red.
        Stat("CHANCE OF REACHING GOAL", $"{pct:0}%", pct >= 80 ? Green : pct >= 50 ? Amber : Red);
        Stat("LIKELY (MIDDLE)", Money(p50[^1]), Blue);
        Stat("BAD MARKETS (10%)", Money(p10[^1]), Red);
        Stat("GOOD MARKETS (90%)", Money(p90[^1]), Green);
        Stat("YOU PUT IN", Money(put), TextB);

        string g = (GoalName.Text ?? "Goal").Trim();
        // The suggested amount is rounded up to the next $10, e.g. 1234.2 → 1240. Extra years are
        // suggested only for plans under 40 years.
        PlanAdvice.Text = pct >= 80
            ? $"✓ {g}: on track. Even in fairly bad markets you'd likely have {Money(p10[^1])} (today's dollars)."
            : $"{g}: {pct:0}% chance at ${monthly:N0}/month. Saving about ${Math.Ceiling(ans / 10.0) * 10:N0}/month would raise it to ~80%" + (years < 40 ? ", or give it a few more years." : ".");
        PlanAdvice.Foreground = pct >= 80 ? Green : pct >= 50 ? Amber : Red;
        // Stored for Draw, which places the goal line from it.
        _goal = goal;
        Draw();
    }

    /// <summary>
    /// Examples: 1,250,000 → "$1.25M"; 45,600 → "$46K"; anything under 1000 shows whole dollars.
    /// </summary>
    private static string Money(double v) => v >= 1_000_000 ? $"${v / 1_000_000:0.00}M" : v >= 1000 ? $"${v / 1000:0}K" : $"${v:0}";

    private void Draw()
    {
        PlanCanvas.Children.Clear();
        // Nothing is drawn until the first Recalc has filled the series.
        if (_p50 == null || _p10 == null || _p90 == null) return;
        double w = PlanCanvas.Bounds.Width, h = PlanCanvas.Bounds.Height;
        // Canvases smaller than 100×80 are left empty.
        if (w < 100 || h < 80) return;
        int years = _p50.Length - 1;
        // Leaves 10% headroom over the goal and a further 5% over the larger of that and the top
        // p90 value.
        double max = Math.Max(_goal * 1.1, _p90.Max()) * 1.05;

        // 64 px on the left is kept for axis labels and 10 px on the right. Math.Max avoids
        // dividing by zero when years is 0.
        double X(int y) => 64 + (double)y * (w - 64 - 10) / Math.Max(1, years);
        // Screen y grows downward, so the value is inverted. 6 px is kept at the top and 22 px at
        // the bottom for year labels.
        double Y(double v) => 6 + (1 - v / max) * (h - 6 - 22);

        // gridlines
        for (int i = 0; i <= 4; i++)
        {
            // Five gridlines at 0, ¼, ½, ¾ and the full max.
            double v = max * i / 4;
            PlanCanvas.Children.Add(new Avalonia.Controls.Shapes.Line { StartPoint = new Avalonia.Point(64, Y(v)), EndPoint = new Avalonia.Point(w, Y(v)), Stroke = Grid1, StrokeThickness = 1 });
            var l = new TextBlock { Text = Money(v), FontSize = 10, Foreground = Muted };
            Canvas.SetLeft(l, 0); Canvas.SetTop(l, Y(v) - 7);
            PlanCanvas.Children.Add(l);
        }

        // confidence band 10–90
        var band = new Avalonia.Controls.Shapes.Polygon
        {
            Points = _p90.Select((v, i) => new Avalonia.Point(X(i), Y(v))).Concat(_p10.Select((v, i) => new Avalonia.Point(X(i), Y(v))).Reverse()).ToList(),
            Fill = new SolidColorBrush(Color.Parse("#58A6FF"), 0.12)
        };
        // The band runs along p90 left to right, then back along p10 reversed, giving a closed
        // outline.
        PlanCanvas.Children.Add(band);

        // lines
        void Line(double[] s, IBrush c, double th)
        {
            PlanCanvas.Children.Add(new Avalonia.Controls.Shapes.Polyline { Points = s.Select((v, i) => new Avalonia.Point(X(i), Y(v))).ToList(), Stroke = c, StrokeThickness = th });
        }
        // The median is drawn last so it sits on top of the other lines.
        Line(_p10, Red, 1.5); Line(_p90, Green, 1.5); Line(_p50, Blue, 3);

        // goal line
        PlanCanvas.Children.Add(new Avalonia.Controls.Shapes.Line { StartPoint = new Avalonia.Point(64, Y(_goal)), EndPoint = new Avalonia.Point(w, Y(_goal)), Stroke = Amber, StrokeThickness = 1.5, StrokeDashArray = new Avalonia.Collections.AvaloniaList<double> { 5, 4 } });
        var gl = new TextBlock { Text = "goal " + Money(_goal), FontSize = 11, Foreground = Amber };
        Canvas.SetLeft(gl, 70); Canvas.SetTop(gl, Y(_goal) - 16);
        PlanCanvas.Children.Add(gl);

        // year labels
        int step = Math.Max(1, years / 6);
        // step is years/6 in integer division, e.g. 25 years → 4, so labels fall at 0, 4, …, 24.
        for (int y = 0; y <= years; y += step)
        {
            var l = new TextBlock { Text = y == 0 ? "now" : $"{DateTime.Today.Year + y}", FontSize = 10, Foreground = Muted };
            // Measuring first gives a width, so the label can be centred on its x position.
            l.Measure(Avalonia.Size.Infinity);
            Canvas.SetLeft(l, X(y) - l.DesiredSize.Width / 2); Canvas.SetTop(l, h - 22 + 4);
            PlanCanvas.Children.Add(l);
        }
    }
}
