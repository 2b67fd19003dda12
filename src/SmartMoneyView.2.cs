using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace TalnoVio.Desktop;

public partial class SmartMoneyView : UserControl
{
    /// <summary>
    /// Shared by every row, so all rows use one fixed column layout: widths 96, 74, 112, 170 and 70
    /// for date, ticker, badge, amount and owner, with the asset taking the rest. Bindings resolve
    /// against each row's data context by property name, so a renamed property shows blank rather
    /// than failing. The asset column alone trims with an ellipsis, and its tooltip binds the same
    /// property to show the untrimmed text.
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
}
