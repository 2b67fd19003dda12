/*
 * Builds the whole markets screen in code as a three-column grid: a watchlist, a chart area with a
 * quote header and terminal-style panels, and a side column with a trade ticket above tabbed
 * panels. Each control that other code needs is given a name and registered in one NameScope. That
 * scope is attached to the view and completed only after the last control exists, so name lookups
 * work once building ends. Events are hooked to the view's handler methods as each control is
 * created. Whether a default selection is set before or after subscribing decides if that handler
 * already runs during the build. DockPanel children are added in a set order, because each docked
 * child claims space from what earlier ones left and the last child fills the rest.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace TalnoVio.Desktop;

public partial class MarketsView : UserControl
{
    /// <summary>
    /// Static, so it works only through the view passed in. serviceProvider is only handed on to
    /// the row template factories. view supplies both the content slot and every event handler.
    /// </summary>
    private static void BuildLayout(IServiceProvider serviceProvider, MarketsView view)
    {
        // Collects every named control. It is attached to the view and completed at the very end,
        // so all registrations must happen before then.
        var names = new NameScope();

        // Sets Name and registers the same element under that name in the local scope. It returns
        // the element so the call can wrap a constructor inline. A name may only be registered
        // once in a scope, so each string passed here must be unique.
        T Named<T>(T element, string name) where T : StyledElement
        {
            element.Name = name;
            names.Register(name, element);
            return element;
        }

        // Adds style classes such as "card", "label" or "muted" and returns the same element. It
        // captures nothing from the enclosing method, which is why it can be a static local
        // function.
        static T Styled<T>(T element, params string[] classes) where T : StyledElement
        {
            element.Classes.AddRange(classes);
            return element;
        }

        // Wraps a row factory as a data template for list items. Both template arguments, the item
        // and the name scope, are ignored. Each realized item gets a fresh control built from
        // serviceProvider.
        IDataTemplate Template(Func<IServiceProvider, object> build) =>
            new FuncDataTemplate<object>((_, _) => (Control)build(serviceProvider));

        // Adds a caption-over-value pair to parent and returns the value block, which is the named
        // part that later receives data. The StatVol call uses this return value to switch on
        // ellipsis trimming.
        TextBlock StatCell(Panel parent, string label, string name)
        {
            var cell = new StackPanel { Margin = new Thickness(0, 6, 0, 6) };
            parent.Children.Add(cell);
            cell.Children.Add(Styled(new TextBlock { Text = label }, "label"));
            var value = Named(new TextBlock { FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 4, 0, 0) }, name);
            cell.Children.Add(value);
            return value;
        }

        // Immutable brushes can be shared between elements, so these are reused by several
        // terminal-style controls below.
        var amber = new ImmutableSolidColorBrush(0xFFFFA028);
        var black = new ImmutableSolidColorBrush(0xFF000000);
        var darkLine = new ImmutableSolidColorBrush(0xFF2A2A2A);
        // Comma-separated fallback list: the first family that is available is used.
        var monoFont = new FontFamily("Consolas,Menlo,monospace");

        // Columns 0, 2 and 4 hold the watchlist, the chart card and the side column; columns 1 and
        // 3 are 18-pixel gutters. The star column takes what is left. At a width of 1400 the chart
        // gets 1400 − 330 − 330 − 18 − 18 = 704.
        var root = new Grid { ColumnDefinitions = new ColumnDefinitions("330,18,*,18,330") };
        // The grid becomes the view's content first, and every column below is attached to it
        // afterwards.
        view.Content = root;

        // Watchlist column
        var watchCard = Styled(new Border { Padding = new Thickness(12, 16, 12, 16) }, "card");
        root.Children.Add(watchCard);
        var watchDock = new DockPanel();
        watchCard.Child = watchDock;

        // The star column holds the caption. The Auto column sizes to the WatchUpdated text, which
        // is pushed to the right edge.
        var watchHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(6, 0, 6, 10) };
        DockPanel.SetDock(watchHeader, Dock.Top);
        watchDock.Children.Add(watchHeader);
        watchHeader.Children.Add(Styled(new TextBlock { Text = "WATCHLIST", VerticalAlignment = VerticalAlignment.Center }, "label"));
        var watchUpdated = Styled(Named(new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center }, "WatchUpdated"), "muted");
        Grid.SetColumn(watchUpdated, 1);
        watchHeader.Children.Add(watchUpdated);

        // The only free-text entry in the watchlist column; its key presses go to Search_KeyDown.
        var searchBox = Named(new TextBox
        {
            Margin = new Thickness(6, 0, 6, 10),
            Watermark = "Search any ticker: AAPL, BRK.B, BTC…"
        }, "SearchBox");
        DockPanel.SetDock(searchBox, Dock.Top);
        searchBox.KeyDown += view.Search_KeyDown;
        watchDock.Children.Add(searchBox);

        // Three equal-width cells, one per filter button.
        var filterGrid = new UniformGrid { Columns = 3, Margin = new Thickness(6, 0, 6, 8) };
        DockPanel.SetDock(filterGrid, Dock.Top);
        watchDock.Children.Add(filterGrid);
        foreach (var filter in new[] { "All", "Stocks", "Crypto" })
        {
            // Tag carries the same word as Content, so the filter can be read back from Tag. All
            // three share group "wfilter", so checking one unchecks the others.
            var filterButton = Styled(new RadioButton
            {
                GroupName = "wfilter",
                Content = filter,
                Tag = filter,
                HorizontalAlignment = HorizontalAlignment.Stretch
            }, "range");
            filterGrid.Children.Add(filterButton);
            // "All" is checked before the handler is attached, so Filter_Changed does not run for
            // this initial state.
            if (filter == "All")
                filterButton.IsChecked = true;
            filterButton.IsCheckedChanged += view.Filter_Changed;
        }

        // Added last to watchDock, so the list fills all the height left below the header, search
        // box and filter row.
        var watchList = Styled(Named(new ListBox(), "WatchList"), "rows");
        watchList.SelectionChanged += view.Watch_Selected;
        watchList.ItemTemplate = Template(RowTemplates.WatchRowTemplate);
        watchDock.Children.Add(watchList);

        // Chart column
        var chartCard = Styled(Named(new Border { Padding = new Thickness(20, 18, 20, 18) }, "ChartCard"), "card");
        Grid.SetColumn(chartCard, 2);
        root.Children.Add(chartCard);
        var chartDock = new DockPanel();
        chartCard.Child = chartDock;

        // The negative left, top and right margins cancel the chart card's 20/18/20 padding, so
        // the bar runs flush with the card's edges. It starts hidden, and an invisible control
        // takes no dock space.
        var termBar = Named(new Border
        {
            IsVisible = false,
            Background = new ImmutableSolidColorBrush(0xFF141414),
            BorderBrush = new ImmutableSolidColorBrush(0xFF3A2A10),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Margin = new Thickness(-20, -18, -20, 12),
            Padding = new Thickness(10, 6, 10, 6)
        }, "TermBar");
        // Docked first, so it claims the full width above every other child of the chart area.
        DockPanel.SetDock(termBar, Dock.Top);
        chartDock.Children.Add(termBar);
        // Auto, star, Auto: quote on the left, function keys stretching in the middle, clock at
        // the right.
        var termGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        termBar.Child = termGrid;

        var termQuote = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        termGrid.Children.Add(termQuote);
        var tickerTag = new Border { Background = amber, CornerRadius = new CornerRadius(2), Padding = new Thickness(6, 1, 6, 1) };
        termQuote.Children.Add(tickerTag);
        // "SPY US Equity" is only the starting text; the block is named so it can be replaced.
        tickerTag.Child = Named(new TextBlock
        {
            Text = "SPY US Equity",
            Foreground = black,
            FontWeight = FontWeight.Black,
            FontSize = 12
        }, "TermTicker");
        termQuote.Children.Add(Named(new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
            FontWeight = FontWeight.Bold,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = monoFont
        }, "TermLast"));
        termQuote.Children.Add(Named(new TextBlock
        {
            FontWeight = FontWeight.Bold,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = monoFont
        }, "TermChg"));

        // A WrapPanel lets its items flow onto further lines when the middle column is narrow. It
        // starts empty.
        var termKeys = Named(new WrapPanel { Margin = new Thickness(16, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center }, "TermKeys");
        Grid.SetColumn(termKeys, 1);
        termGrid.Children.Add(termKeys);

        var termClock = Named(new TextBlock
        {
            Foreground = amber,
            FontFamily = monoFont,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        }, "TermClock");
        Grid.SetColumn(termClock, 2);
        termGrid.Children.Add(termClock);

        // Docked Left after the top bar, so it spans the remaining height down to the card's
        // bottom. The -20 left margin cancels the card's left padding.
        var termLeft = Named(new Border
        {
            IsVisible = false,
            Width = 215,
            Background = black,
            BorderBrush = darkLine,
            BorderThickness = new Thickness(0, 0, 1, 0),
            Margin = new Thickness(-20, 0, 12, 0),
            Padding = new Thickness(10, 4, 10, 4)
        }, "TermLeft");
        DockPanel.SetDock(termLeft, Dock.Left);
        chartDock.Children.Add(termLeft);
        // Stats are shown as items through StatRowTemplate. An ItemsControl has no selection, so
        // these rows raise no selection events.
        termLeft.Child = Named(new ItemsControl { ItemTemplate = Template(RowTemplates.StatRowTemplate) }, "TermStats");

        // Docked Bottom after TermLeft, so it only spans the width to the right of that panel. The
        // fixed height of 118 keeps the headline strip from growing with its items.
        var termNews = Named(new Border
        {
            IsVisible = false,
            Background = black,
            BorderBrush = darkLine,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Margin = new Thickness(0, 10, 0, 0),
            Padding = new Thickness(6, 4, 6, 4),
            Height = 118
        }, "TermNews");
        DockPanel.SetDock(termNews, Dock.Bottom);
        chartDock.Children.Add(termNews);
        var newsDock = new DockPanel();
        termNews.Child = newsDock;
        var newsHeader = new TextBlock
        {
            Text = "NEWS · click to open",
            Foreground = amber,
            FontSize = 10.5,
            FontWeight = FontWeight.Bold,
            FontFamily = monoFont,
            Margin = new Thickness(2, 0, 0, 2)
        };
        DockPanel.SetDock(newsHeader, Dock.Top);
        newsDock.Children.Add(newsHeader);
        // Rows come from ActivityRowTemplate, and selecting a headline raises TermNews_Selected.
        var termNewsList = Named(new ListBox
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFF),
            ItemTemplate = Template(RowTemplates.ActivityRowTemplate)
        }, "TermNewsList");
        termNewsList.SelectionChanged += view.TermNews_Selected;
        newsDock.Children.Add(termNewsList);

        // Docked Top after the terminal panels, so it sits below TermBar and to the right of
        // TermLeft. The star column holds symbol and price info; the Auto column holds the chart
        // controls.
        var quoteHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        DockPanel.SetDock(quoteHeader, Dock.Top);
        chartDock.Children.Add(quoteHeader);

        var quoteInfo = new StackPanel { Spacing = 2 };
        quoteHeader.Children.Add(quoteInfo);
        var symbolRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        quoteInfo.Children.Add(symbolRow);
        // The dash is the text shown before any symbol is set.
        symbolRow.Children.Add(Named(new TextBlock
        {
            Text = "—",
            FontSize = 26,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        }, "SymText"));

        var starButton = Styled(Named(new Button
        {
            Padding = new Thickness(10, 3, 10, 3),
            FontSize = 12,
            Content = "☆ Watch",
            VerticalAlignment = VerticalAlignment.Center
        }, "StarButton"), "btn");
        starButton.Click += view.Star_Click;
        symbolRow.Children.Add(starButton);

        var researchButton = Styled(Named(new Button
        {
            Padding = new Thickness(10, 3, 10, 3),
            FontSize = 12,
            Content = "🔎 Research",
            VerticalAlignment = VerticalAlignment.Center
        }, "ResearchButton"), "btn");
        researchButton.Click += view.Research_Click;
        ToolTip.SetTip(researchButton, "Company profile, analyst targets, earnings and the options chain");
        symbolRow.Children.Add(researchButton);

        // Unlike its neighbours, this button is not registered by name, so no name lookup can find
        // it. Its only link to the view is Verdict_Click.
        var verdictButton = Styled(new Button
        {
            Padding = new Thickness(10, 3, 10, 3),
            FontSize = 12,
            Content = "🧠 Verdict",
            VerticalAlignment = VerticalAlignment.Center
        }, "btn");
        verdictButton.Click += view.Verdict_Click;
        ToolTip.SetTip(verdictButton, "AI news summary + buy / sell + long / short call");
        symbolRow.Children.Add(verdictButton);

        quoteInfo.Children.Add(Styled(Named(new TextBlock(), "NameText"), "muted"));

        var priceRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Margin = new Thickness(0, 8, 0, 0) };
        quoteInfo.Children.Add(priceRow);
        priceRow.Children.Add(Named(new TextBlock
        {
            FontSize = 30,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        }, "PriceText"));
        // The badge border and its text are named separately, so the background and the change
        // text can be set independently.
        var changeBadge = Named(new Border
        {
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(9, 3, 9, 3),
            VerticalAlignment = VerticalAlignment.Center
        }, "ChangeBadge");
        priceRow.Children.Add(changeBadge);
        changeBadge.Child = Named(new TextBlock { FontSize = 14, FontWeight = FontWeight.Bold }, "ChangeText");

        var chartControls = new StackPanel { Spacing = 8, VerticalAlignment = VerticalAlignment.Top };
        Grid.SetColumn(chartControls, 1);
        quoteHeader.Children.Add(chartControls);

        // Right-aligned inside the header's Auto column.
        var rangeRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, HorizontalAlignment = HorizontalAlignment.Right };
        chartControls.Children.Add(rangeRow);
        // Each button is named "R" plus its label, e.g. "R1W" for "1W", and its Tag equals the
        // label. Here the handler is attached before "1D" is checked, so Range_Changed runs once
        // during the build. That happens before the name scope is attached to the view and
        // completed.
        foreach (var range in new[] { "1D", "1W", "1M", "3M", "1Y", "5Y" })
        {
            var rangeButton = Styled(Named(new RadioButton { GroupName = "mrange", Content = range, Tag = range }, "R" + range), "range");
            rangeRow.Children.Add(rangeButton);
            rangeButton.IsCheckedChanged += view.Range_Changed;
            if (range == "1D")
                rangeButton.IsChecked = true;
        }

        var typeRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, HorizontalAlignment = HorizontalAlignment.Right };
        chartControls.Children.Add(typeRow);

        // The four chart-type buttons share group "ctype", so checking one unchecks the rest. All
        // four route to ChartType_Changed.
        var lineMode = Styled(Named(new RadioButton { GroupName = "ctype", Content = "📈 Line" }, "LineMode"), "range");
        typeRow.Children.Add(lineMode);
        lineMode.IsCheckedChanged += view.ChartType_Changed;
        ToolTip.SetTip(lineMode, "Regular price line");

        var mountainMode = Styled(Named(new RadioButton { GroupName = "ctype", Content = "⛰ Mountain" }, "MountainMode"), "range");
        typeRow.Children.Add(mountainMode);
        mountainMode.IsCheckedChanged += view.ChartType_Changed;
        ToolTip.SetTip(mountainMode, "Price line with a filled area (classic market view)");

        var barsMode = Styled(Named(new RadioButton { GroupName = "ctype", Content = "┤ Bars" }, "BarsMode"), "range");
        typeRow.Children.Add(barsMode);
        barsMode.IsCheckedChanged += view.ChartType_Changed;
        ToolTip.SetTip(barsMode, "OHLC bars: open tick left, close tick right");

        // Candles is checked before its own handler is attached, and the other three were never
        // checked. So ChartType_Changed does not fire for the default. BigChart below is created
        // with Candles = true to match.
        var candleMode = Styled(Named(new RadioButton { GroupName = "ctype", Content = "🕯 Candles" }, "CandleMode"), "range");
        typeRow.Children.Add(candleMode);
        candleMode.IsChecked = true;
        candleMode.IsCheckedChanged += view.ChartType_Changed;

        var zoomRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        chartControls.Children.Add(zoomRow);
        var zoomIcon = new TextBlock { Text = "🔍", VerticalAlignment = VerticalAlignment.Center, FontSize = 12 };
        ToolTip.SetTip(zoomIcon, "Candle size (or use the mouse wheel on the chart)");
        zoomRow.Children.Add(zoomIcon);
        // Ranges from 0 to 40 and starts at 0, while ZoomText starts as "Fit"; the tooltip
        // describes the left end as fitting everything.
        var zoomSlider = Named(new Slider
        {
            Width = 150,
            Minimum = 0,
            Maximum = 40,
            Value = 0,
            VerticalAlignment = VerticalAlignment.Center
        }, "ZoomSlider");
        ToolTip.SetTip(zoomSlider, "Candle size: left = fit everything, right = big candles. Mouse wheel on the chart also zooms; drag to scroll back; double-click to reset.");
        zoomRow.Children.Add(zoomSlider);
        zoomRow.Children.Add(Named(new TextBlock
        {
            Text = "Fit",
            Width = 40,
            FontSize = 11.5,
            Foreground = new ImmutableSolidColorBrush(0xFF9DA7B3),
            VerticalAlignment = VerticalAlignment.Center
        }, "ZoomText"));
        // Volume display starts on. IsChecked is set in the initializer before Volume_Changed is
        // attached, so the handler does not run for it.
        var volumeToggle = Named(new ToggleButton
        {
            Content = "📊 Volume",
            IsChecked = true,
            Padding = new Thickness(8, 2, 8, 2),
            FontSize = 11.5
        }, "VolumeToggle");
        zoomRow.Children.Add(volumeToggle);
        volumeToggle.IsCheckedChanged += view.Volume_Changed;

        var overlayRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, HorizontalAlignment = HorizontalAlignment.Right };
        chartControls.Children.Add(overlayRow);

        // Local factory for the overlay row. Each toggle it makes is named and appended to
        // overlayRow in call order. All of them go to the one Overlay_Changed handler, which
        // receives the toggle as sender.
        ToggleButton OverlayToggle(string name, string content, string tip)
        {
            var toggle = Named(new ToggleButton { Content = content, Padding = new Thickness(8, 2, 8, 2), FontSize = 11.5 }, name);
            overlayRow.Children.Add(toggle);
            toggle.IsCheckedChanged += view.Overlay_Changed;
            ToolTip.SetTip(toggle, tip);
            return toggle;
        }

        OverlayToggle("MaToggle", "〰 MA", "Moving averages: 20 (cyan), 50 (amber), 200 (pink)");
        OverlayToggle("FibToggle", "𝝓 Fib", "Fibonacci retracement levels (23.6 / 38.2 / 50 / 61.8 / 76.4) between the visible high and low");
        OverlayToggle("ChanToggle", "⫽ Channel", "Trend channel: the trend line plus a band touching the highest and lowest prices");

        // Added after the Channel toggle and before the Terminal toggle, so the row reads MA, Fib,
        // Channel, compare box, Terminal.
        var compareBox = Named(new TextBox { Width = 86, FontSize = 11.5, Watermark = "vs QQQ" }, "CompareBox");
        overlayRow.Children.Add(compareBox);
        compareBox.KeyDown += view.Compare_KeyDown;
        ToolTip.SetTip(compareBox, "Compare: type another ticker and press Enter (clear it to remove)");

        OverlayToggle("TermToggle", "📟 Terminal", "Bloomberg-style layout: black chart, function keys, key data and headlines");

        // Four columns and four cells, so the stats form a single row. It is docked Bottom after
        // TermNews and before the legend, so it sits above the headline strip, with the legend
        // just above it.
        var statsGrid = Named(new UniformGrid { Columns = 4, Margin = new Thickness(0, 14, 0, 0) }, "StatsGrid");
        DockPanel.SetDock(statsGrid, Dock.Bottom);
        chartDock.Children.Add(statsGrid);
        StatCell(statsGrid, "PREV CLOSE", "StatPrev");
        StatCell(statsGrid, "DAY RANGE", "StatDay");
        StatCell(statsGrid, "52-WEEK RANGE", "Stat52");
        // The volume/exchange cell is the only one trimmed with an ellipsis when its text is wider
        // than its quarter of the row.
        StatCell(statsGrid, "VOLUME · EXCHANGE", "StatVol").TextTrimming = TextTrimming.CharacterEllipsis;

        var candleLegend = Styled(Named(new TextBlock
        {
            FontSize = 11,
            Margin = new Thickness(0, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            Text = "Green candle = buyers won that period (closed higher)  ·  Red = sellers won (closed lower)  ·  Wicks = high/low · bars at bottom = volume"
        }, "CandleLegend"), "muted");
        DockPanel.SetDock(candleLegend, Dock.Bottom);
        chartDock.Children.Add(candleLegend);

        // Added last, so the chart fills whatever the header, terminal panels, stats and legend
        // leave. Candles = true matches the default CandleMode selection.
        chartDock.Children.Add(Named(new LineChart { Margin = new Thickness(0, 16, 0, 0), Candles = true }, "BigChart"));

        // Trade and side panels column
        var sideColumn = new Grid { RowDefinitions = new RowDefinitions("Auto,18,*") };
        Grid.SetColumn(sideColumn, 4);
        root.Children.Add(sideColumn);

        var tradeCard = Styled(new Border(), "card");
        sideColumn.Children.Add(tradeCard);
        var trade = new StackPanel { Spacing = 10 };
        tradeCard.Child = trade;

        var tradeHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        trade.Children.Add(tradeHeader);
        tradeHeader.Children.Add(Styled(new TextBlock { Text = "QUICK TRADE", VerticalAlignment = VerticalAlignment.Center }, "label"));
        // Border and text are named separately, like the price change badge, so colour and wording
        // can be set apart.
        var modeBadge = Named(new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(7, 2, 7, 2) }, "TradeModeBadge");
        Grid.SetColumn(modeBadge, 1);
        tradeHeader.Children.Add(modeBadge);
        modeBadge.Child = Named(new TextBlock { FontSize = 10, FontWeight = FontWeight.Bold }, "TradeModeText");

        trade.Children.Add(Named(new TextBlock { FontSize = 20, FontWeight = FontWeight.Bold }, "TradeSymText"));
        trade.Children.Add(Styled(Named(new TextBlock { FontSize = 12 }, "HoldingText"), "muted"));

        var sideGrid = new UniformGrid { Columns = 2 };
        trade.Children.Add(sideGrid);
        // Buy and Sell share group "side", and Buy is checked in its initializer. Both use Click
        // rather than IsCheckedChanged, so Side_Click runs when a user activates a button, not
        // when IsChecked is changed from code.
        var buySide = Styled(Named(new RadioButton
        {
            GroupName = "side",
            Content = "BUY",
            IsChecked = true,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center
        }, "BuySide"), "range");
        sideGrid.Children.Add(buySide);
        buySide.Click += view.Side_Click;
        var sellSide = Styled(Named(new RadioButton
        {
            GroupName = "side",
            Content = "SELL",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center
        }, "SellSide"), "range");
        sideGrid.Children.Add(sellSide);
        sellSide.Click += view.Side_Click;

        var unitGrid = new UniformGrid { Columns = 2 };
        trade.Children.Add(unitGrid);
        // Same pattern for the unit choice: Dollars is the default, and Unit_Click runs only on
        // clicks.
        var unitDollars = Styled(Named(new RadioButton { GroupName = "unit", Content = "Dollars", IsChecked = true }, "UnitDollars"), "range");
        unitGrid.Children.Add(unitDollars);
        unitDollars.Click += view.Unit_Click;
        var unitShares = Styled(Named(new RadioButton { GroupName = "unit", Content = "Shares / coins" }, "UnitShares"), "range");
        unitGrid.Children.Add(unitShares);
        unitShares.Click += view.Unit_Click;

        // Starts at 100, steps by 50 and allows no negatives. "0.######" shows up to six decimals
        // without trailing zeros, so 100 shows as "100" and 0.125 as "0.125". Amount_Changed is
        // attached after Value is set, so it does not run for the 100.
        var amountBox = Named(new NumericUpDown
        {
            Minimum = 0m,
            Value = 100m,
            Increment = 50m,
            FormatString = "0.######"
        }, "AmountBox");
        trade.Children.Add(amountBox);
        amountBox.ValueChanged += view.Amount_Changed;

        trade.Children.Add(Styled(Named(new TextBlock { FontSize = 12 }, "EstimateText"), "muted"));

        // ColumnSpacing 8 separates the caption from the stretched combo box.
        var orderTypeRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 8 };
        trade.Children.Add(orderTypeRow);
        orderTypeRow.Children.Add(new TextBlock { Text = "Order type", VerticalAlignment = VerticalAlignment.Center, FontSize = 12 });
        var orderTypeBox = Named(new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch }, "OrderTypeBox");
        Grid.SetColumn(orderTypeBox, 1);
        orderTypeRow.Children.Add(orderTypeBox);
        // Item order fixes the indices: 0 Market, 1 Limit, 2 Stop, 3 Stop-limit, 4 Trailing stop.
        foreach (var orderType in new[] { "Market", "Limit", "Stop", "Stop-limit", "Trailing stop" })
            orderTypeBox.Items.Add(new ComboBoxItem { Content = orderType });
        // Subscribed before SelectedIndex is set, so OrderType_Changed runs once during the build
        // with Market selected. That is before the name scope is attached and completed.
        orderTypeBox.SelectionChanged += view.OrderType_Changed;
        orderTypeBox.SelectedIndex = 0;

        // "*,8,*" gives the limit and stop fields equal halves with an 8-pixel gap in column 1.
        // The whole row starts hidden, and each half is named so either can be shown on its own.
        var pricePanel = Named(new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,*"), IsVisible = false }, "PricePanel");
        trade.Children.Add(pricePanel);
        var limitPanel = Named(new StackPanel(), "LimitPanel");
        pricePanel.Children.Add(limitPanel);
        limitPanel.Children.Add(Styled(new TextBlock { Text = "Limit price", FontSize = 11 }, "muted"));
        // "0.####" shows up to four decimals, e.g. 12.34567 displays as "12.3457". The spinner
        // buttons are turned off.
        limitPanel.Children.Add(Named(new NumericUpDown { Minimum = 0m, FormatString = "0.####", ShowButtonSpinner = false }, "LimitBox"));
        var stopPanel = Named(new StackPanel(), "StopPanel");
        Grid.SetColumn(stopPanel, 2);
        pricePanel.Children.Add(stopPanel);
        stopPanel.Children.Add(Styled(Named(new TextBlock { Text = "Stop price", FontSize = 11 }, "StopLabel"), "muted"));
        stopPanel.Children.Add(Named(new NumericUpDown { Minimum = 0m, FormatString = "0.####", ShowButtonSpinner = false }, "StopBox"));

        // Bracket_Changed is attached with the box left unchecked, so nothing fires for it during
        // the build.
        var bracketBox = Named(new CheckBox { Content = "Bracket: auto take-profit + stop-loss", FontSize = 12 }, "BracketBox");
        trade.Children.Add(bracketBox);
        bracketBox.IsCheckedChanged += view.Bracket_Changed;
        ToolTip.SetTip(bracketBox, "After the buy fills, a take-profit sell and a stop-loss are placed automatically. When one fills, the other is canceled.");

        // Same two-halves layout as PricePanel, and likewise hidden at start.
        var bracketPanel = Named(new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,*"), IsVisible = false }, "BracketPanel");
        trade.Children.Add(bracketPanel);
        var takeProfitPanel = new StackPanel();
        bracketPanel.Children.Add(takeProfitPanel);
        takeProfitPanel.Children.Add(Styled(new TextBlock { Text = "Take profit at", FontSize = 11 }, "muted"));
        takeProfitPanel.Children.Add(Named(new NumericUpDown { Minimum = 0m, FormatString = "0.####", ShowButtonSpinner = false }, "TakeProfitBox"));
        var stopLossPanel = new StackPanel();
        Grid.SetColumn(stopLossPanel, 2);
        bracketPanel.Children.Add(stopLossPanel);
        stopLossPanel.Children.Add(Styled(new TextBlock { Text = "Stop loss at", FontSize = 11 }, "muted"));
        stopLossPanel.Children.Add(Named(new NumericUpDown { Minimum = 0m, FormatString = "0.####", ShowButtonSpinner = false }, "StopLossBox"));

        // No handler is attached; the box's state is reachable only through its name.
        trade.Children.Add(Named(new CheckBox { Content = "Good till canceled (otherwise day order)", FontSize = 12 }, "GtcBox"));

        // Styled adds both "btn" and "go" classes here.
        var reviewButton = Styled(Named(new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Content = "Review order"
        }, "ReviewButton"), "btn", "go");
        trade.Children.Add(reviewButton);
        reviewButton.Click += view.Review_Click;

        var sellAllButton = Styled(Named(new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Content = "Sell entire position"
        }, "SellAllButton"), "btn");
        trade.Children.Add(sellAllButton);
        sellAllButton.Click += view.SellAll_Click;
        // Hidden right after being added, so it takes no space in the ticket's stack until shown.
        sellAllButton.IsVisible = false;

        // Starts hidden; it holds the confirmation text and the Cancel/Confirm pair.
        var confirmPanel = Named(new Border
        {
            IsVisible = false,
            Background = new ImmutableSolidColorBrush(0xFF0B0F14),
            BorderBrush = new ImmutableSolidColorBrush(0xFF2A3441),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12)
        }, "ConfirmPanel");
        trade.Children.Add(confirmPanel);
        var confirmStack = new StackPanel { Spacing = 10 };
        confirmPanel.Child = confirmStack;
        confirmStack.Children.Add(Named(new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.SemiBold }, "ConfirmText"));
        var confirmButtons = new UniformGrid { Columns = 2 };
        confirmStack.Children.Add(confirmButtons);
        // The 5-pixel inner margins on Cancel and Confirm leave a 10-pixel gap between the two
        // equal grid cells. Cancel is not named.
        var cancelButton = Styled(new Button
        {
            Content = "Cancel",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 5, 0)
        }, "btn");
        confirmButtons.Children.Add(cancelButton);
        cancelButton.Click += view.CancelOrder_Click;
        var confirmButton = Styled(Named(new Button
        {
            Content = "Confirm",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(5, 0, 0, 0)
        }, "ConfirmButton"), "btn", "go");
        confirmButtons.Children.Add(confirmButton);
        confirmButton.Click += view.Confirm_Click;

        trade.Children.Add(Styled(Named(new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap }, "TradeNote"), "muted"));

        // Placed in row 2, below the gap row, so it gets the star height.
        var panelsCard = Styled(new Border { Padding = new Thickness(12, 16, 12, 16) }, "card");
        Grid.SetRow(panelsCard, 2);
        sideColumn.Children.Add(panelsCard);
        var panelsDock = new DockPanel();
        panelsCard.Child = panelsDock;

        var tabs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Margin = new Thickness(2, 0, 0, 8) };
        DockPanel.SetDock(tabs, Dock.Top);
        panelsDock.Children.Add(tabs);
        // Each tuple gives the control name and the tab caption. All four tabs share group
        // "rpanel" and the RightPanel_Changed handler.
        foreach (var (name, content) in new[]
                 {
                     ("WhoTab", "Who's buying"),
                     ("MoversTab", "Top movers"),
                     ("AlertsTab", "🔔 Alerts"),
                     ("OrdersTab", "Orders")
                 })
        {
            var tab = Styled(Named(new RadioButton { GroupName = "rpanel", Content = content }, name), "range");
            tabs.Children.Add(tab);
            // WhoTab is checked before the handler is attached, so RightPanel_Changed does not run
            // for the default. WhoPanel is the only panel created visible, which matches that
            // choice.
            if (name == "WhoTab")
                tab.IsChecked = true;
            tab.IsCheckedChanged += view.RightPanel_Changed;
        }

        // The orders, alerts and who panels are all docked Top in panelsDock. Hidden ones take no
        // space, so whichever is visible sits directly under the tabs.
        var ordersPanel = Named(new DockPanel { IsVisible = false }, "OrdersPanel");
        DockPanel.SetDock(ordersPanel, Dock.Top);
        panelsDock.Children.Add(ordersPanel);
        var ordersEmpty = Styled(Named(new TextBlock
        {
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(6, 0, 6, 6),
            Text = "No open orders. Limit, stop and trailing orders wait here until they fill."
        }, "OrdersEmpty"), "muted");
        // Docked Top, so the empty message sits above OrderList, which fills the rest of the panel
        // up to a height of 400.
        DockPanel.SetDock(ordersEmpty, Dock.Top);
        ordersPanel.Children.Add(ordersEmpty);
        ordersPanel.Children.Add(Styled(Named(new ListBox
        {
            MaxHeight = 400,
            ItemTemplate = Template(RowTemplates.RestingOrderRowTemplate)
        }, "OrderList"), "rows"));

        var alertsPanel = Named(new DockPanel { IsVisible = false }, "AlertsPanel");
        DockPanel.SetDock(alertsPanel, Dock.Top);
        panelsDock.Children.Add(alertsPanel);
        // Editor docked Top and remove button docked Bottom. AlertList is added last, so it fills
        // the space between them, capped at 300.
        var alertEditor = new StackPanel { Spacing = 6, Margin = new Thickness(6, 0, 6, 8) };
        DockPanel.SetDock(alertEditor, Dock.Top);
        alertsPanel.Children.Add(alertEditor);
        alertEditor.Children.Add(Styled(Named(new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap }, "AlertHint"), "muted"));
        // Price field in the star column, an 8-pixel gap, and the Set alert button sized to its
        // content.
        var alertRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,Auto") };
        alertEditor.Children.Add(alertRow);
        // Whole-unit steps, up to four decimals shown, and no negatives.
        alertRow.Children.Add(Named(new NumericUpDown { Minimum = 0m, Increment = 1m, FormatString = "0.####" }, "AlertPrice"));
        var setAlertButton = Styled(new Button { Content = "Set alert" }, "btn", "go");
        Grid.SetColumn(setAlertButton, 2);
        alertRow.Children.Add(setAlertButton);
        setAlertButton.Click += view.SetAlert_Click;

        var removeAlertButton = Styled(new Button
        {
            Padding = new Thickness(10, 3, 10, 3),
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(6, 6, 0, 0),
            Content = "Remove selected alert"
        }, "btn");
        DockPanel.SetDock(removeAlertButton, Dock.Bottom);
        alertsPanel.Children.Add(removeAlertButton);
        removeAlertButton.Click += view.RemoveAlert_Click;

        alertsPanel.Children.Add(Styled(Named(new ListBox
        {
            MaxHeight = 300,
            ItemTemplate = Template(RowTemplates.RuleRowTemplate)
        }, "AlertList"), "rows"));

        var whoPanel = Named(new DockPanel(), "WhoPanel");
        DockPanel.SetDock(whoPanel, Dock.Top);
        panelsDock.Children.Add(whoPanel);
        // Starts hidden and docked at the top of WhoPanel.
        var trendBox = Named(new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 6, 8, 6),
            Margin = new Thickness(6, 0, 6, 8),
            IsVisible = false
        }, "TrendBox");
        DockPanel.SetDock(trendBox, Dock.Top);
        ToolTip.SetTip(trendBox, "The same check the bot runs before copying a buy: it skips stocks far below their 50-day average (falling knives) and ones that already ran up a lot (chasing).");
        whoPanel.Children.Add(trendBox);
        trendBox.Child = Named(new TextBlock
        {
            FontSize = 11.5,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        }, "TrendText");
        // Docked Top after TrendBox, so it sits beneath it. WhoList is added last and fills the
        // rest, capped at 400.
        var whoSummary = Styled(Named(new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(6, 0, 6, 8)
        }, "WhoSummary"), "muted");
        DockPanel.SetDock(whoSummary, Dock.Top);
        whoPanel.Children.Add(whoSummary);
        whoPanel.Children.Add(Styled(Named(new ListBox
        {
            MaxHeight = 400,
            ItemTemplate = Template(RowTemplates.WhoRowTemplate)
        }, "WhoList"), "rows"));

        // Added last to panelsDock, so when shown it fills the space under the tabs. It starts
        // hidden because WhoTab is the default.
        var moversList = Styled(Named(new ListBox(), "MoversList"), "rows");
        moversList.SelectionChanged += view.Mover_Selected;
        moversList.IsVisible = false;
        moversList.ItemTemplate = Template(RowTemplates.MoverRowTemplate);
        panelsDock.Children.Add(moversList);

        // Attaching the scope to the view makes every registered name resolvable from it. Complete
        // then marks registration as finished, so no Named call may come after these two lines.
        NameScope.SetNameScope(view, names);
        names.Complete();
    }
}
