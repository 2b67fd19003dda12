/*
 * Builds one trade row: a two-row grid whose text is bound by property name to the row's data
 * context. The top row shows ticker, member and a coloured copy label, and the second row joins
 * dates and return into one muted line.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace TalnoVio.Desktop;

/// <summary>One notable trader: who they are, what they did, whether to copy.</summary>
public partial class SmartMoneyView : UserControl
{
    private static Control BuildTradeRow()
    {
        // The 64-pixel first column keeps tickers aligned across rows, the star column takes the
        // leftover width, and the auto column fits the copy label.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(64, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
            },
            RowDefinitions = new RowDefinitions
            {
                new RowDefinition(new GridLength(0, GridUnitType.Auto)),
                new RowDefinition(new GridLength(0, GridUnitType.Auto))
            },
            Margin = new Thickness(0, 6, 0, 6)
        };

        var ticker = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        ticker.Bind(TextBlock.TextProperty, new Binding("Ticker"));
        grid.Children.Add(ticker);

        // Ellipsis trimming lets a long member name shrink inside the star column instead of
        // crowding out the copy label.
        var member = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(member, 1);
        member.Bind(TextBlock.TextProperty, new Binding("Member"));
        grid.Children.Add(member);

        var copy = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(copy, 2);
        copy.Bind(TextBlock.TextProperty, new Binding("Copy"));
        // The foreground brush comes from the data item as well.
        copy.Bind(TextBlock.ForegroundProperty, new Binding("CopyFg"));
        grid.Children.Add(copy);

        var details = new TextBlock { FontSize = 11 };
        details.Classes.Add("muted");
        Grid.SetRow(details, 1);
        Grid.SetColumn(details, 1);
        // Spanning columns 1 and 2 leaves the ticker column empty on the second row.
        Grid.SetColumnSpan(details, 2);

        var dates = new Run();
        dates.Bind(Run.TextProperty, new Binding("Dates"));
        details.Inlines!.Add(dates);

        // Fixed separator text sits between the two bound runs.
        details.Inlines.Add(new Run { Text = "  ·  their return " });

        var their = new Run();
        their.Bind(Run.TextProperty, new Binding("Their"));
        details.Inlines.Add(their);

        grid.Children.Add(details);

        return grid;
    }
}
