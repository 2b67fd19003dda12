/*
 * Builds the row visuals for two lists in the forex view in code: market sessions and quotes. Each
 * static template calls its builder, which returns a new grid of text blocks and borders. Every
 * text, brush and colour is bound by property name to the row's data context, so what a row shows
 * and how it is coloured depend only on the bound item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace TalnoVio.Desktop;

public partial class ForexView : UserControl
{
    /// <summary>Row for a market session: flag, name with note, and a coloured state badge.</summary>
    private static readonly FuncDataTemplate<object> SessionRowTemplate = new((_, _) => BuildSessionRow());

    /// <summary>Row for a quote: name with bid/ask on the left, mid and change on the right.</summary>
    private static readonly FuncDataTemplate<object> QuoteRowTemplate = new((_, _) => BuildQuoteRow());

    /// <summary>
    /// Builds one session row; the template ignores its arguments, so each row gets a fresh tree and
    /// all values come from bindings against the row's data context.
    /// </summary>
    private static Control BuildSessionRow()
    {
        // The flag and badge columns size to their content, and the star column in the middle
        // takes the leftover width, which keeps the badge at the right edge.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(4, 2, 4, 2)
        };

        // Without a Grid.SetColumn call the flag stays in column 0.
        var flag = new TextBlock { Margin = new Thickness(0, 0, 6, 0) };
        flag.Bind(TextBlock.TextProperty, new Binding("Flag"));
        grid.Children.Add(flag);

        var info = new StackPanel();
        Grid.SetColumn(info, 1);
        var name = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 12 };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        info.Children.Add(name);
        var note = new TextBlock { FontSize = 10.5 };
        // The "muted" class lets a matching style restyle the note without changing this code.
        note.Classes.Add("muted");
        note.Bind(TextBlock.TextProperty, new Binding("Note"));
        info.Children.Add(note);
        grid.Children.Add(info);

        var badge = new Border
        {
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(6, 1, 6, 1),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(badge, 2);
        // The background and the text colour both come from the item, so each state's colours are
        // chosen by the data, not here.
        badge.Bind(Border.BackgroundProperty, new Binding("Bg"));
        var state = new TextBlock { FontSize = 10, FontWeight = FontWeight.Bold };
        state.Bind(TextBlock.TextProperty, new Binding("State"));
        state.Bind(TextBlock.ForegroundProperty, new Binding("Fg"));
        badge.Child = state;
        grid.Children.Add(badge);

        return grid;
    }

    /// <summary>
    /// Builds one quote row as a fresh two-column grid whose texts and change colour are bound to
    /// the row's data context.
    /// </summary>
    private static Control BuildQuoteRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 5, 0, 5)
        };

        var left = new StackPanel();
        var name = new TextBlock { FontWeight = FontWeight.Bold };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        left.Children.Add(name);
        // The font list falls back from Consolas to Menlo to any monospace font, so digits line up
        // from row to row.
        var bidAsk = new TextBlock
        {
            FontSize = 10.5,
            FontFamily = new FontFamily("Consolas,Menlo,monospace")
        };
        bidAsk.Classes.Add("muted");
        bidAsk.Bind(TextBlock.TextProperty, new Binding("BidAsk"));
        left.Children.Add(bidAsk);
        grid.Children.Add(left);

        // Both the stack and its text blocks align right, so a short mid or change line stays
        // flush with the longer one.
        var right = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetColumn(right, 1);
        var mid = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Right,
            FontFamily = new FontFamily("Consolas,Menlo,monospace")
        };
        mid.Bind(TextBlock.TextProperty, new Binding("Mid"));
        right.Children.Add(mid);
        var change = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        change.Bind(TextBlock.TextProperty, new Binding("Change"));
        // The colour of the change text is bound separately, so the item can choose it to match
        // the sign of the change.
        change.Bind(TextBlock.ForegroundProperty, new Binding("ChangeFg"));
        right.Children.Add(change);
        grid.Children.Add(right);

        return grid;
    }
}
