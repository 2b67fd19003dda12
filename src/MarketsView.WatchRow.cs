using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace TalnoVio.Desktop;

/// <summary>
/// The Markets page: watched symbols, price alerts and open orders. Read-only, no orders.
/// </summary>
public partial class MarketsView : UserControl
{
    /// <summary>A labelled figure in the top strip.</summary>
    public sealed record TermStat(string Label, string Value, IBrush Fg);

    /// <summary>An alert rendered as a row: its symbol, rule and status.</summary>
    public sealed record AlertRow(PriceAlert Alert, string Symbol, string Rule, string Status, IBrush StatusFg);

    /// <summary>An open order rendered as a row: id, summary line and muted detail.</summary>
    public sealed record OrderRow(string Id, string Line, string Sub);

    /// <summary>
    /// One watchlist row: symbol and name on the left, a compact chart in the middle,
    /// price and change badge on the right.
    /// </summary>
    private static Control BuildWatchRow()
    {
        // Column 0 is star-sized so the symbol and name take whatever width is left. The chart
        // stays a fixed 70 px and the price column sizes to its content, so rows line up down the
        // list.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(70, GridUnitType.Pixel)),
                new ColumnDefinition(GridLength.Auto),
            },
            Margin = new Thickness(0, 8, 0, 8),
        };

        var symbol = new TextBlock { FontWeight = FontWeight.Bold };
        symbol.Bind(TextBlock.TextProperty, new Binding("Symbol"));

        // Names are trimmed at 120 px with an ellipsis so a long name cannot widen the left
        // column.
        var name = new TextBlock
        {
            FontSize = 10.5,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 120,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.Classes.Add("muted");

        var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        left.Children.Add(symbol);
        left.Children.Add(name);
        grid.Children.Add(left);

        // Compact mode with a 28 px height keeps the trend line within the row's 8 px top and
        // bottom margins. The 6 px side margins keep it clear of both text columns.
        var chart = new LineChart
        {
            Compact = true,
            Height = 28,
            Margin = new Thickness(6, 0, 6, 0),
        };
        Grid.SetColumn(chart, 1);
        // Points and Baseline are bound separately, so a row's chart updates whenever either one
        // changes.
        chart.Bind(LineChart.PointsProperty, new Binding("Points"));
        chart.Bind(LineChart.BaselineProperty, new Binding("Baseline"));
        grid.Children.Add(chart);

        var price = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        price.Bind(TextBlock.TextProperty, new Binding("Price"));

        var change = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.Bold,
        };
        change.Bind(TextBlock.TextProperty, new Binding("Change"));
        change.Bind(TextBlock.ForegroundProperty, new Binding("ChangeFg"));

        // The badge gets its background from ChangeBg while the text takes its colour from
        // ChangeFg. Both come from the row item so they can be kept in step.
        var badge = new Border
        {
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(5, 1, 5, 1),
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 2, 0, 0),
            Child = change,
        };
        badge.Bind(Border.BackgroundProperty, new Binding("ChangeBg"));

        // A MinWidth of 82 stops the Auto column from narrowing when a shorter price appears.
        // Without it, the chart column would shift between rows.
        var right = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 82,
        };
        Grid.SetColumn(right, 2);
        right.Children.Add(price);
        right.Children.Add(badge);
        grid.Children.Add(right);

        return grid;
    }
}
