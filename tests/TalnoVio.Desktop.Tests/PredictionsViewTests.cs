using System.Security.Cryptography;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace TalnoVio.Desktop.Tests;

/// <summary>The Predictions screen as the main window joins it: SetHost, shown, ActivateAsync; Kalshi and
/// Polymarket through the web stand-in, a Kalshi DEMO account when the config holds a key.</summary>
[Collection(nameof(BotHost.EnsureUserConfig))]   // these write the one user appsettings.json
public class PredictionsViewTests
{
    static async Task<PredictionsView> Open(bool kalshi = false)
    {
        var host = BotHost.Create(BotEngineTests.Config(c =>
        {
            if (!kalshi) return;
            c.Kalshi.KeyId = "key-" + Guid.NewGuid().ToString("N")[..8];
            c.Kalshi.PrivateKeyPath = Path.Combine(TestEnv.Dir("kalshi"), "key.pem");
            File.WriteAllText(c.Kalshi.PrivateKeyPath, RSA.Create(2048).ExportRSAPrivateKeyPem());
        }), false, true);
        // The main window builds the Markets chart before any tab opens, so LineChart's brushes (which the
        // odds' volume labels reach off the UI thread) already stand.
        _ = new LineChart();
        var view = new PredictionsView();
        view.SetHost(host);
        new Window { Width = 1500, Height = 950, Content = view }.Show();
        await view.ActivateAsync();
        return view;
    }

