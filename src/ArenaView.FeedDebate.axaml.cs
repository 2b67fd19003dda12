/*
 * Builds two item templates for the arena view in code: a feed row and an argument card. Each
 * method builds a fresh control tree on every call and shares no state with the other. Text and
 * brushes are bound by property name to whatever data context the returned control gets, so the
 * item object must expose Emoji, Name, Kind, KindBg, KindFg, When and Text for a feed row, or
 * Emoji, Name, Argument, Stance and StanceFg for a card.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace TalnoVio.Desktop;

public partial class ArenaView : UserControl
{
    // Feed row: emoji, then name + kind badge + time on one line and the text below.
    private static Control BuildFeedItem()
    {
        // The first column is fixed at 40 for the emoji, and the star column takes the remaining
        // width, which gives the wrapped text its bound.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("40,*"),
            Margin = new Thickness(0, 6, 0, 6)
        };

        var emoji = new TextBlock { FontSize = 22 };
        emoji.Bind(TextBlock.TextProperty, new Binding("Emoji"));
        grid.Children.Add(emoji);

        var body = new StackPanel { Spacing = 2 };
        // Without this the body would sit in column 0 and overlap the emoji.
        Grid.SetColumn(body, 1);
        grid.Children.Add(body);

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        body.Children.Add(header);

        var name = new TextBlock { FontWeight = FontWeight.Bold };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        header.Children.Add(name);

        var badge = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 1, 6, 1)
        };
        // The badge colours come from the item, so each kind can carry its own background and
        // foreground pair.
        badge.Bind(Border.BackgroundProperty, new Binding("KindBg"));
        header.Children.Add(badge);

        var kind = new TextBlock { FontSize = 10.5, FontWeight = FontWeight.Bold };
        kind.Bind(TextBlock.TextProperty, new Binding("Kind"));
        kind.Bind(TextBlock.ForegroundProperty, new Binding("KindFg"));
        badge.Child = kind;

        var when = new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
        when.Bind(TextBlock.TextProperty, new Binding("When"));
        when.Classes.Add("muted");
        header.Children.Add(when);

        var text = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12.5 };
        text.Bind(TextBlock.TextProperty, new Binding("Text"));
        body.Children.Add(text);

        return grid;
    }

    // Argument card: emoji, name and argument, and the stance on the right, edged in the stance colour.
    private static Control BuildArgumentCard()
    {
        // Only the left border is 3 thick, so the bound StanceFg brush shows as a coloured edge on
        // that side alone.
        var card = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFF121821),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 0, 0, 8),
            BorderThickness = new Thickness(3, 0, 0, 0)
        };
        // The edge and the stance label use the same StanceFg binding, so they always match.
        card.Bind(Border.BorderBrushProperty, new Binding("StanceFg"));

        // Auto lets the stance column grow to fit its text, and the star column keeps the argument
        // within the width that is left.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("44,*,Auto") };
        card.Child = grid;

        var emoji = new TextBlock { FontSize = 24, VerticalAlignment = VerticalAlignment.Center };
        emoji.Bind(TextBlock.TextProperty, new Binding("Emoji"));
        grid.Children.Add(emoji);

        var body = new StackPanel { Spacing = 3 };
        Grid.SetColumn(body, 1);
        grid.Children.Add(body);

        var name = new TextBlock { FontWeight = FontWeight.Bold };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        body.Children.Add(name);

        var argument = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12.5 };
        argument.Bind(TextBlock.TextProperty, new Binding("Argument"));
        body.Children.Add(argument);

        var stance = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            FontSize = 15,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0)
        };
        Grid.SetColumn(stance, 2);
        stance.Bind(TextBlock.TextProperty, new Binding("Stance"));
        stance.Bind(TextBlock.ForegroundProperty, new Binding("StanceFg"));
        grid.Children.Add(stance);

        return card;
    }
}
