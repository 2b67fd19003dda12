/*
 * Builds the playlist screen's whole control tree in code. Four radio tabs share the group "pl",
 * so only one is checked at a time, and each change goes to Section_Changed. The four sections sit
 * stacked in one Panel, and all but Discover start hidden. Each control a handler needs is kept in
 * a field and registered by name in a NameScope that is attached only after the tree is built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace TalnoVio.Desktop;

/// <summary>
/// The playlist screen: your list on the left (with a form below it to make
/// your own), the selected playlist on the right — artwork, what it holds, and
/// investing in it — the time machine, a little quiz that builds you one, and
/// lessons.
/// </summary>
public partial class PlaylistsView : UserControl
{
    /// <summary>
    /// Assigned in InitializeComponent; the null! initialisers only silence nullable warnings, so
    /// these must not be read before it runs.
    /// </summary>
    private RadioButton DiscoverTab = null!;
    private RadioButton MachineTab = null!;
    private RadioButton QuizTab = null!;
    private RadioButton LearnTab = null!;
    private TextBlock StatusText = null!;

    private Grid DiscoverSection = null!;
    private TextBox NewEmoji = null!;
    private TextBox NewName = null!;
    private TextBox NewTickers = null!;
    private TextBox NewDesc = null!;
    private TextBox ImportBox = null!;
    private TextBlock CreateMsg = null!;
    private ListBox PlaylistList = null!;
    private Border CoverBox = null!;
    private TextBlock CoverEmoji = null!;
    private TextBlock PlTitle = null!;
    private TextBlock PlDesc = null!;
    private WrapPanel TickerChips = null!;
    private WrapPanel PlStats = null!;
    /// <summary>
    /// Accepts 1 to 1,000,000 in steps of 25, starting at 100.
    /// </summary>
    private NumericUpDown InvestAmount = null!;
    private Button InvestButton = null!;
    private Button AutoButton = null!;
    private Button ShareButton = null!;
    private Button DeleteButton = null!;
    private Border ConfirmPanel = null!;
    private TextBlock ConfirmText = null!;
    private Button ConfirmButton = null!;
    private TextBlock InvestMsg = null!;
    private Canvas PlCanvas = null!;

    private Border MachineSection = null!;
    private NumericUpDown TmAmount = null!;
    private ComboBox TmWhat = null!;
    private TextBox TmTicker = null!;
    /// <summary>
    /// Each item's Tag holds its year count as a string ("1", "3", "5", "10"); index 2, five years
    /// ago, starts selected.
    /// </summary>
    private ComboBox TmWhen = null!;
    private TextBlock TmResult = null!;
    private TextBlock TmNote = null!;
    private Canvas TmCanvas = null!;

    private Grid QuizSection = null!;
    private StackPanel QuizPanel = null!;
    private TextBlock QuizSummary = null!;
    private NumericUpDown MixAmount = null!;
    private Button MixInvestButton = null!;
    private ItemsControl MixList = null!;

    private ScrollViewer LearnSection = null!;
    private ItemsControl LessonList = null!;

    /// <summary>
    /// Named sets each control's Name and registers it in the local scope. Registrations must all
    /// happen before the scope is attached and Complete is called at the end.
    /// </summary>
    private void InitializeComponent()
    {
        var scope = new NameScope();
        T Named<T>(T control, string name) where T : Control
        {
            control.Name = name;
            scope.Register(name, control);
            return control;
        }

        RadioButton SectionTab(string name, string text)
        {
            var tab = Named(new RadioButton { GroupName = "pl", Content = text, FontSize = 13 }, name);
            tab.Classes.Add("range");
            return tab;
        }

        // Section tabs and status line
        DiscoverTab = SectionTab("DiscoverTab", "🎵 Discover");
        DiscoverTab.IsChecked = true;
        MachineTab = SectionTab("MachineTab", "⏳ Time Machine");
        QuizTab = SectionTab("QuizTab", "🧭 Find my playlists");
        LearnTab = SectionTab("LearnTab", "📚 Learn");
        DiscoverTab.IsCheckedChanged += Section_Changed;
        MachineTab.IsCheckedChanged += Section_Changed;
        QuizTab.IsCheckedChanged += Section_Changed;
        LearnTab.IsCheckedChanged += Section_Changed;

        var tabStrip = new Border
        {
            Background = Brush.Parse("#121821"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(3),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 2,
                Children = { DiscoverTab, MachineTab, QuizTab, LearnTab }
            }
        };
        if (Application.Current is { } app && app.TryFindResource("CardBorder", out var cardBorder))
            tabStrip.BorderBrush = cardBorder as IBrush;

        StatusText = Named(new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 16, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        }, "StatusText");
        StatusText.Classes.Add("muted");
        Grid.SetColumn(StatusText, 1);

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(0, 0, 0, 14),
            Children = { tabStrip, StatusText }
        };
        DockPanel.SetDock(header, Dock.Top);

        // Discover: make your own / list on the left
        var makeLabel = new TextBlock { Text = "MAKE YOUR OWN" };
        makeLabel.Classes.Add("label");

        NewEmoji = Named(new TextBox { Text = "🎵", HorizontalContentAlignment = HorizontalAlignment.Center }, "NewEmoji");
        NewName = Named(new TextBox { Watermark = "Playlist name" }, "NewName");
        Grid.SetColumn(NewName, 2);
        var nameRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("56,6,*"),
            Children = { NewEmoji, NewName }
        };

        NewTickers = Named(new TextBox { Watermark = "Tickers: AAPL, TSLA, BTC/USD…" }, "NewTickers");
        NewDesc = Named(new TextBox { Watermark = "What's it about? (optional)" }, "NewDesc");

        var createButton = new Button
        {
            Content = "+ Create playlist",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        createButton.Classes.Add("go");
        createButton.Click += Create_Click;

        ImportBox = Named(new TextBox { Watermark = "Paste a friend's THRONE-PLAYLIST: code", FontSize = 11 }, "ImportBox");
        var importButton = new Button { Content = "Import" };
        importButton.Classes.Add("btn");
        importButton.Click += Import_Click;
        Grid.SetColumn(importButton, 2);
        var importRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,6,Auto"),
            Children = { ImportBox, importButton }
        };

        CreateMsg = Named(new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap }, "CreateMsg");

        var makeOwn = new StackPanel
        {
            Spacing = 6,
            Margin = new Thickness(0, 10, 0, 0),
            Children = { makeLabel, nameRow, NewTickers, NewDesc, createButton, importRow, CreateMsg }
        };
        DockPanel.SetDock(makeOwn, Dock.Bottom);

        PlaylistList = Named(new ListBox(), "PlaylistList");
        PlaylistList.Classes.Add("rows");
        PlaylistList.SelectionChanged += Playlist_Selected;
        PlaylistList.ItemTemplate = PlaylistRowTemplate();

        var listCard = new Border
        {
            Padding = new Thickness(12),
            Child = new DockPanel { Children = { makeOwn, PlaylistList } }
        };
        listCard.Classes.Add("card");

        // Discover: selected playlist on the right
        CoverEmoji = Named(new TextBlock
        {
            Text = "🎵",
            FontSize = 36,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        }, "CoverEmoji");
        CoverBox = Named(new Border
        {
            Width = 72,
            Height = 72,
            CornerRadius = new CornerRadius(16),
            Background = Brush.Parse("#1C2430"),
            Child = CoverEmoji
        }, "CoverBox");

        PlTitle = Named(new TextBlock { Text = "Pick a playlist", FontSize = 24, FontWeight = FontWeight.Black }, "PlTitle");
        PlDesc = Named(new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap, MaxWidth = 640 }, "PlDesc");
        PlDesc.Classes.Add("muted");

        TickerChips = Named(new WrapPanel(), "TickerChips");
        PlStats = Named(new WrapPanel(), "PlStats");

        var playlistHeader = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 14,
                    Children =
                    {
                        CoverBox,
                        new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { PlTitle, PlDesc } }
                    }
                },
                TickerChips,
                PlStats
            }
        };
        DockPanel.SetDock(playlistHeader, Dock.Top);

        var investLabel = new TextBlock { Text = "Invest $", VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeight.SemiBold };

        InvestAmount = Named(new NumericUpDown { Minimum = 1, Maximum = 1000000, Value = 100, Increment = 25, FormatString = "0" }, "InvestAmount");
        Grid.SetColumn(InvestAmount, 2);

        InvestButton = Named(new Button { Content = "Invest now", IsEnabled = false }, "InvestButton");
        InvestButton.Classes.Add("go");
        InvestButton.Click += Invest_Click;
        Grid.SetColumn(InvestButton, 4);

        AutoButton = Named(new Button { Content = "🔁 Auto-rebalance monthly", IsEnabled = false }, "AutoButton");
        AutoButton.Classes.Add("btn");
        AutoButton.Click += Auto_Click;
        ToolTip.SetTip(AutoButton, "Turns this playlist into a portfolio bot that keeps it equally weighted every month");
        Grid.SetColumn(AutoButton, 6);

        ShareButton = Named(new Button { Content = "🔗 Share", IsEnabled = false }, "ShareButton");
        ShareButton.Classes.Add("btn");
        ShareButton.Click += Share_Click;
        Grid.SetColumn(ShareButton, 8);

        DeleteButton = Named(new Button
        {
            Content = "Delete",
            Foreground = Brush.Parse("#F85149"),
            HorizontalAlignment = HorizontalAlignment.Right,
            IsVisible = false
        }, "DeleteButton");
        DeleteButton.Classes.Add("btn");
        DeleteButton.Click += Delete_Click;
        Grid.SetColumn(DeleteButton, 10);

        var actionRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,8,140,8,Auto,8,Auto,8,Auto,8,*"),
            Children = { investLabel, InvestAmount, InvestButton, AutoButton, ShareButton, DeleteButton }
        };

        ConfirmText = Named(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        }, "ConfirmText");

        var cancelButton = new Button { Content = "Cancel", Margin = new Thickness(8, 0, 0, 0) };
        cancelButton.Classes.Add("btn");
        cancelButton.Click += CancelInvest_Click;
        Grid.SetColumn(cancelButton, 1);

        ConfirmButton = Named(new Button { Content = "Confirm", Margin = new Thickness(8, 0, 0, 0) }, "ConfirmButton");
        ConfirmButton.Classes.Add("go");
        ConfirmButton.Click += ConfirmInvest_Click;
        Grid.SetColumn(ConfirmButton, 2);

        ConfirmPanel = Named(new Border
        {
            IsVisible = false,
            Background = Brush.Parse("#0B0F14"),
            BorderBrush = Brush.Parse("#2A3441"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                Children = { ConfirmText, cancelButton, ConfirmButton }
            }
        }, "ConfirmPanel");

        InvestMsg = Named(new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap }, "InvestMsg");

        var investArea = new StackPanel
        {
            Spacing = 8,
            Margin = new Thickness(0, 10, 0, 0),
            Children = { actionRow, ConfirmPanel, InvestMsg }
        };
        DockPanel.SetDock(investArea, Dock.Bottom);

        PlCanvas = Named(new Canvas { ClipToBounds = true }, "PlCanvas");

        var detailCard = new Border
        {
            Padding = new Thickness(18),
            Child = new DockPanel { Children = { playlistHeader, investArea, PlCanvas } }
        };
        detailCard.Classes.Add("card");
        Grid.SetColumn(detailCard, 2);

        DiscoverSection = Named(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("330,14,*"),
            Children = { listCard, detailCard }
        }, "DiscoverSection");

        // Time machine
        TmAmount = Named(new NumericUpDown
        {
            Width = 140,
            Minimum = 1,
            Maximum = 10000000,
            Value = 1000,
            Increment = 100,
            FormatString = "N0",
            Margin = new Thickness(0, 0, 10, 0)
        }, "TmAmount");

        TmWhat = Named(new ComboBox { Width = 260, Margin = new Thickness(0, 0, 10, 0) }, "TmWhat");
        TmTicker = Named(new TextBox { Width = 140, Watermark = "…or any ticker", Margin = new Thickness(0, 0, 10, 0) }, "TmTicker");

        TmWhen = Named(new ComboBox { Width = 160, Margin = new Thickness(0, 0, 10, 0) }, "TmWhen");
        TmWhen.Items.Add(new ComboBoxItem { Content = "1 year ago", Tag = "1" });
        TmWhen.Items.Add(new ComboBoxItem { Content = "3 years ago", Tag = "3" });
        TmWhen.Items.Add(new ComboBoxItem { Content = "5 years ago", Tag = "5" });
        TmWhen.Items.Add(new ComboBoxItem { Content = "10 years ago", Tag = "10" });
        TmWhen.SelectedIndex = 2;

        var goBackButton = new Button { Content = "Go back in time" };
        goBackButton.Classes.Add("go");
        goBackButton.Click += TimeMachine_Click;

        TmResult = Named(new TextBlock { FontSize = 20, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap }, "TmResult");
        TmNote = Named(new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap }, "TmNote");
        TmNote.Classes.Add("muted");

        var machineHeader = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = "⏳ If I had invested…", FontSize = 22, FontWeight = FontWeight.Black },
                new WrapPanel
                {
                    Children =
                    {
                        new TextBlock { Text = "$", VerticalAlignment = VerticalAlignment.Center, FontSize = 16, Margin = new Thickness(0, 0, 4, 0) },
                        TmAmount,
                        new TextBlock { Text = "in", VerticalAlignment = VerticalAlignment.Center, FontSize = 16, Margin = new Thickness(0, 0, 8, 0) },
                        TmWhat,
                        TmTicker,
                        TmWhen,
                        goBackButton
                    }
                },
                TmResult,
                TmNote
            }
        };
        DockPanel.SetDock(machineHeader, Dock.Top);

        TmCanvas = Named(new Canvas { ClipToBounds = true, Margin = new Thickness(0, 10, 0, 0) }, "TmCanvas");

        MachineSection = Named(new Border
        {
            Padding = new Thickness(18),
            IsVisible = false,
            Child = new DockPanel { Children = { machineHeader, TmCanvas } }
        }, "MachineSection");
        MachineSection.Classes.Add("card");

        // Quiz
        var quizIntro = new TextBlock
        {
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            Text = "Four quick questions. You'll get a starter mix: a steady core plus a few themes you actually care about."
        };
        quizIntro.Classes.Add("muted");

        QuizPanel = Named(new StackPanel
        {
            Spacing = 14,
            Children =
            {
                new TextBlock { Text = "🧭 Find my playlists", FontSize = 22, FontWeight = FontWeight.Black },
                quizIntro
            }
        }, "QuizPanel");

        var quizCard = new Border
        {
            Padding = new Thickness(18),
            Child = new ScrollViewer { Content = QuizPanel }
        };
        quizCard.Classes.Add("card");

        var mixLabel = new TextBlock { Text = "YOUR STARTER MIX", Margin = new Thickness(0, 0, 0, 8) };
        mixLabel.Classes.Add("label");
        DockPanel.SetDock(mixLabel, Dock.Top);

        QuizSummary = Named(new TextBlock
        {
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10),
            Text = "Answer the questions and press Show my mix."
        }, "QuizSummary");
        DockPanel.SetDock(QuizSummary, Dock.Top);

        MixAmount = Named(new NumericUpDown { Width = 130, Minimum = 5, Maximum = 1000000, Value = 500, Increment = 50, FormatString = "0" }, "MixAmount");

        MixInvestButton = Named(new Button { Content = "Invest this mix", IsEnabled = false }, "MixInvestButton");
        MixInvestButton.Classes.Add("go");
        MixInvestButton.Click += MixInvest_Click;

        var mixInvestRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 10, 0, 0),
            Children =
            {
                new TextBlock { Text = "Invest $", VerticalAlignment = VerticalAlignment.Center },
                MixAmount,
                MixInvestButton
            }
        };
        DockPanel.SetDock(mixInvestRow, Dock.Bottom);

        MixList = Named(new ItemsControl(), "MixList");
        MixList.ItemTemplate = MixRowTemplate();

        var mixCard = new Border
        {
            Padding = new Thickness(18),
            Child = new DockPanel { Children = { mixLabel, QuizSummary, mixInvestRow, MixList } }
        };
        mixCard.Classes.Add("card");
        Grid.SetColumn(mixCard, 2);

        QuizSection = Named(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,14,*"),
            IsVisible = false,
            Children = { quizCard, mixCard }
        }, "QuizSection");

        // Learn
        LessonList = Named(new ItemsControl(), "LessonList");
        LessonList.ItemsPanel = LessonPanelTemplate();
        LessonList.ItemTemplate = LessonCardTemplate();

        LearnSection = Named(new ScrollViewer { IsVisible = false, Content = LessonList }, "LearnSection");

        Content = new DockPanel
        {
            Children =
            {
                header,
                new Panel { Children = { DiscoverSection, MachineSection, QuizSection, LearnSection } }
            }
        };

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }
}
