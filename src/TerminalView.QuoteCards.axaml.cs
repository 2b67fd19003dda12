/*
 * Builds quote-list UI in code rather than markup. BuildQuoteRow lays out one quote as a two-row
 * grid, BuildCardsPanel supplies a three-column uniform grid, and BuildQuoteCard wraps a titled
 * list box in a styled border. Every value shown comes from a named binding, so each control reads
 * Symbol, Price, Rows and similar properties from its DataContext. In the card, each list item's
 * row is built by BuildCardQuoteRow, and selection changes go to Quote_Selected.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace TalnoVio.Desktop
{
    public partial class TerminalView : UserControl
    {
        /// <summary>
        /// Each call returns a new control tree, so one instance is never shared between items.
        /// Columns are 64 px for the symbol, a star column for the price, 70 px for the change and
        /// 58 px for the relative volume.
        /// </summary>
        private static Control BuildQuoteRow()
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(64, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(70, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(58, GridUnitType.Pixel))
                },
                RowDefinitions = new RowDefinitions
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto)
                },
                Margin = new Thickness(0, 4, 0, 4)
            };

            var symbol = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center
            };
            // No Grid.SetColumn or SetRow call is made here, so the symbol sits in the defaults,
            // column 0 and row 0.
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
            // The colour is bound as well as the text, so the data item decides the change's brush
            // through ChangeFg.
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

            var details = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Margin = new Thickness(0, 1, 0, 0)
            };
            Grid.SetRow(details, 1);
            // A span of 4 covers every column, so the second row starts at the left edge under the
            // symbol.
            Grid.SetColumnSpan(details, 4);
            grid.Children.Add(details);

            var smartBadge = new Border
            {
                Background = new ImmutableSolidColorBrush(Color.FromArgb(255, 51, 40, 15)),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(4, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = "\uD83D\uDD25 SMART MONEY",
                    FontSize = 9,
                    FontWeight = FontWeight.Bold,
                    Foreground = new ImmutableSolidColorBrush(Color.FromArgb(255, 245, 184, 61))
                }
            };
            // A hidden Border takes no space in the horizontal StackPanel, so the name moves to
            // the start when Smart is false.
            smartBadge.Bind(Visual.IsVisibleProperty, new Binding("Smart"));
            smartBadge.Bind(ToolTip.TipProperty, new Binding("SmartTip"));
            details.Children.Add(smartBadge);

            // With MaxWidth 260 and CharacterEllipsis, longer names are cut and end in an ellipsis
            // instead of widening the row.
            var name = new TextBlock
            {
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 260
            };
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            name.Classes.Add("muted");
            details.Children.Add(name);

            return grid;
        }

        private static Panel BuildCardsPanel()
        {
            var panel = new UniformGrid();
            // Template priority lets a local value set on the panel later take precedence over
            // these three columns.
            panel.SetValue(UniformGrid.ColumnsProperty, 3, BindingPriority.Template);
            return panel;
        }

        private Control BuildQuoteCard()
        {
            // Only the right and bottom margins are set, so neighbouring cards get one 14 px gap
            // between them rather than two.
            var card = new Border
            {
                Margin = new Thickness(0, 0, 14, 14),
                Padding = new Thickness(14, 12, 14, 12)
            };
            card.Classes.Add("card");

            var content = new StackPanel();
            card.Child = content;

            var title = new TextBlock
            {
                Margin = new Thickness(4, 0, 0, 6)
            };
            title.Classes.Add("label");
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            content.Children.Add(title);

            var rows = new ListBox();
            rows.Classes.Add("rows");
            rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));
            // Every card's list box gets its own subscription, and all of them share the same
            // handler.
            rows.SelectionChanged += Quote_Selected;
            // Both lambda arguments are ignored, so a new row is built for each item. The
            // ItemsControl then gives that row the item as its DataContext.
            rows.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildCardQuoteRow());
            content.Children.Add(rows);

            return card;
        }
    }
}
