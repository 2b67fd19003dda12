/*
 * Builds, in code, the row visuals for two link lists. Each row is a flat, transparent button
 * whose Tag is bound to the row item's Url, and whose Click goes to the shared OpenUrl_Click
 * handler. Inside is a two-column grid: a fixed-width left cell and a details stack that takes the
 * remaining width. Every text value comes from bindings against the row's DataContext, so the
 * builders only fix layout and style.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace TalnoVio.Desktop;

public partial class DirtyMoneyView : UserControl
{
    private Control BuildFigureItem()
    {
        // The alpha-zero background makes the button look flat while still giving it a brush.
        var button = new Button
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0, 5, 0, 5),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        // The row's Url is stored on the control itself, so the one handler attached to every row
        // can tell rows apart through the sender.
        button.Bind(Control.TagProperty, new Binding("Url"));
        button.Click += OpenUrl_Click;

        // The fixed 130-pixel first column lines up figures across rows, and "*" hands the rest of
        // the width to the details.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("130,*") };
        button.Content = grid;

        var figure = new TextBlock
        {
            FontSize = 17,
            FontWeight = FontWeight.Black,
            Foreground = new ImmutableSolidColorBrush(0xFFF5B83Du),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        figure.Bind(TextBlock.TextProperty, new Binding("Figure"));
        grid.Children.Add(figure);

        var details = new StackPanel();
        // The details stack goes in column 1, while the figure stays in the default column 0.
        Grid.SetColumn(details, 1);
        grid.Children.Add(details);

        var what = new TextBlock
        {
            FontSize = 12.5,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        what.Bind(TextBlock.TextProperty, new Binding("What"));
        details.Children.Add(what);

        var source = new TextBlock { FontSize = 10.5 };
        source.Bind(TextBlock.TextProperty, new Binding("Source"));
        source.Classes.Add("muted");
        details.Children.Add(source);

        return button;
    }

    private Control BuildHeadlineItem()
    {
        // Content is left-aligned here, unlike the stretched figure rows.
        var button = new Button
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0, 4, 0, 4),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left
        };
        button.Bind(Control.TagProperty, new Binding("Url"));
        button.Click += OpenUrl_Click;

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("110,*") };
        button.Content = grid;

        var badge = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFF1C2430u),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(6, 1, 6, 1),
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        grid.Children.Add(badge);

        var tag = new TextBlock
        {
            FontSize = 10.5,
            Foreground = new ImmutableSolidColorBrush(0xFFF5B83Du),
            FontWeight = FontWeight.Bold
        };
        // The path resolves on the data item, so this reads the item's Tag property, not the
        // button's Tag, which holds the Url.
        tag.Bind(TextBlock.TextProperty, new Binding("Tag"));
        badge.Child = tag;

        var details = new StackPanel();
        Grid.SetColumn(details, 1);
        grid.Children.Add(details);

        var title = new TextBlock
        {
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        details.Children.Add(title);

        var meta = new TextBlock { FontSize = 10.5 };
        meta.Classes.Add("muted");

        // Separate bound Runs put source and time on one wrapped line, for example "Source ·
        // When".
        var source = new Run();
        source.Bind(Run.TextProperty, new Binding("Source"));
        meta.Inlines!.Add(source);

        meta.Inlines.Add(new Run { Text = " · " });

        var when = new Run();
        when.Bind(Run.TextProperty, new Binding("When"));
        meta.Inlines.Add(when);

        details.Children.Add(meta);

        return button;
    }
}
