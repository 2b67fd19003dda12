/*
 * Headless Avalonia tests that drive the dirty-money view through its own controls. Open builds
 * the view with an OpenSymbol callback that records each requested chart symbol, shows it in a
 * window, then awaits ActivateAsync before any test reads a list. Small helpers find named
 * controls, read a list's ItemsSource as typed rows, raise clicks and delete files in the user
 * data folder. Each test checks a tab's radio button, waits until the status text or rows show
 * that the section has loaded, then compares rows, colours and status strings, and follows clicks
 * to the URLs they launch.
 */
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace TalnoVio.Desktop.Tests;

/// <summary>The Dirty money screen, created directly as the main window does behind the PRO gate: OpenSymbol set,
/// shown, ActivateAsync. Each job runs through the view's own tabs, lists and buttons, through the web stand-in.
/// It shares the user folder's FEC key and caches with WatchdogTests, hence one collection.</summary>
[Collection(nameof(DirtyMoneyData))]
public class DirtyMoneyViewTests
{
    /// <summary>
    /// Pairs the view with the list that OpenSymbol appends to, so a test can later assert which
    /// symbols were sent to the chart.
    /// </summary>
    sealed record Opened(DirtyMoneyView View, List<string> Charts);

    /// <summary>
    /// The window is shown before ActivateAsync is awaited, so the view is already in a live visual
    /// tree when it loads its first section.
    /// </summary>
    static async Task<Opened> Open()
    {
        var charts = new List<string>();
        // OpenSymbol returns an already completed task, so any await on it inside the view
        // finishes at once.
        var view = new DirtyMoneyView { OpenSymbol = s => { charts.Add(s); return Task.CompletedTask; } };
        new Window { Width = 1500, Height = 950, Content = view }.Show();
        await view.ActivateAsync();
        return new(view, charts);
    }

    /// <summary>
    /// The null-forgiving operator only silences the compiler: a misspelled name returns null here
    /// and fails later with a NullReferenceException at the caller.
    /// </summary>
    static T Get<T>(Control view, string name) where T : Control => view.FindControl<T>(name)!;
    /// <summary>
    /// A list whose ItemsSource is null or holds another element type yields an empty list rather
    /// than null, so count checks read 0 while a section is still loading.
    /// </summary>
    static List<T> Rows<T>(Control view, string list) => (Get<ItemsControl>(view, list).ItemsSource as IEnumerable<T>)?.ToList() ?? [];
    static string Status(Control view) => Get<TextBlock>(view, "StatusText").Text ?? "";
    /// <summary>
    /// Raises the routed ClickEvent directly, which runs the handlers attached to Click without any
    /// pointer input.
    /// </summary>
    static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    static string UserFile(string name) => Path.Combine(BotHost.UserDataDir, name);
    /// <summary>
    /// Checks for the file first, so forgetting a file that was never written does nothing.
    /// </summary>
    static void Forget(string name) { if (File.Exists(UserFile(name))) File.Delete(UserFile(name)); }

    /// <summary>Checks a tab (as a click does) and waits for its section to load.</summary>
    static async Task Tab(Control view, string tab, Func<bool> loaded)
    {
        // Setting IsChecked is enough to switch sections, the same state change a click on the tab
        // makes.
        Get<RadioButton>(view, tab).IsChecked = true;
        // Waits on the caller's condition rather than a fixed delay, because each tab fills its
        // section asynchronously.
        await TestEnv.Until(loaded, seen: () => Status(view));
    }

    /// <summary>The buttons of one shown row of a list.</summary>
    static List<Button> RowButtons(Control view, string list, int index)
    {
        // Forces a layout pass so the ListBox has created a container for the row; without it
        // ContainerFromIndex can return null and the null-forgiving operator would hide that until
        // the call throws.
        view.UpdateLayout();
        // Returns every button in the row's visual tree; callers pick one by its caption, or use
        // Single when the row has one button.
        return Get<ListBox>(view, list).ContainerFromIndex(index)!.GetVisualDescendants().OfType<Button>().ToList();
    }

