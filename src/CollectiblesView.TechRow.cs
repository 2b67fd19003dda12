/*
 * Builds in code the control tree for one row of a data-bound list. The tree is a header grid with
 * a badge, a name and line block, a price and a watch button, and below it a wrapping strip of
 * store buttons. Every value comes from bindings by property name against the row's data context,
 * so one tree serves any row. Both button kinds put their target in Tag (the row's Name or the
 * store's Url), which the click handlers can read from the sender.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace TalnoVio.Desktop;

public partial class CollectiblesView : UserControl
{
    private Control BuildTechRow()
    {
        var root = new StackPanel
        {
            Margin = new Thickness(0, 6, 0, 6),
            Spacing = 4
        };

        // Only column 1 is star-sized, so the name block takes the spare width, while the badge,
        // price and button keep their natural widths.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto")
        };
        root.Children.Add(header);

        // Each row has its own Grid, so Auto widths differ between rows. MinWidth 88 keeps short
        // badge texts from shifting the name column.
        var badge = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 2, 8, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
            MinWidth = 88
        };
        badge.Bind(Border.BackgroundProperty, new Binding("BadgeBg"));
        var badgeText = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        badgeText.Bind(TextBlock.TextProperty, new Binding("Badge"));
        badgeText.Bind(TextBlock.ForegroundProperty, new Binding("BadgeFg"));
        badge.Child = badgeText;
        header.Children.Add(badge);

        // No column is set on the badge, so it stays in column 0.
        var info = new StackPanel();
        Grid.SetColumn(info, 1);
        var nameText = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            FontSize = 14
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        info.Children.Add(nameText);
        var lineText = new TextBlock
        {
            FontSize = 11
        };
        lineText.Bind(TextBlock.TextProperty, new Binding("Line"));
        lineText.Classes.Add("muted");
        info.Children.Add(lineText);
        header.Children.Add(info);

        var priceText = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 10, 0)
        };
        Grid.SetColumn(priceText, 2);
        priceText.Bind(TextBlock.TextProperty, new Binding("Price"));
        header.Children.Add(priceText);

        var watchButton = new Button
        {
            Content = "⚡ Watch",
            Padding = new Thickness(8, 3, 8, 3),
            FontSize = 12,
            Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFF5B83D))
        };
        Grid.SetColumn(watchButton, 3);
        watchButton.Classes.Add("btn");
        // Binding Tag to Name lets WatchTech_Click tell which row was clicked.
        watchButton.Bind(Control.TagProperty, new Binding("Name"));
        watchButton.AddHandler(Button.ClickEvent, WatchTech_Click);
        header.Children.Add(watchButton);

        // Each store item gets a new button from BuildStoreButton. That button's bindings resolve
        // against the store item, not the row.
        var stores = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel()),
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildStoreButton())
        };
        stores.Bind(ItemsControl.ItemsSourceProperty, new Binding("Stores"));
        root.Children.Add(stores);

        return root;
    }

    private Control BuildStoreButton()
    {
        var button = new Button
        {
            Padding = new Thickness(8, 2, 8, 2),
            FontSize = 11,
            Margin = new Thickness(0, 0, 4, 0)
        };
        button.Bind(ContentControl.ContentProperty, new Binding("Store"));
        button.Bind(Control.TagProperty, new Binding("Url"));
        button.AddHandler(Button.ClickEvent, OpenUrl_Click);
        // The "go" class follows AutoCheck, added when it is true and removed when it is false.
        button.BindClass("go", new Binding("AutoCheck"), null);
        button.Classes.Set("btn", true);
        return button;
    }
}
