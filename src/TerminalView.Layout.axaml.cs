/*
 * Builds the terminal view's controls in code and also supplies the item templates and panel
 * templates its lists and item controls use. InitializeComponent adds a top header of tabs, a
 * status line and Refresh, then eleven overlapping section panels, of which only the daily brief
 * starts visible. Controls that other code needs are kept in fields and registered in _names
 * through Named. The template factories wrap row builders, some from RowTemplates called with an
 * empty service provider, into data templates. These build a new control tree for each item and
 * bind it to that item through DataContext. The name scope is completed only after every section
 * exists.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace TalnoVio.Desktop;

public partial class TerminalView : UserControl
{
    /// <summary>
    /// Holds every control registered through Named. It is attached to this view and completed at
    /// the end of InitializeComponent, so the names resolve from the view only after construction.
    /// </summary>
    private readonly NameScope _names = new();

    /// <summary>
    /// Section tabs, all assigned in BuildHeader. Each of these control fields is null until
    /// InitializeComponent runs, whatever the null! initializer suggests.
    /// </summary>
    private RadioButton BriefTab = null!;
    private RadioButton OverviewTab = null!;
    private RadioButton MoversTab = null!;
    private RadioButton MineralsTab = null!;
    private RadioButton ScreenTab = null!;
    private RadioButton HeatTab = null!;
    private RadioButton RatesTab = null!;
    private RadioButton NewsTab = null!;
    private RadioButton EconTab = null!;
    private RadioButton EarnTab = null!;
    private RadioButton MediaTab = null!;
    /// <summary>
    /// Sits in the header's star column and trims with an ellipsis, so long status messages are
    /// shortened instead of stretching the row.
    /// </summary>
    private TextBlock StatusText = null!;

    /// <summary>
    /// Daily brief controls. Both Empty notes start hidden and occupy no space until made visible.
    /// </summary>
    private Grid BriefSection = null!;
    private TextBlock BriefInsidersEmpty = null!;
    private ListBox BriefInsiders = null!;
    private TextBlock BriefCongressEmpty = null!;
    private ListBox BriefCongress = null!;
    private ListBox BriefCatalysts = null!;
    private ListBox BriefMovers = null!;

    /// <summary>
    /// Overview controls: Groups takes the wide left column, and the mood texts, SectorGrid and
    /// NextEvents go in the 300-pixel side column.
    /// </summary>
    private Grid OverviewSection = null!;
    private ItemsControl Groups = null!;
    private TextBlock VixMood = null!;
    private TextBlock CryptoMood = null!;
    private TextBlock MoodNote = null!;
    private ItemsControl SectorGrid = null!;
    private ItemsControl NextEvents = null!;

    private DockPanel MoversSection = null!;
    private ListBox GainersList = null!;
    private ListBox LosersList = null!;
    private ListBox ActiveList = null!;

    private ScrollViewer MineralsSection = null!;
    private ItemsControl MineralGroupsList = null!;

    private Grid ScreenSection = null!;
    private StackPanel ScreenPresets = null!;
    private TextBlock ScreenBlurb = null!;
    private ListBox ScreenList = null!;

    private Border HeatSection = null!;
    private Canvas HeatCanvas = null!;

    /// <summary>
    /// Rates controls. The legend texts get fixed colors when built, while CurveCanvas and FxGrid
    /// start with no children.
    /// </summary>
    private Grid RatesSection = null!;
    private TextBlock CurveLegendNow = null!;
    private TextBlock CurveLegendMonth = null!;
    private TextBlock CurveLegendYear = null!;
    private TextBlock SpreadText = null!;
    private ItemsControl TenorTable = null!;
    private Canvas CurveCanvas = null!;
    private Grid FxGrid = null!;

    private Grid MediaSection = null!;
    private ListBox TvList = null!;
    private ItemsControl PodList = null!;

    private Border NewsSection = null!;
    private TextBox NewsSearch = null!;
    private StackPanel DeskBar = null!;
    private ListBox NewsList = null!;

    private Border EconSection = null!;
    private CheckBox EconUsdOnly = null!;
    private CheckBox EconHighOnly = null!;
    private ListBox EconList = null!;

    private Border EarnSection = null!;
    private ItemsControl EarnDays = null!;
    private ListBox EarnList = null!;

    /// <summary>
    /// The header is added before the sections Panel, so it docks at the top and the Panel, as the
    /// last child, fills the remaining space. Every section shares the Panel's single cell and
    /// overlaps the others, so only IsVisible decides which one is seen. The scope is attached and
    /// completed last because a completed scope accepts no more registrations.
    /// </summary>
    private void InitializeComponent()
    {
        var root = new DockPanel();
        Content = root;
        root.Children.Add(BuildHeader());

        var sections = new Panel();
        root.Children.Add(sections);
        sections.Children.Add(BuildBriefSection());
        sections.Children.Add(BuildOverviewSection());
        sections.Children.Add(BuildMoversSection());
        sections.Children.Add(BuildMineralsSection());
        sections.Children.Add(BuildScreenSection());
        sections.Children.Add(BuildHeatSection());
        sections.Children.Add(BuildRatesSection());
        sections.Children.Add(BuildMediaSection());
        sections.Children.Add(BuildNewsSection());
        sections.Children.Add(BuildEconSection());
        sections.Children.Add(BuildEarnSection());

        NameScope.SetNameScope(this, _names);
        _names.Complete();
    }

    /// <summary>
    /// Columns "Auto,*,Auto" place the tab bar and Refresh at their natural widths, with StatusText
    /// taking the width between them. Only BriefTab starts checked, matching the brief being the
    /// one section visible at start.
    /// </summary>
    private Grid BuildHeader()
    {
        var tabs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        BriefTab = AddSectionTab(tabs, "BriefTab", "☀ Daily brief", true);
        OverviewTab = AddSectionTab(tabs, "OverviewTab", "World markets");
        MoversTab = AddSectionTab(tabs, "MoversTab", "Movers");
        MineralsTab = AddSectionTab(tabs, "MineralsTab", "Minerals");
        ScreenTab = AddSectionTab(tabs, "ScreenTab", "Screener");
        HeatTab = AddSectionTab(tabs, "HeatTab", "Heatmap");
        RatesTab = AddSectionTab(tabs, "RatesTab", "Rates & FX");
        NewsTab = AddSectionTab(tabs, "NewsTab", "News");
        EconTab = AddSectionTab(tabs, "EconTab", "Economic calendar");
        EarnTab = AddSectionTab(tabs, "EarnTab", "Earnings");
        MediaTab = AddSectionTab(tabs, "MediaTab", "📺 Watch & listen");

        // The border brush is looked up in application resources under CardBorder. If there is no
        // current application or no such resource, the cast gives null and no border color is
        // drawn.
        var tabBar = new Border
        {
            Background = new ImmutableSolidColorBrush(Color.Parse("#121821")),
            BorderBrush = Application.Current?.FindResource("CardBorder") as IBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(3),
            Child = tabs
        };

        StatusText = Named(new TextBlock
        {
            Classes = { "muted" },
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 16, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
            [Grid.ColumnProperty] = 1
        }, "StatusText");

        var refresh = new Button { Classes = { "btn" }, Content = "Refresh", [Grid.ColumnProperty] = 2 };
        refresh.Click += Refresh_Click;

        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 0, 0, 14),
            [DockPanel.DockProperty] = Dock.Top,
            Children = { tabBar, StatusText, refresh }
        };
    }

    /// <summary>
    /// All tabs share the "term" group, so one checked tab unchecks the rest. IsChecked is set
    /// before Section_Changed is attached, so the starting check raises no event. That matters
    /// because the header is built before any section field is assigned. Later clicks raise the
    /// handler for each tab whose state changes.
    /// </summary>
    private RadioButton AddSectionTab(Panel host, string name, string text, bool isChecked = false)
    {
        var tab = Named(new RadioButton { Classes = { "range" }, GroupName = "term", Content = text, FontSize = 13 }, name);
        if (isChecked)
            tab.IsChecked = true;
        tab.IsCheckedChanged += Section_Changed;
        host.Children.Add(tab);
        return tab;
    }

    /// <summary>
    /// A 3 by 3 grid with 14-pixel gutters in its middle row and middle column holds four cards at
    /// the corners: insiders at the top left, congress at the top right, catalysts at the bottom
    /// left and movers at the bottom right. Every list raises BriefRow_Selected. Only the insider
    /// and congress cards carry an empty note.
    /// </summary>
    private Grid BuildBriefSection()
    {
        BriefInsidersEmpty = Named(EmptyNote("Open Smart money → Insider buys once to load insider data."), "BriefInsidersEmpty");
        BriefInsiders = RowList("BriefInsiders", BriefInsiderTemplate(), BriefRow_Selected);
        var insiders = BriefCard("INSIDER BUYS FILED · LAST 2 DAYS", BriefInsidersEmpty, BriefInsiders);

        BriefCongressEmpty = Named(EmptyNote("Open Smart money → Politicians once to load Congress filings."), "BriefCongressEmpty");
        BriefCongress = RowList("BriefCongress", BriefCongressTemplate(), BriefRow_Selected);
        var congress = BriefCard("CONGRESS · NEWLY FILED TRADES (7 DAYS)", BriefCongressEmpty, BriefCongress);
        Grid.SetColumn(congress, 2);

        BriefCatalysts = RowList("BriefCatalysts", BriefCatalystTemplate(), BriefRow_Selected);
        var catalysts = BriefCard("TODAY'S CATALYSTS · BIG DATA RELEASES & EARNINGS", null, BriefCatalysts);
        Grid.SetRow(catalysts, 2);

        BriefMovers = RowList("BriefMovers", BriefMoverTemplate(), BriefRow_Selected);
        var movers = BriefCard("WHERE THE MONEY IS MOVING TODAY", null, BriefMovers);
        Grid.SetRow(movers, 2);
        Grid.SetColumn(movers, 2);

        BriefSection = Named(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,14,*"),
            RowDefinitions = new RowDefinitions("*,14,*"),
            Children = { insiders, congress, catalysts, movers }
        }, "BriefSection");
        return BriefSection;
    }

    /// <summary>
    /// The title and the optional note dock at the top in that order, and the list, added last,
    /// fills the remainder. When emptyNote is null, the list follows the title directly.
    /// </summary>
    private Border BriefCard(string title, TextBlock? emptyNote, ListBox list)
    {
        var dock = new DockPanel();
        dock.Children.Add(DockedLabel(title, new Thickness(0, 0, 0, 8)));
        if (emptyNote != null)
            dock.Children.Add(emptyNote);
        dock.Children.Add(list);
        return Card(new Thickness(16), dock);
    }

    /// <summary>
    /// Hidden and docked at the top from the start, so it takes no height until shown.
    /// </summary>
    private static TextBlock EmptyNote(string text) => new TextBlock
    {
        Classes = { "muted" },
        FontSize = 12,
        TextWrapping = TextWrapping.Wrap,
        IsVisible = false,
        Text = text,
        [DockPanel.DockProperty] = Dock.Top
    };

    /// <summary>
    /// Columns "*,14,300" leave the group cards everything beyond the fixed side column and gutter;
    /// a 1214-pixel width gives them 900. With horizontal scrolling disabled, Groups is laid out at
    /// the viewer's width and scrolls only vertically.
    /// </summary>
    private Grid BuildOverviewSection()
    {
        Groups = Named(new ItemsControl { ItemsPanel = GroupsPanel(), ItemTemplate = GroupTemplate() }, "Groups");
        var groupsScroll = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = Groups };

        VixMood = Named(new TextBlock { FontSize = 18, FontWeight = FontWeight.Bold }, "VixMood");
        CryptoMood = Named(new TextBlock { FontSize = 18, FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Right }, "CryptoMood");
        MoodNote = Named(new TextBlock { Classes = { "muted" }, FontSize = 11, TextWrapping = TextWrapping.Wrap }, "MoodNote");

        var moodGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children =
            {
                new StackPanel
                {
                    Children =
                    {
                        new TextBlock { Text = "Stocks (VIX)", Classes = { "muted" }, FontSize = 11 },
                        VixMood
                    }
                },
                new StackPanel
                {
                    [Grid.ColumnProperty] = 1,
                    Children =
                    {
                        new TextBlock { Text = "Crypto fear & greed", Classes = { "muted" }, FontSize = 11, HorizontalAlignment = HorizontalAlignment.Right },
                        CryptoMood
                    }
                }
            }
        };
        // Inside the card, the mood grid has the stocks reading on the left and the crypto reading
        // right-aligned in its Auto column. MoodNote wraps underneath.
        var moodCard = Card(new Thickness(14, 12, 14, 12),
            new StackPanel { Spacing = 8, Children = { Label("MARKET MOOD"), moodGrid, MoodNote } });

        SectorGrid = Named(new ItemsControl { ItemsPanel = SectorGridPanel(), ItemTemplate = SectorTemplate() }, "SectorGrid");
        var sectorCard = Card(new Thickness(14, 12, 14, 12),
            new StackPanel { Spacing = 8, Children = { Label("SECTOR HEATMAP (TODAY)"), SectorGrid } });

        NextEvents = Named(new ItemsControl { ItemTemplate = NextEventTemplate() }, "NextEvents");
        var eventsCard = Card(new Thickness(14, 12, 14, 12),
            new StackPanel { Spacing = 6, Children = { Label("NEXT BIG EVENTS"), NextEvents } });

        OverviewSection = Named(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,14,300"),
            IsVisible = false,
            Children =
            {
                groupsScroll,
                new StackPanel
                {
                    Spacing = 14,
                    [Grid.ColumnProperty] = 2,
                    Children = { moodCard, sectorCard, eventsCard }
                }
            }
        }, "OverviewSection");
        return OverviewSection;
    }

    /// <summary>
    /// The explanation docks at the top and the card grid fills the rest. Cards go in columns 0, 2
    /// and 4, with 14-pixel gutters between them. The three lists share Mover_Selected.
    /// </summary>
    private DockPanel BuildMoversSection()
    {
        GainersList = RowList("GainersList", GainerTemplate(), Mover_Selected);
        LosersList = RowList("LosersList", LoserTemplate(), Mover_Selected);
        ActiveList = RowList("ActiveList", ActiveTemplate(), Mover_Selected);

        MoversSection = Named(new DockPanel
        {
            IsVisible = false,
            Children =
            {
                new TextBlock
                {
                    Classes = { "muted" },
                    FontSize = 11,
                    Margin = new Thickness(4, 0, 4, 10),
                    TextWrapping = TextWrapping.Wrap,
                    Text = "Whole US market. REL VOL = today's volume vs the 3-month average (3x+ means unusual interest). 🔥 = insiders or Congress have also been trading it (from data you've loaded). Click to chart.",
                    [DockPanel.DockProperty] = Dock.Top
                },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,14,*,14,*"),
                    Children =
                    {
                        MoverCard("TOP GAINERS", GainersList, 0),
                        MoverCard("TOP LOSERS", LosersList, 2),
                        MoverCard("MOST ACTIVE", ActiveList, 4)
                    }
                }
            }
        }, "MoversSection");
        return MoversSection;
    }

    /// <summary>
    /// The title and the column header dock at the top, and the list fills the remainder of the
    /// card. The header is a separate grid with widths "64,*,70,58"; it is not part of the rows the
    /// list builds.
    /// </summary>
    private static Border MoverCard(string title, ListBox list, int column)
    {
        var dock = new DockPanel
        {
            Children =
            {
                DockedLabel(title, new Thickness(2, 0, 0, 8)),
                HeaderRow("64,*,70,58", new Thickness(8, 0, 8, 4), "TICKER", "PRICE", "CHANGE", "REL VOL"),
                list
            }
        };
        var card = Card(new Thickness(14), dock);
        Grid.SetColumn(card, column);
        return card;
    }

    /// <summary>
    /// One ScrollViewer holds all mineral groups and scrolls them vertically. Horizontal scrolling
    /// is disabled, so the items panel gets the section's width.
    /// </summary>
    private ScrollViewer BuildMineralsSection()
    {
        MineralGroupsList = Named(new ItemsControl { ItemsPanel = MineralGroupsPanel(), ItemTemplate = MineralGroupTemplate() }, "MineralGroupsList");
        MineralsSection = Named(new ScrollViewer
        {
            IsVisible = false,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = MineralGroupsList
        }, "MineralsSection");
        return MineralsSection;
    }

    /// <summary>
    /// The presets column is fixed at 230 pixels and the results fill the rest. ScreenPresets
    /// starts empty, and ScreenList reports selection through Mover_Selected. The header's ticker
    /// column is 2.4 times each of the other six star columns; with 420 pixels of width, it gets
    /// 420 × 2.4 / 8.4 = 120.
    /// </summary>
    private Grid BuildScreenSection()
    {
        ScreenPresets = Named(new StackPanel { Spacing = 2 }, "ScreenPresets");
        var presetsCard = Card(new Thickness(10), new ScrollViewer { Content = ScreenPresets });

        ScreenBlurb = Named(new TextBlock
        {
            Classes = { "muted" },
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10),
            [DockPanel.DockProperty] = Dock.Top
        }, "ScreenBlurb");
        ScreenList = RowList("ScreenList", ScreenRowTemplate(), Mover_Selected);

        var resultsCard = Card(new Thickness(16), new DockPanel
        {
            Children =
            {
                ScreenBlurb,
                HeaderRow("2.4*,*,*,*,*,*,*", new Thickness(8, 0, 8, 6), "TICKER", "PRICE", "TODAY", "1 YEAR", "MKT CAP", "P/E", "REL VOL"),
                ScreenList
            }
        });
        Grid.SetColumn(resultsCard, 2);

        ScreenSection = Named(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("230,14,*"),
            IsVisible = false,
            Children = { presetsCard, resultsCard }
        }, "ScreenSection");
        return ScreenSection;
    }

    /// <summary>
    /// The caption docks at the top and HeatCanvas fills the rest of the card. ClipToBounds keeps
    /// content placed on the canvas from drawing past its edges.
    /// </summary>
    private Border BuildHeatSection()
    {
        HeatCanvas = Named(new Canvas { ClipToBounds = true }, "HeatCanvas");
        HeatSection = Named(new Border
        {
            Classes = { "card" },
            Padding = new Thickness(12),
            IsVisible = false,
            Child = new DockPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        Classes = { "muted" },
                        FontSize = 11.5,
                        Margin = new Thickness(2, 0, 2, 8),
                        Text = "~130 biggest US companies · tile size = company value · green up / red down today (full color at ±3%) · hover for details, click for chart",
                        [DockPanel.DockProperty] = Dock.Top
                    },
                    HeatCanvas
                }
            }
        }, "HeatSection");
        return HeatSection;
    }

    /// <summary>
    /// In the curve card, docking order decides placement. The label and the legend go to the top.
    /// SpreadText docks at the bottom first, so it sits lowest, and TenorTable docks at the bottom
    /// above it. CurveCanvas, the last child, fills the middle. Columns "3*,14,2*" split the width
    /// after the gutter 3 to 2; at 514 pixels, the curve gets 300 and FX gets 200.
    /// </summary>
    private Grid BuildRatesSection()
    {
        CurveLegendNow = Named(new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Foreground = new ImmutableSolidColorBrush(Color.Parse("#58A6FF"))
        }, "CurveLegendNow");
        CurveLegendMonth = Named(new TextBlock
        {
            FontSize = 12,
            Foreground = new ImmutableSolidColorBrush(Color.Parse("#F5B83D"))
        }, "CurveLegendMonth");
        CurveLegendYear = Named(new TextBlock
        {
            FontSize = 12,
            Foreground = new ImmutableSolidColorBrush(Color.Parse("#7D8590"))
        }, "CurveLegendYear");

        SpreadText = Named(new TextBlock
        {
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0),
            [DockPanel.DockProperty] = Dock.Bottom
        }, "SpreadText");
        TenorTable = Named(new ItemsControl
        {
            Margin = new Thickness(0, 10, 0, 0),
            ItemsPanel = TenorPanel(),
            ItemTemplate = TenorTemplate(),
            [DockPanel.DockProperty] = Dock.Bottom
        }, "TenorTable");
        CurveCanvas = Named(new Canvas { ClipToBounds = true }, "CurveCanvas");

        var curveCard = Card(new Thickness(16), new DockPanel
        {
            Children =
            {
                DockedLabel("US TREASURY YIELD CURVE · OFFICIAL DAILY DATA (TREASURY.GOV)", new Thickness(0, 0, 0, 6)),
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 16,
                    Margin = new Thickness(0, 0, 0, 8),
                    [DockPanel.DockProperty] = Dock.Top,
                    Children = { CurveLegendNow, CurveLegendMonth, CurveLegendYear }
                },
                SpreadText,
                TenorTable,
                CurveCanvas
            }
        });

        // FxGrid is created without any rows, columns or children.
        FxGrid = Named(new Grid(), "FxGrid");
        var fxTitle = Label("CURRENCY CROSS RATES · 1 ROW UNIT = X COLUMN UNITS");
        fxTitle.Margin = new Thickness(0, 0, 0, 10);
        var fxCard = Card(new Thickness(16), new StackPanel
        {
            Children =
            {
                fxTitle,
                FxGrid,
                new TextBlock
                {
                    Classes = { "muted" },
                    FontSize = 11.5,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 12, 0, 0),
                    Text = "Example: row EUR, column USD = how many dollars one euro buys. The color shows how the row currency moved vs the column one today (green = row got stronger)."
                }
            }
        });
        Grid.SetColumn(fxCard, 2);

        RatesSection = Named(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("3*,14,2*"),
            IsVisible = false,
            Children = { curveCard, fxCard }
        }, "RatesSection");
        return RatesSection;
    }

    /// <summary>
    /// TvList is a ListBox that reports picks through Media_Selected. PodList is an ItemsControl
    /// with no scrolling of its own, so a ScrollViewer wraps it. The cards share the width equally
    /// across a 14-pixel gutter.
    /// </summary>
    private Grid BuildMediaSection()
    {
        TvList = RowList("TvList", TvTemplate(), Media_Selected);
        var tvCard = Card(new Thickness(16), new DockPanel
        {
            Children =
            {
                DockedLabel("LIVE TV & RADIO · FREE OFFICIAL STREAMS (OPENS IN YOUR BROWSER)", new Thickness(0, 0, 0, 10)),
                TvList
            }
        });

        PodList = Named(new ItemsControl { ItemTemplate = PodTemplate() }, "PodList");
        var podCard = Card(new Thickness(16), new DockPanel
        {
            Children =
            {
                DockedLabel("PODCASTS · LATEST EPISODES (CLICK TO PLAY)", new Thickness(0, 0, 0, 10)),
                new ScrollViewer { Content = PodList }
            }
        });
        Grid.SetColumn(podCard, 2);

        MediaSection = Named(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,14,*"),
            IsVisible = false,
            Children = { tvCard, podCard }
        }, "MediaSection");
        return MediaSection;
    }

    /// <summary>
    /// Each edit of NewsSearch raises NewsSearch_Changed. DeskBar scrolls horizontally only, so a
    /// row of desk buttons wider than the card can be reached by scrolling. NewsList, added last,
    /// fills the remaining height.
    /// </summary>
    private Border BuildNewsSection()
    {
        var title = Label("NEWS DESKS · BLOOMBERG · CNBC · MARKETWATCH · YAHOO · BBC · COINDESK · FED · SEC");
        title.VerticalAlignment = VerticalAlignment.Center;

        NewsSearch = Named(new TextBox
        {
            Width = 260,
            Watermark = "Filter headlines (Fed, Nvidia, oil…)",
            [Grid.ColumnProperty] = 1
        }, "NewsSearch");
        NewsSearch.TextChanged += NewsSearch_Changed;

        DeskBar = Named(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 }, "DeskBar");
        NewsList = RowList("NewsList", NewsTemplate(), News_Selected);

        NewsSection = Named(new Border
        {
            Classes = { "card" },
            Padding = new Thickness(16),
            IsVisible = false,
            Child = new DockPanel
            {
                Children =
                {
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        Margin = new Thickness(4, 0, 4, 10),
                        [DockPanel.DockProperty] = Dock.Top,
                        Children = { title, NewsSearch }
                    },
                    new ScrollViewer
                    {
                        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                        VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                        Margin = new Thickness(0, 0, 0, 10),
                        [DockPanel.DockProperty] = Dock.Top,
                        Content = DeskBar
                    },
                    NewsList
                }
            }
        }, "NewsSection");
        return NewsSection;
    }

    /// <summary>
    /// "US only" starts checked, set before EconFilter_Changed is attached, so construction raises
    /// no filter change. Both boxes use the same handler. The header's eight titles fill its eight
    /// columns, and the event column takes the leftover width.
    /// </summary>
    private Border BuildEconSection()
    {
        var title = Label("ECONOMIC CALENDAR · THIS WEEK & NEXT · YOUR LOCAL TIME");
        title.VerticalAlignment = VerticalAlignment.Center;

        EconUsdOnly = Named(new CheckBox { Content = "US only", IsChecked = true }, "EconUsdOnly");
        EconUsdOnly.IsCheckedChanged += EconFilter_Changed;
        EconHighOnly = Named(new CheckBox { Content = "High impact only" }, "EconHighOnly");
        EconHighOnly.IsCheckedChanged += EconFilter_Changed;

        // With a null handler, nothing is attached to EconList's selection.
        EconList = RowList("EconList", EconTemplate(), null);

        EconSection = Named(new Border
        {
            Classes = { "card" },
            Padding = new Thickness(16),
            IsVisible = false,
            Child = new DockPanel
            {
                Children =
                {
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        Margin = new Thickness(4, 0, 4, 8),
                        [DockPanel.DockProperty] = Dock.Top,
                        Children =
                        {
                            title,
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 12,
                                [Grid.ColumnProperty] = 1,
                                Children = { EconUsdOnly, EconHighOnly }
                            }
                        }
                    },
                    new TextBlock
                    {
                        Classes = { "muted" },
                        FontSize = 11,
                        Margin = new Thickness(4, 0, 4, 10),
                        TextWrapping = TextWrapping.Wrap,
                        Text = "HIGH-impact releases (CPI inflation, jobs, Fed decisions, GDP) move the whole market. A number far from the forecast is what causes big moves.",
                        [DockPanel.DockProperty] = Dock.Top
                    },
                    HeaderRow("110,80,60,90,*,90,90,90", new Thickness(12, 0, 12, 6),
                        "DAY", "TIME", "CCY", "IMPACT", "EVENT", "ACTUAL", "FORECAST", "PREVIOUS"),
                    EconList
                }
            }
        }, "EconSection");
        return EconSection;
    }

    /// <summary>
    /// EarnDays sits beside the title in the Auto column and is given an items panel but no item
    /// template. EarnList raises Earn_Selected. The header's seven titles match its seven column
    /// widths.
    /// </summary>
    private Border BuildEarnSection()
    {
        var title = Label("EARNINGS CALENDAR · BIGGEST COMPANIES FIRST");
        title.VerticalAlignment = VerticalAlignment.Center;

        EarnDays = Named(new ItemsControl { ItemsPanel = EarnDaysPanel(), [Grid.ColumnProperty] = 1 }, "EarnDays");
        EarnList = RowList("EarnList", EarnTemplate(), Earn_Selected);

        EarnSection = Named(new Border
        {
            Classes = { "card" },
            Padding = new Thickness(16),
            IsVisible = false,
            Child = new DockPanel
            {
                Children =
                {
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        Margin = new Thickness(4, 0, 4, 10),
                        [DockPanel.DockProperty] = Dock.Top,
                        Children = { title, EarnDays }
                    },
                    new TextBlock
                    {
                        Classes = { "muted" },
                        FontSize = 11,
                        Margin = new Thickness(4, 0, 4, 10),
                        TextWrapping = TextWrapping.Wrap,
                        Text = "Stocks often jump or drop 5–15% right after earnings. Before open = reports before 9:30 AM ET; after close = after 4 PM ET. Click a company to open its candle chart.",
                        [DockPanel.DockProperty] = Dock.Top
                    },
                    HeaderRow("80,*,110,110,110,110,60", new Thickness(12, 0, 12, 6),
                        "TICKER", "COMPANY", "WHEN", "EPS FORECAST", "EPS YEAR AGO", "MARKET CAP", "ESTS"),
                    EarnList
                }
            }
        }, "EarnSection");
        return EarnSection;
    }

    /// <summary>
    /// Gives the element its Name and registers it under that string, returning the element so it
    /// can wrap an initializer. Names have to be unique in _names, and every call has to run before
    /// InitializeComponent completes the scope.
    /// </summary>
    private T Named<T>(T element, string name) where T : StyledElement
    {
        element.Name = name;
        _names.Register(name, element);
        return element;
    }

    /// <summary>
    /// Creates a named ListBox with the "rows" class and the given template. A selection handler is
    /// attached only when one is supplied.
    /// </summary>
    private ListBox RowList(string name, IDataTemplate template, EventHandler<SelectionChangedEventArgs>? selected)
    {
        var list = Named(new ListBox { Classes = { "rows" }, ItemTemplate = template }, name);
        if (selected != null)
            list.SelectionChanged += selected;
        return list;
    }

    // The lists' item templates and panels: the row builders of the other parts of the view, and the podcast
    // and headline rows (the shapes of the view's older XAML page).
    private static readonly IServiceProvider NoServices = new System.ComponentModel.Design.ServiceContainer();
    /// <summary>
    /// Adapts a parameterless builder into a data template. It ignores the item and name scope
    /// arguments, so each displayed item gets its own newly built control tree. That tree's
    /// bindings then resolve against the item, which arrives as its DataContext.
    /// </summary>
    private static IDataTemplate Template(Func<Control> build) => new FuncDataTemplate<object>((_, _) => build());
    /// <summary>
    /// Wraps a panel factory as an items panel template, which the owning ItemsControl invokes when
    /// it creates its panel.
    /// </summary>
    private static ITemplate<Panel?> PanelOf(Func<Panel> build) => new FuncTemplate<Panel?>(build);

    /// <summary>
    /// Insider and congress rows come from the same builder, so changing BuildSemiBoldAmountRow
    /// changes both cards.
    /// </summary>
    private IDataTemplate BriefInsiderTemplate() => Template(BuildSemiBoldAmountRow);
    private IDataTemplate BriefCongressTemplate() => Template(BuildSemiBoldAmountRow);
    private IDataTemplate BriefCatalystTemplate() => Template(BuildMutedAmountRow);
    private IDataTemplate BriefMoverTemplate() => Template(BuildBoldAmountRow);
    /// <summary>
    /// GroupsPanel, SectorGridPanel and MineralGroupsPanel all use BuildThreeColumnPanel, and the
    /// market and mineral groups both use BuildQuoteCard.
    /// </summary>
    private ITemplate<Panel?> GroupsPanel() => PanelOf(BuildThreeColumnPanel);
    private IDataTemplate GroupTemplate() => Template(BuildQuoteCard);
    private ITemplate<Panel?> SectorGridPanel() => PanelOf(BuildThreeColumnPanel);
    /// <summary>
    /// The cast needs BuildSectorTile to return a Button; any other control throws
    /// InvalidCastException when a tile is built. Sector_Click is attached to each tile as it is
    /// created.
    /// </summary>
    private IDataTemplate SectorTemplate() => Template(() =>
    {
        var tile = (Button)RowTemplates.BuildSectorTile(NoServices);
        tile.Click += Sector_Click;
        return tile;
    });
    private IDataTemplate NextEventTemplate() => Template(BuildMacroEventRow);
    /// <summary>
    /// Gainers, losers and most active all build their rows with BuildMoverRow.
    /// </summary>
    private IDataTemplate GainerTemplate() => Template(BuildMoverRow);
    private IDataTemplate LoserTemplate() => Template(BuildMoverRow);
    private IDataTemplate ActiveTemplate() => Template(BuildMoverRow);
    private ITemplate<Panel?> MineralGroupsPanel() => PanelOf(BuildThreeColumnPanel);
    private IDataTemplate MineralGroupTemplate() => Template(BuildQuoteCard);
    private IDataTemplate ScreenRowTemplate() => Template(BuildScreenRow);
    private ITemplate<Panel?> TenorPanel() => PanelOf(BuildSingleRowPanel);
    private IDataTemplate TenorTemplate() => Template(BuildTenorCell);
    private IDataTemplate TvTemplate() => Template(BuildSourceHeader);
    /// <summary>
    /// These casts expect RowTemplates to return a Control and a Panel respectively; any other type
    /// throws when the template or panel is first built.
    /// </summary>
    private IDataTemplate EconTemplate() => Template(() => (Control)RowTemplates.BuildEconRow(NoServices));
    private ITemplate<Panel?> EarnDaysPanel() => PanelOf(() => (Panel)RowTemplates.BuildEarnDaysPanel(NoServices));
    private IDataTemplate EarnTemplate() => Template(BuildEarningsRow);

    /// <summary>A podcast: artwork tile, name, blurb and its episodes, each a button that plays the episode.</summary>
    private IDataTemplate PodTemplate() => Template(() =>
    {
        // UniformToFill scales the artwork to cover the 56-pixel square and crops the overflow.
        // The clipped Border around it then rounds the corners.
        var art = new Image { Stretch = Stretch.UniformToFill, [!Image.SourceProperty] = new Binding("Art") };
        // Each podcast's Episodes collection feeds a nested ItemsControl, and its inner template
        // builds one play button per episode.
        var episodes = new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("Episodes"),
            ItemTemplate = Template(() =>
            {
                // Tag is bound to the episode's Url, so the URL travels with the button that
                // raises Episode_Click. The grid gives the play glyph 20 pixels and the title the
                // remaining width with an ellipsis, while the date keeps its natural width after
                // an 8-pixel margin.
                var play = new Button
                {
                    Classes = { "link" }, Padding = new Thickness(0, 2, 0, 2), Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                    HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left,
                    [!TagProperty] = new Binding("Url"),
                    Content = new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("20,*,Auto"),
                        Children =
                        {
                            new TextBlock { Text = "▶", Foreground = new ImmutableSolidColorBrush(Color.Parse("#22C55E")), FontSize = 11, VerticalAlignment = VerticalAlignment.Center },
                            new TextBlock { [Grid.ColumnProperty] = 1, [!TextBlock.TextProperty] = new Binding("Title"), FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center },
                            new TextBlock { [Grid.ColumnProperty] = 2, [!TextBlock.TextProperty] = new Binding("When"), Classes = { "muted" }, FontSize = 11, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center },
                        }
                    }
                };
                // Attached to every generated button, so each episode row raises Episode_Click on
                // its own.
                play.Click += Episode_Click;
                return play;
            })
        };
        // The 64-pixel first column holds the 56-pixel artwork, leaving an 8-pixel gap before the
        // text. The 16-pixel bottom margin separates podcasts from one another.
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("64,*"),
            Margin = new Thickness(0, 0, 0, 16),
            Children =
            {
                new Border { Width = 56, Height = 56, CornerRadius = new CornerRadius(8), ClipToBounds = true, VerticalAlignment = VerticalAlignment.Top, Background = new ImmutableSolidColorBrush(Color.Parse("#1C2430")), Child = art },
                new StackPanel
                {
                    [Grid.ColumnProperty] = 1,
                    Children =
                    {
                        new TextBlock { [!TextBlock.TextProperty] = new Binding("Name"), FontWeight = FontWeight.Bold, FontSize = 14, TextTrimming = TextTrimming.CharacterEllipsis },
                        new TextBlock { [!TextBlock.TextProperty] = new Binding("Blurb"), Classes = { "muted" }, FontSize = 11, Margin = new Thickness(0, 0, 0, 4) },
                        episodes
                    }
                }
            }
        };
    });

    /// <summary>A headline: when, source and desk, then the title.</summary>
    private IDataTemplate NewsTemplate() => Template(() => new Grid
    {
        ColumnDefinitions = new ColumnDefinitions("78,150,*"),
        Margin = new Thickness(0, 7, 0, 7),
        Children =
        {
            new TextBlock { [!TextBlock.TextProperty] = new Binding("When"), Classes = { "muted" }, FontSize = 12, VerticalAlignment = VerticalAlignment.Center },
            new StackPanel
            {
                [Grid.ColumnProperty] = 1,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new TextBlock { [!TextBlock.TextProperty] = new Binding("Source"), Foreground = Application.Current?.FindResource("Blue") as IBrush, FontSize = 12, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis },
                    new TextBlock { [!TextBlock.TextProperty] = new Binding("Desk"), Classes = { "muted" }, FontSize = 10.5 },
                }
            },
            new TextBlock { [Grid.ColumnProperty] = 2, [!TextBlock.TextProperty] = new Binding("Title"), FontSize = 14, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center },
        }
    });

    private static Border Card(Thickness padding, Control child) =>
        new Border { Classes = { "card" }, Padding = padding, Child = child };

    private static TextBlock Label(string text) =>
        new TextBlock { Classes = { "label" }, Text = text };

    /// <summary>
    /// Dock.Top places the label above any later siblings when its parent is a DockPanel.
    /// </summary>
    private static TextBlock DockedLabel(string text, Thickness margin)
    {
        var label = Label(text);
        label.Margin = margin;
        DockPanel.SetDock(label, Dock.Top);
        return label;
    }

    /// <summary>
    /// Title i goes in column i, and index 0 relies on the default column. For example, the
    /// earnings header's seven titles fill columns 0 to 6 of "80,*,110,110,110,110,60". The row
    /// docks at the top of its DockPanel.
    /// </summary>
    private static Grid HeaderRow(string columns, Thickness margin, params string[] titles)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions(columns),
            Margin = margin,
            [DockPanel.DockProperty] = Dock.Top
        };
        for (var i = 0; i < titles.Length; i++)
        {
            var title = Label(titles[i]);
            if (i > 0)
                Grid.SetColumn(title, i);
            grid.Children.Add(title);
        }
        return grid;
    }

    /// <summary>
    /// &amp; is replaced first, so the &amp; inside the later &amp;lt; and &amp;gt; entities is not
    /// escaped again. For example, "x&gt;y &amp; z" becomes "x&amp;gt;y &amp;amp; z". A null input
    /// becomes an empty string.
    /// </summary>
    private static string Esc(string? s) =>
        (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
}