    [AvaloniaFact]
    public async Task SuperPacs_SpendingAndTopSpenders_ABadFecKeyRefused_AGoodOneSaved()
    {
        // Deleting both files makes the test start with no saved key and no cached spending, which
        // is why the status must read "saved just now" and the key status must name the shared
        // demo key.
        Forget("fec-key.txt");
        Forget("fec-outside-spending.json");
        try
        {
            var (view, _) = await Open();
            var pacs = Rows<PacRow>(view, "PacList");
            var moreno = pacs.First(p => p.Candidate == "MORENO, BERNIE");
            // The report line starts with today's date in "MMM d" form, so the expected text is
            // built from DateTime.Today rather than fixed.
            Assert.Equal(("SENATE LEADERSHIP FUND", "FOR", "$4.2M", $"{DateTime.Today:MMM d} · S OH · TV AD BUY"), (moreno.Spender, moreno.Action, moreno.Amount, moreno.Line));
            var against = pacs.First(p => p.Candidate == "BROWN, SHERROD" && p.Spender == "SENATE LEADERSHIP FUND");
            // AGAINST rows take the red brush, so the brush is cast to ISolidColorBrush to compare
            // its colour.
            Assert.Equal(("AGAINST", Color.Parse("#F85149")), (against.Action, ((ISolidColorBrush)against.ActionFg).Color));
            Assert.Contains(pacs, p => p.Candidate == "(issue ad)" && p.Spender == "FAIRSHAKE");
            // The top spender sums its reports: 4.2M for Moreno and 2.75M against Brown.
            Assert.Equal(new SpenderRow("SENATE LEADERSHIP FUND", "$7M"), Rows<SpenderRow>(view, "SpenderList")[0]);
            // The pattern is anchored at both ends and escapes the dollar sign and the
            // parentheses; the report count must match the rows read above.
            Assert.Matches($"^{pacs.Count} recent outside-spending reports · total \\$[0-9.]+M · source: FEC · saved just now \\(refreshes every 15 min\\)$", Status(view));
            Assert.Equal("Using the shared demo key (~30 lookups/hour)", Get<TextBlock>(view, "FecKeyStatus").Text);

            Click(Get<Button>(view, "GetFecKeyButton"));
            await TestEnv.Launched("https://api.data.gov/signup/");

            // The save button is found by its caption, since the test looks it up with no name.
            var save = view.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == "Save & test");
            Get<TextBox>(view, "FecKeyBox").Text = "WRONGkey00000000000000000000000000000000";
            Click(save);
            await TestEnv.Until(() => Get<TextBlock>(view, "FecKeyStatus").Text!.StartsWith("❌"), seen: () => Get<TextBlock>(view, "FecKeyStatus").Text!);
            Assert.Equal("❌ That key was rejected. Check you copied the whole key from the email.", Get<TextBlock>(view, "FecKeyStatus").Text);
            // A rejected key leaves no fec-key.txt behind, so only a key that passes the test is
            // saved.
            Assert.False(File.Exists(UserFile("fec-key.txt")));

            const string good = "THRONEtestKEY0000000000000000000000000001";
            Get<TextBox>(view, "FecKeyBox").Text = good;
            Click(save);
            await TestEnv.Until(() => Get<TextBlock>(view, "FecKeyStatus").Text!.StartsWith("✅"), seen: () => Get<TextBlock>(view, "FecKeyStatus").Text!);
            Assert.Equal(good, File.ReadAllText(UserFile("fec-key.txt")));
            // After a good key the box is cleared and the button that opens the signup page is
            // hidden.
            Assert.Equal(("", false), (Get<TextBox>(view, "FecKeyBox").Text, Get<Button>(view, "GetFecKeyButton").IsVisible));
            await TestEnv.Until(() => Status(view).Contains("source: FEC"), seen: () => Status(view));
            // PacRow is a record, so this compares the reloaded rows value by value against those
            // seen before the key was saved.
            Assert.Equal(pacs, Rows<PacRow>(view, "PacList"));
        }
        finally { Forget("fec-key.txt"); }
    }

    [AvaloniaFact]
    public async Task Lobbying_NewestFilings_AClickOpensTheFiling()
    {
        var (view, _) = await Open();
        // The lobbying section counts as loaded once the status names the Senate LDA source.
        await Tab(view, "LobbyTab", () => Status(view).Contains("Senate LDA"));
        var rows = Rows<LobbyRow>(view, "LobbyList");
        Assert.Equal(100, rows.Count);
        Assert.Equal(("ELI LILLY AND COMPANY", "ELI LILLY AND COMPANY", "$250K"), (rows[0].Client, rows[0].Firm, rows[0].Amount));
        Assert.EndsWith(" · Health Issues, Medicare/Medicaid, Pharmacy", rows[0].Line);
        Assert.StartsWith("100 newest lobbying reports · $", Status(view));

        // Row 1 has exactly one button; clicking it must launch that row's own filing URL.
        Click(RowButtons(view, "LobbyList", 1).Single());
        Assert.StartsWith("https://lda.senate.gov/filings/public/filing/", rows[1].Url);
        await TestEnv.Launched(rows[1].Url);
    }

    [AvaloniaFact]
    public async Task SanctionedWallets_Filtered_OneBalanceChecked_AndFollowed()
    {
        var (view, _) = await Open();
        await Tab(view, "WalletsTab", () => Status(view).Contains("OFAC"));
        Assert.Equal(5, Rows<WalletRow>(view, "WalletList").Count);
        Assert.Equal("5 sanctioned crypto addresses across 3 people/groups · source: US Treasury OFAC", Status(view));

        Get<TextBox>(view, "WalletFilter").Text = "eth";
        await TestEnv.Until(() => Rows<WalletRow>(view, "WalletList").Count == 1);
        var eth = Rows<WalletRow>(view, "WalletList")[0];
        Assert.Equal("ETH", eth.Currency);

        // The buttons are captured once and reused for both clicks on the same filtered row.
        var buttons = RowButtons(view, "WalletList", 0);
        Click(buttons.First(b => b.Content as string == "Check balance"));
        var row = (Control)Get<ListBox>(view, "WalletList").ContainerFromIndex(0)!;
        // The balance is shown as text inside the same row container, so the wait searches that
        // row's visual descendants.
        await TestEnv.Until(() => row.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "8712.0315 ETH (at last check)"));
        Click(buttons.First(b => b.Content as string == "Follow the money"));
        await TestEnv.Launched("https://eth.blockscout.com/address/" + eth.Address);
    }

    [AvaloniaFact]
    public async Task BigPharma_ReturnsAndLobbying_ToTheChart_RecallsAndNews()
    {
        // Deleting the cached lobbying totals makes the tab fetch them again, so the wait below
        // must see "lobbying updated".
        Forget(Path.Combine("cache", "pharma-lobbying.json"));   // the totals are crawled in the background
        var (view, charts) = await Open();
        // Loaded means 15 rows, none still showing "loading…", and 14 with a price line; the
        // remaining row is PhRMA, which has no ticker.
        await Tab(view, "PharmaTab", () => Status(view).Contains("lobbying updated")
            && Rows<PharmaViewRow>(view, "PharmaList") is { Count: 15 } r && r.All(x => x.Lobby != "loading…") && r.Count(x => x.Sub.Contains(" USD · ")) == 14);
        var rows = Rows<PharmaViewRow>(view, "PharmaList");
        Assert.Equal(("PhRMA (industry lobby group)", "—", "—", "$29.9M"), (rows[0].Name, rows[0].M1, rows[0].Y1, rows[0].Lobby));
        var lilly = rows.Single(r => r.Name == "Eli Lilly");
        Assert.Equal("$7.5M", lilly.Lobby);
        Assert.Matches(@"^LLY · [0-9,]+\.\d\d USD · 30 lobbying filings$", lilly.Sub);
        // The first row is skipped because PhRMA shows "—" instead of returns.
        Assert.All(rows.Skip(1), r => Assert.Matches(@"^[+-]\d+\.\d%$", r.M1));
        Assert.Equal(rows.Skip(1).Select(r => r.Y1.StartsWith('+') ? Color.Parse("#22C55E") : Color.Parse("#F85149")),
            rows.Skip(1).Select(r => ((ISolidColorBrush)r.Y1Fg).Color));
        Assert.StartsWith($"Big Pharma disclosed $", Status(view));

        // Selecting a row passes its ticker to OpenSymbol, and the charts list records it.
        Get<ListBox>(view, "PharmaList").SelectedItem = lilly;
        await TestEnv.Until(() => charts.Count > 0);
        Assert.Equal(["LLY"], charts);

        var recalls = Rows<RecallRow>(view, "RecallList");
        // The newest recall is expected three days before today, in "MMM d, yyyy" form.
        Assert.Equal(("Class II", "Pfizer Inc.", DateTime.Today.AddDays(-3).ToString("MMM d, yyyy")), (recalls[0].Class, recalls[0].Firm, recalls[0].When));
        // The first recall's firm is drawn amber and the second in the default light text colour.
        Assert.Equal([Color.Parse("#F5B83D"), Color.Parse("#E6EDF3")], recalls.Take(2).Select(r => ((ISolidColorBrush)r.FirmFg).Color));
        Assert.Equal(Color.Parse("#F85149"), ((ISolidColorBrush)recalls[1].ClassFg).Color);   // Class I
        var news = Rows<NewsItemRow>(view, "PharmaNews");
        Assert.Equal(["FDA", "Lawsuit", "Lobbying", "Prices", "Settlement"], news.Select(n => n.Tag).Distinct().Order());
    }

    [AvaloniaFact]
    public async Task DarkEconomy_NineLiveQuotesToYahoo_AndFigureCardsToTheirSource()
    {
        var (view, _) = await Open();
        await Tab(view, "EconTab", () => Status(view).StartsWith("Live prices"));
        var markets = Rows<DarkMarketRow>(view, "DarkMarketList");
        Assert.Equal(["GC=F", "BZ=F", "RUB=X", "MXN=X", "CNY=X", "XMR-USD", "USDT-USD", "BTC-USD", "SI=F"], markets.Select(m => m.Symbol));
        Assert.All(markets, m => Assert.Matches(@"^[+-]\d+\.\d\d%$", m.Change));
        Assert.All(markets, m => Assert.Equal(m.Change.StartsWith('+') ? Color.Parse("#22C55E") : Color.Parse("#F85149"), ((ISolidColorBrush)m.ChangeFg).Color));
        Assert.Equal("Gold", markets[0].Name);
        Assert.Matches(@"^\$[0-9,]+\.\d\d$", markets[0].Price);
        // Index 2 is RUB=X, a plain rate with three decimals and no dollar sign.
        Assert.Matches(@"^\d+\.\d{3}$", markets[2].Price);   // dollar in rubles
        Assert.Equal(9, Rows<DarkStatRow>(view, "DarkStatsList").Count);

        Get<ListBox>(view, "DarkMarketList").SelectedItem = markets[0];
        // Selecting a market row launches its Yahoo quote page, with the "=" of the symbol
        // URL-encoded as %3D.
        await TestEnv.Launched("https://finance.yahoo.com/quote/GC%3DF");
        var stat = Rows<DarkStatRow>(view, "DarkStatsList")[4];
        // The card at index 4 has a single button, which must launch the URL held by that card's
        // row.
        Click(RowButtons(view, "DarkStatsList", 4).Single());
        await TestEnv.Launched(stat.Url);
    }

    [AvaloniaFact]
    public async Task BustsAndSanctionsNews_FromDojOfacAndTheNews()
    {
        var (view, _) = await Open();
        // The section counts as loaded once the status starts with a story count.
        await Tab(view, "EnforceTab", () => Regex.IsMatch(Status(view), @"^\d+ stories"));
        var news = Rows<NewsItemRow>(view, "EnforceList");
        // The text before the first " · " separator must state exactly how many stories are
        // listed.
        Assert.Equal($"{news.Count} stories", Status(view)[..Status(view).IndexOf(" · ")]);
        Assert.Equal(["Founder of Crypto Mixing Service Sentenced for Money Laundering Conspiracy", "Two Executives Charged in $300 Million Ponzi Scheme",
            "Pharmaceutical Distributor Agrees to Pay $45 Million to Resolve Kickback Allegations"], news.Where(n => n.Source == "DOJ").Select(n => n.Title));
        Assert.Equal(["Dark money", "Laundering", "Prosecution", "Sanctions"], news.Select(n => n.Tag).Distinct().Order());
        Assert.Contains(news, n => n is { Source: "Treasury OFAC", Title: "Counter Narcotics Designations; Issuance of Amended Frequently Asked Questions" });
        // Publication times are shown relative to now, so the first DOJ story must read "3h ago".
        Assert.Equal("3h ago", news.First(n => n.Source == "DOJ").When);
    }
}
