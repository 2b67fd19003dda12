/*
 * Builds two list-row layouts in code rather than markup: one for a macro-event entry and one for
 * a watchlist entry. Neither row holds data itself. Each changing value is a binding resolved
 * against the row's DataContext, so one control tree serves any item object that exposes the bound
 * property names. BoundRun lets single text pieces bind on their own, with fixed separator runs
 * placed between them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace TalnoVio.Desktop;

public partial class TerminalView : UserControl
{
    internal static Control BuildMacroEventRow()
    {
        var headline = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        // Two bound runs with a literal two-space run between them; Country "US" and Title "CPI"
        // render as "US  CPI".
        headline.Inlines!.Add(BoundRun("Country"));
        headline.Inlines.Add(new Run("  "));
        headline.Inlines.Add(BoundRun("Title"));

        var detail = new TextBlock { FontSize = 11 };
        detail.Classes.Add("muted");
        detail.Inlines!.Add(BoundRun("Day"));
        detail.Inlines.Add(new Run(" · "));
        detail.Inlines.Add(BoundRun("When"));
        // The detail line joins three bound values with fixed separators, e.g. Day "Tue", When
        // "08:30", Forecast "0.3%" gives "Tue · 08:30 · forecast 0.3%".
        detail.Inlines.Add(new Run(" · forecast "));
        detail.Inlines.Add(BoundRun("Forecast"));

        var panel = new StackPanel { Margin = new Thickness(0, 3) };
        panel.Children.Add(headline);
        panel.Children.Add(detail);
        return panel;
    }

    internal static Control BuildWatchRow()
    {
        // Column widths are symbol 64, price taking the remaining width, change 70 and relative
        // volume 58; the second row is reserved for the footer.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("64,*,70,58"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            Margin = new Thickness(0, 4)
        };

        // No column or row is set, so the symbol sits in the default cell at column 0, row 0.
        var symbol = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        symbol.Bind(TextBlock.TextProperty, new Binding("Symbol"));
        grid.Children.Add(symbol);

        var price = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(price, 1);
        price.Bind(TextBlock.TextProperty, new Binding("Price"));
        grid.Children.Add(price);

        var change = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(change, 2);
        change.Bind(TextBlock.TextProperty, new Binding("Change"));
        // The item supplies the brush through ChangeFg, so the colour for a given change is
        // decided by the data, not here.
        change.Bind(TextBlock.ForegroundProperty, new Binding("ChangeFg"));
        grid.Children.Add(change);

        var relVol = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(relVol, 3);
        relVol.Bind(TextBlock.TextProperty, new Binding("RelVol"));
        relVol.Bind(TextBlock.ForegroundProperty, new Binding("RelVolFg"));
        grid.Children.Add(relVol);

        var footer = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(0, 1, 0, 0)
        };
        Grid.SetRow(footer, 1);
        // Spanning all four columns lets the badge and name use the full row width beneath the
        // values.
        Grid.SetColumnSpan(footer, 4);

        var smartBadge = new Border
        {
            Background = SolidColorBrush.Parse("#33280f"),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(4, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = "🔥 SMART MONEY",
                FontSize = 9,
                FontWeight = FontWeight.Bold,
                Foreground = SolidColorBrush.Parse("#f5b83d")
            }
        };
        // When Smart is false the badge is hidden and takes no layout space, so the name moves to
        // the start of the footer.
        smartBadge.Bind(Visual.IsVisibleProperty, new Binding("Smart"));
        smartBadge.Bind(ToolTip.TipProperty, new Binding("SmartTip"));
        footer.Children.Add(smartBadge);

        var name = new TextBlock
        {
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 260
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.Classes.Add("muted");
        footer.Children.Add(name);

        grid.Children.Add(footer);
        return grid;
    }

    /// <summary>
    /// Creates an empty Run whose Text binds to the given property path on the inherited
    /// DataContext.
    /// </summary>
    private static Run BoundRun(string path)
    {
        var run = new Run();
        run.Bind(Run.TextProperty, new Binding(path));
        return run;
    }
}
