/*
 * Builds one lane row as a five-column Grid whose cells bind by name to the row's data context
 * (Pair, Side, SideFg, Line, Pnl, PnlFg, Id, CanClose), so the row follows that object's values
 * without further code. Each call returns a new control, and the Close button sends its click to
 * ClosePos_Click.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace TalnoVio.Desktop
{
    public partial class ForexView : UserControl
    {
        /// <summary>One lane row: pair, side, detail line, P&amp;L and a Close button for open positions.</summary>
        private Control BuildLaneRow()
        {
            // Pair and side get fixed widths, the star column takes whatever width remains for the
            // detail line, and the two auto columns size to the P&L text and the button.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(90, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(70, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                },
                Margin = new Thickness(0, 4, 0, 4)
            };

            var pair = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center
            };
            pair.Bind(TextBlock.TextProperty, new Binding("Pair"));
            grid.Children.Add(pair);

            var side = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The pair text needs no column call because it stays in column 0 by default.
            Grid.SetColumn(side, 1);
            side.Bind(TextBlock.TextProperty, new Binding("Side"));
            side.Bind(TextBlock.ForegroundProperty, new Binding("SideFg"));
            grid.Children.Add(side);

            var line = new TextBlock
            {
                FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // In the star column, CharacterEllipsis cuts a long detail line short instead of
            // pushing the P&L and Close button out of view.
            Grid.SetColumn(line, 2);
            line.Bind(TextBlock.TextProperty, new Binding("Line"));
            line.Classes.Add("muted");
            grid.Children.Add(line);

            var pnl = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 10, 0)
            };
            Grid.SetColumn(pnl, 3);
            pnl.Bind(TextBlock.TextProperty, new Binding("Pnl"));
            pnl.Bind(TextBlock.ForegroundProperty, new Binding("PnlFg"));
            grid.Children.Add(pnl);

            var close = new Button
            {
                Content = "Close",
                Padding = new Thickness(10, 2, 10, 2),
                FontSize = 11
            };
            Grid.SetColumn(close, 4);
            close.Classes.Add("btn");
            // The bound Id in Tag lets one shared click handler tell which position the pressed
            // button belongs to.
            close.Bind(Control.TagProperty, new Binding("Id"));
            close.Click += ClosePos_Click;
            // When CanClose is false the button is hidden and takes no layout space, so its auto
            // column shrinks to nothing.
            close.Bind(Visual.IsVisibleProperty, new Binding("CanClose"));
            grid.Children.Add(close);

            return grid;
        }
    }
}
