using System.Globalization;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace TalnoVio.Desktop;

public partial class PlaylistsView : UserControl
{
    /// <summary>One card: icon and title on a row, wrapped body text below.</summary>
    private static Control BuildCard()
    {
        var emoji = new TextBlock { FontSize = 24 };
        emoji.Bind(TextBlock.TextProperty, new Binding("Emoji"));

        var title = new TextBlock
        {
            FontSize = 16,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        header.Children.Add(emoji);
        header.Children.Add(title);

        var body = new TextBlock
        {
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 20
        };
        body.Bind(TextBlock.TextProperty, new Binding("Body"));

        var content = new StackPanel { Spacing = 6 };
        content.Children.Add(header);
        content.Children.Add(body);

        var card = new Border
        {
            Padding = new Thickness(16, 16, 16, 16),
            Margin = new Thickness(0, 0, 14, 14),
            Child = content
        };
        card.Classes.Add("card");
        return card;
    }
}
