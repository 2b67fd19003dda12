/*
 * Builds one collectible card tile whose content comes from bindings to its DataContext (Id,
 * Image, Name, Set, Rarity, Price, Trend, TrendFg, Url). Each Tag carries a bound value to a
 * handler: the tile and the "+ Collection" button carry Id, and the "Prices" button carries Url.
 */
namespace TalnoVio.Desktop;

using global::Avalonia;
using global::Avalonia.Controls;
using global::Avalonia.Controls.Primitives;
using global::Avalonia.Data;
using global::Avalonia.Input;
using global::Avalonia.Interactivity;
using global::Avalonia.Layout;
using global::Avalonia.Media;
using global::Avalonia.Media.Immutable;

public partial class CollectiblesView : UserControl
{
    // Card tile: image, name, set, rarity, price with trend, and the two card actions.
    private Control BuildCardTile()
    {
        // A width of 196 plus the right margin of 10 gives each tile a 206-pixel horizontal pitch.
        var card = new Border
        {
            Width = 196,
            Margin = new Thickness(0, 0, 10, 10),
            Padding = new Thickness(8),
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        card.Classes.Add("card");
        // Direct plus Bubble lets presses on the image or text reach Card_Pressed. Because
        // handledEventsToo is not set, presses a Button has already marked handled are not
        // delivered here.
        card.AddHandler(PointerPressedEvent, Card_Pressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // The tile's Tag holds the item Id, so Card_Pressed can identify the card from its sender.
        card.Bind(TagProperty, new Binding("Id"));

        var stack = new StackPanel { Spacing = 3 };
        card.Child = stack;

        // The fixed 190 height keeps tiles aligned. ClipToBounds keeps the image inside the
        // rounded corners, and the dark background fills the bars left by Uniform stretch.
        var imageFrame = new Border
        {
            Height = 190,
            Background = new ImmutableSolidColorBrush(0xFF0B0F14),
            CornerRadius = new CornerRadius(6),
            ClipToBounds = true,
        };
        var image = new Image { Stretch = Stretch.Uniform };
        image.Bind(Image.SourceProperty, new Binding("Image"));
        imageFrame.Child = image;
        stack.Children.Add(imageFrame);

        var name = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            FontSize = 12.5,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        // The tooltip shows the full name, which the ellipsis trimming may cut off.
        name.Bind(ToolTip.TipProperty, new Binding("Name"));
        stack.Children.Add(name);

        var set = new TextBlock
        {
            FontSize = 10.5,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        set.Bind(TextBlock.TextProperty, new Binding("Set"));
        set.Classes.Add("muted");
        stack.Children.Add(set);

        var rarity = new TextBlock
        {
            FontSize = 10.5,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        rarity.Bind(TextBlock.TextProperty, new Binding("Rarity"));
        rarity.Classes.Add("muted");
        stack.Children.Add(rarity);

        // "*,Auto" gives the price the remaining width and right-aligns the trend at its own
        // width.
        var priceRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var price = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            FontSize = 16,
            Foreground = new ImmutableSolidColorBrush(0xFF22C55E),
        };
        price.Bind(TextBlock.TextProperty, new Binding("Price"));
        priceRow.Children.Add(price);

        var trend = new TextBlock
        {
            FontSize = 10.5,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(trend, 1);
        trend.Bind(TextBlock.TextProperty, new Binding("Trend"));
        // The trend colour is bound per item, so TrendFg must convert to a brush.
        trend.Bind(TextBlock.ForegroundProperty, new Binding("TrendFg"));
        priceRow.Children.Add(trend);
        stack.Children.Add(priceRow);

        // Two uniform columns split the buttons evenly. Their inner margins of 3 make a 6-pixel
        // gap.
        var actions = new UniformGrid { Columns = 2 };

        var prices = new Button
        {
            Content = "Prices",
            Padding = new Thickness(4, 2, 4, 2),
            FontSize = 11,
            Margin = new Thickness(0, 0, 3, 0),
        };
        prices.Classes.Add("btn");
        // OpenUrl_Click receives the Url through this Tag.
        prices.Bind(TagProperty, new Binding("Url"));
        prices.Click += OpenUrl_Click;
        actions.Children.Add(prices);

        var addToCollection = new Button
        {
            Content = "+ Collection",
            Padding = new Thickness(4, 2, 4, 2),
            FontSize = 11,
            Margin = new Thickness(3, 0, 0, 0),
        };
        addToCollection.Classes.Add("go");
        // AddCardToCollection_Click receives the card Id through this Tag.
        addToCollection.Bind(TagProperty, new Binding("Id"));
        addToCollection.Click += AddCardToCollection_Click;
        actions.Children.Add(addToCollection);

        stack.Children.Add(actions);

        return card;
    }
}
