/*
 * Builds the visual for one watched item as a four-column grid: a stock badge, a name with a
 * summary line, a price, and a row of action buttons. Every displayed value is bound by property
 * name to the row's data context, so the same builder serves any item and the row refreshes when
 * that item changes. Each button copies the item's Id or Url into its Tag, so the class's shared
 * click handlers can tell which item was clicked.
 */
using System;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace TalnoVio.Desktop;

/// <summary>Watch collectibles (Pop Mart, etc.) for stock/price changes.</summary>
public partial class CollectiblesView : UserControl
{
    private Control BuildWatchRow()
    {
        // Only the name column stretches. Badge, price and actions keep their natural width, so a
        // long summary is trimmed with an ellipsis instead of pushing the buttons off the row.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            Margin = new Thickness(0, 6, 0, 6),
        };

        // Stock badge
        var badgeText = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        badgeText.Bind(TextBlock.TextProperty, new Binding("Badge"));
        badgeText.Bind(TextBlock.ForegroundProperty, new Binding("BadgeFg"));
        var badge = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 3, 8, 3),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
            MinWidth = 96,
            Child = badgeText,
        };
        // Badge, BadgeFg and BadgeBg let each item choose the text and colors for its stock state.
        // MinWidth 96 keeps badges with different text the same width.
        badge.Bind(Border.BackgroundProperty, new Binding("BadgeBg"));
        grid.Children.Add(badge);

        // Name + summary line
        var info = new StackPanel();
        Grid.SetColumn(info, 1);
        var name = new TextBlock { FontWeight = FontWeight.Bold };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        info.Children.Add(name);
        var line = new TextBlock { FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis };
        line.Bind(TextBlock.TextProperty, new Binding("Line"));
        line.Classes.Add("muted");
        info.Children.Add(line);
        grid.Children.Add(info);

        // Price
        var price = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 10, 0),
        };
        Grid.SetColumn(price, 2);
        price.Bind(TextBlock.TextProperty, new Binding("Price"));
        grid.Children.Add(price);

        // Actions
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        Grid.SetColumn(actions, 3);

        // Tag is bound rather than set once, so a handler reads the sender's Tag at click time and
        // gets the item the row currently shows.
        Button RowButton(string cssClass, string tagPath, EventHandler<RoutedEventArgs> click)
        {
            var button = new Button { Padding = new Thickness(8, 3, 8, 3), FontSize = 12 };
            button.Classes.Add(cssClass);
            button.Bind(Control.TagProperty, new Binding(tagPath));
            button.Click += click;
            return button;
        }

        var drop = RowButton("btn", "Id", DropMode_Click);
        // DropLabel is bound so the caption can follow the item's drop-mode state, while Tag still
        // carries the Id.
        drop.Bind(ContentControl.ContentProperty, new Binding("DropLabel"));
        drop.Foreground = new ImmutableSolidColorBrush(0xFFF5B83Du);
        ToolTip.SetTip(drop, "Drop mode: check every minute for 2 hours and open the page the instant it's in stock (you check out).");
        actions.Children.Add(drop);

        // Unlike the other three buttons, this one carries the item's Url in its Tag, not its Id.
        var open = RowButton("go", "Url", OpenUrl_Click);
        open.Content = "Open / buy";
        actions.Children.Add(open);

        var check = RowButton("btn", "Id", CheckNow_Click);
        check.Content = "Check now";
        actions.Children.Add(check);

        var remove = RowButton("btn", "Id", RemoveWatch_Click);
        remove.Content = "✕";
        remove.Foreground = new ImmutableSolidColorBrush(0xFFF85149u);
        actions.Children.Add(remove);

        grid.Children.Add(actions);
        return grid;
    }
}
