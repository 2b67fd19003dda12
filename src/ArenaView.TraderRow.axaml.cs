/*
 * Builds one trader row as a ten-column grid whose cells bind by path to the row's data context,
 * so one builder serves every trader. Rank, name with emoji, bio, the figures and points are
 * read-only text, most made by the local Cell helper. The last column holds the copy controls, a
 * check box and a dollar amount, each carrying the trader Id in its Tag and raising Copy_Changed
 * or CopyUsd_Changed on change.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using TalnoVio;

namespace TalnoVio.Desktop;

// Per-trader rows; the copy controls are shown only where the row allows copying.
public partial class ArenaView : UserControl
{
    private Grid BuildTraderRow()
    {
        // Rank gets 40 px and the name column takes all remaining width, while the rest are fixed;
        // the column indexes used below must follow this order.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("40,*,110,90,90,70,80,70,70,140"),
            Margin = new Thickness(0, 5, 0, 5)
        };

        var rank = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            FontSize = 15,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Both the rank text and its colour come from the item, so the colour is chosen by the
        // data, not here.
        rank.Bind(TextBlock.TextProperty, new Binding("Rank"));
        rank.Bind(TextBlock.ForegroundProperty, new Binding("RankFg"));
        row.Children.Add(rank);

        var who = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };
        Grid.SetColumn(who, 1);
        var title = new TextBlock { FontWeight = FontWeight.Bold };
        var emoji = new Run();
        emoji.Bind(Run.TextProperty, new Binding("Emoji"));
        var name = new Run();
        name.Bind(Run.TextProperty, new Binding("Name"));
        // Emoji and name are separate Runs with a literal space between, so each keeps its own
        // binding inside one bold line.
        title.Inlines!.Add(emoji);
        title.Inlines.Add(new Run(" "));
        title.Inlines.Add(name);
        who.Children.Add(title);
        var bio = new TextBlock { FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis };
        bio.Bind(TextBlock.TextProperty, new Binding("Bio"));
        bio.Classes.Add("muted");
        who.Children.Add(bio);
        row.Children.Add(who);

        var equity = Cell(2, "Equity");
        equity.FontWeight = FontWeight.SemiBold;
        row.Children.Add(equity);

        var ret = Cell(3, "Ret");
        ret.Bind(TextBlock.ForegroundProperty, new Binding("RetFg"));
        ret.FontWeight = FontWeight.Bold;
        row.Children.Add(ret);

        var vs = Cell(4, "Vs");
        vs.Bind(TextBlock.ForegroundProperty, new Binding("VsFg"));
        row.Children.Add(vs);

        row.Children.Add(Cell(5, "Sharpe"));

        var dd = Cell(6, "Dd");
        // Drawdown and points use fixed colours whatever their value, unlike return and vs, which
        // bind theirs.
        dd.Foreground = Brush.Parse("#F85149");
        row.Children.Add(dd);

        row.Children.Add(Cell(7, "Win"));

        var points = Cell(8, "Points");
        points.Foreground = Brush.Parse("#F5B83D");
        points.FontWeight = FontWeight.SemiBold;
        row.Children.Add(points);

        var copyPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(copyPanel, 9);
        // When CanCopy is false, the check box and amount are hidden together.
        copyPanel.Bind(Visual.IsVisibleProperty, new Binding("CanCopy"));

        var copy = new CheckBox();
        copy.Bind(CheckBox.IsCheckedProperty, new Binding("Copy"));
        // The Id in Tag lets the handler tell from the sender which trader changed.
        copy.Bind(Control.TagProperty, new Binding("Id"));
        copy.IsCheckedChanged += Copy_Changed;
        copyPanel.Children.Add(copy);

        copyPanel.Children.Add(new TextBlock { Text = "$", VerticalAlignment = VerticalAlignment.Center });

        // Amounts stay between 5 and 100000 and show no decimals; with the spinner hidden, they
        // are typed in.
        var usd = new NumericUpDown
        {
            Width = 96,
            Minimum = 5m,
            Maximum = 100000m,
            Increment = 50m,
            FormatString = "0",
            ShowButtonSpinner = false
        };
        usd.Bind(NumericUpDown.ValueProperty, new Binding("CopyUsd"));
        usd.Bind(Control.TagProperty, new Binding("Id"));
        usd.ValueChanged += CopyUsd_Changed;
        copyPanel.Children.Add(usd);

        row.Children.Add(copyPanel);
        return row;

        // Places a TextBlock in the given column and binds its text to the given path, leaving any
        // styling to the caller.
        static TextBlock Cell(int column, string path)
        {
            var cell = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(cell, column);
            cell.Bind(TextBlock.TextProperty, new Binding(path));
            return cell;
        }
    }
}
