/*
 * Tests the hacks-and-leaks view in a headless Avalonia window. Open builds a host from an
 * unedited test config and wires OpenSymbol to record each symbol the view asks to chart. It then
 * shows the view and awaits ActivateAsync, so every list is filled before any assertion runs. Each
 * test reads a list through Rows, presses row or chip buttons with Click, and checks the recorded
 * symbols or the launched address. The last test reaches the private timer and alert check by
 * reflection and runs the check twice from an empty seen-file, which shows that each alert is
 * logged once.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace TalnoVio.Desktop.Tests;

/// <summary>The Hacks & leaks screen, created directly as the main window does behind the PRO gate: OpenSymbol and
/// SetHost (its SEC User-Agent), shown, ActivateAsync. The panels fill through the web stand-in.</summary>
public class HacksViewTests
{
    /// <summary>
    /// Pairs the view with the list that OpenSymbol appends to, so a test can assert which tickers
    /// a click sent to the chart and in what order.
    /// </summary>
    sealed record Opened(HacksView View, List<string> Charts);

    static async Task<Opened> Open()
    {
        var host = BotHost.Create(BotEngineTests.Config(_ => { }), false, true);
        var charts = new List<string>();
        var view = new HacksView { OpenSymbol = s => { charts.Add(s); return Task.CompletedTask; } };
        view.SetHost(host);
        // Showing the window at a fixed desktop size makes layout run, so list rows get containers
        // that RowButtons can read.
        new Window { Width = 1500, Height = 950, Content = view }.Show();
        await view.ActivateAsync();
        return new(view, charts);
    }

    static T Get<T>(Control view, string name) where T : Control => view.FindControl<T>(name)!;
    /// <summary>
    /// A null or non-matching ItemsSource gives an empty list instead of throwing, so a count
    /// assertion fails with a readable value.
    /// </summary>
    static List<T> Rows<T>(Control view, string list) => (Get<ItemsControl>(view, list).ItemsSource as IEnumerable<T>)?.ToList() ?? [];
    /// <summary>
    /// Raises the routed Click event directly instead of simulating pointer input, so it fires
    /// whether or not the button is visible; visibility is asserted on its own where it matters.
    /// </summary>
    static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    /// <summary>
    /// The cast throws for any brush that is not a solid colour, which makes the colour checks fail
    /// loudly.
    /// </summary>
    static Color Fg(IBrush b) => ((ISolidColorBrush)b).Color;

    /// <summary>The buttons of one shown row of a list.</summary>
    static List<Button> RowButtons(Control view, string list, int index)
    {
        // Forces a layout pass first so the ListBox has realised the container at that index;
        // ContainerFromIndex returns null for rows not yet realised.
        view.UpdateLayout();
        return Get<ListBox>(view, list).ContainerFromIndex(index)!.GetVisualDescendants().OfType<Button>().ToList();
    }

    [AvaloniaFact]
    public async Task SecCyber8Ks_WithTheMoveSinceFiling_TickerToChart()
    {
        var (view, charts) = await Open();
        var rows = Rows<SecHackRow>(view, "SecList");
        Assert.Equal(["UNITEDHEALTH GROUP INC", "HALCYON LOGISTICS HOLDINGS LLC", "BRIGHTLINE MEDIA CORP", "HALLIBURTON CO"], rows.Select(r => r.Company));
        // The first row has a ticker, and its When text is "filed" followed by the date ten days
        // before today in MMM d, yyyy form.
        Assert.Equal(("UNH", true, $"filed {DateTime.Today.AddDays(-10):MMM d, yyyy}"), (rows[0].Ticker, rows[0].HasTicker, rows[0].When));
        foreach (var r in new[] { rows[0], rows[3] })
        {
            // Rows with a ticker and a price history carry a signed whole percent, and the sign
            // picks the colour: a leading + is green, anything else red.
            Assert.Matches(@"^[+-]\d+%$", r.Move);
            Assert.Equal(r.Move.StartsWith('+') ? Color.Parse("#22C55E") : Color.Parse("#F85149"), Fg(r.MoveFg));
        }
        // A row without a ticker has an empty ticker, no move and the grey brush.
        Assert.Equal(("", false, "", Color.Parse("#7D8590")), (rows[1].Ticker, rows[1].HasTicker, rows[1].Move, Fg(rows[1].MoveFg)));
        Assert.Equal(("BLMA", true, ""), (rows[2].Ticker, rows[2].HasTicker, rows[2].Move));   // no price history: no move
        Assert.False(RowButtons(view, "SecList", 1)[1].IsVisible);   // no ticker, no chart button
        // The status line repeats the counts of the lists: four SEC filers and six exploited
        // vulnerabilities within the 60-day window.
        Assert.Contains(" · 4 companies reported cyber incidents in the last year · 6 newly exploited holes (60 days) · ", Get<TextBlock>(view, "StatusText").Text);

        // In a SEC row, button 0 opens the filing and button 1 charts the ticker; the indexes
        // below rely on that order.
        var unh = RowButtons(view, "SecList", 0);
        Click(unh[1]);
        Assert.Equal(["UNH"], charts);
        Click(unh[0]);
        await TestEnv.Launched("https://www.sec.gov/Archives/edgar/data/731766/000073176626000041/unh-20260110.htm");
    }

    [AvaloniaFact]
    public async Task CryptoHacks_WithTheTwelveMonthTotal()
    {
        var (view, _) = await Open();
        // Radiant Vault (400 days ago) is listed but not counted.
        Assert.Equal("🪙 CRYPTO EXPLOITS · $1.52B STOLEN IN 12 MONTHS (DEFILLAMA)", Get<TextBlock>(view, "CryptoTitle").Text);
        var rows = Rows<CryptoHackRow>(view, "CryptoList");
        Assert.Equal(["Cetra Bridge", "Lendix Finance", "Byvault Exchange", "Orbix DEX", "Radiant Vault"], rows.Select(r => r.Name));
        Assert.Equal(("$48M", "$11.5M"), (rows[0].Amount, rows[1].Amount));
        // Line joins the date, the attack type, the chain and any returned amount with " · "; the
        // expected date is DateTime.Now minus 33 days.
        Assert.Equal($"{DateTime.Now.AddDays(-33):MMM d, yyyy} · Protocol Logic · Base · $4M returned", rows[1].Line);
        Assert.EndsWith(" · Multisig UI Spoofing · Ethereum", rows[2].Line);   // nothing returned, nothing said
    }

    [AvaloniaFact]
    public async Task ExploitedVulnerabilities_LastSixtyDays_WithVendorChips()
    {
        var (view, charts) = await Open();
        var rows = Rows<VulnRow>(view, "VulnList");
        Assert.Equal(["CVE-2026-21333", "CVE-2026-0012", "CVE-2026-1120", "CVE-2026-20352", "CVE-2025-55180", "CVE-2025-53770"], rows.Select(r => r.Cve));
        // A vendor with a ticker shows it with a $ prefix, and a ransomware flag adds a suffix;
        // the fifth row has neither, so both strings are empty.
        Assert.Equal(("Fortinet", "$FTNT", " · used by ransomware"), (rows[1].Vendor, rows[1].Ticker, rows[1].Ransom));
        Assert.Equal(("", ""), (rows[4].Ticker, rows[4].Ransom));
        var chips = Get<WrapPanel>(view, "VendorChips").Children.OfType<Button>().ToList();
        // The chips count holes per vendor, three for the first and one each for the rest; a
        // vendor without a ticker shows no $ part.
        Assert.Equal(["Microsoft ×3 $MSFT", "Fortinet ×1 $FTNT", "Cisco ×1 $CSCO", "Acme Router Works ×1"], chips.Select(c => c.Content as string));
        Click(chips[0]);
        // The chip with no ticker must not call OpenSymbol, so only the first chip's ticker
        // reaches charts.
        Click(chips[3]);   // no ticker: nothing to chart
        Assert.Equal(["MSFT"], charts);

        Click(RowButtons(view, "VulnList", 0).Single());
        await TestEnv.Launched("https://nvd.nist.gov/vuln/detail/CVE-2026-21333");
    }

    [AvaloniaFact]
    public async Task BreachNews_FilteredByText()
    {
        var (view, _) = await Open();
        Assert.Equal(8, Rows<NewsItemRow>(view, "NewsList").Count);
        Get<TextBox>(view, "NewsFilter").Text = "exploit";
        // The filter is applied asynchronously, so the test polls until the list shrinks instead
        // of reading it at once.
        await TestEnv.Until(() => Rows<NewsItemRow>(view, "NewsList").Count < 8);
        // The title or the tag matches.
        Assert.Equal(["Hackers exploit zero-day in popular VPN appliances", "Patch Tuesday: Microsoft fixes 60 vulnerabilities"],
            Rows<NewsItemRow>(view, "NewsList").Select(n => n.Title));
        var patch = Rows<NewsItemRow>(view, "NewsList")[1];
        Assert.Equal(("Exploit", "SecurityWeek", "12h ago"), (patch.Tag, patch.Source, patch.When));

        Click(RowButtons(view, "NewsList", 1).Single());
        await TestEnv.Launched(patch.Url);
        // Clearing the filter text must bring back all eight rows.
        Get<TextBox>(view, "NewsFilter").Text = "";
        await TestEnv.Until(() => Rows<NewsItemRow>(view, "NewsList").Count == 8);
    }

    [AvaloniaFact]
    public async Task BackgroundCheck_EveryThirtyMinutes_LogsANewIncidentOnce()
    {
        var seen = Path.Combine(BotHost.UserDataDir, "hacks-seen.json");
        // With no seen-file, both qualifying incidents count as new on the first check.
        if (File.Exists(seen)) File.Delete(seen);   // nothing seen yet
        var (view, _) = await Open();
        // Reads the private field by reflection, so renaming _timer or CheckForAlertsAsync breaks
        // these lookups at run time rather than at compile time.
        var timer = (DispatcherTimer)typeof(HacksView).GetField("_timer", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(view)!;
        Assert.Equal((TimeSpan.FromMinutes(30), true), (timer.Interval, timer.IsEnabled));

        // What each tick runs, twice: the second pass finds nothing new.
        var check = typeof(HacksView).GetMethod("CheckForAlertsAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var lines = new List<string>();
        // Keeps only hack alerts, so other log lines written during the checks do not disturb the
        // comparison.
        void Seen(string level, DateTime t, string msg) { if (msg.StartsWith("🛡 HACK: ")) lines.Add(msg); }
        Log.Written += Seen;
        try
        {
            // The two awaited calls run one after the other; the second must log nothing because
            // the first stored both incidents as seen.
            await (Task)check.Invoke(view, null)!;
            await (Task)check.Invoke(view, null)!;
        }
        finally { Log.Written -= Seen; }
        // A hack of $5M+ in the last week and a hole exploited in a listed vendor's software in the last three days.
        Assert.Equal(["🛡 HACK: Cetra Bridge exploited for $48M (Private Key Compromised)",
            "🛡 HACK: Attackers are exploiting Microsoft Windows ($MSFT) - CVE-2026-21333"], lines);
        // The seen-file holds one entry for each alert logged.
        Assert.Equal(2, Watchdog.LoadSeen("hacks-seen.json").Count);
    }
}
