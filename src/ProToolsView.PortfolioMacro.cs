/*
 * Builds three panels of the pro tools view from async ProData calls: a portfolio risk report, an
 * economy dashboard and an event study for the current symbol. Each loader awaits its data, clears
 * and rebuilds its target panel, then writes a summary into the shared StatusText line. The
 * portfolio loader takes holdings either from the broker's open positions through _host or from
 * text typed into PortBox. The two table views pass rows of (text, foreground, background) tuples
 * to the shared Table helper, and Heat turns a signed return into a translucent green or red cell
 * brush.
 */
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using TalnoVio;

namespace TalnoVio.Desktop;

public partial class ProToolsView : UserControl
{
    /// <summary>
    /// Shared palette for cards, bars and grid cells, created once because the fields are static
    /// readonly.
    /// </summary>
    private static readonly IBrush Green = B("#22C55E");
    private static readonly IBrush Red = B("#F85149");
    private static readonly IBrush Muted = B("#7D8590");
    private static readonly IBrush Text = B("#E6EDF3");
    private static readonly IBrush Amber = B("#F5B83D");
    private static readonly IBrush HeadBg = B("#161D27");
    private static readonly IBrush RowBg = B("#0F141B");
    private static readonly IBrush SelBg = B("#1E2A3A");
    private static readonly IBrush GoodBg = B("#12301C");
    private static readonly IBrush BadBg = B("#3A1518");

