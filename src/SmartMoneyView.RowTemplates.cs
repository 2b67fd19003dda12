/*
 * Builds the list row layouts for the smart-money view entirely in code rather than markup. Each
 * template's factory ignores its arguments and calls into a builder that creates a fresh control
 * tree whose text, brushes and visibility are bound by property name to whatever item the row is
 * showing. Because the templates are typed to object, a missing property on the item only leaves
 * that binding empty instead of failing at build time.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace TalnoVio.Desktop;

public partial class SmartMoneyView : UserControl
{
    /// <summary>
    /// Trade row with fixed column widths of 96, 74, 112, 170 and 70, then a star column that takes
    /// the rest. The action label sits in a rounded pill whose background and text colour come from
    /// the item's ActionBg and ActionFg. Asset is trimmed with an ellipsis, and its tooltip is
    /// bound to the same value so the full text stays readable.
    /// </summary>
    private static readonly FuncDataTemplate<object> TradeRowTemplate = new((_, _) =>
        new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("96,74,112,170,70,*"),
            Margin = new Thickness(0, 7, 0, 7),
            Children =
            {
                new TextBlock { [!TextBlock.TextProperty] = new Binding("Date"), VerticalAlignment = VerticalAlignment.Center },
                new TextBlock { [!TextBlock.TextProperty] = new Binding("Ticker"), FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center, [Grid.ColumnProperty] = 1 },
                new Border { [Grid.ColumnProperty] = 2, [!Border.BackgroundProperty] = new Binding("ActionBg"), CornerRadius = new CornerRadius(5), Padding = new Thickness(7, 1), HorizontalAlignment = HorizontalAlignment.Left, Child = new TextBlock { [!TextBlock.TextProperty] = new Binding("Action"), [!TextBlock.ForegroundProperty] = new Binding("ActionFg"), FontSize = 11, FontWeight = FontWeight.Bold } },
                new TextBlock { [!TextBlock.TextProperty] = new Binding("Amount"), VerticalAlignment = VerticalAlignment.Center, [Grid.ColumnProperty] = 3 },
                new TextBlock { [!TextBlock.TextProperty] = new Binding("Owner"), VerticalAlignment = VerticalAlignment.Center, [Grid.ColumnProperty] = 4, Classes = { "muted" } },
                new TextBlock { [!TextBlock.TextProperty] = new Binding("Asset"), [!ToolTip.TipProperty] = new Binding("Asset"), Classes = { "muted" }, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, [Grid.ColumnProperty] = 5 }
            }
        });

    /// <summary>Compact row: ticker, company and total, with the filer line below.</summary>
    internal static FuncDataTemplate<object> CompactRowTemplate { get; } = new((_, _) => BuildCompactRow());

    /// <summary>Manager row: avatar, name with copying badge, manager and filing date.</summary>
    internal static FuncDataTemplate<object> ManagerRowTemplate { get; } = new((_, _) => BuildManagerRow());

    /// <summary>
    /// The ticker gets a fixed 70 width, the company fills the middle, and the total sizes to its
    /// own text on the right. A second row holds the filer line.
    /// </summary>
    private static Control BuildCompactRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("70,*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            Margin = new Thickness(0, 6, 0, 6)
        };

        var ticker = new TextBlock { FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center };
        ticker.Bind(TextBlock.TextProperty, new Binding("Ticker"));
        grid.Children.Add(ticker);

        var company = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(company, 1);
        company.Bind(TextBlock.TextProperty, new Binding("Company"));
        grid.Children.Add(company);

        var total = new TextBlock { FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(total, 2);
        total.Bind(TextBlock.TextProperty, new Binding("Total"));
        // The total's colour follows the Accent resource through an observable, so it picks up the
        // brush once the row is in the tree and changes with it rather than copying it once.
        total.Bind(TextBlock.ForegroundProperty, total.GetResourceObservable("Accent"));
        grid.Children.Add(total);

        // Placing this in column 1 spanning two columns lines the filer text up under the company
        // rather than the ticker. Wrapping lets a long filer list push the row taller instead of
        // being cut.
        var who = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
        Grid.SetRow(who, 1);
        Grid.SetColumn(who, 1);
        Grid.SetColumnSpan(who, 2);
        who.Classes.Add("muted");
        who.Bind(TextBlock.TextProperty, new Binding("Who"));
        grid.Children.Add(who);

        return grid;
    }

    /// <summary>
    /// The three columns are the avatar, the details stack filling the middle, and the filing date
    /// sized to its text.
    /// </summary>
    private static Control BuildManagerRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 8, 0, 8)
        };

        var initials = new TextBlock
        {
            Foreground = Brushes.White,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        initials.Bind(TextBlock.TextProperty, new Binding("Initials"));

        var photo = new Image { Stretch = Stretch.UniformToFill };
        photo.Bind(Image.SourceProperty, new Binding("Photo"));

        // The photo is added after the initials, so it draws on top of them. When Photo has no
        // image, the initials show through over the avatar brush.
        var avatarContent = new Panel();
        avatarContent.Children.Add(initials);
        avatarContent.Children.Add(photo);

        // A corner radius of 21 on a 42 by 42 box rounds it into a circle. ClipToBounds keeps the
        // UniformToFill photo from drawing outside the avatar.
        var avatar = new Border
        {
            Width = 42,
            Height = 42,
            CornerRadius = new CornerRadius(21),
            ClipToBounds = true,
            Child = avatarContent
        };
        avatar.Bind(Border.BackgroundProperty, new Binding("AvatarBrush"));
        grid.Children.Add(avatar);

        var details = new StackPanel
        {
            Margin = new Thickness(12, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2
        };
        Grid.SetColumn(details, 1);

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };

        var name = new TextBlock { FontWeight = FontWeight.Bold };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        header.Children.Add(name);

        var copyingBadge = new Border
        {
            Background = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF14321F)),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(5, 0, 5, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = "COPYING",
                FontSize = 9,
                FontWeight = FontWeight.Bold,
                Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF22C55E))
            }
        };
        // When Copying is false, the badge is hidden and takes no space in the horizontal header,
        // so the name stands alone.
        copyingBadge.Bind(Visual.IsVisibleProperty, new Binding("Copying"));
        header.Children.Add(copyingBadge);

        details.Children.Add(header);

        var manager = new TextBlock { FontSize = 11 };
        manager.Classes.Add("muted");
        manager.Bind(TextBlock.TextProperty, new Binding("Manager"));
        details.Children.Add(manager);

        grid.Children.Add(details);

        // The filing date is muted and vertically centred so it lines up with the avatar.
        var filed = new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(filed, 2);
        filed.Classes.Add("muted");
        filed.Bind(TextBlock.TextProperty, new Binding("Filed"));
        grid.Children.Add(filed);

        return grid;
    }
}
