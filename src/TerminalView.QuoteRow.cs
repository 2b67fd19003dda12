/*
 * Builds one quote row as a four-column Avalonia grid whose visible values all come from bindings.
 * Each child binds by property name (Name, Symbol, Points, Baseline, Price, Change, ChangeFg,
 * ChangeBg) against the DataContext the row inherits. The method keeps no state, and each call
 * returns a new row.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace TalnoVio.Desktop;

public partial class TerminalView : UserControl
{
    /// <summary>One row of the stock terminal: NAME, 30d variation strip, PRICE, CHANGE pill.</summary>
    private static Control BuildQuoteRow()
    {
        // Only the star column absorbs leftover width, so on a narrow row the name shrinks and
        // ellipsis-trims while the 56-pixel chart, price and pill keep their size.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),    // NAME, SYM as tooltip
                new ColumnDefinition(new GridLength(56, GridUnitType.Pixel)), // 30d variation strip
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),    // PRICE
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),    // CHANGE pill
            },
            Margin = new Thickness(0, 4, 0, 4),
        };

        // No Grid.SetColumn call is made here, so the name stays in the default column 0.
        var name = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.Bind(ToolTip.TipProperty, new Binding("Symbol"));
        row.Children.Add(name);

        var chart = new LineChart
        {
            Compact = true,
            Height = 20,
            Margin = new Thickness(4, 0, 4, 0),
        };
        Grid.SetColumn(chart, 1);
        chart.Bind(LineChart.PointsProperty, new Binding("Points"));
        chart.Bind(LineChart.BaselineProperty, new Binding("Baseline"));
        row.Children.Add(chart);

        // MinWidth 64 with right alignment keeps prices of differing digit counts lined up across
        // rows.
        var price = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 8, 0),
            MinWidth = 64,
            TextAlignment = TextAlignment.Right,
        };
        Grid.SetColumn(price, 2);
        price.Bind(TextBlock.TextProperty, new Binding("Price"));
        row.Children.Add(price);

        var change = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        change.Bind(TextBlock.TextProperty, new Binding("Change"));
        change.Bind(TextBlock.ForegroundProperty, new Binding("ChangeFg"));

        // The border paints the bound background while the inner text paints the bound foreground,
        // so both colours follow the item; MinWidth 58 keeps short pills the same width.
        var pill = new Border
        {
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(5, 1, 5, 1),
            MinWidth = 58,
            VerticalAlignment = VerticalAlignment.Center,
            Child = change,
        };
        Grid.SetColumn(pill, 3);
        pill.Bind(Border.BackgroundProperty, new Binding("ChangeBg"));
        row.Children.Add(pill);

        return row;
    }
}
