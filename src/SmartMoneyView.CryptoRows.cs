/*
 * Two static builders each return a fresh row control for one item: an insider trade or a tracked
 * bitcoin wallet. Neither sets any text itself. Each displayed value comes from a path-only
 * binding, so it resolves against whatever DataContext the row receives. A row shows nothing until
 * it is given an item that has the bound property names. The item needs ActionBg, Action,
 * ActionFg, Company, Amount, Value, Date and After for trades, and Label, Short and Balance for
 * wallets.
 */
using System;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace TalnoVio.Desktop;

partial class SmartMoneyView
{
    /// <summary>Row for one insider trade: action badge, company, amount and value, then date and holding after the trade.</summary>
    private static Control BuildInsiderTradeRow()
    {
        // The Auto column fits the badge to its text and the star column takes the rest. The badge
        // is set to no row, so it stays in row 0, and the details go in row 1 of column 1 so they
        // line up under the headline rather than under the badge.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            Margin = new Thickness(0, 7, 0, 7),
        };

        var badge = new Border
        {
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(7, 1, 7, 1),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 10, 0),
        };
        // The badge background, label text and label colour all come from the item, so each row
        // styles its own action.
        badge.Bind(Border.BackgroundProperty, new Binding("ActionBg"));
        var action = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.Bold,
        };
        action.Bind(TextBlock.TextProperty, new Binding("Action"));
        action.Bind(TextBlock.ForegroundProperty, new Binding("ActionFg"));
        badge.Child = action;
        grid.Children.Add(badge);

        var headline = new TextBlock { TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(headline, 1);
        var company = new Run { FontWeight = FontWeight.Bold };
        company.Bind(Run.TextProperty, new Binding("Company"));
        // The runs join into one wrapping line, for example "Company  Amount  ·  Value", with the
        // spacer runs fixed and only the three bound runs changing per item.
        headline.Inlines!.Add(company);
        headline.Inlines.Add(new Run { Text = "  " });
        var amount = new Run { FontWeight = FontWeight.SemiBold };
        amount.Bind(Run.TextProperty, new Binding("Amount"));
        headline.Inlines.Add(amount);
        headline.Inlines.Add(new Run { Text = "  ·  " });
        var value = new Run();
        value.Bind(Run.TextProperty, new Binding("Value"));
        headline.Inlines.Add(value);
        grid.Children.Add(headline);

        var details = new TextBlock
        {
            FontSize = 11,
            Margin = new Thickness(0, 2, 0, 0),
        };
        Grid.SetRow(details, 1);
        Grid.SetColumn(details, 1);
        // The muted class only changes the look where a style selector targets that class name.
        details.Classes.Add("muted");
        var date = new Run();
        date.Bind(Run.TextProperty, new Binding("Date"));
        details.Inlines!.Add(date);
        details.Inlines.Add(new Run { Text = "  ·  " });
        var after = new Run();
        after.Bind(Run.TextProperty, new Binding("After"));
        details.Inlines.Add(after);
        grid.Children.Add(details);

        return grid;
    }

    /// <summary>Row for one tracked bitcoin wallet: coin icon, label and short address, balance.</summary>
    private static Control BuildWalletRow()
    {
        // The icon and balance columns size to their content, and the middle column takes the
        // remaining width. With ellipsis trimming, a long label is cut short instead of pushing
        // the balance out of view.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 8, 0, 8),
        };

        // A corner radius of half the 42 width and height makes the border a circle. Its fill is a
        // fixed colour, and the glyph is white because uint.MaxValue sets every ARGB channel to
        // FF.
        var icon = new Border
        {
            Width = 42,
            Height = 42,
            CornerRadius = new CornerRadius(21),
            Background = new ImmutableSolidColorBrush(0xFFF7931Au),
            Child = new TextBlock
            {
                Text = "₿",
                Foreground = new ImmutableSolidColorBrush(uint.MaxValue),
                FontSize = 20,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        grid.Children.Add(icon);

        var names = new StackPanel
        {
            Margin = new Thickness(12, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2,
        };
        Grid.SetColumn(names, 1);
        var label = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        names.Children.Add(label);
        var shortAddress = new TextBlock
        {
            FontSize = 11,
            FontFamily = new FontFamily("Consolas,Menlo,monospace"),
        };
        shortAddress.Bind(TextBlock.TextProperty, new Binding("Short"));
        shortAddress.Classes.Add("muted");
        names.Children.Add(shortAddress);
        grid.Children.Add(names);

        var balance = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(balance, 2);
        balance.Bind(TextBlock.TextProperty, new Binding("Balance"));
        grid.Children.Add(balance);

        return grid;
    }
}
