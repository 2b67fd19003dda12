/*
 * Holds the card price-alert types, the handler that adds a pasted product link to the restock
 * watch list, and the row template for the rare-finds list. The add handler validates the link,
 * builds a WatchItem, stores the list through RestockMonitor.Save, and clears the form. It then
 * awaits CheckOneAsync and reports the item's resulting Status. Template buttons carry a URL or
 * name in their Tag, so shared click handlers can tell which row was clicked.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;

namespace TalnoVio.Desktop;

public partial class CollectiblesView : UserControl
{
    /// <summary>
    /// Price alert for one card. Target holds the price and Above holds the direction flag checked
    /// against it.
    /// </summary>
    public sealed class CardAlert
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, and [..8] keeps only the first eight
        /// as a short id.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
        public string Game { get; set; } = "";
        public string CardId { get; set; } = "";
        public string Name { get; set; } = "";
        public double Target { get; set; }
        public bool Above { get; set; }
        public DateTime? LastChecked { get; set; }
    }

    /// <summary>
    /// Pairs an alert id with one preformatted display line.
    /// </summary>
    public sealed record CardAlertRow(string Id, string Line);

    // Adds the pasted product link to the watch list and checks it once right away.
    private async void AddWatch_Click(object? sender, RoutedEventArgs e)
    {
        var url = (WatchUrl.Text ?? "").Trim();
        // Only absolute http or https links pass. A relative text such as "shop/item" fails
        // TryCreate, so the message is shown and nothing is saved.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
        {
            WatchMsg.Text = "Paste a full product link starting with https://";
            WatchMsg.Foreground = Red;
            return;
        }

        var name = (WatchName.Text ?? "").Trim();
        // A blank name falls back to the host. With no category selected it becomes "Other", and
        // an empty price box gives a TargetPrice of 0.
        var item = new WatchItem
        {
            Name = name is { Length: > 0 } ? name : uri.Host,
            Url = url,
            Category = (WatchCat.SelectedItem as ComboBoxItem)?.Content as string ?? "Other",
            TargetPrice = WatchPrice.Value.GetValueOrDefault()
        };
        _watch.Add(item);
        // The list is saved before the await, so the new item is already stored while its first
        // check runs.
        RestockMonitor.Save(_watch);

        // The inputs are reset before the await, so the form is ready again during the check.
        WatchName.Text = WatchUrl.Text = "";
        WatchPrice.Value = null;
        WatchMsg.Text = "Added - checking now…";
        WatchMsg.Foreground = Muted;

        await CheckOneAsync(item, false);

        // A null InStock after the check counts as an unknown result and is shown in amber; a
        // known result is shown in green.
        WatchMsg.Text = item.InStock is null
            ? "Added. " + item.Status
            : "Added. Right now: " + item.Status + ".";
        WatchMsg.Foreground = item.InStock is null ? Amber : Green;
    }

    // Row template of the rare-finds list: name and detail line, price, up to three
    // shop links and an "add to collection" button.
    private IDataTemplate BuildRareRowTemplate() => new FuncDataTemplate<object>((_, _) =>
    {
        // The info column takes the remaining width, while the price and buttons take only the
        // space they need.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            Margin = new Thickness(0, 5, 0, 5)
        };

        var info = new StackPanel();
        info.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Name"),
            FontWeight = FontWeight.Bold,
            FontSize = 12.5,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        var line = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Line"),
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap
        };
        line.Classes.Add("muted");
        info.Children.Add(line);
        grid.Children.Add(info);

        var price = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Price"),
            FontWeight = FontWeight.Bold,
            Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF22C55E)),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 8, 0)
        };
        Grid.SetColumn(price, 1);
        grid.Children.Add(price);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 3,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(buttons, 2);

        // Binds both the label and Tag to the row, so OpenUrl_Click can read the link from the
        // clicked button's Tag.
        Button LinkButton(string contentPath, string urlPath)
        {
            var link = new Button
            {
                [!ContentControl.ContentProperty] = new Binding(contentPath),
                [!Control.TagProperty] = new Binding(urlPath),
                Padding = new Thickness(6, 2, 6, 2),
                FontSize = 11
            };
            link.Classes.Add("btn");
            link.Click += OpenUrl_Click;
            return link;
        }

        buttons.Children.Add(LinkButton("Button1", "Url1"));
        buttons.Children.Add(LinkButton("Button2", "Url2"));
        buttons.Children.Add(LinkButton("Button3", "Url3"));

        // Tag is bound to Name so RareToCollection_Click can tell which find to add.
        var add = new Button
        {
            Content = "+",
            Padding = new Thickness(7, 2, 7, 2),
            FontSize = 11,
            [!Control.TagProperty] = new Binding("Name")
        };
        add.Classes.Add("go");
        add.Click += RareToCollection_Click;
        ToolTip.SetTip(add, "Add to My collection");
        buttons.Children.Add(add);

        grid.Children.Add(buttons);
        return grid;
    });
}
