using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace TalnoVio.Desktop;

public partial class MarketsView : UserControl
{
    // Trading-terminal palette: dark panel, mono, one green / one red accent.
    private static readonly IBrush Green = B("#22C55E");
    private static readonly IBrush GreenBg = B("#14321F");
    private static readonly IBrush Red = B("#F85149");
    private static readonly IBrush RedBg = B("#3A1517");
    private static readonly IBrush Muted = B("#7D8590");
    private static readonly IBrush MutedBg = B("#1C2430");
    private static readonly IBrush Amber = B("#F5B83D");
    private static readonly IBrush AmberBg = B("#33280F");
    // Full-screen terminal accents.
    private static readonly IBrush TermAmber = new SolidColorBrush(Color.Parse("#FFA028"), 1.0);
    private static readonly IBrush TermWhite = new SolidColorBrush(Color.Parse("#E6EDF3"), 1.0);

    private void SelectCandleMode()
    {
        CandleMode.IsChecked = true;
    }

    private void SelectOneDayRange()
    {
        R1D.IsChecked = true;
    }

    private void SelectOneYearRange()
    {
        R1Y.IsChecked = true;
    }

    private void FocusCompareBox()
    {
        CompareBox.Focus();
    }

    private void ToggleFib()
    {
        FibToggle.IsChecked = !FibToggle.IsChecked.GetValueOrDefault();
    }

    private void ToggleChannel()
    {
        ChanToggle.IsChecked = !ChanToggle.IsChecked.GetValueOrDefault();
    }

    private void ToggleMa()
    {
        MaToggle.IsChecked = !MaToggle.IsChecked.GetValueOrDefault();
    }

    // ── Full-screen terminal mode ──────────────────────────────────────────

    private void TermClock_Tick(object sender, EventArgs e)
    {
        if (TermBar.IsVisible)
        {
            TermClock.Text = DateTime.Now.ToString("ddd dd-MMM-yy HH:mm:ss");
        }
    }

    // Plain dollar text for the terminal box; em dash for absent values.
    internal static string TermNum(double v) => v > 0 ? LineChart.FormatValue(v).TrimStart('$') : "—";

#nullable disable
    internal TextBlock WatchUpdated, TermTicker, TermLast, TermChg, TermClock, SymText, NameText, PriceText, ChangeText, ZoomText, StatPrev, StatDay, Stat52, StatVol, CandleLegend, TradeModeText, TradeSymText, HoldingText, EstimateText, StopLabel, ConfirmText, TradeNote, OrdersEmpty, AlertHint, TrendText, WhoSummary;
    internal RadioButton R1D, R1W, R1M, R3M, R1Y, R5Y, LineMode, MountainMode, BarsMode, CandleMode, BuySide, SellSide, UnitDollars, UnitShares, WhoTab, MoversTab, AlertsTab, OrdersTab;
    internal Border ChartCard, TermBar, TermLeft, TermNews, ChangeBadge, TradeModeBadge, ConfirmPanel, TrendBox;
    internal ListBox WatchList, TermNewsList, OrderList, AlertList, WhoList, MoversList;
    internal NumericUpDown AmountBox, LimitBox, StopBox, TakeProfitBox, StopLossBox, AlertPrice;
    internal Button StarButton, ResearchButton, ReviewButton, SellAllButton, ConfirmButton;
    internal ToggleButton VolumeToggle, MaToggle, FibToggle, ChanToggle, TermToggle;
    internal DockPanel OrdersPanel, AlertsPanel, WhoPanel;
    internal TextBox SearchBox, CompareBox;
    internal StackPanel LimitPanel, StopPanel;
    internal Grid PricePanel, BracketPanel;
    internal CheckBox BracketBox, GtcBox;
    internal ComboBox OrderTypeBox;
    internal Slider ZoomSlider;
    internal ItemsControl TermStats;
    internal WrapPanel TermKeys;
    internal UniformGrid StatsGrid;
    internal LineChart BigChart;
#nullable restore

