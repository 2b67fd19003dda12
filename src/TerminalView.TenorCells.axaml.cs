/*
 * Builds two data-bound Avalonia control trees in code rather than markup: a centred tenor cell
 * and a header row with a coloured badge. Each factory creates fresh controls on every call and
 * binds them by property name, so the values come from whatever DataContext the returned control
 * inherits.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace TalnoVio.Desktop;

public partial class TerminalView : UserControl {
    /// <summary>
    /// Stacks four centred lines (tenor, current value, one-month change, one-year change); the
    /// bindings are string paths, so a renamed source property breaks them silently rather than at
    /// compile time.
    /// </summary>
    private static Control BuildTenorCell() {
        var tenor = new TextBlock { FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center };
        tenor.Bind(TextBlock.TextProperty, new Binding("Tenor"));
        tenor.Classes.Add("muted");

        var now = new TextBlock { FontWeight = FontWeight.Bold, FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center };
        now.Bind(TextBlock.TextProperty, new Binding("Now"));

        var month = new TextBlock { FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center };
        month.Bind(TextBlock.TextProperty, new Binding("Month"));
        // Text colour is taken from the bound object instead of being fixed here, so the colour
        // choice lives with the data.
        month.Bind(TextBlock.ForegroundProperty, new Binding("MonthFg"));
        ToolTip.SetTip(month, "Change vs 1 month ago (basis points)");

        var year = new TextBlock { FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center };
        year.Bind(TextBlock.TextProperty, new Binding("Year"));
        year.Bind(TextBlock.ForegroundProperty, new Binding("YearFg"));
        ToolTip.SetTip(year, "Change vs 1 year ago (basis points)");

        return new StackPanel {
            HorizontalAlignment = HorizontalAlignment.Center,
            Children = { tenor, now, month, year }
        };
    }

    private static Control BuildSourceHeader() {
        var name = new TextBlock { FontSize = 15, FontWeight = FontWeight.Bold };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));

        var blurb = new TextBlock { FontSize = 11.5 };
        blurb.Bind(TextBlock.TextProperty, new Binding("Blurb"));
        blurb.Classes.Add("muted");

        // Ellipsis trimming only takes effect because the star column limits this text's width; in
        // an Auto column the text would grow instead of trimming.
        var nowShowing = new TextBlock {
            FontSize = 12,
            Margin = new Thickness(0, 3, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        nowShowing.Bind(TextBlock.TextProperty, new Binding("NowShowing"));

        var badgeText = new TextBlock { FontWeight = FontWeight.Bold, FontSize = 12 };
        badgeText.Bind(TextBlock.TextProperty, new Binding("Badge"));
        badgeText.Bind(TextBlock.ForegroundProperty, new Binding("BadgeFg"));

        var badge = new Border {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 5, 10, 5),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0),
            Child = badgeText
        };
        // Puts the badge in the Auto column; the text stack has no column set, so it stays in
        // column 0, the star column.
        Grid.SetColumn(badge, 1);
        badge.Bind(Border.BackgroundProperty, new Binding("BadgeBg"));

        return new Grid {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 8, 0, 8),
            Children = {
                new StackPanel { Children = { name, blurb, nowShowing } },
                badge
            }
        };
    }
}
