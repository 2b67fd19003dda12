/*
 * Builds one collection row in code as a four-column grid whose text blocks and button tags are
 * bound by property path to the row's data context, so one builder serves every item. Name and
 * summary line stack in the first column, then come value, P/L and a horizontal strip of action
 * buttons. Both link buttons share OpenUrl_Click, and the remove button goes to
 * RemoveCollection_Click. Each button carries its bound value in Tag.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace TalnoVio.Desktop;

public partial class CollectiblesView : UserControl
{
    // One collection row: name and summary line, value, P/L and the link / remove buttons.
    private Control BuildCollectionRow()
    {
        // The first column takes whatever width is left, while value, P/L and actions size to
        // their content.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
            Margin = new Thickness(0, 5, 0, 5),
        };

        var title = new StackPanel();
        var name = new TextBlock { FontWeight = FontWeight.Bold };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        title.Children.Add(name);
        var line = new TextBlock { FontSize = 11 };
        line.Bind(TextBlock.TextProperty, new Binding("Line"));
        line.Classes.Add("muted");
        title.Children.Add(line);
        row.Children.Add(title);

        var value = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 10, 0),
        };
        Grid.SetColumn(value, 1);
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        row.Children.Add(value);

        var pl = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        };
        Grid.SetColumn(pl, 2);
        pl.Bind(TextBlock.TextProperty, new Binding("Pl"));
        // The P/L colour comes from the data through PlFg rather than being fixed here.
        pl.Bind(TextBlock.ForegroundProperty, new Binding("PlFg"));
        row.Children.Add(pl);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        Grid.SetColumn(actions, 3);

        var stockX = CreateRowButton("StockX", "StockX");
        stockX.Click += OpenUrl_Click;
        actions.Children.Add(stockX);

        var ebay = CreateRowButton("eBay sold", "Ebay");
        ebay.Click += OpenUrl_Click;
        actions.Children.Add(ebay);

        // This button's Tag is bound to Id, not to a link.
        var remove = CreateRowButton("✕", "Id");
        remove.Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFF85149));
        remove.Click += RemoveCollection_Click;
        actions.Children.Add(remove);

        row.Children.Add(actions);
        return row;
    }

    /// <summary>
    /// tagPath is a binding path, such as "Ebay", resolved against whatever data context the row
    /// receives.
    /// </summary>
    private static Button CreateRowButton(string content, string tagPath)
    {
        var button = new Button
        {
            Content = content,
            Padding = new Thickness(6, 2, 6, 2),
            FontSize = 11,
        };
        button.Classes.Add("btn");
        // TagProperty is the inherited static Control.TagProperty, bound here on the new button.
        button.Bind(TagProperty, new Binding(tagPath));
        return button;
    }
}