    // What the code-built layout's templates ask the service provider for: the view, as the root object.
    private sealed class LayoutServices(MarketsView view) : IServiceProvider, IRootObjectProvider
    {
        public object RootObject => view;
        public object IntermediateRootObject => view;
        public object? GetService(Type type) => type == typeof(IRootObjectProvider) ? this : null;
    }

    // The layout's item templates: the row builders of MarketsView.PanelRows.axaml.cs and MarketsView.WatchRow.cs.
    private static class RowTemplates
    {
        private static MarketsView View(IServiceProvider sp) => (MarketsView)((IRootObjectProvider)sp.GetService(typeof(IRootObjectProvider))!).RootObject;
        public static object WatchRowTemplate(IServiceProvider sp) => BuildWatchRow();
        public static object StatRowTemplate(IServiceProvider sp) => View(sp).BuildStatRow();
        public static object ActivityRowTemplate(IServiceProvider sp) => View(sp).BuildActivityRow();
        public static object RestingOrderRowTemplate(IServiceProvider sp) => View(sp).BuildRestingOrderRow();
        public static object RuleRowTemplate(IServiceProvider sp) => View(sp).BuildRuleRow();
        public static object WhoRowTemplate(IServiceProvider sp) => View(sp).BuildWhoRow();
        public static object MoverRowTemplate(IServiceProvider sp) => BuildWatchRow();
    }

    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.22.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            BuildLayout(new LayoutServices(this), this);
        }
        var nameScope = this.FindNameScope();
        WatchUpdated = nameScope?.Find<TextBlock>("WatchUpdated");
        SearchBox = nameScope?.Find<TextBox>("SearchBox");
        WatchList = nameScope?.Find<ListBox>("WatchList");
        ChartCard = nameScope?.Find<Border>("ChartCard");
        TermBar = nameScope?.Find<Border>("TermBar");
        TermTicker = nameScope?.Find<TextBlock>("TermTicker");
        TermLast = nameScope?.Find<TextBlock>("TermLast");
        TermChg = nameScope?.Find<TextBlock>("TermChg");
        TermKeys = nameScope?.Find<WrapPanel>("TermKeys");
        TermClock = nameScope?.Find<TextBlock>("TermClock");
        TermLeft = nameScope?.Find<Border>("TermLeft");
        TermStats = nameScope?.Find<ItemsControl>("TermStats");
        TermNews = nameScope?.Find<Border>("TermNews");
        TermNewsList = nameScope?.Find<ListBox>("TermNewsList");
        SymText = nameScope?.Find<TextBlock>("SymText");
        StarButton = nameScope?.Find<Button>("StarButton");
        ResearchButton = nameScope?.Find<Button>("ResearchButton");
        NameText = nameScope?.Find<TextBlock>("NameText");
        PriceText = nameScope?.Find<TextBlock>("PriceText");
        ChangeBadge = nameScope?.Find<Border>("ChangeBadge");
        ChangeText = nameScope?.Find<TextBlock>("ChangeText");
        R1D = nameScope?.Find<RadioButton>("R1D");
        R1W = nameScope?.Find<RadioButton>("R1W");
        R1M = nameScope?.Find<RadioButton>("R1M");
        R3M = nameScope?.Find<RadioButton>("R3M");
        R1Y = nameScope?.Find<RadioButton>("R1Y");
        R5Y = nameScope?.Find<RadioButton>("R5Y");
        LineMode = nameScope?.Find<RadioButton>("LineMode");
        MountainMode = nameScope?.Find<RadioButton>("MountainMode");
        BarsMode = nameScope?.Find<RadioButton>("BarsMode");
        CandleMode = nameScope?.Find<RadioButton>("CandleMode");
        ZoomSlider = nameScope?.Find<Slider>("ZoomSlider");
        ZoomText = nameScope?.Find<TextBlock>("ZoomText");
        VolumeToggle = nameScope?.Find<ToggleButton>("VolumeToggle");
        MaToggle = nameScope?.Find<ToggleButton>("MaToggle");
        FibToggle = nameScope?.Find<ToggleButton>("FibToggle");
        ChanToggle = nameScope?.Find<ToggleButton>("ChanToggle");
        CompareBox = nameScope?.Find<TextBox>("CompareBox");
        TermToggle = nameScope?.Find<ToggleButton>("TermToggle");
        StatsGrid = nameScope?.Find<UniformGrid>("StatsGrid");
        StatPrev = nameScope?.Find<TextBlock>("StatPrev");
        StatDay = nameScope?.Find<TextBlock>("StatDay");
        Stat52 = nameScope?.Find<TextBlock>("Stat52");
        StatVol = nameScope?.Find<TextBlock>("StatVol");
        CandleLegend = nameScope?.Find<TextBlock>("CandleLegend");
        BigChart = nameScope?.Find<LineChart>("BigChart");
        TradeModeBadge = nameScope?.Find<Border>("TradeModeBadge");
        TradeModeText = nameScope?.Find<TextBlock>("TradeModeText");
        TradeSymText = nameScope?.Find<TextBlock>("TradeSymText");
        HoldingText = nameScope?.Find<TextBlock>("HoldingText");
        BuySide = nameScope?.Find<RadioButton>("BuySide");
        SellSide = nameScope?.Find<RadioButton>("SellSide");
        UnitDollars = nameScope?.Find<RadioButton>("UnitDollars");
        UnitShares = nameScope?.Find<RadioButton>("UnitShares");
        AmountBox = nameScope?.Find<NumericUpDown>("AmountBox");
        EstimateText = nameScope?.Find<TextBlock>("EstimateText");
        OrderTypeBox = nameScope?.Find<ComboBox>("OrderTypeBox");
        PricePanel = nameScope?.Find<Grid>("PricePanel");
        LimitPanel = nameScope?.Find<StackPanel>("LimitPanel");
        LimitBox = nameScope?.Find<NumericUpDown>("LimitBox");
        StopPanel = nameScope?.Find<StackPanel>("StopPanel");
        StopLabel = nameScope?.Find<TextBlock>("StopLabel");
        StopBox = nameScope?.Find<NumericUpDown>("StopBox");
        BracketBox = nameScope?.Find<CheckBox>("BracketBox");
        BracketPanel = nameScope?.Find<Grid>("BracketPanel");
        TakeProfitBox = nameScope?.Find<NumericUpDown>("TakeProfitBox");
        StopLossBox = nameScope?.Find<NumericUpDown>("StopLossBox");
        GtcBox = nameScope?.Find<CheckBox>("GtcBox");
        ReviewButton = nameScope?.Find<Button>("ReviewButton");
        SellAllButton = nameScope?.Find<Button>("SellAllButton");
        ConfirmPanel = nameScope?.Find<Border>("ConfirmPanel");
        ConfirmText = nameScope?.Find<TextBlock>("ConfirmText");
        ConfirmButton = nameScope?.Find<Button>("ConfirmButton");
        TradeNote = nameScope?.Find<TextBlock>("TradeNote");
        WhoTab = nameScope?.Find<RadioButton>("WhoTab");
        MoversTab = nameScope?.Find<RadioButton>("MoversTab");
        AlertsTab = nameScope?.Find<RadioButton>("AlertsTab");
        OrdersTab = nameScope?.Find<RadioButton>("OrdersTab");
        OrdersPanel = nameScope?.Find<DockPanel>("OrdersPanel");
        OrdersEmpty = nameScope?.Find<TextBlock>("OrdersEmpty");
        OrderList = nameScope?.Find<ListBox>("OrderList");
        AlertsPanel = nameScope?.Find<DockPanel>("AlertsPanel");
        AlertHint = nameScope?.Find<TextBlock>("AlertHint");
        AlertPrice = nameScope?.Find<NumericUpDown>("AlertPrice");
        AlertList = nameScope?.Find<ListBox>("AlertList");
        WhoPanel = nameScope?.Find<DockPanel>("WhoPanel");
        TrendBox = nameScope?.Find<Border>("TrendBox");
        TrendText = nameScope?.Find<TextBlock>("TrendText");
        WhoSummary = nameScope?.Find<TextBlock>("WhoSummary");
        WhoList = nameScope?.Find<ListBox>("WhoList");
        MoversList = nameScope?.Find<ListBox>("MoversList");
    }
}
