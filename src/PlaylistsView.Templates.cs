/*
 * Builds the Avalonia controls for lesson cards, playlist rows and recommended-mix rows in code
 * rather than markup. Each template creates fresh text blocks and borders and binds them by
 * property name to the item it displays. The names Emoji, Title, Body, Cover, Name, Sub, Tag,
 * TagColor, Line and Pct are resolved against the data context at run time, so they must match the
 * properties of the bound items or the fields show nothing. Playlist rows and mix rows share one
 * grid shape: a fixed-width left element, a stretching middle and a fixed-width right element.
 */
using System.Globalization;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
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

        // Margins on only the right and bottom edges keep neighbouring cards apart in the grid
        // without adding a gap along the top and left edges.
        var card = new Border
        {
            Padding = new Thickness(16, 16, 16, 16),
            Margin = new Thickness(0, 0, 14, 14),
            Child = content
        };
        // Background, corners and border are not set here; the "card" style class lets a
        // stylesheet supply them.
        card.Classes.Add("card");
        return card;
    }

    /// <summary>Lessons sit three to a row.</summary>
    private static FuncTemplate<Panel?> LessonPanelTemplate() => new(() => new UniformGrid { Columns = 3 });

    /// <summary>
    /// Both lambda arguments, the data item and the name scope, are ignored. A new card is built
    /// for each item and picks up its values through bindings on the data context.
    /// </summary>
    private static FuncDataTemplate<object> LessonCardTemplate() => new((_, _) => BuildCard());

    /// <summary>A playlist row: its cover (emoji on the cover colour), name and summary, and the LIVE / MINE tag.</summary>
    private static FuncDataTemplate<PlaylistRow> PlaylistRowTemplate() => new((_, _) =>
    {
        var cover = new Border { Width = 40, Height = 40, CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 0, 10, 0) };
        // The background is bound to Cover, so Cover must give a brush, or a value Avalonia can
        // convert to one, for the square to be coloured.
        cover.Bind(Border.BackgroundProperty, new Binding("Cover"));
        var emoji = new TextBlock { FontSize = 20, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        emoji.Bind(TextBlock.TextProperty, new Binding("Emoji"));
        cover.Child = emoji;
        var name = new TextBlock { FontWeight = FontWeight.Bold, TextTrimming = TextTrimming.CharacterEllipsis };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        var sub = new TextBlock { FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis };
        sub.Classes.Add("muted");
        sub.Bind(TextBlock.TextProperty, new Binding("Sub"));
        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { name, sub } };
        Grid.SetColumn(info, 1);
        var tag = new TextBlock { FontSize = 10.5, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
        tag.Bind(TextBlock.TextProperty, new Binding("Tag"));
        // The foreground is bound separately from the text so that each row can tint its own tag.
        tag.Bind(TextBlock.ForegroundProperty, new Binding("TagColor"));
        Grid.SetColumn(tag, 2);
        // The columns "Auto,*,Auto" give the cover and the tag their natural widths and leave the
        // rest to the middle column. Long names and subtitles are therefore trimmed with an
        // ellipsis instead of pushing the tag out of view.
        return new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(0, 4), Children = { cover, info, tag } };
    });

    /// <summary>A playlist of the recommended mix: emoji, name and what it holds, and its share.</summary>
    private static FuncDataTemplate<MixRow> MixRowTemplate() => new((_, _) =>
    {
        var emoji = new TextBlock { FontSize = 22, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
        emoji.Bind(TextBlock.TextProperty, new Binding("Emoji"));
        var name = new TextBlock { FontWeight = FontWeight.Bold };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        // Unlike the playlist subtitle, this line wraps rather than trims, so a long Line makes
        // the row taller.
        var line = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap };
        line.Classes.Add("muted");
        line.Bind(TextBlock.TextProperty, new Binding("Line"));
        var info = new StackPanel { Children = { name, line } };
        Grid.SetColumn(info, 1);
        var pct = new TextBlock { FontSize = 18, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
        // Pct is shown as bound text with no formatting here, so any percent sign must come from
        // the item's value.
        pct.Bind(TextBlock.TextProperty, new Binding("Pct"));
        Grid.SetColumn(pct, 2);
        return new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(0, 6), Children = { emoji, info, pct } };
    });
}
