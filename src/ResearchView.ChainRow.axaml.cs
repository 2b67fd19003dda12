/*
 * Builds the visual tree for one row of an option chain list. Each row is a rounded Border around
 * a Grid that lays out six TextBlocks side by side, and each TextBlock is bound by name to a
 * property of the row's data context. BuildCallRow and BuildPutRow produce the same tree, so both
 * row kinds share column widths and binding names. Nothing is computed here: every displayed
 * value, colour and weight comes from whatever object becomes the DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using System;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalnoVio.Desktop
{
    public partial class ResearchView : UserControl
    {
        private partial class RowTemplates
        {
            public static object BuildCallRow(IServiceProvider serviceProvider)
            {
                // The padding of 2 on each side horizontally and 3 vertically is taken from the
                // row's width before the grid lays out its columns.
                var border = new Border
                {
                    CornerRadius = new CornerRadius(4, 4, 4, 4),
                    Padding = new Thickness(2, 3, 2, 3)
                };
                // The background is bound rather than set, so each item can colour its own row
                // through RowBg. The binding resolves against the inherited DataContext.
                border.Bind(Border.BackgroundProperty, new Binding("RowBg"));

                // One fixed 70-pixel column is followed by five equal star columns. For a
                // 570-pixel row, the grid gets 566 pixels after padding, and each star column gets
                // (566 - 70) / 5 = 99.2 pixels.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions
                    {
                        new ColumnDefinition(new GridLength(70, GridUnitType.Pixel)),
                        new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                        new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                        new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                        new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                        new ColumnDefinition(new GridLength(1, GridUnitType.Star))
                    }
                };
                border.Child = grid;

                // There is no Grid.SetColumn call, so the strike cell stays in the default column
                // 0, the fixed 70-pixel one.
                var strike = new TextBlock { FontWeight = FontWeight.Bold };
                strike.Bind(TextBlock.TextProperty, new Binding("Strike"));
                grid.Children.Add(strike);

                var last = new TextBlock();
                Grid.SetColumn(last, 1);
                last.Bind(TextBlock.TextProperty, new Binding("Last"));
                grid.Children.Add(last);

                // Only this cell sets a font size of 12; the other cells keep the inherited size.
                var bidAsk = new TextBlock { FontSize = 12 };
                Grid.SetColumn(bidAsk, 2);
                bidAsk.Bind(TextBlock.TextProperty, new Binding("BidAsk"));
                grid.Children.Add(bidAsk);

                var vol = new TextBlock();
                Grid.SetColumn(vol, 3);
                vol.Bind(TextBlock.TextProperty, new Binding("Vol"));
                // Besides its text, the volume cell takes its brush and font weight from the item,
                // so the data decides its emphasis.
                vol.Bind(TextBlock.ForegroundProperty, new Binding("VolFg"));
                vol.Bind(TextBlock.FontWeightProperty, new Binding("VolWeight"));
                grid.Children.Add(vol);

                var oi = new TextBlock();
                Grid.SetColumn(oi, 4);
                oi.Bind(TextBlock.TextProperty, new Binding("Oi"));
                grid.Children.Add(oi);

                var iv = new TextBlock();
                Grid.SetColumn(iv, 5);
                iv.Bind(TextBlock.TextProperty, new Binding("Iv"));
                grid.Children.Add(iv);

                // The Border is returned typed as object and holds the whole row.
                return border;
            }

            /// <summary>
            /// Identical in layout and bindings to BuildCallRow, so a change to one row template has to
            /// be made in both or the two row kinds will stop lining up.
            /// </summary>
            public static object BuildPutRow(IServiceProvider serviceProvider)
            {
                // Each call creates a new Border and new children, so no control instance is
                // shared between rows.
                var border = new Border
                {
                    CornerRadius = new CornerRadius(4, 4, 4, 4),
                    Padding = new Thickness(2, 3, 2, 3)
                };
                border.Bind(Border.BackgroundProperty, new Binding("RowBg"));

                // Every cell below is placed by column index 0 to 5, so these definitions must
                // match the call row's in order and size.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions
                    {
                        new ColumnDefinition(new GridLength(70, GridUnitType.Pixel)),
                        new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                        new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                        new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                        new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                        new ColumnDefinition(new GridLength(1, GridUnitType.Star))
                    }
                };
                border.Child = grid;

                var strike = new TextBlock { FontWeight = FontWeight.Bold };
                strike.Bind(TextBlock.TextProperty, new Binding("Strike"));
                grid.Children.Add(strike);

                var last = new TextBlock();
                Grid.SetColumn(last, 1);
                last.Bind(TextBlock.TextProperty, new Binding("Last"));
                grid.Children.Add(last);

                var bidAsk = new TextBlock { FontSize = 12 };
                Grid.SetColumn(bidAsk, 2);
                bidAsk.Bind(TextBlock.TextProperty, new Binding("BidAsk"));
                grid.Children.Add(bidAsk);

                // As in the call row, the foreground and weight bindings let the item highlight
                // volume independently of the other cells.
                var vol = new TextBlock();
                Grid.SetColumn(vol, 3);
                vol.Bind(TextBlock.TextProperty, new Binding("Vol"));
                vol.Bind(TextBlock.ForegroundProperty, new Binding("VolFg"));
                vol.Bind(TextBlock.FontWeightProperty, new Binding("VolWeight"));
                grid.Children.Add(vol);

                var oi = new TextBlock();
                Grid.SetColumn(oi, 4);
                oi.Bind(TextBlock.TextProperty, new Binding("Oi"));
                grid.Children.Add(oi);

                var iv = new TextBlock();
                Grid.SetColumn(iv, 5);
                iv.Bind(TextBlock.TextProperty, new Binding("Iv"));
                grid.Children.Add(iv);

                // The result is the same shape as the call row's, so both kinds can sit in one
                // list and line up column for column.
                return border;
            }
        }
    }
}
