using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace TalnoVio.Desktop;

/// <summary>
/// The Bots panel — a curated catalog of proven trading-bot presets the user
/// can apply in one click, instead of hand-authoring a rule set.
/// </summary>
public partial class BotsView : UserControl
{
    public BotsView()
    {
        InitializeComponent();
        Catalog.ItemsSource = BotCatalog.Presets;
        LoadDiag();
    }

    /// <summary>Shared one-shot loader — re-opening the panel (or another
    /// control calling <see cref="PrimeDiag"/>) reuses it instead of
    /// starting a second probe while the first is still in flight.</summary>
    private static Task<(int v, string idx)>? _diagLoaded;

    /// <summary>
    /// Both probes run together on one pool thread; the hardware index is turned into text there so
    /// the UI only assigns a string.
    /// </summary>
    private static Task<(int v, string idx)> StartLoad()
        => Task.Run(() => (InstanceIdentity.VpnLikelyConnected(),
                           InstanceIdentity.HardwareIndex().ToString()));

    private void LoadDiag()
    {
        // Only the first caller starts the probe; later calls, including PrimeDiag, reuse the same
        // task even after it has finished.
        _diagLoaded ??= StartLoad();
        // The continuation is attached per call, so every panel instance gets its own UI update
        // from the one shared probe; a faulted or cancelled probe leaves the pill and index
        // untouched, and the failed task stays cached, so later opens never retry.
        _diagLoaded.ContinueWith(t =>
        {
            if (!t.IsCompletedSuccessfully) return;
            var (v, idx) = t.Result;
            // Continuations run on a pool thread, so control updates must be posted back to the UI
            // thread.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // The pill shows only for a positive value; zero or a negative value hides it.
                VpnPill.IsVisible = v > 0;
                HwIndex.Text = idx;
            });
        });
    }

    /// <summary>Optional warm-up from <see cref="MainWindow"/> so this panel's
    /// fields are usually filled the instant it opens — the probe still runs
    /// off the UI thread either way.</summary>
    public static void PrimeDiag() => _diagLoaded ??= StartLoad();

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
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 3, 0, 3),
        };

        var info = new StackPanel();
        var when = new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold };
        when.Bind(TextBlock.TextProperty, new Binding("When"));
        info.Children.Add(when);

        var why = new TextBlock { FontSize = 10.5, TextTrimming = TextTrimming.CharacterEllipsis };
        why.Bind(TextBlock.TextProperty, new Binding("Why"));
        why.Classes.Add("muted");
        info.Children.Add(why);
        row.Children.Add(info);

        var pnl = new TextBlock { FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(pnl, 1);
        pnl.Bind(TextBlock.TextProperty, new Binding("Pnl"));
        pnl.Bind(TextBlock.ForegroundProperty, new Binding("PnlFg"));
        row.Children.Add(pnl);

        return row;
    }

    private Control BuildPresetCard()
    {
        var card = new Border
        {
            Padding = new Thickness(14),
            Margin = new Thickness(0, 0, 12, 12),
        };
        card.Classes.Add("card");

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
        use.Click += UsePreset_Click;
        grid.Children.Add(use);

        return card;
    }

    private void UsePreset_Click(object? sender, RoutedEventArgs e)
    {
        // A Tag that is not an int (binding not yet resolved, or a null Index) is ignored rather
        // than treated as preset 0.
        if (sender is not Button b || b.Tag is not int i) return;
        // Assumes Index matches the preset's position in BotCatalog.Presets; if the two drift
        // apart, a different preset is saved or the lookup throws outside the try.
        var bot = BotCatalog.Presets[i];
        try
        {
            // Only the save is guarded; a failure reports the message but leaves the previous
            // status colour in place.
            var p = RulesStorage.SaveBotPreset(bot.Rules);
            // Saving does not change the running bot, which is why the message asks for Stop then
            // Start.
            hostStatus.Text = $"✓ \"{bot.Name}\" applied to this bot ({p}) — click Stop then Start so it takes effect";
            hostStatus.Foreground = new Avalonia.Media.SolidColorBrush(
                Avalonia.Media.Color.Parse("#10B981"));
        }
        catch (Exception ex)
        {
            hostStatus.Text = "Couldn't apply preset: " + ex.Message;
        }
    }
}
