/*
 * Assigns an item template or items panel to each list of the Bots screen. Each data template
 * builds a fresh control tree for every item and fills it through string-path bindings, so the
 * item types must expose the bound property names or those fields stay empty. The result-row
 * template and two-column panel are static and shared. The preset card is an instance property
 * because its button wires the instance handler UsePreset_Click, which looks the preset up in
 * BotCatalog.Presets by the Index carried in Tag.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace TalnoVio.Desktop;

/// <summary>
/// The row templates of the Bots screen joined to their lists: the builders in BotsView.PilotForm, .TraderRows and .ScanRow, and
/// the trade row, preset card and two-column catalog panel of the preset-catalog variant
/// (BotsView.PresetCatalog.axaml.cs, which stays out of the build), whose bindings fit BtTradeRow and LibRow.
/// </summary>
public partial class BotsView
{
    /// <summary>
    /// Writes to the named list controls, so it must run only after they exist, or it throws
    /// NullReferenceException.
    /// </summary>
    private void JoinTemplates()
    {
        BotList.ItemTemplate = BadgeRowTemplate;
        TradeList.ItemTemplate = ResultRowTemplate;
        LibList.ItemsPanel = CatalogPanelTemplate;
        LibList.ItemTemplate = PresetCardTemplate;
        // The typed templates match only items of their own type; the builders ignore the item and
        // rely on the row's DataContext for their bindings.
        ScanList.ItemTemplate = new FuncDataTemplate<ScanRow>((_, _) => BuildScanRow());
        LeaderList.ItemTemplate = new FuncDataTemplate<HlLeaderRow>((_, _) => BuildLeaderRow());
        FillList.ItemTemplate = new FuncDataTemplate<HlFillRow>((_, _) => BuildFillRow());
        // The sources list swaps its default panel for the one BuildPilotSourcesPanel returns.
        PilotSources.ItemsPanel = new FuncTemplate<Panel?>(BuildPilotSourcesPanel);
        PilotSources.ItemTemplate = new FuncDataTemplate<PilotSourceRow>((_, _) => BuildPilotSourceButton());
    }

    /// <summary>
    /// Same grey as the scan row's rules text, shared by the preset card's category tag and rules
    /// line.
    /// </summary>
    private static readonly IBrush MutedBrush = Brush.Parse("#9DA7B3");

    /// <summary>Row template for the results list: when, why, and the P&amp;L on the right.</summary>
    private static readonly IDataTemplate ResultRowTemplate =
        new FuncDataTemplate<object>((_, _) => BuildResultRow());

    /// <summary>Lays the preset cards out two per row.</summary>
    private static readonly ITemplate<Panel?> CatalogPanelTemplate =
        new FuncTemplate<Panel?>(() => new UniformGrid { Columns = 2 });

    /// <summary>Card template for one preset, with its "Use this bot" button.</summary>
    private IDataTemplate PresetCardTemplate =>
        new FuncDataTemplate<object>((_, _) => BuildPresetCard());

    private static Control BuildResultRow()
    {
        // The info stack takes all leftover width, while the P&L column is sized to its text and
        // stays pinned at the right.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 3, 0, 3),
        };

        var info = new StackPanel();
        var when = new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold };
        when.Bind(TextBlock.TextProperty, new Binding("When"));
        info.Children.Add(when);

        // Without wrapping, a long reason is cut with an ellipsis, so every row keeps the same
        // height.
        var why = new TextBlock { FontSize = 10.5, TextTrimming = TextTrimming.CharacterEllipsis };
        why.Bind(TextBlock.TextProperty, new Binding("Why"));
        why.Classes.Add("muted");
        info.Children.Add(why);
        row.Children.Add(info);

        var pnl = new TextBlock { FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(pnl, 1);
        pnl.Bind(TextBlock.TextProperty, new Binding("Pnl"));
        // The colour comes from the item's PnlFg, so the item decides green or red.
        pnl.Bind(TextBlock.ForegroundProperty, new Binding("PnlFg"));
        row.Children.Add(pnl);

        return row;
    }

    private Control BuildPresetCard()
    {
        // Right and bottom margins leave the gaps between cards in the two-column grid, which also
        // adds a 12-pixel strip after the last column.
        var card = new Border
        {
            Padding = new Thickness(14),
            Margin = new Thickness(0, 0, 12, 12),
        };
        card.Classes.Add("card");

        // The body takes the star column and wraps, while the button's Auto column keeps it at
        // full width.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        card.Child = grid;

        var body = new StackPanel { Spacing = 3 };
        grid.Children.Add(body);

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        body.Children.Add(header);

        var name = new TextBlock { FontWeight = FontWeight.Bold, FontSize = 15 };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        header.Children.Add(name);

        var category = new TextBlock { FontSize = 10.5, Foreground = MutedBrush };
        category.Bind(TextBlock.TextProperty, new Binding("Category"));
        // The category sits in a small rounded pill beside the name rather than on its own line.
        header.Children.Add(new Border
        {
            Background = Brush.Parse("#1C2430"),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 1, 6, 1),
            VerticalAlignment = VerticalAlignment.Center,
            Child = category,
        });

        var description = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        description.Classes.Add("muted");
        body.Children.Add(description);

        var rules = new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Foreground = MutedBrush };
        rules.Bind(TextBlock.TextProperty, new Binding("Rules"));
        body.Children.Add(rules);

        var result = new TextBlock
        {
            FontSize = 12.5,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0),
        };
        result.Bind(TextBlock.TextProperty, new Binding("Result"));
        result.Bind(TextBlock.ForegroundProperty, new Binding("ResultFg"));
        body.Children.Add(result);

        var use = new Button
        {
            Content = "Use this bot",
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(10, 0, 0, 0),
        };
        use.Classes.Add("go");
        Grid.SetColumn(use, 1);
        // The preset's Index travels in Tag so the click handler can look the preset up without
        // holding the data item.
        use.Bind(TagProperty, new Binding("Index"));
        // UsePreset_Click returns without doing anything when Tag is not an int.
        use.Click += UsePreset_Click;
        grid.Children.Add(use);

        return card;
    }
}
