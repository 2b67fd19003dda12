/*
 * Builds, in code, the row controls for a trader list, an activity list and a link label. Each
 * method returns a fresh control tree whose text, image and badge colours are bound by property
 * name, so they take their values from whatever data context the returned control receives. Only
 * the link label looks at the view itself, to pick up a brush resource.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace TalnoVio.Desktop;

public partial class SmartMoneyView : UserControl
{
    /// <summary>One trader row: an avatar with initials under the photo, then name and role,
    /// then a coloured status badge.</summary>
    private Control BuildLeaderRow()
    {
        // Column 0 sizes to the avatar, column 1 takes the remaining width, and column 2 sizes to
        // the badge; a child with no Grid.SetColumn call stays in column 0.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 7, 0, 7),
        };

        var initials = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.Bold,
            Foreground = new ImmutableSolidColorBrush(Color.Parse("#7D8590")),
        };
        initials.Bind(TextBlock.TextProperty, new Binding("Initials"));

        var photo = new Image { Stretch = Stretch.UniformToFill };
        photo.Bind(Image.SourceProperty, new Binding("Photo"));

        // A Panel draws its children in the order they are added, so the photo covers the
        // initials, and the initials show only where the photo draws nothing.
        var avatarContent = new Panel();
        avatarContent.Children.Add(initials);
        avatarContent.Children.Add(photo);

        // ClipToBounds together with the corner radius crops the UniformToFill photo to a rounded
        // 42 by 52 box.
        var avatar = new Border
        {
            Width = 42,
            Height = 52,
            CornerRadius = new CornerRadius(8),
            ClipToBounds = true,
            Background = new ImmutableSolidColorBrush(Color.Parse("#1C2430")),
            Child = avatarContent,
        };
        row.Children.Add(avatar);

        var name = new TextBlock { FontWeight = FontWeight.Bold };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));

        var role = new TextBlock
        {
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        role.Bind(TextBlock.TextProperty, new Binding("Role"));
        role.Classes.Add("muted");

        var details = new StackPanel
        {
            Margin = new Thickness(12, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2,
        };
        // The details sit in the star column, so a long role is trimmed with an ellipsis instead
        // of pushing the badge off the row.
        Grid.SetColumn(details, 1);
        details.Children.Add(name);
        details.Children.Add(role);
        row.Children.Add(details);

        var statusText = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.Bold,
        };
        statusText.Bind(TextBlock.TextProperty, new Binding("Status"));
        // Badge text and background colours come from the bound item as brushes, not from styles.
        statusText.Bind(TextBlock.ForegroundProperty, new Binding("StatusFg"));

        var status = new Border
        {
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(6, 1, 6, 1),
            VerticalAlignment = VerticalAlignment.Center,
            Child = statusText,
        };
        status.Bind(Border.BackgroundProperty, new Binding("StatusBg"));
        Grid.SetColumn(status, 2);
        row.Children.Add(status);

        return row;
    }

    /// <summary>One activity row: date, action badge, amount and a trimmed description
    /// that shows in full as a tooltip.</summary>
    private Control BuildActivityRow()
    {
        // Date, action and amount get fixed widths of 100, 96 and 190, which is 386 units in all;
        // the description fills whatever is left.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("100,96,190,*"),
            Margin = new Thickness(0, 5, 0, 5),
        };

        var date = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };
        date.Bind(TextBlock.TextProperty, new Binding("Date"));
        date.Classes.Add("muted");
        row.Children.Add(date);

        var actionText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.Bold,
        };
        actionText.Bind(TextBlock.TextProperty, new Binding("Action"));
        actionText.Bind(TextBlock.ForegroundProperty, new Binding("ActionFg"));

        // Left alignment lets the badge fit its text instead of stretching across the whole
        // 96-unit column.
        var action = new Border
        {
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(7, 1, 7, 1),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = actionText,
        };
        action.Bind(Border.BackgroundProperty, new Binding("ActionBg"));
        Grid.SetColumn(action, 1);
        row.Children.Add(action);

        var amount = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };
        amount.Bind(TextBlock.TextProperty, new Binding("Amount"));
        Grid.SetColumn(amount, 2);
        row.Children.Add(amount);

        var description = new TextBlock
        {
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        // The tooltip shows the same text in full, because the cell may trim it.
        description.Bind(ToolTip.TipProperty, new Binding("Description"));
        Grid.SetColumn(description, 3);
        row.Children.Add(description);

        return row;
    }

    /// <summary>An underlined, link-coloured label.</summary>
    private Control BuildLinkLabel()
    {
        var label = new TextBlock
        {
            Margin = new Thickness(0, 6, 0, 6),
            TextDecorations = TextDecorations.Underline,
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        // The lookup starts at this view, because the new label is not yet in the visual tree. If
        // no Blue resource is found, or it is not a brush, the label keeps its default foreground.
        if (this.TryFindResource("Blue", out object? blue) && blue is IBrush brush)
            label.Foreground = brush;
        return label;
    }
}
