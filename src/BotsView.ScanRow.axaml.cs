/*
 * Builds the row template for the scan results list: a nine-column grid whose cells bind by
 * property name to the row's data context. The text cells show symbol and price, setup and timing,
 * rules, score, win, average, trades and drawdown. Two buttons put the row's Symbol or Index in
 * their Tag and send clicks to ScanChart_Click and ScanMake_Click. The row keeps no state of its
 * own, so every binding depends on the data item having those property names.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace TalnoVio.Desktop;

public partial class BotsView : UserControl
{
    // Row of the scan results list.
    private Control BuildScanRow()
    {
        // The star column (index 2) takes whatever width is left after the fixed columns, so the
        // rules text absorbs resizing. The final Auto column sizes to the buttons.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("90,170,*,80,80,90,90,90,Auto"),
            Margin = new Thickness(0, 4, 0, 4)
        };

        // There is no Grid.SetColumn call, so this panel stays in column 0 by default.
        var symbolPanel = new StackPanel();
        var symbol = new TextBlock { FontWeight = FontWeight.Bold };
        symbol.Bind(TextBlock.TextProperty, new Binding("Symbol"));
        symbolPanel.Children.Add(symbol);
        var price = new TextBlock { FontSize = 11 };
        price.Bind(TextBlock.TextProperty, new Binding("Price"));
        price.Classes.Add("muted");
        symbolPanel.Children.Add(price);
        row.Children.Add(symbolPanel);

        var setupPanel = new StackPanel();
        Grid.SetColumn(setupPanel, 1);
        var setup = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 12.5 };
        setup.Bind(TextBlock.TextProperty, new Binding("Setup"));
        setupPanel.Children.Add(setup);
        var when = new TextBlock { FontSize = 11 };
        when.Bind(TextBlock.TextProperty, new Binding("When"));
        when.Classes.Add("muted");
        setupPanel.Children.Add(when);
        row.Children.Add(setupPanel);

        // The rules text wraps inside the star column. The right margin of 8 keeps wrapped lines
        // off the score column.
        var rules = new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new ImmutableSolidColorBrush(0xFF9DA7B3),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };
        Grid.SetColumn(rules, 2);
        rules.Bind(TextBlock.TextProperty, new Binding("Rules"));
        row.Children.Add(rules);

        var score = new TextBlock { FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(score, 3);
        score.Bind(TextBlock.TextProperty, new Binding("Score"));
        // The colour comes from the bound ScoreFg, so each data item chooses its own score colour.
        score.Bind(TextBlock.ForegroundProperty, new Binding("ScoreFg"));
        row.Children.Add(score);

        var win = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(win, 4);
        win.Bind(TextBlock.TextProperty, new Binding("Win"));
        row.Children.Add(win);

        var avg = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(avg, 5);
        avg.Bind(TextBlock.TextProperty, new Binding("Avg"));
        avg.Bind(TextBlock.ForegroundProperty, new Binding("AvgFg"));
        row.Children.Add(avg);

        var trades = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(trades, 6);
        trades.Bind(TextBlock.TextProperty, new Binding("Trades"));
        row.Children.Add(trades);

        // Unlike score and average, drawdown uses a fixed brush rather than a bound one.
        var drawdown = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFFF85149),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(drawdown, 7);
        drawdown.Bind(TextBlock.TextProperty, new Binding("Dd"));
        row.Children.Add(drawdown);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        Grid.SetColumn(actions, 8);

        var chart = new Button { Content = "Chart", Padding = new Thickness(8, 3, 8, 3), FontSize = 12 };
        chart.Classes.Add("btn");
        // Tag carries this row's Symbol, so a single ScanChart_Click handler can be attached to
        // every row's button.
        chart.Bind(Control.TagProperty, new Binding("Symbol"));
        chart.Click += ScanChart_Click;
        actions.Children.Add(chart);

        var make = new Button { Content = "Make bot", Padding = new Thickness(8, 3, 8, 3), FontSize = 12 };
        make.Classes.Add("go");
        // This button carries Index in its Tag instead of Symbol.
        make.Bind(Control.TagProperty, new Binding("Index"));
        make.Click += ScanMake_Click;
        actions.Children.Add(make);

        row.Children.Add(actions);

        return row;
    }
}
