/*
 * Builds the bound row layouts for the bots tab: recent fills, followable leaders and pilot source
 * links. Each builder creates plain Avalonia controls and binds their text, brushes and tags by
 * property name, so a row shows whatever item becomes its DataContext. Each builder call makes
 * fresh controls. The Follow and source buttons put the bound address or URL in Tag and send
 * clicks to the view's FollowLeader_Click and PilotSource_Click handlers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace TalnoVio.Desktop;

/// <summary>
/// Bots tab — row layouts for recent fills, followable leaders and the
/// pilot source links.
/// </summary>
public partial class BotsView : UserControl
{
    // ─── row render helpers ──────────────────────────────────────────────

    /// <summary>Fill row: time, direction + coin + detail line, PnL on the right.</summary>
    private Control BuildFillRow()
    {
        // The time column is a fixed 110 wide. The summary takes the remaining width, and the PnL
        // column sizes to its content at the right edge.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("110,*,Auto"),
            Margin = new Thickness(0, 3, 0, 3),
        };

        var when = new TextBlock { FontSize = 11.5 };
        when.Classes.Add("muted");
        when.Bind(TextBlock.TextProperty, new Binding("When"));
        row.Children.Add(when);

        var summary = new TextBlock { FontSize = 12 };
        Grid.SetColumn(summary, 1);

        // Direction, coin and detail are runs inside one TextBlock, so they flow and wrap as a
        // single line of text. The literal space runs keep the bound values from running together.
        var dir = new Run { FontWeight = FontWeight.Bold };
        dir.Bind(Run.TextProperty, new Binding("Dir"));
        // The item supplies the direction colour through DirFg, so it must be a brush or something
        // the binding can convert to one.
        dir.Bind(TextElement.ForegroundProperty, new Binding("DirFg"));

        var coin = new Run { FontWeight = FontWeight.Bold };
        coin.Bind(Run.TextProperty, new Binding("Coin"));

        var line = new Run();
        line.Bind(Run.TextProperty, new Binding("Line"));

        summary.Inlines = new InlineCollection { dir, new Run(" "), coin, new Run(" "), line };
        row.Children.Add(summary);

        var pnl = new TextBlock { FontWeight = FontWeight.SemiBold };
        Grid.SetColumn(pnl, 2);
        pnl.Bind(TextBlock.TextProperty, new Binding("Pnl"));
        pnl.Bind(TextBlock.ForegroundProperty, new Binding("PnlFg"));
        row.Children.Add(pnl);

        return row;
    }

    /// <summary>Leader row: name + detail line, with a Follow button carrying the address.</summary>
    private Control BuildLeaderRow()
    {
        // The name and detail stack take the remaining width, and the Follow button's column only
        // takes what the button needs.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 4, 0, 4),
        };

        var text = new StackPanel();

        // Long names are cut with an ellipsis, so they stay within the star column and do not
        // overflow it.
        var name = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        text.Children.Add(name);

        var line = new TextBlock { FontSize = 10.5 };
        line.Classes.Add("muted");
        line.Bind(TextBlock.TextProperty, new Binding("Line"));
        text.Children.Add(line);

        row.Children.Add(text);

        var follow = new Button
        {
            Content = "Follow",
            Padding = new Thickness(8, 2, 8, 2),
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(follow, 1);
        follow.Classes.Add("btn");
        // The address is bound into Tag, so the shared click handler gets it from the clicked
        // button rather than from a captured variable.
        follow.Bind(Control.TagProperty, new Binding("Address"));
        follow.Click += FollowLeader_Click;
        row.Children.Add(follow);

        return row;
    }

    /// <summary>Items panel for the pilot source links.</summary>
    private static Panel BuildPilotSourcesPanel() => new WrapPanel();

    /// <summary>Pilot source link: shows the host, carries the URL.</summary>
    private Control BuildPilotSourceButton()
    {
        // The right and bottom margins space the buttons apart when the WrapPanel lays them out
        // across several lines.
        var source = new Button
        {
            Padding = new Thickness(6, 1, 6, 1),
            FontSize = 11,
            Margin = new Thickness(0, 0, 6, 4),
            Foreground = new ImmutableSolidColorBrush(0xFF58A6FF),
            Background = new ImmutableSolidColorBrush(0x00FFFFFF),
        };
        // The button shows only Host, while Tag keeps the full Url for the click handler.
        source.Bind(ContentControl.ContentProperty, new Binding("Host"));
        source.Bind(Control.TagProperty, new Binding("Url"));
        source.Click += PilotSource_Click;
        return source;
    }
}
