/*
 * Builds summary cards into the PortCards panel and supplies helpers that colour and format a
 * percentage against a baseline, treating NaN as no data.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TalnoVio.Desktop;

public partial class ProToolsView : UserControl
{
    /// <summary>
    /// Nothing here clears PortCards, so each call appends one more card; a null brush leaves the
    /// value's default foreground.
    /// </summary>
    private void AddPortCard(string label, string value, string sub, Avalonia.Media.IBrush? fg)
    {
        var card = new Border
        {
            Classes = { "card" }, Width = 200, Margin = new Thickness(0, 0, 10, 10), Padding = new Thickness(14)
        };
        var panel = new StackPanel { Spacing = 3 };
        panel.Children.Add(new TextBlock { Text = label, Classes = { "label" } });
        panel.Children.Add(new TextBlock
        {
            Text = value, FontSize = 22, FontWeight = Avalonia.Media.FontWeight.Black, Foreground = fg
        });
        panel.Children.Add(new TextBlock
        {
            Text = sub, FontSize = 11, Foreground = Muted, TextWrapping = Avalonia.Media.TextWrapping.Wrap
        });
        card.Child = panel;
        PortCards.Children.Add(card);
    }

    /// <summary>
    /// Values within 0.2 of b either way get Text, e.g. with b = 1.0, v = 1.3 is Green, v = 0.7
    /// Red, v = 1.1 Text.
    /// </summary>
    internal static Avalonia.Media.IBrush BrushForDelta(double v, double b) =>
        double.IsNaN(v) ? Muted : v > b + 0.2 ? Green : v < b - 0.2 ? Red : Text;

    /// <summary>
    /// Always shows a sign and one decimal, e.g. 2.345 gives "+2.3%", -1.2 gives "-1.2%".
    /// </summary>
    internal static string FormatPercent(double v) => double.IsNaN(v) ? "—" : $"{v:+0.0;-0.0}%";
}
