/*
 * Builds one trader row in code as a three-column grid: an avatar on the left, the name with
 * badges and a subtitle in the middle, and trade statistics on the right. Each value shown comes
 * from a binding by property name (Initials, Photo, Name, Party, PartyBrush, Copying, Subtitle,
 * TradeCount, BuySell), resolved against whatever DataContext the row inherits. The method
 * therefore takes no data, and each call returns a new, unpopulated control tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace TalnoVio.Desktop;

public partial class SmartMoneyView : UserControl
{
    /// <summary>
    /// Static and parameterless, so it reads no view state; the grid shows data only once its
    /// inherited DataContext exposes the bound property names.
    /// </summary>
    private static Control BuildTraderRow()
    {
        // "Auto,*,Auto" sizes the avatar and stats columns to their content, and the middle column
        // takes the remaining width. The 7-unit top and bottom margins space consecutive rows
        // apart.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 7, 0, 7)
        };

        var initials = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.Bold,
            Foreground = new SolidColorBrush(Color.FromUInt32(0xFF7D8590))
        };
        initials.Bind(TextBlock.TextProperty, new Binding("Initials"));

        // UniformToFill fills the 42×52 avatar, cropping any overflow, which the border's
        // ClipToBounds then hides.
        var photo = new Image
        {
            Stretch = Stretch.UniformToFill
        };
        photo.Bind(Image.SourceProperty, new Binding("Photo"));

        // The Panel stacks its children in order, so the photo draws over the initials and hides
        // them once Photo yields an image. With no image, the initials show through on the
        // background.
        var avatar = new Border
        {
            Width = 42,
            Height = 52,
            CornerRadius = new CornerRadius(8),
            ClipToBounds = true,
            Background = new SolidColorBrush(Color.FromUInt32(0xFF1C2430)),
            Child = new Panel
            {
                Children = { initials, photo }
            }
        };
        // No column is set, so the avatar stays in the default column 0.
        row.Children.Add(avatar);

        // Capping the width at 190 and trimming with an ellipsis stops a long name from pushing
        // the badges out of view.
        var name = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 190
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));

        var partyText = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.Bold,
            Foreground = new SolidColorBrush(Colors.White)
        };
        partyText.Bind(TextBlock.TextProperty, new Binding("Party"));

        var partyBadge = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(5, 0, 5, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = partyText
        };
        partyBadge.Bind(Border.BackgroundProperty, new Binding("PartyBrush"));

        var copyingBadge = new Border
        {
            Background = new SolidColorBrush(Color.FromUInt32(0xFF14321F)),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(5, 0, 5, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = "COPYING",
                FontSize = 9,
                FontWeight = FontWeight.Bold,
                Foreground = new SolidColorBrush(Color.FromUInt32(0xFF22C55E))
            }
        };
        // The badge shows only while the bound Copying value is true.
        copyingBadge.Bind(Visual.IsVisibleProperty, new Binding("Copying"));

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children = { name, partyBadge, copyingBadge }
        };

        var subtitle = new TextBlock
        {
            FontSize = 11
        };
        // The "muted" class lets any style targeting that class apply to this text.
        subtitle.Classes.Add("muted");
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));

        var details = new StackPanel
        {
            Margin = new Thickness(12, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2,
            Children = { header, subtitle }
        };
        // Column 1 is the star column, so the details stretch with the row's width.
        Grid.SetColumn(details, 1);
        row.Children.Add(details);

        var tradeCount = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        tradeCount.Bind(TextBlock.TextProperty, new Binding("TradeCount"));

        var buySell = new TextBlock
        {
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        buySell.Classes.Add("muted");
        buySell.Bind(TextBlock.TextProperty, new Binding("BuySell"));

        var stats = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children = { tradeCount, buySell }
        };
        // Column 2 right-aligns the stats against the row's far edge.
        Grid.SetColumn(stats, 2);
        row.Children.Add(stats);

        return row;
    }
}
