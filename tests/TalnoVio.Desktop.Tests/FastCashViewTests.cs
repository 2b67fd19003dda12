using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;

namespace TalnoVio.Desktop.Tests;

/// <summary>The Fast cash screen as the main window joins it: Navigate set, SetHost(host), shown, then
/// ActivateAsync; the AI stand-in writes the plan, ClassAction.org's feed stand-in gives the settlements.</summary>
public class FastCashViewTests
{
    static async Task<(FastCashView View, List<string> Navigated)> Open()
    {
        var navigated = new List<string>();
        var view = new FastCashView { Navigate = navigated.Add };
        view.SetHost(BotHost.Create(BotEngineTests.Config(c => c.Ai.AnthropicApiKey = "sk-ant-test"), false, true));
        new Window { Width = 1500, Height = 950, Content = view }.Show();
        await view.ActivateAsync();
        return (view, navigated);
    }

    static T Get<T>(Control view, string name) where T : Control => view.FindControl<T>(name)!;
    static string Text(Control view, string name) => Get<TextBlock>(view, name).Text ?? "";
    static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    static List<string> Texts(Control c) => c.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text ?? "").ToList();
    static Button ButtonOf(Control c, string text) => c.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == text || Texts(b).FirstOrDefault() == text);
    /// <summary>The ranked titles of the idea cards ("1. …", "2. …").</summary>
    static List<string> Ideas(Control view) => Texts(Get<StackPanel>(view, "IdeaList")).Where(t => System.Text.RegularExpressions.Regex.IsMatch(t, @"^\d+\. ")).ToList();

    [AvaloniaFact]
    public async Task APlanRankedForWhatIHaveAndTheDeadline_StartOrOpenInThrone_AndAnAiPlan()
    {
        var (view, navigated) = await Open();
        // Ticked at start: leave home, a computer, stuff to sell; by this week. Cash-today ideas first, each speed by its top payout.
        Assert.Equal(["1. Sell gold or jewelry", "2. Sell things locally", "3. Sell an old phone at an ecoATM kiosk", "4. Pick up a shift on a staffing app",
            "5. Sell cards, sneakers or collectibles", "6. Sell on eBay", "7. Trade in phones, games and DVDs", "8. Sell unused gift cards",
            "9. Clean, babysit or do yard work nearby"], Ideas(view));
        Assert.Equal("9 ways to get $300 this week", Text(view, "PlanTitle"));

        Get<CheckBox>(view, "HasStuff").IsChecked = false;
        Get<CheckBox>(view, "HasCar").IsChecked = true;
        Get<ComboBox>(view, "WhenBox").SelectedIndex = 0;
        Get<NumericUpDown>(view, "NeedBox").Value = 150;
        Assert.Equal(["1. Deliver food with instant pay", "2. Pick up a shift on a staffing app"], Ideas(view));
        Assert.Equal("2 ways to get $150 today", Text(view, "PlanTitle"));
        Assert.Contains("💵 Cash today  ·  Gig", Texts(Get<StackPanel>(view, "IdeaList")));
        Click(ButtonOf(Get<StackPanel>(view, "IdeaList").Children[0], "Start →"));
        Assert.EndsWith(" https://dasher.doordash.com/", await TestEnv.Launched("dasher.doordash.com"));

        Get<ComboBox>(view, "WhenBox").SelectedIndex = 3;
        Get<CheckBox>(view, "HasLeave").IsChecked = Get<CheckBox>(view, "HasComputer").IsChecked = Get<CheckBox>(view, "HasCar").IsChecked = false;
        Assert.Equal(["1. Claim money you're already owed"], Ideas(view));
        Assert.Contains("varies", Texts(Get<StackPanel>(view, "IdeaList")));
        Get<CheckBox>(view, "HasComputer").IsChecked = true;
        var content = Get<StackPanel>(view, "IdeaList").Children[Ideas(view).FindIndex(t => t.EndsWith("Post Shorts and affiliate links"))];
        Click(ButtonOf(content, "Open in THRONE →"));
        Assert.Equal(["throne://tab/money"], navigated);

        Get<TextBox>(view, "ExtraBox").Text = "free evenings";
        Click(Get<Button>(view, "AiButton"));
        await TestEnv.Until(() => Get<Button>(view, "AiButton").IsEnabled, seen: () => Text(view, "AiText"));
        Assert.True(Get<Border>(view, "AiBox").IsVisible);
        Assert.StartsWith("From what you gave me: Need: $150 by 🐢 This month or later. Has/can: Computer. Notes: free evenings. Candidate ideas:.", Text(view, "AiText"));
        Assert.Contains(Ideas(view)[0][3..], Text(view, "AiText"));
    }

    [AvaloniaFact]
    public async Task OwedLinks_AndTheSettlementsFeed_ClickOpensTheClaimPage()
    {
        var (view, _) = await Open();
        Assert.Null(Get<ListBox>(view, "SettleList").ItemsSource);   // only loaded once its tab is open
        Get<RadioButton>(view, "OwedTab").IsChecked = true;
        Assert.True(Get<Grid>(view, "OwedSection").IsVisible && !Get<Grid>(view, "PlanSection").IsVisible);
        Click(ButtonOf(Get<StackPanel>(view, "OwedLinks"), "🏛 MissingMoney.com"));
        Assert.EndsWith(" https://www.missingmoney.com/", await TestEnv.Launched("missingmoney.com"));

        await TestEnv.Until(() => Get<ListBox>(view, "SettleList").ItemCount > 0, seen: () => Text(view, "SettleMsg"));
        var rows = Get<ListBox>(view, "SettleList").ItemsSource!.Cast<SettleRow>().ToList();
        // The feed's lawsuit and investigation news is left out; amounts come from the titles.
        Assert.Equal(["$4.5M", "$18M", "$2.25M", "$725,000", "$90", "$1.1B", "-"], rows.Select(r => r.Amount));
        Assert.Equal("Harborline Bank Overdraft Fee Settlement Pays $18M to Account Holders", rows[1].Title);
        Assert.All(rows, r => Assert.Matches(@"^[A-Z][a-z]{2} \d{1,2}$", r.When));
        Assert.StartsWith("7 recent settlements.", Text(view, "SettleMsg"));

        Get<ListBox>(view, "SettleList").SelectedItem = rows[2];
        Assert.EndsWith(" https://www.classaction.org/settlements/pinecrest-health-data-breach", await TestEnv.Launched("pinecrest-health"));
        Assert.Null(Get<ListBox>(view, "SettleList").SelectedItem);
    }

    [AvaloniaFact]
    public async Task WhatsMyStuffWorth_SoldSearch_Marketplace_AndASellWhereButton()
    {
        var (view, _) = await Open();
        Get<RadioButton>(view, "SellTab").IsChecked = true;
        var sell = Get<Border>(view, "SellSection");
        Click(ButtonOf(sell, "💲 eBay sold prices"));   // nothing typed: nothing opens
        Get<TextBox>(view, "ItemBox").Text = "PS5 disc";
        Click(ButtonOf(sell, "💲 eBay sold prices"));
        Assert.EndsWith(" https://www.ebay.com/sch/i.html?_nkw=PS5%20disc&LH_Sold=1&LH_Complete=1&_sop=13", await TestEnv.Launched("_nkw=PS5%20disc"));
        Click(ButtonOf(sell, "Facebook Marketplace"));
        Assert.EndsWith(" https://www.facebook.com/marketplace/search/?query=PS5%20disc", await TestEnv.Launched("marketplace/search"));
        Assert.Equal(6, Get<WrapPanel>(view, "SellWhere").Children.Count);
        Click(ButtonOf(Get<WrapPanel>(view, "SellWhere"), "🎁 CardCash"));
        Assert.EndsWith(" https://www.cardcash.com/sell-gift-cards/", await TestEnv.Launched("cardcash.com"));
        Assert.DoesNotContain("_nkw=&", File.ReadAllText(TestEnv.StubLog));
    }

    [AvaloniaFact]
    public async Task ScamShield_ShowsTheWarningCards()
    {
        var (view, _) = await Open();
        Get<RadioButton>(view, "ScamTab").IsChecked = true;
        Assert.True(Get<Border>(view, "ScamSection").IsVisible && !Get<Grid>(view, "PlanSection").IsVisible);
        var cards = Get<WrapPanel>(view, "ScamList").Children.Cast<Border>().Select(b => Texts(b)).ToList();
        Assert.Equal(9, cards.Count);
        Assert.Equal(["💳 Fake checks and overpayments", "A buyer or 'employer' sends a check for more than the price and asks you to send back the difference. The check bounces days later and you owe the bank."], cards[0]);
        Assert.Contains(cards, c => c[0] == "🎁 Payment in gift cards");
    }
}
