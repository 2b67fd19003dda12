/*
 * Builds and wires the series picker and period input that edit one Operand: picking a new series
 * resets its kind, period and Mult and updates the period box, while period edits write straight
 * back.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TalnoVio.Strategies;

namespace TalnoVio.Desktop;

public partial class BotsView : UserControl
{
    internal static ComboBox BuildSeriesBox(bool allowNumber, Operand o)
    {
        var keep = SeriesChoices.Where(x => allowNumber || x.Kind != Series.Number).ToList();
        var box = new ComboBox { ItemsSource = keep.Select(x => x.Label).ToList(), HorizontalAlignment = HorizontalAlignment.Stretch };
        // If the operand's kind is absent from the kept choices (e.g. Number with allowNumber
        // false), FindIndex gives -1 and the clamp selects the first choice.
        box.SelectedIndex = Math.Max(0, keep.FindIndex(x => x.Kind == o.Kind));
        // Tag carries the filtered list so WireOperand can map SelectedIndex back to its choice.
        box.Tag = keep;
        return box;
    }

    internal static NumericUpDown BuildPeriodBox(Operand o) => new()
    {
        Value = (decimal)o.Period, Minimum = -1_000_000, Maximum = 100_000_000, Increment = 1, FormatString = "0.##",
        IsVisible = NeedsPeriod(o.Kind), ShowButtonSpinner = false
    };

    internal static void WireOperand(ComboBox box, NumericUpDown per, Operand o)
    {
        box.SelectionChanged += (_, _) =>
        {
            var keep = (List<(Series Kind, string Label, double Period)>)box.Tag!;
            if (box.SelectedIndex < 0) return;
            // Reselecting the current kind returns early, keeping an edited period and Mult.
            if (o.Kind == keep[box.SelectedIndex].Kind) return;
            o.Kind = keep[box.SelectedIndex].Kind;
            o.Period = keep[box.SelectedIndex].Period;
            o.Mult = 1;
            per.Value = (decimal)o.Period;
            per.IsVisible = NeedsPeriod(o.Kind);
        };
        // A cleared box (null) stores period 0.
        per.ValueChanged += (_, _) => o.Period = (double)(per.Value ?? 0);
    }

    // ---------- editor ----------

    private bool IsEdited(Strategy b) => b.Id == _edit!.Id;

    private void ShowScanProgress((int Made, int Total) p) => StatusText.Text = $"Scanning {p.Made}/{p.Total}…";
}
