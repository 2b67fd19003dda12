using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace TalnoVio.Desktop.Tests;

/// <summary>The Tarot screen as the main window joins it: SetHost, shown, ActivateAsync; each job through the
/// view's own tabs, boxes and buttons. The readings, the daily card and the quiz best live in tarot.json.</summary>
public class TarotViewTests
{
    static async Task<TarotView> Open(Action<BotConfig>? edit = null, bool fresh = true)
    {
        Directory.CreateDirectory(BotHost.UserDataDir);
        if (fresh)
            foreach (var f in new[] { "tarot.json", "oracle-profile.txt" }) File.Delete(Path.Combine(BotHost.UserDataDir, f));
        var view = new TarotView();
        view.SetHost(BotHost.Create(BotEngineTests.Config(edit ?? (_ => { })), false, true));
        new Window { Width = 1500, Height = 950, Content = view }.Show();
        await view.ActivateAsync();
        return view;
    }

    static T Get<T>(Control view, string name) where T : Control => view.FindControl<T>(name)!;
    static string Text(Control view, string name) => Get<TextBlock>(view, name).Text ?? "";
    static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    static List<string> Texts(Control c)
    {
        c.UpdateLayout();
        return c.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text ?? "").ToList();
    }

    /// <summary>Checks the spread with <paramref name="id"/>, shuffles and picks the first cards of the fan.</summary>
    static async Task ShuffleAndPick(TarotView view, string id, int cards)
    {
        Get<StackPanel>(view, "SpreadList").Children.OfType<RadioButton>().First(r => ((TarotSpread)r.Tag!).Id == id).IsChecked = true;
        Click(Get<Button>(view, "ShuffleButton"));
        await TestEnv.Until(() => Get<WrapPanel>(view, "Fan").Children.Count > 0, seen: () => Text(view, "StageTitle"));
        for (var i = 0; i < cards; i++) Click((Button)Get<WrapPanel>(view, "Fan").Children[i]);
        Assert.True(Get<Button>(view, "RevealButton").IsVisible);
    }

    [AvaloniaFact]
    public async Task YesNoSpread_ShuffledPickedRevealed_SavedWithItsAiInterpretation()
    {
        var view = await Open(c => c.Ai.AnthropicApiKey = "sk-ant-test");
        Get<TextBox>(view, "QuestionBox").Text = "Should I learn to paint?";
        await ShuffleAndPick(view, "yesno", 1);
        Click(Get<Button>(view, "RevealButton"));
        await TestEnv.Until(() => Get<Border>(view, "AnswerBox").IsVisible && Get<Button>(view, "AiButton").IsVisible);

        var reading = Assert.Single(Tarot.Load().Readings);
        var draw = Assert.Single(reading.Cards);
        var card = Tarot.Deck[draw.CardId];
        Assert.Equal(("Yes or no", "Should I learn to paint?"), (reading.Spread, reading.Question));
        Assert.Contains(Text(view, "AnswerText"), new[] { "YES", "MAYBE", "NO" });
        Assert.Equal(Tarot.YesNo(card, draw.Reversed), Text(view, "AnswerText"));
        var meanings = Texts(Get<StackPanel>(view, "Meanings"));
        Assert.Contains("THE ANSWER", meanings);
        Assert.Contains(card.Name + (draw.Reversed ? " · reversed" : ""), meanings);

        Click(Get<Button>(view, "AiButton"));
        await TestEnv.Until(() => Get<Button>(view, "AiButton").IsEnabled && Text(view, "AiText").StartsWith("From what you gave me"),
            seen: () => Text(view, "AiText"));
        Assert.Contains("Question: Should I learn to paint?", Text(view, "AiText"));
        Assert.Equal(Text(view, "AiText"), Tarot.Load().Readings.Single().Ai);
    }

    [AvaloniaFact]
    public async Task MarketSpread_NeedsATicker_ThenChecksTheRealChart()
    {
        var view = await Open();
        Get<StackPanel>(view, "SpreadList").Children.OfType<RadioButton>().First(r => ((TarotSpread)r.Tag!).Id == "market").IsChecked = true;
        Assert.True(Get<StackPanel>(view, "TickerRow").IsVisible);
        Click(Get<Button>(view, "ShuffleButton"));
        Assert.Equal("Type a stock or coin on the left first.", Text(view, "StageSub"));

        Get<TextBox>(view, "TickerBox").Text = "nvda";
        await ShuffleAndPick(view, "market", 3);
        Click(Get<Button>(view, "RevealButton"));
        await TestEnv.Until(() => Text(view, "ChartText").StartsWith("📈") && Get<StackPanel>(view, "Meanings").Children.Count == 3,
            seen: () => Text(view, "ChartText"));
        var closes = (await TalnoVio.Strategies.History.DailyAsync("NVDA", "1y")).Select(c => c.Close).ToArray();
        var sma50 = closes.TakeLast(50).Average();
        Assert.StartsWith($"📈 The real chart for NVDA: {closes[^1]:N2}, ", Text(view, "ChartText"));
        Assert.Contains($"{(closes[^1] > sma50 ? "above" : "below")} its 50-day average, RSI ", Text(view, "ChartText"));
        Assert.Contains($"The cards ({Tarot.Deck[Tarot.Load().Readings.Single().Cards[^1].CardId].Name}) lean toward", Text(view, "ChartText"));
        Assert.Equal("[NVDA]", Tarot.Load().Readings.Single().Question);
    }

    [AvaloniaFact]
    public async Task Oracle_PickedCardAnswered_WithTheNumerologyLine_AndSaved()
    {
        var view = await Open();
        Get<RadioButton>(view, "AskTab").IsChecked = true;
        Assert.StartsWith("✨ Welcome.", Texts(Get<StackPanel>(view, "AskChat")).Single());
        Get<TextBox>(view, "AskName").Text = "Anna";
        Get<CalendarDatePicker>(view, "AskDob").SelectedDate = new DateTime(1990, 12, 29);
        await TestEnv.Until(() => Text(view, "AskNumbers").Length > 0);   // the picker tells of a new date on the next dispatcher turn
        Assert.StartsWith("🔢 Life Path 6 (The Nurturer) · Personal Year ", Text(view, "AskNumbers"));
        Assert.EndsWith(" · Expression 3 (The Creator)", Text(view, "AskNumbers"));
        Assert.Equal("Anna|1990-12-29", File.ReadAllText(Path.Combine(BotHost.UserDataDir, "oracle-profile.txt")));

        Get<ComboBox>(view, "AskSpread").SelectedIndex = 0;
        Get<TextBox>(view, "AskBox").Text = "Should I take the new job?";
        Click(Get<Button>(view, "AskButton"));
        Assert.Equal("Pick 1 card - go with your gut", Text(view, "AskPickTitle"));
        var fan = Get<WrapPanel>(view, "AskFan");
        Assert.Equal(78, fan.Children.Count);
        Click((Button)fan.Children[5]);
        await TestEnv.Until(() => Tarot.Load().Readings.Count == 1);

        var reading = Tarot.Load().Readings.Single();
        var card = Tarot.Deck[reading.Cards.Single().CardId];
        var answer = Texts(Get<StackPanel>(view, "AskChat")).Last();
        Assert.StartsWith($"✨ The answer: {card.Name}", answer);
        Assert.Contains("🔢 Life Path 6 (The Nurturer)", answer);
        Assert.Contains("(Add an Anthropic API key in Settings → AI", answer);
        Assert.Equal(("Ask the Oracle", "Should I take the new job?"), (reading.Spread, reading.Question));
        Assert.Equal(answer[2..], reading.Ai);
    }

    [AvaloniaFact]
    public async Task CardOfTheDay_StaysTheSameAllDay()
    {
        var view = await Open();
        Get<RadioButton>(view, "DailyTab").IsChecked = true;
        var name = Text(view, "DailyName");
        Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), Tarot.Load().DailyDate);
        Assert.Equal("YOUR CARD FOR " + DateTime.Today.ToString("dddd, MMMM d").ToUpperInvariant(), Text(view, "DailyDate"));

        var again = await Open(fresh: false);
        Get<RadioButton>(again, "DailyTab").IsChecked = true;
        Assert.Equal(name, Text(again, "DailyName"));
        var daily = Tarot.Load().Daily!;
        var card = Tarot.Deck[daily.CardId];
        Assert.Equal(card.Name + (daily.Reversed ? " (reversed)" : ""), name);
        Assert.Equal(daily.Reversed ? card.Reversed : card.Upright, Text(again, "DailyText"));
    }

    [AvaloniaFact]
    public async Task MeaningsSearchAndSuitChips_AndAQuizAnswerSavesTheBest()
    {
        var view = await Open();
        Get<RadioButton>(view, "MeaningsTab").IsChecked = true;
        var grid = Get<WrapPanel>(view, "MeaningGrid");
        Assert.Equal(78, grid.Children.Count);
        Get<TextBox>(view, "MeaningSearch").Text = "upheaval";
        await TestEnv.Until(() => grid.Children.Count == 1);
        Assert.Contains("The Tower", Texts(grid));
        Get<TextBox>(view, "MeaningSearch").Text = "";
        await TestEnv.Until(() => grid.Children.Count == 78);
        Get<WrapPanel>(view, "SuitChips").Children.OfType<RadioButton>().First(r => r.Content as string == "Cups").IsChecked = true;
        Assert.Equal(14, grid.Children.Count);

        Get<RadioButton>(view, "QuizTab").IsChecked = true;
        var options = Get<StackPanel>(view, "QuizOptions").Children.OfType<Button>().ToList();
        Assert.Equal(4, options.Select(b => ((TarotCard)b.Tag!).Id).Distinct().Count());
        var asked = Text(view, "QuizQ")["What does ".Length..^" mean when it's upright?".Length];
        Click(options.Single(b => ((TarotCard)b.Tag!).Name == asked));
        Assert.StartsWith("✔ Correct! Keywords: ", Text(view, "QuizResult"));
        Assert.Equal(("STREAK 1 · BEST 1", 1), (Text(view, "QuizScore"), Tarot.Load().QuizBest));

        Click(Get<Button>(view, "QuizNext"));
        asked = Text(view, "QuizQ")["What does ".Length..^" mean when it's upright?".Length];
        Click(Get<StackPanel>(view, "QuizOptions").Children.OfType<Button>().First(b => ((TarotCard)b.Tag!).Name != asked));
        Assert.StartsWith($"✘ Not quite. {asked} means: ", Text(view, "QuizResult"));
        Assert.Equal(("STREAK 0 · BEST 1", 1), (Text(view, "QuizScore"), Tarot.Load().QuizBest));
    }

    [AvaloniaFact]
    public async Task Numerology_NumbersForANameAndDate_AndADateIsNeeded()
    {
        var view = await Open();
        Get<RadioButton>(view, "NumTab").IsChecked = true;
        view.UpdateLayout();
        Get<TextBox>(view, "NumName").Text = "Anna";
        var calculate = Get<Border>(view, "NumSection").GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == "Calculate");
        Click(calculate);
        Assert.Equal("Pick your date of birth.", Text(view, "NumMsg"));

        Get<CalendarDatePicker>(view, "NumDob").SelectedDate = new DateTime(1990, 12, 29);
        Click(calculate);
        var cards = Get<WrapPanel>(view, "NumCards").Children.Select(c => Texts(c)).ToList();
        // 12 → 3, 29 → 11 (a master number stays), this year's digits reduced; Anna = 1+5+5+1, vowels A+A.
        static int R(int n) { while (n > 9 && n is not (11 or 22 or 33)) n = n.ToString().Sum(ch => ch - '0'); return n; }
        var year = R(3 + 11 + R(DateTime.Today.Year.ToString().Sum(ch => ch - '0')));
        Assert.Equal(["LIFE PATH", "6", "The Nurturer"], cards[0].Take(3));
        Assert.Equal(["EXPRESSION", "3", "The Creator"], cards[1].Take(3));
        Assert.Equal(["SOUL URGE", "2", "The Peacemaker"], cards[2].Take(3));
        Assert.Equal([$"PERSONAL YEAR {DateTime.Today.Year}", year.ToString(), Tarot.YearMeaning[year]], cards[3]);
    }

    [AvaloniaFact]
    public async Task MyReadings_NewestFirst()
    {
        var view = await Open();
        Get<RadioButton>(view, "HistoryTab").IsChecked = true;
        Assert.Equal("No readings yet", Get<ListBox>(view, "HistoryList").Items.Cast<TarotHistoryRow>().Single().When);

        Tarot.Save(new TarotStore
        {
            Readings =
            [
                new() { Time = new DateTime(2026, 1, 2, 9, 5, 0), Spread = "Daily outlook", Cards = [new() { CardId = 0 }] },
                new() { Time = new DateTime(2026, 3, 4, 18, 30, 0), Spread = "Past · Present · Future", Question = "What next?",
                        Cards = [new() { CardId = 1 }, new() { CardId = 16, Reversed = true }, new() { CardId = 77 }] },
            ],
        });
        Get<RadioButton>(view, "ReadTab").IsChecked = true;
        Get<RadioButton>(view, "HistoryTab").IsChecked = true;
        var rows = Get<ListBox>(view, "HistoryList").Items.Cast<TarotHistoryRow>().ToList();
        Assert.Equal(new TarotHistoryRow("Wed Mar 4, 6:30 PM", "Past · Present · Future", "“What next?”", "The Magician · The Tower ↺ · King of Pentacles"), rows[0]);
        Assert.Equal(new TarotHistoryRow("Fri Jan 2, 9:05 AM", "Daily outlook", "(no question)", "The Fool"), rows[1]);
        Assert.Contains("“What next?”", Texts(Get<ListBox>(view, "HistoryList")));
    }
}
