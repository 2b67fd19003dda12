/*
 * Builds a quote row and a one-row items panel in code, with no markup. BuildScreenRow stacks the
 * symbol, an optional badge and the name in the first column, then adds one QuoteCell per
 * remaining column. Every binding path is resolved against whatever DataContext the row receives,
 * so the bound item must expose these property names.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace TalnoVio.Desktop
{
    public partial class TerminalView : UserControl
    {
        /// <summary>One quote row: symbol with the smart-money badge and the name below it,
        /// then price, change, year, cap, P/E and relative volume columns.</summary>
        private static Control BuildScreenRow()
        {
            // Seven columns totalling 8.4 stars: at 680 px wide one star is about 81 px, so the
            // symbol column gets about 194 px.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("2.4*,*,*,*,*,*,*"),
                Margin = new Thickness(0, 4, 0, 4),
            };

            var symbolColumn = new StackPanel();

            var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            var symbol = new TextBlock { FontWeight = FontWeight.Bold };
            symbol.Bind(TextBlock.TextProperty, new Binding("Symbol"));
            header.Children.Add(symbol);

            var badge = new Border
            {
                Background = new ImmutableSolidColorBrush(0xFF33280F),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(5, 0, 5, 0),
            };
            // The badge shows only when Smart is true.
            badge.Bind(Visual.IsVisibleProperty, new Binding("Smart"));
            badge.Bind(ToolTip.TipProperty, new Binding("SmartTip"));
            badge.Child = new TextBlock
            {
                Text = "🔥 SMART MONEY",
                FontSize = 9.5,
                FontWeight = FontWeight.Bold,
                Foreground = new ImmutableSolidColorBrush(0xFFF5B83D),
            };
            header.Children.Add(badge);
            symbolColumn.Children.Add(header);

            // Long names are cut with an ellipsis at the column width instead of widening the row.
            var name = new TextBlock { FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis };
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            name.Classes.Add("muted");
            symbolColumn.Children.Add(name);

            grid.Children.Add(symbolColumn);

            grid.Children.Add(QuoteCell(1, "Price"));
            // QuoteCell returns the TextBlock itself, so per-column tweaks such as this weight can
            // be set before adding it.
            var change = QuoteCell(2, "Change", "ChangeFg");
            change.FontWeight = FontWeight.SemiBold;
            grid.Children.Add(change);
            grid.Children.Add(QuoteCell(3, "Year", "YearFg"));
            grid.Children.Add(QuoteCell(4, "Cap"));
            grid.Children.Add(QuoteCell(5, "Pe"));
            grid.Children.Add(QuoteCell(6, "RelVol", "RelVolFg"));

            return grid;
        }

        /// <summary>
        /// Places a TextBlock in the given grid column and binds its text, plus its colour when a
        /// path is given.
        /// </summary>
        private static TextBlock QuoteCell(int column, string textPath, string? foregroundPath = null)
        {
            var cell = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(cell, column);
            cell.Bind(TextBlock.TextProperty, new Binding(textPath));
            // Without a foreground path the colour comes from inheritance or styles.
            if (foregroundPath != null)
                cell.Bind(TextBlock.ForegroundProperty, new Binding(foregroundPath));
            return cell;
        }

        /// <summary>Items panel that lays all items out in a single row.</summary>
        private static Panel BuildSingleRowPanel()
        {
            var panel = new UniformGrid();
            // With one row fixed, UniformGrid makes one column per item, all of equal width; a
            // local value still overrides this.
            panel.SetValue(UniformGrid.RowsProperty, 1, BindingPriority.Template);
            return panel;
        }
    }
}
