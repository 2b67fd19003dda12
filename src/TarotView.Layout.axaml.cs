/*
 * Builds the whole tarot view in code: a tab header docked above one panel holding seven
 * overlapping sections, of which only the reading section starts visible. Each named control is
 * stored in a field and registered in a NameScope, which is attached to the view and completed at
 * the end. Handlers and the history row template are wired to controls as they are created.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace TalnoVio.Desktop;

/// <summary>Tarot for fun and reflection, plus the card of the day and saved readings.</summary>
public partial class TarotView : UserControl
{
    /// <summary>
    /// All seven tabs share the group "tarot", so checking one unchecks the others, and each change
    /// raises Section_Changed.
    /// </summary>
    private RadioButton AskTab = null!, ReadTab = null!, DailyTab = null!, MeaningsTab = null!,
        QuizTab = null!, NumTab = null!, HistoryTab = null!;
    private Grid ReadSection = null!, AskSection = null!;
    private Border SidePanel = null!, AnswerBox = null!, ChartBox = null!, AiBox = null!,
        DailySection = null!, QuizSection = null!, NumSection = null!, HistorySection = null!;
    private DockPanel MeaningsSection = null!;
    private StackPanel SpreadList = null!, TickerRow = null!, Meanings = null!, QuizOptions = null!, AskChat = null!;
    private TextBox QuestionBox = null!, TickerBox = null!, MeaningSearch = null!, NumName = null!,
        AskName = null!, AskBox = null!;
    private ComboBox ThemeBox = null!, AskSpread = null!;
    private CheckBox ZenBox = null!, AskPickOwn = null!, AskNewCards = null!;
    private Button ShuffleButton = null!, RevealButton = null!, AiButton = null!, QuizNext = null!, AskButton = null!;
    private TextBlock StageTitle = null!, StageSub = null!, AnswerText = null!, ChartText = null!, AiText = null!,
        DailyDate = null!, DailyName = null!, DailyKeys = null!, DailyText = null!, DailyMoney = null!,
        QuizScore = null!, QuizQ = null!, QuizResult = null!, NumMsg = null!, AskNumbers = null!, AskPickTitle = null!;
    private WrapPanel Picked = null!, Fan = null!, SuitChips = null!, MeaningGrid = null!, NumCards = null!,
        AskCards = null!, AskFan = null!;
    /// <summary>
    /// The canvas starts at height 0, so it takes no space in the stage until given a height.
    /// </summary>
    private Canvas ShuffleCanvas = null!;
    private Panel DailyCardHost = null!, QuizCardHost = null!;
    private CalendarDatePicker NumDob = null!, AskDob = null!;
    private ScrollViewer AskScroll = null!;
    private ListBox HistoryList = null!;

    /// <summary>
    /// Complete runs only after every Named call, because a completed NameScope rejects further
    /// registrations.
    /// </summary>
    private void InitializeComponent()
    {
        var names = new NameScope();
        T Named<T>(T control, string name) where T : Control
        {
            control.Name = name;
            names.Register(name, control);
            return control;
        }
        static T At<T>(T control, int column) where T : Control
        {
            Grid.SetColumn(control, column);
            return control;
        }
        static T Docked<T>(T control, Dock dock) where T : Control
        {
            DockPanel.SetDock(control, dock);
            return control;
        }
        static TextBlock Caption(string text, double top = 0) =>
            new TextBlock { Text = text, Classes = { "label" }, Margin = new Thickness(0, top, 0, 0) };
        static TextBlock Note(string text, double size) =>
            new TextBlock { Text = text, Classes = { "muted" }, FontSize = size, TextWrapping = TextWrapping.Wrap };
        RadioButton Tab(string name, string text) =>
            Named(new RadioButton { GroupName = "tarot", Content = text, FontSize = 13, Classes = { "range" } }, name);

        // ----- section tabs -----
        AskTab = Tab("AskTab", "✨ Ask the Oracle");
        ReadTab = Tab("ReadTab", "🔮 Reading");
        ReadTab.IsChecked = true;
        DailyTab = Tab("DailyTab", "☀ Card of the day");
        MeaningsTab = Tab("MeaningsTab", "📖 Card meanings");
        QuizTab = Tab("QuizTab", "🧠 Quiz");
        NumTab = Tab("NumTab", "🔢 Numerology");
        HistoryTab = Tab("HistoryTab", "📜 My readings");
        var tabs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        foreach (var tab in new[] { AskTab, ReadTab, DailyTab, MeaningsTab, QuizTab, NumTab, HistoryTab })
        {
            tab.IsCheckedChanged += Section_Changed;
            tabs.Children.Add(tab);
        }
        var tabBar = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFF121821),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(3),
            Child = tabs,
        };
        tabBar.Bind(Border.BorderBrushProperty, tabBar.GetResourceObservable("CardBorder"));

        var header = Docked(new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Margin = new Thickness(0, 0, 0, 14) }, Dock.Top);
        header.Children.Add(tabBar);
        header.Children.Add(At(new TextBlock
        {
            Classes = { "muted" },
            FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 16, 0),
            TextWrapping = TextWrapping.Wrap,
            Text = "For fun and reflection. Tarot isn't financial advice - the 📈 Market reading shows the real chart next to the cards.",
        }, 1));

        // ----- reading -----
        SpreadList = Named(new StackPanel { Spacing = 4 }, "SpreadList");
        QuestionBox = Named(new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 64,
            Watermark = "What do I need to know about…",
        }, "QuestionBox");
        TickerBox = Named(new TextBox { Watermark = "NVDA, BTC/USD" }, "TickerBox");
        TickerRow = Named(new StackPanel { Spacing = 4, IsVisible = false }, "TickerRow");
        TickerRow.Children.Add(Caption("STOCK OR COIN"));
        TickerRow.Children.Add(TickerBox);

        ThemeBox = Named(new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch }, "ThemeBox");
        ThemeBox.SelectionChanged += Theme_Changed;
        foreach (string theme in new[] { "👑 Throne gold", "🌌 Midnight", "🌹 Rose", "🌿 Jade" })
            ThemeBox.Items.Add(new ComboBoxItem { Content = theme });
        ThemeBox.SelectedIndex = 0;

        ZenBox = Named(new CheckBox { Content = "ZEN mode (cards only, fewer words)" }, "ZenBox");
        ZenBox.IsCheckedChanged += Zen_Changed;

        ShuffleButton = Named(new Button
        {
            Classes = { "go" },
            Content = "🔀 Shuffle the deck",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 0),
        }, "ShuffleButton");
        ShuffleButton.Click += Shuffle_Click;

        var side = new StackPanel { Spacing = 8 };
        side.Children.Add(Caption("1 · CHOOSE A SPREAD"));
        side.Children.Add(SpreadList);
        side.Children.Add(Caption("2 · FOCUS ON YOUR QUESTION", 6));
        side.Children.Add(QuestionBox);
        side.Children.Add(TickerRow);
        side.Children.Add(Caption("DECK DESIGN", 6));
        side.Children.Add(ThemeBox);
        side.Children.Add(ZenBox);
        side.Children.Add(ShuffleButton);
        side.Children.Add(Note("Tips: ask an open question (how, what) rather than 'will I…'. Hold it in mind while you pick. Don't repeat the same question right away - give it a few days.", 11));
        SidePanel = Named(new Border { Classes = { "card" }, Padding = new Thickness(14), Child = new ScrollViewer { Content = side } }, "SidePanel");

        StageTitle = Named(new TextBlock { FontSize = 19, FontWeight = FontWeight.Bold, Text = "🔮 Pick a spread and shuffle" }, "StageTitle");
        StageSub = Named(new TextBlock { Classes = { "muted" }, FontSize = 12, TextWrapping = TextWrapping.Wrap }, "StageSub");
        var titles = new StackPanel();
        titles.Children.Add(StageTitle);
        titles.Children.Add(StageSub);

        RevealButton = Named(At(new Button
        {
            Classes = { "go" },
            Content = "✨ Reveal my reading",
            IsVisible = false,
            Margin = new Thickness(8, 0, 0, 0),
        }, 1), "RevealButton");
        RevealButton.Click += Reveal_Click;
        AiButton = Named(At(new Button
        {
            Classes = { "btn" },
            Content = "🤖 AI interpretation",
            IsVisible = false,
            Margin = new Thickness(8, 0, 0, 0),
        }, 2), "AiButton");
        AiButton.Click += (_, _) => RunAi();

        var stageBar = Docked(new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), Margin = new Thickness(0, 0, 0, 10) }, Dock.Top);
        stageBar.Children.Add(titles);
        stageBar.Children.Add(RevealButton);
        stageBar.Children.Add(AiButton);

        Picked = Named(new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center }, "Picked");
        ShuffleCanvas = Named(new Canvas { Height = 0 }, "ShuffleCanvas");
        Fan = Named(new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center }, "Fan");
        AnswerText = Named(new TextBlock { FontSize = 30, FontWeight = FontWeight.Black }, "AnswerText");
        AnswerBox = Named(new Border
        {
            IsVisible = false,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(16, 10, 16, 10),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = AnswerText,
        }, "AnswerBox");
        ChartText = Named(new TextBlock { TextWrapping = TextWrapping.Wrap }, "ChartText");
        ChartBox = Named(new Border
        {
            IsVisible = false,
            Background = new ImmutableSolidColorBrush(0xFF121821),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 10, 14, 10),
            Child = ChartText,
        }, "ChartBox");
        Meanings = Named(new StackPanel { Spacing = 10 }, "Meanings");
        AiText = Named(new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13, LineHeight = 20 }, "AiText");
        AiBox = Named(new Border
        {
            IsVisible = false,
            Background = new ImmutableSolidColorBrush(0xFF1A1530),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(16, 12, 16, 12),
            BorderBrush = new ImmutableSolidColorBrush(0xFFA371F7),
            BorderThickness = new Thickness(1),
            Child = AiText,
        }, "AiBox");

        var stage = new StackPanel { Spacing = 14 };
        stage.Children.Add(Picked);
        stage.Children.Add(ShuffleCanvas);
        stage.Children.Add(Fan);
        stage.Children.Add(AnswerBox);
        stage.Children.Add(ChartBox);
        stage.Children.Add(Meanings);
        stage.Children.Add(AiBox);

        var stageDock = new DockPanel();
        stageDock.Children.Add(stageBar);
        stageDock.Children.Add(new ScrollViewer { Content = stage });

        ReadSection = Named(new Grid { ColumnDefinitions = new ColumnDefinitions("300,14,*") }, "ReadSection");
        ReadSection.Children.Add(SidePanel);
        ReadSection.Children.Add(At(new Border { Classes = { "card" }, Padding = new Thickness(18), Child = stageDock }, 2));

        // ----- card of the day -----
        DailyCardHost = Named(new Panel { VerticalAlignment = VerticalAlignment.Top }, "DailyCardHost");
        DailyDate = Named(new TextBlock { Classes = { "label" } }, "DailyDate");
        DailyName = Named(new TextBlock { FontSize = 28, FontWeight = FontWeight.Bold }, "DailyName");
        DailyKeys = Named(new TextBlock { Foreground = new ImmutableSolidColorBrush(0xFFF5B83D), FontSize = 13 }, "DailyKeys");
        DailyText = Named(new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 15, LineHeight = 23 }, "DailyText");
        DailyMoney = Named(new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13, Foreground = new ImmutableSolidColorBrush(0xFF22C55E) }, "DailyMoney");
        var daily = At(new StackPanel
        {
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Top,
            MaxWidth = 700,
            HorizontalAlignment = HorizontalAlignment.Left,
        }, 2);
        daily.Children.Add(DailyDate);
        daily.Children.Add(DailyName);
        daily.Children.Add(DailyKeys);
        daily.Children.Add(DailyText);
        daily.Children.Add(DailyMoney);
        daily.Children.Add(Note("Your card of the day is drawn the first time you look and stays the same until midnight. Come back tomorrow for a new one.", 11.5));
        var dailyGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,30,*") };
        dailyGrid.Children.Add(DailyCardHost);
        dailyGrid.Children.Add(daily);
        DailySection = Named(new Border { Classes = { "card" }, Padding = new Thickness(24), IsVisible = false, Child = dailyGrid }, "DailySection");

        // ----- card meanings -----
        MeaningSearch = Named(new TextBox { Width = 220, Watermark = "Search cards…" }, "MeaningSearch");
        MeaningSearch.TextChanged += MeaningSearch_Changed;
        SuitChips = Named(new WrapPanel(), "SuitChips");
        var search = Docked(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 0, 0, 10) }, Dock.Top);
        search.Children.Add(MeaningSearch);
        search.Children.Add(SuitChips);
        MeaningGrid = Named(new WrapPanel(), "MeaningGrid");
        MeaningsSection = Named(new DockPanel { IsVisible = false }, "MeaningsSection");
        MeaningsSection.Children.Add(search);
        MeaningsSection.Children.Add(new ScrollViewer { Content = MeaningGrid });

        // ----- quiz -----
        QuizCardHost = Named(new Panel { VerticalAlignment = VerticalAlignment.Top }, "QuizCardHost");
        QuizScore = Named(new TextBlock { Classes = { "label" } }, "QuizScore");
        QuizQ = Named(new TextBlock { FontSize = 20, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap }, "QuizQ");
        QuizOptions = Named(new StackPanel { Spacing = 8 }, "QuizOptions");
        QuizResult = Named(new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13 }, "QuizResult");
        QuizNext = Named(new Button { Classes = { "go" }, Content = "Next card →", IsVisible = false }, "QuizNext");
        QuizNext.Click += QuizNext_Click;
        var quiz = At(new StackPanel { Spacing = 10, MaxWidth = 620, HorizontalAlignment = HorizontalAlignment.Left }, 2);
        quiz.Children.Add(QuizScore);
        quiz.Children.Add(QuizQ);
        quiz.Children.Add(QuizOptions);
        quiz.Children.Add(QuizResult);
        quiz.Children.Add(QuizNext);
        var quizGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,30,*") };
        quizGrid.Children.Add(QuizCardHost);
        quizGrid.Children.Add(quiz);
        QuizSection = Named(new Border { Classes = { "card" }, Padding = new Thickness(24), IsVisible = false, Child = quizGrid }, "QuizSection");

        // ----- numerology -----
        NumName = Named(new TextBox { Width = 280 }, "NumName");
        NumDob = Named(new CalendarDatePicker { Width = 180 }, "NumDob");
        var nameField = new StackPanel { Margin = new Thickness(0, 0, 14, 0) };
        nameField.Children.Add(Caption("FULL BIRTH NAME"));
        nameField.Children.Add(NumName);
        var dobField = new StackPanel { Margin = new Thickness(0, 0, 14, 0) };
        dobField.Children.Add(Caption("DATE OF BIRTH"));
        dobField.Children.Add(NumDob);
        var calculate = new Button { Classes = { "go" }, Content = "Calculate", VerticalAlignment = VerticalAlignment.Bottom };
        calculate.Click += Num_Click;
        var numInputs = new WrapPanel();
        numInputs.Children.Add(nameField);
        numInputs.Children.Add(dobField);
        numInputs.Children.Add(calculate);
        NumMsg = Named(new TextBlock { Foreground = new ImmutableSolidColorBrush(0xFFF85149), FontSize = 12 }, "NumMsg");
        NumCards = Named(new WrapPanel(), "NumCards");
        var num = new StackPanel { Spacing = 10, MaxWidth = 820, HorizontalAlignment = HorizontalAlignment.Left };
        num.Children.Add(new TextBlock { Text = "🔢 Numerology", FontSize = 20, FontWeight = FontWeight.Bold });
        num.Children.Add(Note("Your Life Path number comes from your date of birth; your Expression and Soul Urge numbers from your full birth name (Pythagorean system). Master numbers 11, 22 and 33 aren't reduced.", 12));
        num.Children.Add(numInputs);
        num.Children.Add(NumMsg);
        num.Children.Add(NumCards);
        NumSection = Named(new Border { Classes = { "card" }, Padding = new Thickness(22), IsVisible = false, Child = new ScrollViewer { Content = num } }, "NumSection");

        // ----- Ask the Oracle -----
        AskName = Named(new TextBox { Watermark = "Full birth name" }, "AskName");
        AskDob = Named(new CalendarDatePicker { HorizontalAlignment = HorizontalAlignment.Stretch }, "AskDob");
        AskNumbers = Named(new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = new ImmutableSolidColorBrush(0xFFF5B83D) }, "AskNumbers");
        AskSpread = Named(new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch }, "AskSpread");
        foreach (string spread in new[]
        {
            "1 card · quick answer",
            "3 cards · situation / challenge / advice",
            "5 cards · deep dive",
            "6 cards · universal spread (Major Arcana)",
            "10 cards · Celtic Cross",
        })
            AskSpread.Items.Add(new ComboBoxItem { Content = spread });
        AskSpread.SelectedIndex = 1;
        AskPickOwn = Named(new CheckBox { Content = "Let me pick my own cards", IsChecked = true }, "AskPickOwn");
        AskNewCards = Named(new CheckBox { Content = "Draw new cards for follow-ups", IsChecked = false }, "AskNewCards");
        var newConversation = new Button
        {
            Classes = { "btn" },
            Content = "🗑 New conversation",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        newConversation.Click += AskReset_Click;

        var askSide = new StackPanel { Spacing = 8 };
        askSide.Children.Add(new TextBlock { Text = "✨ Ask the Oracle", FontSize = 18, FontWeight = FontWeight.Bold });
        askSide.Children.Add(Note("Ask anything: love, money, a decision, your week. The Oracle draws cards for your question and reads them together with your numerology. Ask follow-ups like a chat.", 12));
        askSide.Children.Add(Caption("YOUR NAME (FOR NUMEROLOGY, OPTIONAL)", 6));
        askSide.Children.Add(AskName);
        askSide.Children.Add(Caption("DATE OF BIRTH (OPTIONAL)"));
        askSide.Children.Add(AskDob);
        askSide.Children.Add(AskNumbers);
        askSide.Children.Add(Caption("CARDS PER QUESTION", 6));
        askSide.Children.Add(AskSpread);
        askSide.Children.Add(AskPickOwn);
        askSide.Children.Add(AskNewCards);
        askSide.Children.Add(newConversation);
        askSide.Children.Add(Note("For reflection and fun. The Oracle won't give medical, legal or financial instructions; for money questions see the AI Verdict in Research → Analytics.", 11));

        AskPickTitle = Named(new TextBlock
        {
            FontSize = 16,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            IsVisible = false,
        }, "AskPickTitle");
        AskCards = Named(new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center }, "AskCards");
        AskFan = Named(new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) }, "AskFan");
        var askTop = Docked(new StackPanel { Spacing = 6, Margin = new Thickness(0, 0, 0, 8) }, Dock.Top);
        askTop.Children.Add(AskPickTitle);
        askTop.Children.Add(AskCards);
        askTop.Children.Add(AskFan);

        AskBox = Named(new TextBox
        {
            Watermark = "Ask the Oracle… e.g. Should I take the new job? What does this month hold for my money?",
            AcceptsReturn = false,
        }, "AskBox");
        AskBox.KeyDown += AskBox_KeyDown;
        AskButton = Named(At(new Button { Classes = { "go" }, Content = "✨ Ask" }, 2), "AskButton");
        AskButton.Click += Ask_Click;
        var askInput = Docked(new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,Auto"), Margin = new Thickness(0, 10, 0, 0) }, Dock.Bottom);
        askInput.Children.Add(AskBox);
        askInput.Children.Add(AskButton);

        AskChat = Named(new StackPanel { Spacing = 10 }, "AskChat");
        AskScroll = Named(new ScrollViewer { Content = AskChat }, "AskScroll");

        var askDock = new DockPanel();
        askDock.Children.Add(askTop);
        askDock.Children.Add(askInput);
        askDock.Children.Add(AskScroll);

        AskSection = Named(new Grid { ColumnDefinitions = new ColumnDefinitions("300,14,*"), IsVisible = false }, "AskSection");
        AskSection.Children.Add(new Border { Classes = { "card" }, Padding = new Thickness(16), Child = new ScrollViewer { Content = askSide } });
        AskSection.Children.Add(At(new Border { Classes = { "card" }, Padding = new Thickness(16), Child = askDock }, 2));

        // ----- saved readings -----
        HistoryList = Named(new ListBox
        {
            Classes = { "rows" },
            ItemTemplate = HistoryRowTemplate,
        }, "HistoryList");
        HistorySection = Named(new Border { Classes = { "card" }, Padding = new Thickness(14), IsVisible = false, Child = HistoryList }, "HistorySection");

        var sections = new Panel();
        sections.Children.Add(ReadSection);
        sections.Children.Add(DailySection);
        sections.Children.Add(MeaningsSection);
        sections.Children.Add(QuizSection);
        sections.Children.Add(NumSection);
        sections.Children.Add(AskSection);
        sections.Children.Add(HistorySection);

        var root = new DockPanel();
        root.Children.Add(header);
        root.Children.Add(sections);
        Content = root;

        NameScope.SetNameScope(this, names);
        names.Complete();
    }
}