    /// <summary>
    /// Throws InvalidOperationException when typed text yields no holding. When the broker has no
    /// open positions, it returns before any analysis runs. Otherwise it replaces the contents of
    /// PortCards and StressList and refills ContribGrid.
    /// </summary>
    async Task LoadPortAsync()
    {
        var holdings = new List<ProData.Holding>();
        // The bot's own open positions.
        if (PortSource.SelectedIndex == 0 && _host != null)
        {
            // Only positions with a positive market value count, and crypto symbols pass through
            // Util.ToPair before use.
            foreach (var p in await _host.Alpaca.GetPositionsAsync())
                if (p.MarketValue > 0) holdings.Add(new(p.IsCrypto ? Util.ToPair(p.Symbol) : p.Symbol, (double)p.MarketValue));
            if (holdings.Count == 0)
            {
                StatusText.Text = "No open positions yet: switch to 'Custom portfolio' and type one (e.g. NVDA 5000, SPY 10000).";
                // Moves the selector to the custom portfolio so that the next run reads typed
                // holdings instead.
                PortSource.SelectedIndex = 1;
                return;
            }
        }
        else
        {
            // Commas and semicolons both separate holdings; a comma between digits stays part of
            // the amount.
            foreach (var part in System.Text.RegularExpressions.Regex.Split(PortBox.Text ?? "", @";|(?<!\d),|,(?!\d)"))
            {
                // Each part must be exactly a symbol and an amount. For example, "NVDA 5000, SPY
                // 10,000" splits at the comma after 5000 but keeps 10,000 whole. Parts with any
                // other token count or a non-positive amount are dropped silently.
                var bits = part.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // A leading $ and thousands commas are stripped before parsing with the invariant
                // culture, so "$10,000" reads as 10000.
                if (bits.Length == 2 && double.TryParse(bits[1].TrimStart('$').Replace(",", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v > 0)
                    holdings.Add(new(bits[0].ToUpperInvariant(), v));
            }
            if (holdings.Count == 0) throw new InvalidOperationException("Type holdings like: NVDA 5000, SPY 10000, BTC/USD 3000");
        }
        StatusText.Text = "Crunching 2 years of daily prices and replaying past crises…";
        var r = await ProData.RiskAsync(holdings);
        PortCards.Children.Clear();
        AddPortCard("PORTFOLIO", $"${r.Total:N0}", $"{holdings.Count} holdings", Text);
        AddPortCard("VALUE AT RISK (95%)", $"-${r.VaR95:N0}", "a bad day you'd expect about once a month", Red);
        AddPortCard("EXPECTED SHORTFALL", $"-${r.ES95:N0}", "average of the worst 5% of days", Red);
        // Annual volatility above 30% shows red, above 18% amber, and anything lower green.
        AddPortCard("VOLATILITY", $"{r.VolAnnual:P0}", "typical yearly swing", r.VolAnnual > 0.30 ? Red : r.VolAnnual > 0.18 ? Amber : Green);
        // The wording uses the 0.9 to 1.1 band, but the amber colour only starts above 1.2.
        AddPortCard("BETA VS S&P 500", $"{r.Beta:0.00}", r.Beta > 1.1 ? "moves more than the market" : r.Beta < 0.9 ? "moves less than the market" : "moves with the market", r.Beta > 1.2 ? Amber : Text);
        AddPortCard("WORST DROP (2Y)", $"{r.MaxDrawdownPct:0}%", "peak to bottom with today's mix", Red);
        AddPortCard("RETURN / RISK", $"{r.SharpeLike:0.00}", "yearly return ÷ volatility (higher = better)", r.SharpeLike > 1 ? Green : r.SharpeLike > 0.5 ? Amber : Red);
        StressList.Children.Clear();
        // The largest absolute loss or gain sets the scale for every bar. The floor of 1 avoids
        // dividing by zero and stops scenarios under 1% from filling the full width.
        var biggest = Math.Max(1, r.Stress.Max(s => Math.Abs(s.PnlPct)));
        foreach (var s in r.Stress)
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("230,*,150") };
            var name = new StackPanel();
            name.Children.Add(new TextBlock { Text = s.Name, FontWeight = FontWeight.SemiBold });
            name.Children.Add(new TextBlock { Text = s.When + " · " + s.Method, FontSize = 10.5, Foreground = Muted, TextTrimming = TextTrimming.CharacterEllipsis });
            row.Children.Add(name);
            // Width is scaled to 360 pixels. With biggest at 40 and a scenario at -10%, the bar is
            // 90 pixels wide; a minimum of 2 keeps near-zero scenarios visible.
            var bar = new Border { Height = 14, CornerRadius = new CornerRadius(3), Background = s.PnlPct < 0 ? Red : Green, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Width = Math.Max(2, Math.Abs(s.PnlPct) / biggest * 360), Margin = new Thickness(10, 0) };
            Grid.SetColumn(bar, 1);
            row.Children.Add(bar);
            // The sign of the dollar amount is written by hand because the absolute value is
            // formatted. For example, -12.3 and -4,500 render as "-12.3%  (-$4,500)".
            var amt = new TextBlock { Text = $"{s.PnlPct:+0.0;-0.0}%  ({(s.PnlUsd < 0 ? "-" : "+")}${Math.Abs(s.PnlUsd):N0})", Foreground = s.PnlPct < 0 ? Red : Green, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
            Grid.SetColumn(amt, 2);
            row.Children.Add(amt);
            StressList.Children.Add(row);
        }
        Table(ContribGrid, new[] { "Holding", "Weight", "Volatility", "Beta", "Share of risk" },
            r.Contributions.Select(c => new (string, IBrush, IBrush)[] { (c.Symbol, Text, null), ($"{c.Weight:P0}", Text, null), ($"{c.Vol:P0}", c.Vol > 0.5 ? Red : Text, null), ($"{c.Beta:0.00}", Text, null), ($"{c.RiskShare:P0}", c.RiskShare > c.Weight * 1.3 ? Red : Text, null) }).ToList(), 110, 110);
        StatusText.Text = $"Based on {r.Days} trading days of history · not a prediction";
    }

    async Task LoadEcstAsync()
    {
        var rows = await ProData.MacroAsync();
        EcstPanel.Children.Clear();
        EcstPanel.Children.Add(new TextBlock { Text = "Economy dashboard", FontSize = 18, FontWeight = FontWeight.Bold });
        // GroupBy keeps groups in the order their first row appears, so section order follows the
        // order ProData returns.
        foreach (var grp in rows.GroupBy(r => r.Group))
        {
            EcstPanel.Children.Add(new TextBlock { Text = grp.Key.ToUpperInvariant(), Classes = { "label" }, Margin = new Thickness(0, 6, 0, 0) });
            var wrap = new WrapPanel();
            foreach (var r in grp)
            {
                // Good is three-valued: true shows green, false shows red, and null shows neutral
                // text.
                var col = r.Good == true ? Green : r.Good == false ? Red : Text;
                var spark = new LineChart { Compact = true, Height = 46, Points = r.History, Margin = new Thickness(0, 6, 0, 0) };
                // The " · " separator is added only when Note is non-empty, so rows with no note
                // show just the source.
                wrap.Children.Add(new Border { Classes = { "card" }, Width = 290, Margin = new Thickness(0, 0, 10, 10), Padding = new Thickness(14, 12), Child = new StackPanel { Spacing = 2, Children =
                {
                    new TextBlock { Text = r.Name, FontWeight = FontWeight.SemiBold },
                    new TextBlock { Text = r.Value, FontSize = 26, FontWeight = FontWeight.Black, Foreground = col },
                    new TextBlock { Text = r.Change, FontSize = 12, Foreground = col },
                    spark,
                    new TextBlock { Text = r.Note + (r.Note.Length > 0 ? " · " : "") + r.Source, FontSize = 10.5, Foreground = Muted, TextWrapping = TextWrapping.Wrap },
                } } });
            }
            EcstPanel.Children.Add(wrap);
        }
        StatusText.Text = $"{rows.Count} indicators · BLS (inflation & jobs, monthly) + live market rates · updated {DateTime.Now:HH:mm}";
    }

    async Task LoadEvtsAsync()
    {
        var (evts, baseline, yrs) = await ProData.EventStudyAsync(_symbol);
        EvtsTitle.Text = $"What happens next? {_symbol} · last {yrs} years";
        // The baseline row is appended last. Every other row's averages and 20-day win rate are
        // coloured by comparison with the baseline value for the same horizon.
        var rows = evts.Concat([baseline]).Select(r =>
        {
            // The baseline row gets the header shading and a muted label, and its "Last time" cell
            // stays blank.
            bool bas = r == baseline; var bg = bas ? HeadBg : null;
            return new (string, IBrush, IBrush)[]
            {
                (r.Event, bas ? Muted : Text, bg), (r.Count.ToString(), Text, bg),
                (FormatPercent(r.Avg1), BrushForDelta(r.Avg1, baseline.Avg1), bg), (FormatPercent(r.Avg5), BrushForDelta(r.Avg5, baseline.Avg5), bg),
                (FormatPercent(r.Avg20), BrushForDelta(r.Avg20, baseline.Avg20), bg), (FormatPercent(r.Avg60), BrushForDelta(r.Avg60, baseline.Avg60), bg),
                (double.IsNaN(r.Win20) ? "—" : $"{r.Win20:0}%", r.Win20 >= baseline.Win20 ? Green : Red, bg),
                (bas ? "" : r.Last?.ToString("MMM d, yyyy") ?? "", Muted, bg),
            };
        }).ToList();
        Table(EvtsGrid, new[] { "When this happened…", "Times", "Next day", "Next week", "Next month", "Next 3 months", "Up after 1 mo", "Last time" }, rows, 300, 110);
        StatusText.Text = "Green = better than a random day, red = worse · source: 10 years of daily prices";
    }

    /// <summary>Heat shading for grid cells: green for positive returns, red for negative. NaN = row background.</summary>
    internal static IBrush Heat(double v)
    {
        if (double.IsNaN(v)) return RowBg;
        // Opacity grows with the size of the return and caps at 1. For example, 0.25 gives alpha
        // 50, and any value of 1 or more gives 200.
        byte a = (byte)(Math.Min(1, Math.Abs(v)) * 200);
        return v >= 0 ? new SolidColorBrush(Color.FromArgb(a, 34, 197, 94)) : new SolidColorBrush(Color.FromArgb(a, 248, 81, 73));
    }
}
