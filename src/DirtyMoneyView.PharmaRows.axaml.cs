/*
 * Builds two item controls in code, each wired by bindings to properties of whatever object
 * becomes its DataContext. BuildMoneyRow lays out a name and subtitle beside three value columns,
 * and BuildFlagItem stacks a coloured header line, a reason and a muted detail line. Neither
 * method sets a DataContext itself, so the bound properties are read from whatever data the caller
 * or its container supplies.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace TalnoVio.Desktop;

public partial class DirtyMoneyView : UserControl
{
    /// <summary>
    /// The star column takes whatever width is left after the fixed 70, 70 and 100 unit columns, so
    /// long names are trimmed with an ellipsis rather than pushing the values sideways.
    /// </summary>
    private static Control BuildMoneyRow()
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,70,70,100"),
            Margin = new Thickness(0, 5, 0, 5)
        };

        // No Grid.SetColumn call is made for the titles stack, so it stays in the default column
        // 0.
        var titles = new StackPanel();
        titles.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Name"),
            FontWeight = FontWeight.SemiBold,
            FontSize = 12.5,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        titles.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Sub"),
            Classes = { "muted" },
            FontSize = 10.5
        });
        row.Children.Add(titles);

        // Foreground is bound as well as Text, so each value's colour comes from the data item
        // (M1Fg, Y1Fg) instead of from a style.
        var month = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("M1"),
            [!TextBlock.ForegroundProperty] = new Binding("M1Fg"),
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(month, 1);
        row.Children.Add(month);

        var year = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Y1"),
            [!TextBlock.ForegroundProperty] = new Binding("Y1Fg"),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(year, 2);
        row.Children.Add(year);

        // Unlike the other values, this one uses a fixed brush and right alignment, keeping the
        // figures flush against the right edge of the 100 unit column.
        var lobby = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Lobby"),
            FontWeight = FontWeight.Bold,
            Foreground = new ImmutableSolidColorBrush(0xFFF5B83D),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(lobby, 3);
        row.Children.Add(lobby);

        return row;
    }

    private static Control BuildFlagItem()
    {
        var item = new StackPanel
        {
            Margin = new Thickness(0, 4, 0, 4)
        };

        // Separate Runs let Class and Firm each bind their own colour while wrapping together as
        // one line, with a literal separator between them.
        item.Children.Add(new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Inlines = new InlineCollection
            {
                new Run
                {
                    [!Run.TextProperty] = new Binding("Class"),
                    [!TextElement.ForegroundProperty] = new Binding("ClassFg")
                },
                new Run { Text = " · " },
                new Run
                {
                    [!Run.TextProperty] = new Binding("Firm"),
                    [!TextElement.ForegroundProperty] = new Binding("FirmFg")
                }
            }
        });

        item.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Reason"),
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap
        });

        // The muted class styles this whole line, and its Runs join When and Product with the same
        // literal separator.
        item.Children.Add(new TextBlock
        {
            Classes = { "muted" },
            FontSize = 10.5,
            TextWrapping = TextWrapping.Wrap,
            Inlines = new InlineCollection
            {
                new Run { [!Run.TextProperty] = new Binding("When") },
                new Run { Text = " · " },
                new Run { [!Run.TextProperty] = new Binding("Product") }
            }
        });

        return item;
    }
}
