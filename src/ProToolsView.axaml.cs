/*
 * Reads tickers from the correlation box and fetches a correlation matrix for the chosen range. It
 * shows the matrix as a heat-coloured grid and reports the most and least correlated pairs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;

namespace TalnoVio.Desktop;

public partial class ProToolsView : UserControl
{
    public sealed record FactorRow(string Name, string Score, IBrush Fg, string Why);
    public sealed record HeadlineRow(string Title, string Meta, IBrush Fg, string Url);

    static readonly FuncDataTemplate<object> TextLineTemplate = new((_, _) => new TextBlock
    {
        [!TextBlock.TextProperty] = new Binding(),
        TextWrapping = TextWrapping.Wrap,
        FontSize = 13,
        Margin = new Thickness(0, 3, 0, 3),
    });

    // ── Correlation ──────────────────────────────────────────────────────────
    async Task LoadCorrelation()
    {
        // "aapl, msft;aapl" becomes AAPL and MSFT, because blanks and duplicates are dropped; at
        // most 16 tickers are kept.
        List<string> list = [.. (CorrBox.Text ?? "").Split([',', ' ', ';']).Select(s => s.Trim().ToUpperInvariant()).Where(s => s.Length > 0).Distinct().Take(16)];
        if (list.Count < 2) throw new InvalidOperationException("Enter at least two tickers.");
        // A missing selection or Tag falls back to "1y".
        string range = (CorrRange.SelectedItem as ComboBoxItem)?.Tag as string ?? "1y";
        var (names, m, days) = await ProData.CorrelationAsync(list, range);

        // Each row starts with its ticker, then one cell per column; NaN cells show a dash.
        var rows = names.Select((s, i) => new[] { (s, Text, HeadBg) }.Concat(names.Select((_, j) => (double.IsNaN(m[i, j]) ? "—" : m[i, j].ToString("0.00"), Text, Heat(m[i, j])))).ToArray()).ToList();
        Table(CorrGrid, new[] { "" }.Concat(names).ToList(), rows, 90, 74);

        List<(string Pair, double R)> pairs = [];
        // Only the upper triangle is scanned, so each pair counts once and the diagonal is
        // skipped.
        for (int i = 0; i < names.Count; i++) for (int j = i + 1; j < names.Count; j++) if (!double.IsNaN(m[i, j])) pairs.Add(($"{names[i]}–{names[j]}", m[i, j]));
        var hi = pairs.OrderByDescending(p => p.R).FirstOrDefault();
        var lo = pairs.OrderBy(p => p.R).FirstOrDefault();
        // If there are no valid pairs, both tuples are default, so the status shows blank pair
        // names and 0.00.
        StatusText.Text = $"{days} shared trading days · most alike: {hi.Pair} ({hi.R:0.00}) · best diversifier: {lo.Pair} ({lo.R:0.00})";
    }

}