    static T Get<T>(Control view, string name) where T : Control => view.FindControl<T>(name)!;
    static string Text(Control view, string name) => Get<TextBlock>(view, name).Text ?? "";
    static List<MarketCard> Cards(Control view) => Get<ListBox>(view, "Markets").Items.Cast<MarketCard>().ToList();
    static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    static Button ButtonOf(Control view, string content) => view.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == content);
    static RadioButton Radio(Control view, string tag) => view.GetVisualDescendants().OfType<RadioButton>().First(r => r.Tag as string == tag);

    /// <summary>Waits until every outcome in the bet slip has its Kalshi quote.</summary>
    static Task Quoted(Control view) => TestEnv.Until(() => Get<ListBox>(view, "OutcomeList").Items.Cast<SlipOutcome>() is var o
        && o.Any() && o.All(x => x.Quote != null), seen: () => Text(view, "SlipTitle"));

    /// <summary>Picks the card titled <paramref name="title"/> and waits for its quotes.</summary>
    static async Task Pick(Control view, string title)
    {
        Get<ListBox>(view, "Markets").SelectedItem = Cards(view).First(c => c.Title == title);
        await Quoted(view);
    }

    [AvaloniaFact]
    public async Task CardsFromBothSources_TopicChipAndSearch_OpenOnTheSite()
    {
        var view = await Open();
        Assert.Matches(@"^\d+ Kalshi \+ \d+ Polymarket markets · updated \d\d:\d\d$", Text(view, "StatusText"));
        var cards = Cards(view);
        Assert.Contains(cards, c => c.Source == "KALSHI");
        Assert.Contains(cards, c => c.Source == "POLYMARKET");
        Assert.DoesNotContain(cards, c => c.Title.Contains("Mars") || c.Title.Contains("2024"));   // no 24h volume; closed
        var bowl = cards.First(c => c.Source == "POLYMARKET" && c.Title == "Super Bowl Champion");
        Assert.Equal(["Philadelphia Eagles", "Kansas City Chiefs", "Buffalo Bills", "Detroit Lions"], bowl.Outcomes.Select(o => o.Name));
        Assert.Equal("24%", bowl.Outcomes[0].Percent);
        Assert.Matches(@"^\$[\d.]+M traded 24h · closes \w{3} \d+, \d{4}$", bowl.Footer);

        Radio(view, "Sports").IsChecked = true;
        Assert.All(Cards(view), c => Assert.Equal("SPORTS", c.Category));
        Get<TextBox>(view, "Search").Text = "philadelphia";
        await TestEnv.Until(() => Cards(view).Count == 2);
        Assert.Equal(["KALSHI", "POLYMARKET"], Cards(view).Select(c => c.Source).Order());
        Radio(view, "Polymarket").IsChecked = true;
        Assert.Equal("Super Bowl Champion", Cards(view).Single().Title);

        Get<ListBox>(view, "Markets").SelectedItem = Cards(view).Single();
        await TestEnv.Until(() => Get<Button>(view, "OpenSiteButton").Content as string == "Open on Polymarket");
        Assert.False(Get<StackPanel>(view, "BetControls").IsVisible);
        Click(Get<Button>(view, "OpenSiteButton"));
        await TestEnv.Launched("https://polymarket.com/event/super-bowl-champion");
    }

    [AvaloniaFact]
    public async Task EdgeFinder_MatchesKalshiAndPolymarketTitles_AndLoadsTheKalshiSide()
    {
        var view = await Open();
        Radio(view, "EDGE").IsChecked = true;
        var edges = Get<ListBox>(view, "EdgeList").Items.Cast<EdgeRow>().ToList();
        Assert.Equal(["US recession this year?", "GPT-6 released this year?", "Super Bowl champion?"], edges.Select(e => e.Title));
        var recession = edges[0];
        Assert.Equal(("8 pts", "Kalshi 23%  ·  Polymarket 31%", "US recession this year?"), (recession.GapText, recession.Odds, recession.PolyTitle));
        Assert.Equal(("Philadelphia", "6 pts"), (edges[2].Outcome, edges[2].GapText));
        Assert.StartsWith("3 possible edges · biggest gap 8 pts", Text(view, "StatusText"));

        Get<ListBox>(view, "EdgeList").SelectedItem = recession;
        await TestEnv.Until(() => Text(view, "BetResult").Length > 0, seen: () => Text(view, "EstimateText"));
        Assert.Equal("US recession this year?", Text(view, "SlipTitle"));
        Assert.Equal("KXRECSSNBER-26", ((SlipOutcome)Get<ListBox>(view, "OutcomeList").SelectedItem!).Ticker);
        Assert.True(Get<RadioButton>(view, "SideYes").IsChecked);
        Assert.Equal("Polymarket says 31% for this. Check its rules match: US recession this year?", Text(view, "BetResult"));
        Assert.StartsWith("41 contracts × 24¢ = $9.84", Text(view, "EstimateText"));
    }

    [AvaloniaFact]
    public async Task AccountHeader_DemoWithBalanceCapsAndPositions()
    {
        var view = await Open(kalshi: true);
        Assert.Equal("DEMO", Text(view, "KalshiModeText"));
        Assert.Equal(Palette.Green, Get<TextBlock>(view, "KalshiModeText").Foreground);
        Assert.Equal("Balance $1,000.00 · max $25/bet · auto-bets $0.00 of $100 today", Text(view, "BalanceText"));
        Assert.Equal("No open positions.", Text(view, "PositionsText"));
        Assert.Matches(@" Kalshi DEMO \+ ", Text(view, "StatusText"));   // the DEMO exchange's markets

        var free = await Open();
        Assert.Equal("NOT CONNECTED", Text(free, "KalshiModeText"));
        Assert.StartsWith("Connect your Kalshi account in Settings", Text(free, "BalanceText"));
    }

    [AvaloniaFact]
    public async Task BetConfirmFills_AndAnEmptyStakeIsRefused()
    {
        var view = await Open(kalshi: true);
        await Pick(view, "More than 1 inch of rain in NYC this month?");
        Assert.StartsWith("32 contracts × 31¢ = $9.92. Pays $32 if YES wins", Text(view, "EstimateText"));

        var stake = Get<NumericUpDown>(view, "StakeBox");
        stake.Value = null;
        Click(Get<Button>(view, "BetButton"));
        Assert.Equal("Stake is less than one contract.", Text(view, "BetResult"));
        Assert.False(Get<Border>(view, "ConfirmPanel").IsVisible);

        stake.Value = 10;
        Click(Get<Button>(view, "BetButton"));
        Assert.Equal("Buy 31 YES on \"More than 1 inch of rain in NYC this month?\" at up to 32¢ (max $9.92) on your Kalshi DEMO account (fake money)?",
            Text(view, "ConfirmText"));
        Click(Get<Button>(view, "ConfirmButton"));
        await TestEnv.Until(() => Text(view, "BetResult").StartsWith("✔"), seen: () => Text(view, "BetResult"));
        Assert.Equal("✔ Filled 31 @ 31¢", Text(view, "BetResult"));
        await TestEnv.Until(() => Text(view, "PositionsText") != "No open positions.");
        Assert.Equal("KXRAINNYC-26-T1: 31 YES · $9.61 at risk", Text(view, "PositionsText"));
        Assert.StartsWith("Balance $990.39", Text(view, "BalanceText"));
    }

    [AvaloniaFact]
    public async Task AddAndRemoveAnAutoBetRule_InAppsettings()
    {
        var view = await Open();
        view.ConfigChanged = () => { view.SetHost(BotHost.Create(BotHost.EnsureUserConfig(), false, true)); return Task.CompletedTask; };
        await Pick(view, "Super Bowl champion?");
        Get<RadioButton>(view, "SideNo").IsChecked = true;
        Get<NumericUpDown>(view, "TargetBox").Value = 70;
        Click(ButtonOf(view, "Add rule"));

        var rule = BotConfig.Load(BotHost.EnsureUserConfig()).Kalshi.Rules.Single(r => r.Ticker == "KXSB-26-KC");
        Assert.Equal(("no", 0.70m, 10m, "Kansas City", false), (rule.Side, rule.MaxPrice, rule.StakeUsd, rule.Outcome, rule.Done));
        var row = Get<ListBox>(view, "RuleList").Items.Cast<RuleRow>().Single(r => r.Rule.Id == rule.Id);
        Assert.Equal("NO ≤ 70¢ · $10 · Kansas City — Super Bowl champion?", row.Headline);
        Assert.StartsWith("Auto-bet saved. Connect Kalshi", Text(view, "BetResult"));

        Get<ListBox>(view, "RuleList").SelectedItem = row;
        Click(Get<Button>(view, "RemoveRuleButton"));
        Assert.DoesNotContain(BotConfig.Load(BotHost.EnsureUserConfig()).Kalshi.Rules, r => r.Id == rule.Id);
        Assert.DoesNotContain(Get<ListBox>(view, "RuleList").Items.Cast<RuleRow>(), r => r.Rule.Id == rule.Id);
    }
}
