/*
 * Builds the controls for three kinds of list rows in this view: a watchlist row, a story header
 * and a shareable text card. Every value shown comes from a binding against the row's DataContext,
 * so one built control works for whichever item it is assigned to. Buttons get their needed value
 * through a Tag binding and share click handlers across row kinds, with OpenUrl_Click serving both
 * the watchlist row and the card.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace TalnoVio.Desktop;

public partial class MoneyView : UserControl
{
    /// <summary>One watchlist row: a button that opens the row's URL, plus a short button for the row's topic.</summary>
    private Control BuildMoverRow()
    {
        // The button has a transparent background and no border or padding, so the whole text
        // stack reads as plain text but stays clickable; its Tag is bound to Url.
        var open = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            [!Control.TagProperty] = new Binding("Url"),
            Content = new StackPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        // The detail line below is capped by MaxHeight 30, so a long wrapped
                        // detail is clipped instead of making the row taller.
                        [!TextBlock.TextProperty] = new Binding("Title"),
                        FontWeight = FontWeight.SemiBold,
                        FontSize = 12.5,
                        TextWrapping = TextWrapping.Wrap,
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("Detail"),
                        Classes = { "muted" },
                        FontSize = 10.5,
                        TextWrapping = TextWrapping.Wrap,
                        MaxHeight = 30,
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("Metric"),
                        [!TextBlock.ForegroundProperty] = new Binding("MetricFg"),
                        FontSize = 10.5,
                        FontWeight = FontWeight.SemiBold,
                    },
                },
            },
        };
        // When this handler runs, the sender's Tag holds the bound Url.
        open.Click += OpenUrl_Click;

        // The topic, not the URL, goes in this button's Tag, which is what separates its handler's
        // input from the open button's.
        var makeShort = new Button
        {
            Content = "🎬",
            Padding = new Thickness(6, 2, 6, 2),
            Background = Brushes.Transparent,
            [!Control.TagProperty] = new Binding("Topic"),
            VerticalAlignment = VerticalAlignment.Top,
        };
        makeShort.Click += TrendToShort_Click;
        ToolTip.SetTip(makeShort, "Make a Short about this");
        // In the "*,Auto" grid this button takes only its own width in column 1, and the open
        // button stays in the default column 0, filling the rest.
        Grid.SetColumn(makeShort, 1);

        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 4, 0, 4),
            Children = { open, makeShort },
        };
    }

    /// <summary>A story header: headline over its kind.</summary>
    private Control BuildStoryHeader()
    {
        // The header is display only, with no buttons or handlers, unlike the other two row kinds.
        return new StackPanel
        {
            Margin = new Thickness(0, 4, 0, 4),
            Children =
            {
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("Headline"),
                    FontWeight = FontWeight.SemiBold,
                    FontSize = 12.5,
                    TextWrapping = TextWrapping.Wrap,
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("Kind"),
                    Classes = { "muted" },
                    FontSize = 11,
                },
            },
        };
    }

    /// <summary>A shareable text card: selectable text with "Post on X" and "Copy" buttons.</summary>
    private Control BuildCardRow()
    {
        // The post button's Tag is bound to Intent and it uses the same OpenUrl_Click as the
        // watchlist row, so that handler serves both.
        var post = new Button
        {
            Classes = { "go" },
            Content = "Post on X",
            Padding = new Thickness(10, 3, 10, 3),
            FontSize = 12,
            [!Control.TagProperty] = new Binding("Intent"),
        };
        post.Click += OpenUrl_Click;

        var copy = new Button
        {
            Classes = { "btn" },
            Content = "Copy",
            Padding = new Thickness(10, 3, 10, 3),
            FontSize = 12,
            [!Control.TagProperty] = new Binding("Text"),
        };
        // Copy's Tag is bound to the same Text property the card displays, so the copied value
        // matches the shown text.
        copy.Click += CopyText_Click;

        var actions = new StackPanel
        {
            Spacing = 4,
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Children = { post, copy },
        };
        // The text block has no column set, so it stays in column 0 ("*") and wraps beside the
        // button stack.
        Grid.SetColumn(actions, 1);

        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 8, 0, 8),
            Children =
            {
                new SelectableTextBlock
                {
                    // SelectableTextBlock derives from TextBlock, so the inherited TextProperty
                    // binds here and the user can select part of the text.
                    [!TextBlock.TextProperty] = new Binding("Text"),
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 13,
                },
                actions,
            },
        };
    }
}
