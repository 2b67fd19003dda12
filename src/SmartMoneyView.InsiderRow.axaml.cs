/*
 * Builds one table row in code as a six-column grid. Each text, the badge's visibility and the
 * role colour are bound by property name (Date, Ticker, Company, Insider, Cluster, Role, RoleFg,
 * Bought, Shares), so the row shows nothing until it gets a data context holding those values.
 * Each call returns a new control tree, so rows share no state beyond the Accent brush they look
 * up.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace TalnoVio.Desktop;

/// <summary>
/// One insider event rendered as a glance-able row: date, ticker, company, the
/// insider's name with a "CLUSTER" badge and a coloured role line, the amount
/// bought and a muted share count.
/// </summary>
public partial class SmartMoneyView : UserControl
{
    private Control BuildEventRow()
    {
        // Date, ticker, bought and shares get fixed pixel widths. The two star columns split
        // whatever width is left equally between company and insider, so only those two shrink or
        // grow with the window.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(92, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(70, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(110, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(120, GridUnitType.Pixel)),
            },
            Margin = new Thickness(0, 6, 0, 6),
        };

        var date = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };
        date.Bind(TextBlock.TextProperty, new Binding("Date"));
        date.Classes.Add("muted");
        // No Grid.SetColumn call is made here, so the date falls into column 0 by default.
        row.Children.Add(date);

        var ticker = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(ticker, 1);
        ticker.Bind(TextBlock.TextProperty, new Binding("Ticker"));
        row.Children.Add(ticker);

        var company = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
        };
        Grid.SetColumn(company, 2);
        company.Bind(TextBlock.TextProperty, new Binding("Company"));
        row.Children.Add(company);

        var insiderPanel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
        };
        Grid.SetColumn(insiderPanel, 3);

        var nameLine = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
        };

        var insider = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 170,
        };
        insider.Bind(TextBlock.TextProperty, new Binding("Insider"));
        nameLine.Children.Add(insider);

        var clusterBadge = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFF14321F),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(4, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = "CLUSTER",
                FontSize = 9,
                FontWeight = FontWeight.Bold,
                Foreground = new ImmutableSolidColorBrush(0xFF22C55E),
            },
        };
        // When Cluster is false the badge is hidden and takes no layout space, so the name line
        // shrinks to the name alone.
        clusterBadge.Bind(Visual.IsVisibleProperty, new Binding("Cluster"));
        nameLine.Children.Add(clusterBadge);

        insiderPanel.Children.Add(nameLine);

        var role = new TextBlock
        {
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        role.Bind(TextBlock.TextProperty, new Binding("Role"));
        // The role colour comes from the bound RoleFg value per row, not from a fixed brush.
        role.Bind(TextBlock.ForegroundProperty, new Binding("RoleFg"));
        insiderPanel.Children.Add(role);

        row.Children.Add(insiderPanel);

        var bought = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(bought, 4);
        bought.Bind(TextBlock.TextProperty, new Binding("Bought"));
        // Accent is looked up once, as the row is built, and assigned directly. A later change to
        // that resource won't recolour existing rows, and if it is missing or not a brush the
        // default foreground stays.
        if (this.TryFindResource("Accent", out var accent) && accent is IBrush accentBrush)
            bought.Foreground = accentBrush;
        row.Children.Add(bought);

        var shares = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(shares, 5);
        shares.Bind(TextBlock.TextProperty, new Binding("Shares"));
        // Shares shares the muted style class with the date, so both follow whatever style targets
        // that class.
        shares.Classes.Add("muted");
        row.Children.Add(shares);

        return row;
    }
}
