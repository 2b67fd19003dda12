using System.Globalization;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;

namespace TalnoVio.Desktop.Tests;

/// <summary>The Forex screen as the main window joins it: OpenVerdict set, shown, then ActivateAsync; quotes
/// and charts from the Yahoo stand-in, the practice account from the OANDA stand-in.</summary>
public class ForexViewTests
{
    /// <summary>The view on a fresh simulated account (<paramref name="sim"/> written first when given), shown and activated.</summary>
    static async Task<(ForexView View, List<string> Verdicts)> Open(FxSimAccount? sim = null)
    {
        Directory.CreateDirectory(BotHost.UserDataDir);
        File.Delete(Path.Combine(BotHost.UserDataDir, "fx-oanda.json"));
        File.WriteAllText(Path.Combine(BotHost.UserDataDir, "fx-sim.json"), JsonSerializer.Serialize(sim ?? new FxSimAccount()));
        var verdicts = new List<string>();
        var view = new ForexView { OpenVerdict = s => { verdicts.Add(s); return Task.CompletedTask; } };
        new Window { Width = 1500, Height = 950, Content = view }.Show();
        await view.ActivateAsync();
        return (view, verdicts);
    }

    static T Get<T>(Control view, string name) where T : Control => view.FindControl<T>(name)!;
    static List<T> Rows<T>(Control view, string list) => Get<ItemsControl>(view, list).ItemsSource!.Cast<T>().ToList();
    static string Text(Control view, string name) => Get<TextBlock>(view, name).Text ?? "";
    static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    static Button ButtonOf(Control c, string content) => c.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == content);
    static double Usd(string text) => double.Parse(text.Replace("$", "").Replace(" USD", ""), NumberStyles.Number, CultureInfo.InvariantCulture);

    [AvaloniaFact]
    public async Task SessionsBoard_AndTheMajorsWithBidAsk()
    {
        var (view, _) = await Open();
        var sessions = Rows<FxSessionRow>(view, "SessionList");
        Assert.Equal(ForexData.Sessions(DateTime.UtcNow).Select(s => (s.Name, s.Open ? "OPEN" : "CLOSED")), sessions.Select(s => (s.Name, s.State)));
        Assert.All(sessions, s => Assert.Matches(@"^\d\d:\d\d local · \d\d:00–\d\d:00$", s.Note));
        Assert.Equal(23, Rows<FxPairRow>(view, "PairList").Count);

        Get<RadioButton>(view, "GMaj").IsChecked = true;
        var majors = Rows<FxPairRow>(view, "PairList");
        Assert.Equal(ForexData.Pairs.Where(p => p.Group == "Majors").Select(p => p.Name), majors.Select(r => r.Name));
        foreach (var row in majors)
        {
            var pair = ForexData.Find(row.Name)!;
            var (bid, ask) = (double.Parse(row.BidAsk.Split(" / ")[0], CultureInfo.InvariantCulture), double.Parse(row.BidAsk.Split(" / ")[1], CultureInfo.InvariantCulture));
            Assert.Equal(pair.TypicalSpreadPips * pair.Pip, ask - bid, pair.Pip / 5);
        }
        Get<RadioButton>(view, "GMet").IsChecked = true;
        Assert.Equal(["XAU/USD"], Rows<FxPairRow>(view, "PairList").Select(r => r.Name));

        Get<ListBox>(view, "PairList").SelectedItem = Rows<FxPairRow>(view, "PairList")[0];
        Assert.Equal("XAU/USD", Text(view, "PairTitle"));
        Assert.Equal("3.5 pips", Text(view, "SpreadText"));
        Assert.Equal(Rows<FxPairRow>(view, "PairList")[0].BidAsk, Text(view, "BidText") + " / " + Text(view, "AskText"));
    }

    [AvaloniaFact]
    public async Task APairsChartFor1MAnd1Y_LineOrCandles_AndTheVerdict()
    {
        var (view, verdicts) = await Open();
        var chart = Get<LineChart>(view, "Chart");
        await TestEnv.Until(() => chart.Points?.Count >= 2, seen: () => chart.Message);
        Assert.True(chart.Intraday);
        RadioButton Range(string tag) => view.GetLogicalDescendants().OfType<RadioButton>().First(r => r.Tag as string == tag);

        Range("1M").IsChecked = true;
        await TestEnv.Until(() => !chart.Intraday, seen: () => chart.Message);
        var month = chart.Points!;
        Range("1Y").IsChecked = true;
        await TestEnv.Until(() => chart.Points != month, seen: () => chart.Message);
        Assert.InRange(chart.Points!.Count, 240, 262);   // a year of weekday closes; the month has hourly bars
        Assert.True(month.Count > 300);
        Assert.True(chart.Points[^1].Time > chart.Points[0].Time.AddDays(360));

        Assert.True(chart.Candles);
        Get<RadioButton>(view, "FxLine").IsChecked = true;
        Assert.Equal((false, "line"), (chart.Candles, chart.ChartStyle));
        Click(ButtonOf(view, "🧠 Verdict"));
        Assert.Equal(["EURUSD=X"], verdicts);
    }

    [AvaloniaFact]
    public async Task SimulatedMode_ThenOandaPracticeConnected_AndLiveWithoutProRefused()
    {
        var (view, _) = await Open();
        Assert.Equal("SIMULATED", Text(view, "ModeText"));
        Assert.True(Get<Button>(view, "ResetSim").IsVisible && !Get<StackPanel>(view, "OandaPanel").IsVisible);

        Get<ComboBox>(view, "ModeBox").SelectedIndex = 1;
        Assert.True(Get<StackPanel>(view, "OandaPanel").IsVisible && !Get<StackPanel>(view, "LivePhrasePanel").IsVisible);
        Click(ButtonOf(view, "Open OANDA sign-up"));
        Assert.EndsWith("https://www.oanda.com/us-en/trading/", await TestEnv.Launched("oanda.com"));
        Get<TextBox>(view, "OandaToken").Text = "too-short";
        Click(ButtonOf(view, "Connect"));
        Assert.Equal("Paste your OANDA API token first.", Text(view, "TicketMsg"));

        Get<TextBox>(view, "OandaToken").Text = "practice-token-0123456789abcdef";
        Click(ButtonOf(view, "Connect"));
        await TestEnv.Until(() => Text(view, "TicketMsg").StartsWith("Connected"), seen: () => Text(view, "TicketMsg"));
        Assert.Matches(@"^Connected to OANDA practice account 101-001-\d{7}-001\.$", Text(view, "TicketMsg"));
        await TestEnv.Until(() => Text(view, "PosSummary") == "0 open · OANDA practice", seen: () => Text(view, "PosSummary"));
        Assert.Equal(("100,000.00 USD", "100,000.00 USD", "0.00"), (Text(view, "BalText"), Text(view, "EqText"), Text(view, "MarginText")));
        Assert.Equal("PRACTICE · OANDA", Text(view, "ModeText"));
        Assert.False(Get<StackPanel>(view, "OandaPanel").IsVisible || Get<Button>(view, "ResetSim").IsVisible);
        var saved = ForexData.LoadOanda();
        Assert.Equal(("oanda", false, "practice-token-0123456789abcdef"), (saved.Mode, saved.Live, saved.Token));

        Get<ComboBox>(view, "ModeBox").SelectedIndex = 2;
        Assert.True(Get<StackPanel>(view, "LivePhrasePanel").IsVisible);
        Get<TextBox>(view, "OandaToken").Text = "live-token-0123456789abcdef";
        Get<TextBox>(view, "LivePhrase").Text = "I accept that I can lose real money";
        Click(ButtonOf(view, "Connect"));
        Assert.Equal("Live forex trading needs a PRO license.", Text(view, "TicketMsg"));
        Assert.Equal("PRACTICE · OANDA", Text(view, "ModeText"));
        Assert.False(ForexData.LoadOanda().Live);
    }

    [AvaloniaFact]
    public async Task AccountFigures_StopsSweptOnRefresh_APositionClosed_AndResetTo10K()
    {
        var (view, _) = await Open(new FxSimAccount
        {
            Positions =
            {
                new FxPosition { Id = "keep0001", Pair = "EUR/USD", Long = true, Units = 10_000, Entry = 1.0 },
                // A target far below the price: the first refresh takes the profit.
                new FxPosition { Id = "target01", Pair = "USD/JPY", Long = true, Units = 1_000, Entry = 100, TakeProfit = 101 },
            },
        });
        var open = Rows<FxPosRow>(view, "PosList");
        Assert.Equal("keep0001", Assert.Single(open).Id);
        Assert.StartsWith("0.10 lots @ 1.00000 · ", open[0].Line);
        double pnl = Usd(open[0].Pnl.Replace("+", ""));
        double bal = Usd(Text(view, "BalText")), eq = Usd(Text(view, "EqText")), margin = Usd(Text(view, "MarginText"));
        Assert.True(bal > 10_000);   // the swept take-profit was booked
        Assert.Equal(bal + pnl, eq, 0.011);
        Assert.Equal(eq - margin, Usd(Text(view, "FreeText")), 0.011);

        view.UpdateLayout();
        Click(Get<ListBox>(view, "PosList").GetVisualDescendants().OfType<Button>().First(b => b.Content as string == "Close"));
        await TestEnv.Until(() => Rows<FxPosRow>(view, "PosList").Count == 0, seen: () => Text(view, "PosSummary"));
        Get<RadioButton>(view, "HistTab").IsChecked = true;   // shown at once, not at the next refresh
        var history = Rows<FxPosRow>(view, "PosList");
        Assert.Equal(2, history.Count);
        Assert.Contains("· closed by you ·", history[0].Line);
        Assert.Contains("· take-profit ·", history[1].Line);
        Assert.StartsWith("2 closed · 2 wins", Text(view, "PosSummary"));

        Click(Get<Button>(view, "ResetSim"));
        await TestEnv.Until(() => Text(view, "BalText") == "$10,000.00", seen: () => Text(view, "BalText"));
        await TestEnv.Until(() => Rows<FxPosRow>(view, "PosList").Count == 0, seen: () => Text(view, "PosSummary"));
        Assert.Equal(("$10,000.00", "$0.00"), (Text(view, "EqText"), Text(view, "MarginText")));
        Assert.Empty(ForexData.LoadSim().History);
    }

    [AvaloniaFact]
    public async Task ATicketSizedReviewedAndConfirmed_OpensAPosition()
    {
        var (view, _) = await Open();
        Assert.StartsWith("10,000 units · 1 pip = $1.00 · margin $", Text(view, "TicketMath"));
        Assert.Contains("→ risk ≈ $20.00", Text(view, "TicketMath"));
        Assert.Contains("(2.0:1 reward/risk)", Text(view, "TicketMath"));

        Get<NumericUpDown>(view, "SlBox").Value = 0;
        Click(ButtonOf(view, "Size it"));
        Assert.StartsWith("Set a stop-loss in pips first", Text(view, "TicketMsg"));
        Assert.Contains("⚠ No stop-loss", Text(view, "TicketMath"));
        Get<NumericUpDown>(view, "SlBox").Value = 20;
        Click(ButtonOf(view, "Size it"));
        Assert.Equal(0.25m, Get<NumericUpDown>(view, "LotsBox").Value);   // $50 at risk over 20 pips of $0.0001 each
        Assert.Equal("Sized to 0.25 lots: hitting a 20-pip stop loses about $50.", Text(view, "TicketMsg"));

        Click(Get<Button>(view, "PlaceButton"));
        Assert.True(Get<Border>(view, "ConfirmBox").IsVisible);
        Assert.Matches(@"^BUY 0\.25 lots EUR/USD at about \d\.\d{5}, stop \d\.\d{5}, target \d\.\d{5} in the SIMULATED practice account\?$", Text(view, "ConfirmText"));
        Click(ButtonOf(view, "Confirm"));
        Assert.False(Get<Border>(view, "ConfirmBox").IsVisible);
        if (ForexData.WeekOpen(DateTime.UtcNow))
        {
            await TestEnv.Until(() => Rows<FxPosRow>(view, "PosList").Count == 1, seen: () => Text(view, "TicketMsg"));
            Assert.Equal("✅ Bought 0.25 lots EUR/USD.", Text(view, "TicketMsg"));
            var row = Rows<FxPosRow>(view, "PosList")[0];
            Assert.Equal(("EUR/USD", "LONG"), (row.Pair, row.Side));
            Assert.Matches(@"^0\.25 lots @ \d\.\d{5} · SL \d\.\d{5} · TP \d\.\d{5} · ", row.Line);
        }
        else
        {
            // The simulator takes no orders over the weekend close.
            Assert.StartsWith("The forex market is closed for the weekend", Text(view, "TicketMsg"));
            Assert.Empty(Rows<FxPosRow>(view, "PosList"));
        }
    }
}
