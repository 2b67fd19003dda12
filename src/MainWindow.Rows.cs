/*
 * Builds the main window's row templates in code: a two-line trade row and a one-line per-source
 * statistics row. Each method creates a new Grid that shows nothing by itself. Its text and
 * colours come from bindings by property name, which resolve against the row's DataContext. The
 * methods are static and share no state, so every call returns an independent control tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace TalnoVio.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Column 0 holds the side badge at its own width, and column 1 is a fixed 60 for the symbol.
    /// The amount takes the remaining star width, and the result sits at the right at its own
    /// width. Row 1 is the detail line.
    /// </summary>
    private static Control BuildTradeRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,60,*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            Margin = new Thickness(0, 5, 0, 5)
        };

        var sideText = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.Bold
        };
        sideText[!TextBlock.TextProperty] = new Binding("Side");
        sideText[!TextBlock.ForegroundProperty] = new Binding("SideFg");

        var sideBadge = new Border
        {
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(6, 1, 6, 1),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 1, 8, 0),
            Child = sideText
        };
        // The badge colour is bound on the Border and the text colour on the TextBlock inside it,
        // so a side needs both SideBg and SideFg.
        sideBadge[!Border.BackgroundProperty] = new Binding("SideBg");
        grid.Children.Add(sideBadge);

        var symbolText = new TextBlock { FontWeight = FontWeight.Bold };
        Grid.SetColumn(symbolText, 1);
        symbolText[!TextBlock.TextProperty] = new Binding("Symbol");
        grid.Children.Add(symbolText);

        var amountText = new TextBlock { FontSize = 12 };
        Grid.SetColumn(amountText, 2);
        amountText[!TextBlock.TextProperty] = new Binding("Amount");
        grid.Children.Add(amountText);

        var resultText = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            FontSize = 12
        };
        Grid.SetColumn(resultText, 3);
        resultText[!TextBlock.TextProperty] = new Binding("Result");
        resultText[!TextBlock.ForegroundProperty] = new Binding("ResultFg");
        grid.Children.Add(resultText);

        var detailText = new TextBlock
        {
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // The detail line starts under the symbol, not the badge, and spans columns 1 to 3, so it
        // lines up with the symbol.
        Grid.SetRow(detailText, 1);
        Grid.SetColumn(detailText, 1);
        Grid.SetColumnSpan(detailText, 3);
        detailText.Classes.Add("muted");
        // Reason feeds both the tooltip and the second run, so a reason cut off by the ellipsis
        // can still be read in full on hover.
        detailText[!ToolTip.TipProperty] = new Binding("Reason");

        var whenRun = new Run();
        whenRun[!Run.TextProperty] = new Binding("When");
        var reasonRun = new Run();
        reasonRun[!Run.TextProperty] = new Binding("Reason");
        // The result reads as "When · Reason". Only the middle separator run is fixed text.
        detailText.Inlines = new InlineCollection
        {
            whenRun,
            new Run(" · "),
            reasonRun
        };
        grid.Children.Add(detailText);

        return grid;
    }

    /// <summary>
    /// Fixed widths of 60, 70 and 80 keep the numeric columns aligned from row to row. The source
    /// name in column 0 takes whatever width is left.
    /// </summary>
    private static Control BuildSourceStatsRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,60,70,80"),
            Margin = new Thickness(0, 8, 0, 8)
        };

        var sourceText = new TextBlock { FontWeight = FontWeight.SemiBold };
        sourceText[!TextBlock.TextProperty] = new Binding("Source");
        grid.Children.Add(sourceText);

        var tradesText = new TextBlock();
        Grid.SetColumn(tradesText, 1);
        tradesText[!TextBlock.TextProperty] = new Binding("Trades");
        grid.Children.Add(tradesText);

        var winRateText = new TextBlock();
        Grid.SetColumn(winRateText, 2);
        winRateText[!TextBlock.TextProperty] = new Binding("WinRate");
        grid.Children.Add(winRateText);

        var averageText = new TextBlock { FontWeight = FontWeight.Bold };
        Grid.SetColumn(averageText, 3);
        averageText[!TextBlock.TextProperty] = new Binding("AvgPl");
        averageText[!TextBlock.ForegroundProperty] = new Binding("AvgFg");
        grid.Children.Add(averageText);

        return grid;
    }
}
