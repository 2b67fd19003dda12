/*
 * Builds in code the visual for one holder row: a seven-column grid of text blocks plus a round
 * avatar, each bound by property name to the row's data context. No values are set here. Rank,
 * avatar brush, initials, name, ticker, holdings, value, supply share, gain and gain colour all
 * arrive through bindings once the row gets a data item. A nested grid keeps the avatar and the
 * name together in the one flexible column.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace TalnoVio.Desktop;

public partial class SmartMoneyView : UserControl
{
    private partial class RowTemplates
    {
        // Builds one holder row of the smart money list.
        public static object BuildHolderRow(IServiceProvider serviceProvider)
        {
            // The fixed widths add up to 474 pixels and keep the columns aligned from row to row.
            // Only the second column is star-sized, so it alone grows or shrinks; in a
            // 600-pixel-wide row it gets 126 pixels.
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("34,*,78,140,82,74,66"),
                Margin = new Thickness(0, 6, 0, 6)
            };

            // No column is set, so rank sits in column 0, the 34-pixel slot.
            var rank = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            rank.Bind(TextBlock.TextProperty, new Binding("Rank"));
            rank.Classes.Add("muted");
            row.Children.Add(rank);

            // The Auto column fits the avatar, and the star column gives the name whatever width
            // is left in column 1.
            var nameCell = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(nameCell, 1);
            row.Children.Add(nameCell);

            // A corner radius of half the 30-pixel side makes the border a circle.
            var avatar = new Border
            {
                Width = 30,
                Height = 30,
                CornerRadius = new CornerRadius(15)
            };
            avatar.Bind(Border.BackgroundProperty, new Binding("AvatarBrush"));
            nameCell.Children.Add(avatar);

            var initials = new TextBlock
            {
                Foreground = Brushes.White,
                FontSize = 11,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            initials.Bind(TextBlock.TextProperty, new Binding("Initials"));
            avatar.Child = initials;

            // Ellipsis trimming handles names longer than the shrinking column, and the tooltip
            // bound to the same path shows the full text.
            var name = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(10, 0, 0, 0)
            };
            Grid.SetColumn(name, 1);
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            name.Bind(ToolTip.TipProperty, new Binding("Name"));
            nameCell.Children.Add(name);

            var ticker = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(ticker, 2);
            ticker.Bind(TextBlock.TextProperty, new Binding("Ticker"));
            row.Children.Add(ticker);

            var holdings = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(holdings, 3);
            holdings.Bind(TextBlock.TextProperty, new Binding("Holdings"));
            row.Children.Add(holdings);

            var value = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(value, 4);
            value.Bind(TextBlock.TextProperty, new Binding("Value"));
            row.Children.Add(value);

            var pctSupply = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(pctSupply, 5);
            pctSupply.Bind(TextBlock.TextProperty, new Binding("PctSupply"));
            pctSupply.Classes.Add("muted");
            row.Children.Add(pctSupply);

            var gain = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(gain, 6);
            gain.Bind(TextBlock.TextProperty, new Binding("Gain"));
            // The colour is bound as well, so each item supplies its own gain colour instead of a
            // style class setting it.
            gain.Bind(TextBlock.ForegroundProperty, new Binding("GainFg"));
            row.Children.Add(gain);

            // The bindings resolve only once the caller sets or passes down a data context that
            // carries these property names.
            return row;
        }
    }
}
