using System.Globalization;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace TalnoVio.Desktop.Tests;

/// <summary>The Pro tools screen, a PRO screen created directly as the main window creates it behind the
/// licence gate: SetHost, shown, ActivateAsync (the AI verdict for NVDA), Navigate for throne:// links.</summary>
public class ProToolsViewTests
{
    sealed record Opened(ProToolsView View, List<string> Links);

    static async Task<Opened> Open(Action<BotConfig>? edit = null)
    {
        var host = BotHost.Create(BotEngineTests.Config(edit ?? (_ => { })), false, true);
        var links = new List<string>();
        var view = new ProToolsView { Navigate = links.Add };
        view.SetHost(host);
        new Window { Width = 1500, Height = 950, Content = view }.Show();
        await view.ActivateAsync();
        return new(view, links);
    }

    static T Get<T>(Control view, string name) where T : Control => view.FindControl<T>(name)!;
    static string Txt(Control view, string name) => Get<TextBlock>(view, name).Text ?? "";
    static string Status(Control view) => Txt(view, "StatusText");
    static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    static Button ButtonOf(Control c, string content) { c.UpdateLayout(); return c.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == content); }
    static double Num(string s) => double.Parse(s.TrimStart('$').TrimEnd('%').Replace(",", ""), NumberStyles.Float, CultureInfo.InvariantCulture);

    /// <summary>A table built by the view (header row first), as the texts of its cells row by row.</summary>
    static List<List<string>> Cells(Control view, string grid) => Get<Grid>(view, grid).Children.OfType<Border>()
        .GroupBy(Grid.GetRow).OrderBy(r => r.Key)
        .Select(r => r.OrderBy(Grid.GetColumn).Select(b => ((TextBlock)b.Child!).Text ?? "").ToList()).ToList();

    /// <summary>Checks a tab (as a click does) and waits until <paramref name="loaded"/>.</summary>
    static async Task Tab(Control view, string tab, Func<bool> loaded)
    {
        Get<RadioButton>(view, tab).IsChecked = true;
        await TestEnv.Until(loaded, seen: () => Status(view));
    }

    [AvaloniaFact]
    public async Task AiVerdict_ClaudesCallCasesLevelsFactorsHeadlinesSources()
    {
        var (view, links) = await Open(c => c.Ai.AnthropicApiKey = "sk-ant-test");
        Assert.Equal("Not financial advice · always use a stop", Status(view));
        Assert.Equal("🧠 NVDA · NVIDIA Corporation", Txt(view, "AiTitle"));
        Assert.StartsWith("$130.00 · engine: Claude · ", Txt(view, "AiSub"));
        Assert.Contains(Txt(view, "AiCall"), new[] { "STRONG BUY", "BUY", "HOLD", "SELL", "STRONG SELL" });
        Assert.StartsWith("Stance: ", Txt(view, "AiStance"));
        Assert.Matches(@"^\d+%$", Txt(view, "AiConf"));
        Assert.Matches(@"^Horizon: Swing \(2–8 weeks\) · rules score [+-]\d+\.\d", Txt(view, "AiMeta"));
        var factors = Get<ItemsControl>(view, "AiFactors").ItemsSource!.Cast<ProToolsView.FactorRow>().ToList();
        Assert.Equal(["Trend", "Momentum", "RSI", "MACD", "News", "Smart money"], factors.Select(f => f.Name));
        var bull = string.Join("; ", factors.Where(f => f.Score.StartsWith('+') && f.Score != "+0.0").Select(f => f.Why));
        Assert.Equal(bull.Length > 0 ? bull : "Nothing strongly bullish right now.", Txt(view, "AiBull"));
        Assert.Equal(3, Get<WrapPanel>(view, "AiLevels").Children.Count);
        Assert.Equal(3, Get<ItemsControl>(view, "AiNews").ItemCount);
        Assert.True(Get<TextBlock>(view, "AiNewsLabel").IsVisible);
        Assert.Contains("finance.yahoo.com", Get<WrapPanel>(view, "AiSources").Children.OfType<Button>().Select(b => b.Content as string));

        var headlines = Get<ListBox>(view, "AiHeadlines");
        var first = headlines.ItemsSource!.Cast<ProToolsView.HeadlineRow>().First();
        headlines.SelectedItem = first;
        Assert.Contains(first.Url, await TestEnv.Launched(first.Url));
        Click(Get<Button>(view, "AiChartButton"));
        Assert.Equal(["throne://symbol/NVDA"], links);
    }

    [AvaloniaFact]
    public async Task Signals_TwoTickersScoredBadOneDropped_RowOpensItsVerdict()
    {
        var (view, _) = await Open();
        Assert.Contains("engine: Rules", Txt(view, "AiSub"));               // no Anthropic key: the rules engine
        Get<TextBox>(view, "SigBox").Text = "spy, ZZZZ; SPY btc/usd";
        await Tab(view, "SigTab", () => Status(view).StartsWith("2 scored"));
        var rows = Cells(view, "SigGrid");
        Assert.Equal(["Ticker", "Price", "Signal", "Stance", "Score", "Confidence", "Biggest reason"], rows[0]);
        Assert.Equal(["BTC/USD", "SPY"], rows.Skip(1).Select(r => r[0]).Order());
        var scores = rows.Skip(1).Select(r => Num(r[4])).ToList();
        Assert.Equal(scores.OrderDescending(), scores);
        foreach (var r in rows.Skip(1))
            Assert.Equal(Num(r[4]) >= 2 ? "BUY" : Num(r[4]) <= -2 ? "SELL" : "HOLD", r[2].Replace("STRONG ", ""));
        int buys = scores.Count(s => s >= 2), sells = scores.Count(s => s <= -2);
        Assert.StartsWith($"2 scored · {buys} buy, {2 - buys - sells} hold, {sells} sell", Status(view));

        var cell = Get<Grid>(view, "SigGrid").Children.OfType<Border>().First(b => Grid.GetRow(b) == 1 && Grid.GetColumn(b) == 0);
        var pick = ((TextBlock)cell.Child!).Text!;
        cell.RaiseEvent(new PointerPressedEventArgs(cell, new Pointer(0, PointerType.Mouse, true), cell, default, 0,
            new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed), KeyModifiers.None));
        Assert.True(Get<RadioButton>(view, "AiTab").IsChecked);
        await TestEnv.Until(() => Txt(view, "AiTitle").StartsWith($"🧠 {pick} · "), seen: () => Status(view));
    }

    [AvaloniaFact]
    public async Task RelativeValue_SeventeenMetricsAgainstThePeerMedian()
    {
        var (view, _) = await Open();
        await Tab(view, "RvTab", () => Status(view).Contains("peers"));
        var rows = Cells(view, "RvGrid");
        Assert.Equal(18, rows[0].Count);
        Assert.Equal(["Ticker", "Price", "Mkt cap", "P/E"], rows[0].Take(4));
        Assert.Equal("NVDA", rows[1][0]);
        Assert.Equal("Peer median", rows[^1][0]);
        Assert.Equal($"NVIDIA Corporation · {rows.Count - 3} peers · click a row to chart it · source: Yahoo Finance", Status(view));
        // The median row's P/E is the median of the companies' P/E.
        var pe = rows.Skip(1).SkipLast(1).Where(r => r[3] != "—").Select(r => Num(r[3])).Order().ToList();
        double median = pe.Count % 2 == 1 ? pe[pe.Count / 2] : (pe[pe.Count / 2 - 1] + pe[pe.Count / 2]) / 2;
        Assert.InRange(Num(rows[^1][3]) - median, -0.11, 0.11);

        var peers = Get<TextBox>(view, "PeersBox");
        peers.Text = "aapl, MSFT";
        peers.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        await TestEnv.Until(() => Cells(view, "RvGrid").Count == 5, seen: () => Status(view));
        Assert.Equal(["NVDA", "AAPL", "MSFT", "Peer median"], Cells(view, "RvGrid").Skip(1).Select(r => r[0]));
    }

    [AvaloniaFact]
    public async Task Dcf_SeededFromTheCompany_SliderChangesTheFairValue()
    {
        var (view, _) = await Open();
        await Tab(view, "DcfTab", () => Status(view).StartsWith("DCF"));
        Assert.Equal("NVDA · NVIDIA Corporation", Txt(view, "DcfTitle"));
        Assert.Equal(56m, Get<NumericUpDown>(view, "FcfBox").Value);          // $56B free cash flow, in billions
        Assert.Equal(40, Get<Slider>(view, "GrowthSlider").Value);            // 80% of 94% revenue growth, capped at 40
        Assert.Equal("DISCOUNT RATE: 10.6%", Txt(view, "DiscountLabel"));     // 8% + 1.5 × beta 1.7
        var before = Num(Txt(view, "DcfValue"));
        Assert.Equal(10, Cells(view, "DcfYears").Count - 1);
        Assert.Equal(["Disc. \\ growth", "30%", "35%", "40%", "45%", "50%"], Cells(view, "DcfGrid")[0]);
        Assert.Matches(@"you'd need about -?\d+% growth a year for 5 years\.$", Txt(view, "DcfDetail"));

        Get<Slider>(view, "GrowthSlider").Value = 20;
        Assert.Equal("GROWTH, YEARS 1–5: 20% A YEAR", Txt(view, "GrowthLabel"));
        var after = Num(Txt(view, "DcfValue"));
        Assert.True(after < before, $"{after} < {before}");
        Assert.Equal(after > 130 ? "▲" : "▼", Txt(view, "DcfVerdict")[..1]);
        Assert.Equal(["Disc. \\ growth", "10%", "15%", "20%", "25%", "30%"], Cells(view, "DcfGrid")[0]);
    }

    [AvaloniaFact]
    public async Task Correlation_HeatMatrix_MostAlikeAndBestDiversifier()
    {
        var (view, _) = await Open();
        Get<TextBox>(view, "CorrBox").Text = "SPY, qqq, TLT, spy";
        await Tab(view, "CorrTab", () => Status(view).Contains("shared trading days"));
        var m = Cells(view, "CorrGrid");
        Assert.Equal(["", "SPY", "QQQ", "TLT"], m[0]);
        for (int i = 1; i <= 3; i++)
        {
            Assert.Equal("1.00", m[i][i]);
            for (int j = 1; j <= 3; j++) Assert.Equal(m[i][j], m[j][i]);
        }
        var pairs = new Dictionary<string, double> { ["SPY–QQQ"] = Num(m[1][2]), ["SPY–TLT"] = Num(m[1][3]), ["QQQ–TLT"] = Num(m[2][3]) };
        var said = System.Text.RegularExpressions.Regex.Match(Status(view), @"^\d+ shared trading days · most alike: (\S+) \((\S+)\) · best diversifier: (\S+) \((\S+)\)$");
        Assert.True(said.Success, Status(view));
        Assert.Equal((pairs.Values.Max(), pairs.Values.Min()), (Num(said.Groups[2].Value), Num(said.Groups[4].Value)));
        Assert.Equal((pairs[said.Groups[1].Value], pairs[said.Groups[3].Value]), (pairs.Values.Max(), pairs.Values.Min()));
    }

    [AvaloniaFact]
    public async Task PortfolioRisk_NoBotPositionsThenTypedHoldings()
    {
        var (view, _) = await Open();
        await Tab(view, "PortTab", () => Status(view).StartsWith("No open positions yet"));
        Assert.Equal(1, Get<ComboBox>(view, "PortSource").SelectedIndex);
        Get<TextBox>(view, "PortBox").Text = "nvda 5000; SPY $10,000, junk";
        Click(ButtonOf(view, "Analyze"));
        await TestEnv.Until(() => Status(view).StartsWith("Based on"), 60, () => Status(view));
        var cards = Get<WrapPanel>(view, "PortCards").Children.OfType<Border>().Select(b => ((StackPanel)b.Child!).Children.OfType<TextBlock>().Select(t => t.Text).ToList()).ToList();
        Assert.Equal(["PORTFOLIO", "$15,000", "2 holdings"], cards[0]);
        Assert.Equal(["VALUE AT RISK (95%)", "EXPECTED SHORTFALL", "VOLATILITY", "BETA VS S&P 500", "WORST DROP (2Y)", "RETURN / RISK"], cards.Skip(1).Select(c => c[0]));
        Assert.True(Num(cards[2][1].TrimStart('-')) >= Num(cards[1][1].TrimStart('-')));   // the shortfall is past the VaR
        Assert.NotEmpty(Get<StackPanel>(view, "StressList").Children);
        var contrib = Cells(view, "ContribGrid");
        Assert.Equal(["Holding", "Weight", "Volatility", "Beta", "Share of risk"], contrib[0]);
        Assert.Equal(["NVDA", "SPY"], contrib.Skip(1).Select(r => r[0]).Order());
        Assert.InRange(contrib.Skip(1).Sum(r => Num(r[4].Replace(" ", ""))), 98, 102);
    }

    [AvaloniaFact]
    public async Task Economy_BlsAndMarketCards_WithSparklines()
    {
        var (view, _) = await Open();
        await Tab(view, "EcstTab", () => Status(view).Contains("indicators"));
        var panel = Get<StackPanel>(view, "EcstPanel");
        var texts = panel.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains("Economy dashboard", texts);
        foreach (var name in new[] { "CPI inflation (yearly)", "Unemployment rate", "Jobs added (payrolls)", "10-year Treasury", "Yield curve (10y − 3m)", "VIX fear index" })
            Assert.Contains(name, texts);
        Assert.Contains("RECESSION WATCH", texts);
        int cards = panel.GetVisualDescendants().OfType<Border>().Count(b => b.Classes.Contains("card"));
        Assert.Equal(cards, panel.GetVisualDescendants().OfType<LineChart>().Count(c => c.Points is { Count: > 1 }));
        Assert.StartsWith($"{cards} indicators · BLS", Status(view));
    }

    [AvaloniaFact]
    public async Task EventStudy_TenEventsAgainstTheBaseline()
    {
        var (view, _) = await Open();
        await Tab(view, "EvtsTab", () => Status(view).StartsWith("Green = better"));
        Assert.Equal("What happens next? NVDA · last 10 years", Txt(view, "EvtsTitle"));
        var rows = Cells(view, "EvtsGrid");
        Assert.Equal(["When this happened…", "Times", "Next day", "Next week", "Next month", "Next 3 months", "Up after 1 mo", "Last time"], rows[0]);
        Assert.Equal(12, rows.Count);
        Assert.Equal("Any day (baseline)", rows[^1][0]);
        Assert.Equal("", rows[^1][7]);
        Assert.All(rows.Skip(1), r => Assert.True(int.Parse(r[1]) >= 0 && r[2].EndsWith('%') || r[2] == "—", string.Join(" | ", r)));
        Assert.True(int.Parse(rows[^1][1]) > 2000);                            // every day of ten years
    }

    [AvaloniaFact]
    public async Task UnknownTicker_SaysSo()
    {
        var (view, _) = await Open();
        var box = Get<TextBox>(view, "TickerBox");
        box.Text = "zzzz";
        box.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        await TestEnv.Until(() => Status(view).StartsWith("Couldn't"), seen: () => Status(view));
        Assert.Equal("Couldn't load: No price history for ZZZZ.", Status(view));
    }
}
