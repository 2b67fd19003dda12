using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace TalnoVio.Desktop.Tests;

/// <summary>The Research screen, a PRO screen created directly as the main window creates it behind the
/// licence gate: SetHost, shown, ActivateAsync (which loads NVDA), OpenSymbol to the chart. Data through the stand-in.</summary>
public class ResearchViewTests
{
    sealed record Opened(ResearchView View, List<string> Charts);

    static async Task<Opened> Open(Action<BotConfig>? edit = null)
    {
        var host = BotHost.Create(BotEngineTests.Config(edit ?? (_ => { })), false, true);
        var charts = new List<string>();
        var view = new ResearchView { OpenSymbol = s => { charts.Add(s); return Task.CompletedTask; } };
        view.SetHost(host);
        new Window { Width = 1500, Height = 950, Content = view }.Show();
        await view.ActivateAsync();
        return new(view, charts);
    }

    static T Get<T>(Control view, string name) where T : Control => view.FindControl<T>(name)!;
    static string Txt(Control view, string name) => Get<TextBlock>(view, name).Text ?? "";
    static List<T> Rows<T>(Control view, string list) => Get<ItemsControl>(view, list).ItemsSource?.Cast<T>().ToList() ?? [];
    static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    static Button ButtonOf(Control c, string content) => c.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == content);

    /// <summary>The text of every TextBlock shown under <paramref name="c"/> (after a layout pass).</summary>
    static List<string> Texts(Control c)
    {
        c.UpdateLayout();
        return c.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text ?? "").ToList();
    }

    static async Task LookUp(Control view, string ticker)
    {
        var box = Get<TextBox>(view, "TickerBox");
        box.Text = ticker;
        box.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        await TestEnv.Until(() => Txt(view, "StatusText").StartsWith("Updated") || Txt(view, "StatusText").StartsWith("Couldn"), seen: () => Txt(view, "StatusText"));
    }

    [AvaloniaFact]
    public async Task LookUp_HeaderGradeAndOverview_OpenChart()
    {
        var (view, charts) = await Open();
        Assert.Equal("NVDA", Txt(view, "SymText"));
        await LookUp(view, "aapl");
        Assert.Equal(("AAPL", "Apple Inc.", "Technology · Consumer Electronics"), (Txt(view, "SymText"), Txt(view, "NameText"), Txt(view, "SectorText")));
        Assert.Equal("$230.00", Txt(view, "PriceText"));
        Assert.Equal("$248.40 (+8.0%)", Txt(view, "TargetText"));
        Assert.Equal("Buy", Txt(view, "VerdictText"));
        await TestEnv.Until(() => Get<Border>(view, "GradeBadge").IsVisible);
        Assert.Matches("^[A-F]$", Txt(view, "GradeText"));
        Assert.StartsWith($"OUR RATING: {Txt(view, "GradeText")} (", Txt(view, "GradeTitle"));
        var factors = Rows<ResearchView.FactorRow>(view, "GradeFactors");
        Assert.Contains(factors, f => f.Name == "Growth" && f.Why.Contains("beat 4/4 quarters"));
        Assert.Contains("Growth", Texts(Get<Control>(view, "GradeFactors")));
        Assert.Contains("Market cap: $3.45T", Rows<string>(view, "StatsList"));
        Assert.StartsWith("Apple Inc. designs", Txt(view, "SummaryText"));
        Assert.Contains("Mr. Timothy D. Cook · CEO & Director · $16.5M", Rows<string>(view, "OfficersList"));
        Assert.Equal("Cupertino, United States · 164,000 employees · https://www.apple.com", Txt(view, "CompanyFacts"));
        Click(ButtonOf(view, "Open chart"));
        Assert.Equal(["AAPL"], charts);
    }

    [AvaloniaFact]
    public async Task Analysts_RatingBars_TargetBand_UpgradesAndDowngrades()
    {
        var (view, _) = await Open();
        await LookUp(view, "AAPL");
        Get<RadioButton>(view, "AnalystTab").IsChecked = true;
        var bars = Rows<RatingBar>(view, "RatingBars");
        Assert.Equal([8, 21, 13, 1, 2], bars.Select(b => b.Count));
        Assert.Equal(240, bars[1].Width);                          // the largest count fills the bar
        Assert.Equal(240.0 * 13 / 21, bars[2].Width, 6);
        Assert.Contains("Strong sell", Texts(Get<Control>(view, "RatingBars")));
        var changes = Rows<RatingRow>(view, "RatingsList");
        Assert.Equal(("Morgan Stanley", "Maintains", "Overweight"), (changes[0].Firm, changes[0].Action, changes[0].Grade));
        Assert.Equal(("Loop Capital", "Downgrade", "Buy → Hold"), (changes[1].Firm, changes[1].Action, changes[1].Grade));
        Assert.Equal("38 analysts · low 184 · average 248.4 · high 299 · now 230", Txt(view, "TargetNote"));
        var band = Get<Canvas>(view, "TargetCanvas");
        await TestEnv.Until(() => band.Children.Count > 0);
        Assert.Equal(["Low 184", "High 299", "Avg 248.4", "Now 230"], band.Children.OfType<TextBlock>().Select(t => t.Text));
    }

    [AvaloniaFact]
    public async Task Earnings_NextDate_BeatMissTable_FinancialBars()
    {
        var (view, _) = await Open();
        await LookUp(view, "AAPL");
        Get<RadioButton>(view, "EarnTab").IsChecked = true;
        Assert.Matches($@"^Next earnings: {DateTime.UtcNow.Date.AddDays(27):ddd, MMM d, yyyy} \(in 2[678] days\)$", Txt(view, "NextEarnText"));
        var rows = Rows<EarnRow>(view, "EarnList");
        Assert.Equal(4, rows.Count);
        Assert.Equal(("2.35", "2.40", "+2.1%"), (rows[0].Est, rows[0].Act, rows[0].Surprise));   // newest first
        Assert.Contains("+2.1%", Texts(Get<Control>(view, "EarnList")));
        var fin = Get<Canvas>(view, "FinCanvas");
        await TestEnv.Until(() => fin.Children.Count > 0);
        var labels = fin.Children.OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Equal(Enumerable.Range(DateTime.UtcNow.Year - 4, 4).Select(y => y.ToString()), labels.Where(l => l!.Length == 4));
        Assert.Equal(["$365.8B", "$94.7B"], labels.Take(2));                   // oldest year first: revenue, then net income
        Assert.Equal(8, fin.Children.OfType<Rectangle>().Count());
    }

    [AvaloniaFact]
    public async Task Options_ExpiryChainMaxPain_AndAStrategysPayoff()
    {
        var (view, _) = await Open();
        Get<RadioButton>(view, "OptionsTab").IsChecked = true;
        await TestEnv.Until(() => Rows<OptRow>(view, "CallsList").Count > 0, seen: () => Txt(view, "PcText"));
        var expiry = Get<ComboBox>(view, "ExpiryBox");
        Assert.Equal(0, expiry.SelectedIndex);
        var first = Txt(view, "MaxPainText");
        expiry.SelectedIndex = 2;
        await TestEnv.Until(() => Get<ComboBox>(view, "ExpiryBox").SelectedIndex == 2 && Txt(view, "PcText").StartsWith("Put/call OI "), seen: () => Txt(view, "PcText"));
        var calls = Rows<OptRow>(view, "CallsList");
        var puts = Rows<OptRow>(view, "PutsList");
        Assert.Equal(calls.Select(c => c.Strike), puts.Select(p => p.Strike));
        Assert.Matches(@"^Max pain \d+(\.\d+)?$", Txt(view, "MaxPainText"));
        Assert.Contains(Txt(view, "MaxPainText")[9..], calls.Select(c => c.Strike));
        Assert.Matches(@"^Expected move ±\d+\.\d\d \(±\d+\.\d ?%\)$", Txt(view, "MoveText"));
        Assert.Contains(calls, c => c.BidAsk.Contains(" / "));
        Assert.Contains("BID/ASK", Texts(Get<Control>(view, "ChainPanel")));

        Get<RadioButton>(view, "AnalyzeMode").IsChecked = true;
        Get<ComboBox>(view, "StratBox").SelectedItem = "Bull call spread";
        var legs = Rows<OptionLeg>(view, "LegList");
        Assert.Equal(2, legs.Count);
        Assert.True(legs[0].Long && !legs[1].Long && legs[1].Strike > legs[0].Strike);
        double cost = (legs[0].Premium - legs[1].Premium) * 100;
        var stats = Texts(Get<Control>(view, "StratStats"));
        // Dollars shown under each label (mid prices can end in half a cent, so within a dollar).
        double Shown(string label, string pattern) => double.Parse(System.Text.RegularExpressions.Regex.Match(stats[stats.IndexOf(label) + 1], pattern).Groups[1].Value.Replace(",", ""));
        Assert.InRange(Shown("NET COST", @"^\$([\d,]+) debit$") - cost, -1, 1);
        Assert.InRange(Shown("MAX PROFIT", @"^\+\$([\d,]+)$") - ((legs[1].Strike - legs[0].Strike) * 100 - cost), -1, 1);
        Assert.InRange(Shown("MAX LOSS", @"^-\$([\d,]+)$") - cost, -1, 1);
        var payoff = Get<Canvas>(view, "PayoffCanvas");
        await TestEnv.Until(() => payoff.Children.OfType<Line>().Count() > 10);
        Assert.Contains(payoff.Children.OfType<TextBlock>(), t => t.Text!.StartsWith("breakeven "));
    }

    [AvaloniaFact]
    public async Task Performance_AgainstSpy_RangeThreeYears_AndSeasonality()
    {
        var (view, _) = await Open();
        Get<RadioButton>(view, "PerfTab").IsChecked = true;
        await TestEnv.Until(() => Txt(view, "PerfMsg") == "NVDA vs SPY · each rebased to 0% over the range", seen: () => Txt(view, "PerfMsg"));
        var legend = Texts(Get<Control>(view, "PerfLegend"));
        Assert.Contains(legend, t => t.StartsWith("━ SPY "));
        Assert.Contains(legend, t => t.StartsWith("━ NVDA "));
        Assert.Contains(legend, t => t.StartsWith("Beat the S&P 500 by") || t.StartsWith("Lagged the S&P 500 by"));

        view.GetVisualDescendants().OfType<RadioButton>().First(r => r.Tag as string == "3y").IsChecked = true;
        // Over 400 days the axis shows months with years; its first label is three years back.
        var canvas = Get<Canvas>(view, "PerfCanvas");
        DateTime? Start() => canvas.Children.OfType<TextBlock>().Select(t => DateTime.TryParseExact(t.Text, "MMM yyyy", null, System.Globalization.DateTimeStyles.None, out var d) ? d : (DateTime?)null).Min();
        await TestEnv.Until(() => Start() != null, seen: () => Txt(view, "PerfMsg"));
        Assert.InRange((Start()!.Value - DateTime.Today.AddYears(-3)).TotalDays, -40, 10);

        var month = new DateTime(2000, DateTime.Today.Month, 1).ToString("MMMM");
        Assert.Matches($@"^Best month: \w+ \([+-]\d+\.\d%\)\. Worst: \w+ \([+-]\d+\.\d%\)\.\nThis month \({month}\) has risen \d+ of \d+ years", Txt(view, "SeasonNote"));
        Assert.Equal(12, Get<Canvas>(view, "SeasonCanvas").Children.OfType<Rectangle>().Count());
    }

    [AvaloniaFact]
    public async Task Holders_InstitutionsFundsInsiders_AndCompanyNewsOpens()
    {
        var (view, _) = await Open();
        Get<RadioButton>(view, "HoldersTab").IsChecked = true;
        await TestEnv.Until(() => Rows<ResearchView.Row>(view, "InstList").Count > 0 && Get<ListBox>(view, "CoNewsList").ItemsSource != null);
        var inst = Rows<ResearchView.Row>(view, "InstList");
        Assert.Equal(10, inst.Count);
        Assert.Contains(inst, r => r.Name == "Vanguard Group Inc" && r.PctHeld.EndsWith('%') && r.Value.StartsWith('$'));
        var held = inst.Select(r => double.Parse(r.PctHeld.TrimEnd('%'), System.Globalization.CultureInfo.InvariantCulture)).ToList();
        Assert.Equal(held.OrderDescending(), held);
        Assert.Contains("Vanguard Group Inc", Texts(Get<Control>(view, "InstList")));
        Assert.Contains(Rows<ResearchView.Row>(view, "FundList"), r => r.Name == "Vanguard 500 Index Fund");
        var insiders = Rows<ResearchView.Row>(view, "InsiderTxList");
        Assert.Equal(4, insiders.Count);
        Assert.Contains(insiders, r => r.Name == "HUANG JEN-HSUN · Co-Founder, CEO, President & Director");
        Assert.All(insiders.Where(r => r.PctHeld == "Sale"), r => Assert.StartsWith("-", r.Change));

        var news = Get<ListBox>(view, "CoNewsList");
        var rows = news.ItemsSource!.Cast<NewsRow>().ToList();
        Assert.NotEmpty(rows);
        Assert.Equal(rows.OrderByDescending(r => r.Time), rows);
        news.SelectedItem = rows[0];
        Assert.Contains(rows[0].Url, await TestEnv.Launched(rows[0].Url));
        Assert.Null(news.SelectedItem);
    }

    [AvaloniaFact]
    public async Task AskAi_StreamedAnswerWithAppData_NewChat_AndNoKeyHint()
    {
        var (plain, _) = await Open();
        Get<RadioButton>(plain, "AiTab").IsChecked = true;
        Assert.StartsWith("Add your Anthropic API key", Txt(plain, "AiHint"));

        var (view, _) = await Open(c => c.Ai.AnthropicApiKey = "sk-ant-test");
        Get<RadioButton>(view, "AiTab").IsChecked = true;
        Assert.StartsWith("Answers come from live web search", Txt(view, "AiHint"));
        Click(ButtonOf(view, "Why is NVDA moving today?"));
        var thread = Get<ItemsControl>(view, "AiThread");
        await TestEnv.Until(() => thread.Items.Count == 2 && ((ChatMessage)thread.Items[1]!).Text.Contains("Sources:"));
        var answer = ((ChatMessage)thread.Items[1]!).Text;
        Assert.Equal("Why is NVDA moving today?", ((ChatMessage)thread.Items[0]!).Text);
        Assert.StartsWith("On \"Why is NVDA moving today?\": NVDA (NVIDIA Corporation) · Technology / Semiconductors.", answer);
        Assert.Contains("[1] https://finance.yahoo.com/quote/NVDA/news", answer);
        Assert.Contains(answer, Texts(thread));
        Click(ButtonOf(view, "New chat"));
        Assert.Empty(thread.Items);
    }

    [AvaloniaFact]
    public async Task UnknownTicker_SaysSo_AndBlanksThePage()
    {
        var (view, _) = await Open();
        await LookUp(view, "zzzz");
        Assert.Equal("Couldn't find ZZZZ on Yahoo Finance.", Txt(view, "StatusText"));
        Assert.Equal(("ZZZZ", "", ""), (Txt(view, "SymText"), Txt(view, "NameText"), Txt(view, "PriceText")));
        Assert.Null(Get<ItemsControl>(view, "StatsList").ItemsSource);
        Assert.False(Get<Border>(view, "GradeBadge").IsVisible);
    }
}
