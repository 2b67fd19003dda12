/*
 * Builds, in code rather than markup, the row controls this view uses for its lists: stat pairs,
 * activity entries, resting orders, rules and trade rows. Each builder returns a new Grid whose
 * text blocks bind by property name, so what they show comes from the data context the row is
 * given; nothing here sets that context. The only shared state is the static monospace font.
 * Resting-order rows also wire their Cancel button to the class's CancelResting_Click handler.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
namespace TalnoVio.Desktop;
public partial class MarketsView : UserControl
{
    /// <summary>
    /// Comma-separated fallback list: the first family found on the machine is used. One static
    /// instance is shared by every row built here.
    /// </summary>
    private static readonly FontFamily MonoFont = new FontFamily("Consolas,Menlo,monospace");

    /// <summary>
    /// Label on the left takes the remaining width ("*"), and the value sits in an Auto column
    /// sized to its text, so values line up against the right edge.
    /// </summary>
    private Control BuildStatRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 3, 0, 3)
        };

        var label = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.FromUInt32(0xFF9DA7B3)),
            FontSize = 11.5,
            FontFamily = MonoFont
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        grid.Children.Add(label);

        var value = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.Bold,
            FontFamily = MonoFont
        };
        Grid.SetColumn(value, 1);
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        // The value's colour is bound per item, while the label's colour is fixed.
        value.Bind(TextBlock.ForegroundProperty, new Binding("Fg"));
        grid.Children.Add(value);

        return grid;
    }

    /// <summary>
    /// Columns are a fixed 64 for the time, a star column for the title, and Auto for the source.
    /// In a 300-wide row with a 40-wide source plus its 8 left margin, the title gets 300 - 64 - 48
    /// = 188.
    /// </summary>
    private Control BuildActivityRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("64,*,Auto"),
            Margin = new Thickness(0)
        };

        var when = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.FromUInt32(0xFFFFA028)),
            FontSize = 11,
            FontFamily = MonoFont
        };
        when.Bind(TextBlock.TextProperty, new Binding("When"));
        grid.Children.Add(when);

        // The star column bounds the title's width, so a long title is cut with an ellipsis
        // instead of pushing the source out of view.
        var title = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.FromUInt32(0xFFE6EDF3)),
            FontSize = 11.5,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(title, 1);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        grid.Children.Add(title);

        var source = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.FromUInt32(0xFF7D8590)),
            FontSize = 10.5,
            Margin = new Thickness(8, 0, 0, 0)
        };
        Grid.SetColumn(source, 2);
        source.Bind(TextBlock.TextProperty, new Binding("Source"));
        grid.Children.Add(source);

        return grid;
    }

    /// <summary>
    /// Two wrapping lines of order text on the left, with a Cancel button vertically centred in the
    /// Auto column on the right.
    /// </summary>
    private Control BuildRestingOrderRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 4, 0, 4)
        };

        var text = new StackPanel();

        var line = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        };
        line.Bind(TextBlock.TextProperty, new Binding("Line"));
        text.Children.Add(line);

        var sub = new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap
        };
        // No local Foreground is set, so a style matching the "muted" class can colour it; a local
        // value would take precedence over that style.
        sub.Classes.Add("muted");
        sub.Bind(TextBlock.TextProperty, new Binding("Sub"));
        text.Children.Add(sub);

        grid.Children.Add(text);

        var cancel = new Button
        {
            Content = "Cancel",
            Padding = new Thickness(8, 2, 8, 2),
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center
        };
        cancel.Classes.Add("btn");
        Grid.SetColumn(cancel, 1);
        // Each row's button carries that row's Id in Tag, so the one click handler shared by all
        // rows can tell which order was clicked.
        cancel.Bind(Control.TagProperty, new Binding("Id"));
        cancel.Click += CancelResting_Click;
        grid.Children.Add(cancel);

        return grid;
    }

    /// <summary>
    /// Symbol in a fixed 64-wide column, with the rule text and its status stacked to its right.
    /// </summary>
    private Control BuildRuleRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("64,*"),
            Margin = new Thickness(0, 5, 0, 5)
        };

        var symbol = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        symbol.Bind(TextBlock.TextProperty, new Binding("Symbol"));
        grid.Children.Add(symbol);

        var details = new StackPanel();
        Grid.SetColumn(details, 1);

        var rule = new TextBlock { FontSize = 12 };
        rule.Bind(TextBlock.TextProperty, new Binding("Rule"));
        details.Children.Add(rule);

        var status = new TextBlock { FontSize = 11 };
        status.Bind(TextBlock.TextProperty, new Binding("Status"));
        // Status colour comes from the item, so each rule's status can be shown in its own colour.
        status.Bind(TextBlock.ForegroundProperty, new Binding("StatusFg"));
        details.Children.Add(status);

        grid.Children.Add(details);

        return grid;
    }

    /// <summary>One Congress or insider trade in the ticker (WhoRow): who and the detail on the
    /// left, the side and amount over the date on the right.</summary>
    private Control BuildWhoRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 4, 0, 4)
        };

        var left = new StackPanel();
        var who = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        who.Bind(TextBlock.TextProperty, new Binding("Who"));
        left.Children.Add(who);

        var detail = new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap
        };
        detail.Classes.Add("muted");
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        left.Children.Add(detail);
        grid.Children.Add(left);

        var right = new StackPanel { Margin = new Thickness(8, 0, 0, 0) };
        Grid.SetColumn(right, 1);

        // Side and amount sit side by side, pushed right so they align with the right-aligned date
        // beneath them.
        var trade = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, HorizontalAlignment = HorizontalAlignment.Right };
        var what = new TextBlock { FontSize = 11, FontWeight = FontWeight.Bold };
        what.Bind(TextBlock.TextProperty, new Binding("What"));
        trade.Children.Add(what);
        var amount = new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold };
        amount.Bind(TextBlock.TextProperty, new Binding("Amount"));
        trade.Children.Add(amount);
        right.Children.Add(trade);

        var date = new TextBlock
        {
            FontSize = 10.5,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        date.Classes.Add("muted");
        date.Bind(TextBlock.TextProperty, new Binding("Date"));
        right.Children.Add(date);
        grid.Children.Add(right);

        return grid;
    }
}
