/*
 * Builds the visual pieces for lists of amount rows in code, plus a three-column panel and a quote
 * card. Each row variant creates only its own amount TextBlock and hands it to BuildRowGrid.
 * BuildRowGrid adds a ticker and a trimmed text line, then binds Ticker, Line and Amount from the
 * row's data context. The card binds Title and Rows, and sends selection changes to
 * Quote_Selected.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;

namespace TalnoVio.Desktop;

public partial class TerminalView : UserControl
{
    /// <summary>
    /// BuildRowGrid overwrites the amount TextBlock's column, Text binding, vertical alignment and
    /// margin, so any of these set by the caller are lost. Font, size, classes and foreground set
    /// by the caller are kept.
    /// </summary>
    private static Grid BuildRowGrid(TextBlock amount)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("64,*,Auto"),
            Margin = new Thickness(0, 4, 0, 4)
        };

        var ticker = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        ticker.Bind(TextBlock.TextProperty, new Binding("Ticker"));
        grid.Children.Add(ticker);

        var line = new TextBlock
        {
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(line, 1);
        line.Bind(TextBlock.TextProperty, new Binding("Line"));
        grid.Children.Add(line);

        Grid.SetColumn(amount, 2);
        amount.Bind(TextBlock.TextProperty, new Binding("Amount"));
        amount.VerticalAlignment = VerticalAlignment.Center;
        amount.Margin = new Thickness(8, 0, 0, 0);
        grid.Children.Add(amount);

        return grid;
    }

    private static Control BuildSignedAmountRow(FontWeight amountWeight)
    {
        var amount = new TextBlock { FontWeight = amountWeight };
        // The amount colour comes from the row's AmountFg value, so the data decides it. Muted
        // rows use the "muted" style class instead.
        amount.Bind(TextBlock.ForegroundProperty, new Binding("AmountFg"));
        return BuildRowGrid(amount);
    }

    private static Control BuildSemiBoldAmountRow() => BuildSignedAmountRow(FontWeight.SemiBold);

    private static Control BuildMutedAmountRow()
    {
        var amount = new TextBlock { FontSize = 12 };
        amount.Classes.Add("muted");
        return BuildRowGrid(amount);
    }

    private static Control BuildBoldAmountRow() => BuildSignedAmountRow(FontWeight.Bold);

    private static Panel BuildThreeColumnPanel()
    {
        var panel = new UniformGrid();
        // Template priority outranks style setters, but a local value set later still replaces the
        // three-column count.
        panel.SetValue(UniformGrid.ColumnsProperty, 3, BindingPriority.Template);
        return panel;
    }

    private Control BuildQuoteCard()
    {
        var title = new TextBlock { Margin = new Thickness(4, 0, 0, 6) };
        title.Classes.Add("label");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));

        var rows = new ListBox
        {
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildQuoteRow())
        };
        rows.Classes.Add("rows");
        rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));
        // With Direct and Bubble, Quote_Selected runs for the ListBox's own selection changes and
        // also for ones that bubble up from descendants.
        rows.AddHandler(SelectingItemsControl.SelectionChangedEvent, Quote_Selected,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);

        var card = new Border
        {
            Margin = new Thickness(0, 0, 14, 14),
            Padding = new Thickness(14, 12, 14, 12),
            Child = new StackPanel { Children = { title, rows } }
        };
        card.Classes.Add("card");
        return card;
    }
}
