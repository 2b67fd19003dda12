/*
 * Builds a screen for raising money quickly with four sections, switched by radio buttons: a
 * ranked plan, a settlements list, places to sell, and scam warnings. The constructor fills the
 * static button and card lists from FastCashData tables and an inline list, then draws the plan
 * once. The plan is recomputed from the ticked CashNeeds flags and the deadline index whenever an
 * input changes. The settlements are fetched only the first time the owed section is visible, from
 * either ActivateAsync or Section_Changed. The AI plan needs SetHost to have been called, because
 * the key and model are read from the host's config.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Xml;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace TalnoVio.Desktop;

/// <summary>⚡ Fast Cash: ranked legal ways to raise money fast, a settlement hub, a where-to-sell
/// hub, and a scam shield.</summary>
public partial class FastCashView : UserControl
{
    /// <summary>
    /// These brushes are shared by every instance and parsed once through B.
    /// </summary>
    static readonly IBrush Green = B("#22C55E"), Amber = B("#F5B83D"), Muted = B("#7D8590"), Red = B("#F85149");

    /// <summary>
    /// This is null until SetHost runs; Ai_Click then passes a null config to AiResearch.ApiKey.
    /// </summary>
    BotHost? _host;
    /// <summary>
    /// This is set only after a successful load, so a failed fetch is tried again the next time the
    /// owed section is shown.
    /// </summary>
    bool _settlementsLoaded;

    /// <summary>
    /// Receives the in-app links of plan ideas; while this is null, those buttons do nothing.
    /// </summary>
    public Action<string>? Navigate { get; set; }
    public FastCashView()
    {
        InitializeComponent();
        // The amount only changes the title text, not which ideas are listed, but the whole plan
        // is redrawn anyway.
        NeedBox.ValueChanged += (_, _) => ShowPlan();
        foreach (var (label, how, url) in FastCashData.OwedLinks)
        {
            // Each owed-money entry becomes a full-width, left-aligned button with a bold label
            // over a muted, wrapping description.
            var b = new Button
            {
                Classes = { "btn" },
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                Padding = new Thickness(12, 8)
            };
            b.Content = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = label, FontWeight = FontWeight.SemiBold },
                    new TextBlock { Text = how, FontSize = 11.5, Foreground = Muted, TextWrapping = Avalonia.Media.TextWrapping.Wrap }
                }
            };
            // The foreach deconstruction gives each iteration its own url, so each button opens
            // its own link.
            b.Click += (_, _) => Shell.Open(url);
            OwedLinks.Children.Add(b);
        }

        foreach (var (title, body) in FastCashData.Scams)
            ScamList.Children.Add(new Border
            {
                Classes = { "card" },
                Width = 360,
                Margin = new Thickness(0, 0, 12, 12),
                Padding = new Thickness(14),
                Child = new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        new TextBlock { Text = title, FontWeight = FontWeight.Bold },
                        new TextBlock { Text = body, TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 12.5 }
                    }
                }
            });

        // Unlike the other two lists, the sell-where buttons come from this fixed inline array of
        // label, description and URL tuples.
        foreach (var (label, how, url) in new[]
                 {
                     ("📱 ecoATM", "Phones: cash in minutes at a kiosk", "https://www.ecoatm.com/"),
                     ("🎮 GameStop trade-in", "Games & consoles: instant", "https://www.gamestop.com/trade/"),
                     ("🛋 Facebook Marketplace", "Furniture & everything: same day", "https://www.facebook.com/marketplace/"),
                     ("📦 Decluttr", "Phones, games, DVDs, Lego: instant quote", "https://www.decluttr.com/"),
                     ("💍 Pawn / gold buyer", "Jewelry & gold: cash today (compare offers)", "https://www.google.com/maps/search/gold+buyer"),
                     ("🎁 CardCash", "Gift cards: ~70–92% of balance", "https://www.cardcash.com/sell-gift-cards/")
                 })
        {
            var b = new Button { Classes = { "btn" }, Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(12, 7) };
            b.Content = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = label, FontWeight = FontWeight.SemiBold },
                    new TextBlock { Text = how, FontSize = 11, Foreground = Muted }
                }
            };
            b.Click += (_, _) => Shell.Open(url);
            SellWhere.Children.Add(b);
        }

        // This first render works because ShowPlan only needs IdeaList, which InitializeComponent
        // has already set.
        ShowPlan();
    }
    public void SetHost(BotHost host) => _host = host;

    /// <summary>Build the settlements list the first time the user opens the tab.</summary>
    public async Task ActivateAsync()
    {
        // Section_Changed fires only when a radio's check changes, so this covers the case where
        // the owed section is already showing when the tab opens.
        if (OwedSection.IsVisible && !_settlementsLoaded)
            await LoadSettlementsAsync();
    }

    async void Section_Changed(object? sender, RoutedEventArgs e)
    {
        // Unchecking a radio also raises this event, so only the newly checked one goes on. The
        // PlanSection check skips events raised before the named controls are available.
        if (sender is not RadioButton r || r.IsChecked != true || PlanSection is null) return;
        PlanSection.IsVisible = r == PlanTab;
        OwedSection.IsVisible = r == OwedTab;
        SellSection.IsVisible = r == SellTab;
        ScamSection.IsVisible = r == ScamTab;
        // Same lazy, one-time load as in ActivateAsync.
        if (OwedSection.IsVisible && !_settlementsLoaded) await LoadSettlementsAsync();
    }

    // ── plan ──
    CashNeeds Have() =>
        (HasLeave.IsChecked == true ? CashNeeds.LeaveHome : 0) | (HasCar.IsChecked == true ? CashNeeds.Car : 0) |
        (HasComputer.IsChecked == true ? CashNeeds.Computer : 0) | (HasStuff.IsChecked == true ? CashNeeds.StuffToSell : 0) |
        (HasSkill.IsChecked == true ? CashNeeds.Skill : 0) | (HasPets.IsChecked == true ? CashNeeds.Pets : 0) |
        (HasHealth.IsChecked == true ? CashNeeds.Healthy18 : 0) | (HasMoney.IsChecked == true ? CashNeeds.Money : 0);

    /// <summary>
    /// Shared handler for the plan's checkbox and deadline inputs.
    /// </summary>
    void Inputs_Changed(object? sender, RoutedEventArgs e) => ShowPlan();

    /// <summary>
    /// Zero is excluded because HasFlag(0) is true for any value.
    /// </summary>
    bool Has(CashNeeds f) => f != 0 && Have().HasFlag(f);

    void ShowPlan()
    {
        if (IdeaList is null) return;
        // SelectedIndex is -1 when nothing is chosen; clamping it makes that mean speed 0.
        var speed = Math.Max(0, WhenBox.SelectedIndex);
        // An empty box falls back to 300, and the cast truncates, so 299.9 becomes 299.
        var need = (int)(NeedBox.Value ?? 300);
        var list = FastCashData.Plan(Have(), speed);
        // The title drops the first two characters of the selected deadline's text, then trims and
        // lowercases the rest. For example, five ideas, a need of 300 and content whose remainder
        // is " This week" give "5 ways to get $300 this week".
        PlanTitle.Text = list.Count == 0
            ? "Tick what you have on the left"
            : $"{list.Count} ways to get ${need:N0} {(WhenBox.SelectedItem as ComboBoxItem)?.Content?.ToString()?[2..].Trim().ToLowerInvariant()}";
        PlanSub.Text = "Fastest first. Stack 2–3 of them: e.g. sell stuff this weekend + pick up shifts + search for money you're owed.";
        IdeaList.Children.Clear();
        // Ranks start at 1 in list order, and the list order sets the ranking.
        var n = 0;
        foreach (var i in list) IdeaList.Children.Add(IdeaCard(i, ++n));
    }

    Control IdeaCard(CashIdea i, int rank)
    {
        // Speed 0 is green, 1 is amber, and anything else is muted; Speed also indexes SpeedNames,
        // so it must be within that array.
        var speedColor = i.Speed == 0 ? Green : i.Speed == 1 ? Amber : Muted;
        // The three columns hold the emoji, the title and speed text, and the right-aligned
        // amount.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        grid.Children.Add(new TextBlock { Text = i.Emoji, FontSize = 26, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) });
        var middle = new StackPanel { Spacing = 2 };
        middle.Children.Add(new TextBlock { Text = $"{rank}. {i.Title}", FontSize = 15, FontWeight = FontWeight.Bold });
        middle.Children.Add(new TextBlock { Text = FastCashData.SpeedNames[i.Speed] + "  ·  " + i.Category, FontSize = 11.5, Foreground = speedColor });
        Grid.SetColumn(middle, 1); grid.Children.Add(middle);
        var money = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
        money.Children.Add(new TextBlock
        {
            Text = i.HighUsd == 0 ? "varies" : $"${i.LowUsd:N0}–${i.HighUsd:N0}",
            FontSize = 16, FontWeight = FontWeight.Bold, Foreground = Green, HorizontalAlignment = HorizontalAlignment.Right
        });
        money.Children.Add(new TextBlock { Text = i.Per, FontSize = 11, Foreground = Muted, HorizontalAlignment = HorizontalAlignment.Right });
        Grid.SetColumn(money, 2); grid.Children.Add(money);

        var card = new StackPanel { Spacing = 6 };
        card.Children.Add(grid);
        card.Children.Add(new TextBlock { Text = i.How, TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 12.5, Foreground = B("#C9D1D9") });
        // The warning line appears only when Watch has text.
        if (i.Watch.Length > 0)
            card.Children.Add(new TextBlock { Text = "⚠ " + i.Watch, TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 11.5, Foreground = Amber });
        var go = new Button
        {
            Classes = { "btn" },
            Content = i.Link.StartsWith("throne://") ? "Open in THRONE →" : "Start →",
            Padding = new Thickness(12, 4),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        go.Click += (_, _) =>
        {
            if (i.Link.StartsWith("throne://")) Navigate?.Invoke(i.Link);
            else Shell.Open(i.Link);
        };
        card.Children.Add(go);
        return new Border { Background = B("#121821"), CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 12), Child = card };
    }

    async void Ai_Click(object? sender, RoutedEventArgs e)
    {
        // Without a key, the box shows setup instructions and returns before the button is
        // disabled.
        var key = AiResearch.ApiKey(_host?.Config);
        AiBox.IsVisible = true;
        if (key is null)
        {
            AiText.Text = "Add an Anthropic API key in Settings → AI and I'll write a day-by-day plan for your exact situation. The ranked list below works without it.";
            return;
        }

        // The button stays disabled while the request runs; the finally block turns it back on
        // even if the request fails.
        AiButton.IsEnabled = false; AiText.Text = "🤖 Building your plan…";
        // Every non-zero flag the user ticked is joined by name with commas.
        var has = string.Join(", ", Enum.GetValues<CashNeeds>().Where(f => f != 0 && Has(f)));
        // The same Plan call as ShowPlan is used, and only the top ten ideas go into the prompt.
        var ideas = FastCashData.Plan(Have(), Math.Max(0, WhenBox.SelectedIndex));
        var shortlist = string.Join("\n", ideas.Take(10).Select(i => "- " + i.Title + ": " + i.How));
        try
        {
            // A non-empty configured model name is used; otherwise the fixed default is sent.
            AiText.Text = await AiResearch.GenerateAsync(key, _host?.Config.Ai.Model is { Length: > 0 } m ? m : "claude-sonnet-5-5",
                "You are a practical, honest money coach. Write a concrete day-by-day plan (plain text, short lines, no " +
                "markdown symbols) to raise the amount by the deadline using only legal, legitimate methods. Be realistic " +
                "about amounts and payout timing, stack 2-4 methods, include exact first steps for today, and flag scams or " +
                "risky options (payday loans, gambling, trading for quick cash). If the situation sounds like an emergency, " +
                "mention 211 and local assistance. Keep it under 300 words.",
                $"Need: ${NeedBox.Value:N0} by {(WhenBox.SelectedItem as ComboBoxItem)?.Content}.\nHas/can: {has}.\nNotes: {ExtraBox.Text}\n" +
                $"Candidate ideas:\n{shortlist}");
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or TaskCanceledException)
        {
            // Only these three exception types are shown as text; any other exception escapes the
            // async void handler.
            AiText.Text = ex.Message;
        }
        finally { AiButton.IsEnabled = true; }
    }

    // ── settlements hub ──
    async Task LoadSettlementsAsync()
    {
        // The status text is shown first, and on success it is replaced with the row count.
        SettleMsg.Text = "Loading new settlements…";
        try
        {
            var s = await FastCashData.SettlementsAsync();
            // An empty Amount shows as "-", a default date shows blank, and any other date shows
            // as, for example, "Mar 5".
            SettleList.ItemsSource = s.Select(x => new SettleRow(
                x.Amount.Length > 0 ? x.Amount : "-", x.Title,
                x.Published == default ? "" : x.Published.ToString("MMM d"), x.Url)).ToList();
            SettleMsg.Text = $"{s.Count} recent settlements. Click one to read who qualifies and how to file. Only claim ones that truly apply to you.";
            _settlementsLoaded = true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or XmlException)
        {
            // The list keeps its old contents and _settlementsLoaded stays false, so a later visit
            // retries.
            SettleMsg.Text = "Couldn't load the live list. Browse open settlements at classaction.org/settlements.";
        }
    }

    void Settle_Selected(object? sender, SelectionChangedEventArgs e)
    {
        // Selection works like a click: a row with a URL opens it, and clearing the selection lets
        // the same row be clicked again. The SelectionChanged raised by the clearing is ignored
        // because its item is null.
        if (SettleList.SelectedItem is SettleRow r && r.Url.Length > 0) Shell.Open(r.Url);
        SettleList.SelectedItem = null;
    }

    // ── sell ──
    string Item => Uri.EscapeDataString(ItemBox.Text?.Trim() ?? "");
    void EbaySold_Click(object? sender, RoutedEventArgs e)
    {
        // The escaped item text searches the marketplace's sold listings; blank text does nothing.
        if (Item.Length > 0) Shell.Open("https://www.ebay.com/sch/i.html?_nkw=" + Item + "&LH_Sold=1&LH_Complete=1&_sop=13");
    }
    void Fb_Click(object? sender, RoutedEventArgs e)
    {
        // Same guard as the sold search: nothing opens for a blank item.
        if (Item.Length > 0) Shell.Open("https://www.facebook.com/marketplace/search/?query=" + Item);
    }
    void Decluttr_Click(object? sender, RoutedEventArgs e) => Shell.Open("https://www.decluttr.com/");
    /// <summary>
    /// Pressing Enter in the item box runs the same search as the sold-listings button.
    /// </summary>
    void ItemBox_KeyDown(object? sender, KeyEventArgs e) { if (e.Key == Key.Enter) EbaySold_Click(sender, e); }

    /// <summary>
    /// Each call parses the hex string into a new brush; Color.Parse throws on text it cannot read.
    /// </summary>
    static IBrush B(string hex) => new SolidColorBrush(Color.Parse(hex));
}
