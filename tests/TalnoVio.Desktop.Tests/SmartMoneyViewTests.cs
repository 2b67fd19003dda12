/*
 * Headless Avalonia tests that drive SmartMoneyView the way the main window does: set a host, show
 * the view, activate it, then switch sections with their tab radios. Open builds a host from a
 * test config and copies that config over the user's appsettings.json. It records every symbol the
 * view asks to chart and rebuilds the host from the user config whenever the view reports a config
 * change. The tests pick rows by setting SelectedItem and wait on texts with TestEnv.Until. They
 * compare the bound row objects or the visible TextBlocks, and read the user config back to check
 * what the copy and wallet buttons saved.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace TalnoVio.Desktop.Tests;

/// <summary>The Smart money hub, a PRO screen created directly behind the gate as the main window joins it:
/// SetHost, shown, ActivateAsync; OpenSymbol to the Markets chart; ConfigChanged reloads the host from the saved config.</summary>
[Collection(nameof(BotHost.EnsureUserConfig))]   // these write the one user appsettings.json
public class SmartMoneyViewTests
{
    /// <summary>
    /// Bundles the view, the symbols it asked to chart, in order, and the host's cache directory,
    /// so tests can check for files written there.
    /// </summary>
    sealed record Opened(SmartMoneyView View, List<string> Charts, string CacheDir);

    static async Task<Opened> Open(Action<BotConfig>? edit = null)
    {
        // The optional edit changes the test config before it is written.
        var path = BotEngineTests.Config(edit ?? (_ => { }));
        // The copy and wallet buttons save to the user config, and Saved reads that same file
        // back, so it has to start out matching the test config.
        File.Copy(path, BotHost.EnsureUserConfig(), true);   // the copy buttons edit the user's own config
        var charts = new List<string>();
        // Charting requests are recorded instead of opening the Markets chart.
        var view = new SmartMoneyView { OpenSymbol = s => { charts.Add(s); return Task.CompletedTask; } };
        // After a save, the view runs against a host rebuilt from the user config, as it does in
        // the app.
        view.ConfigChanged = () => { view.SetHost(BotHost.Create(BotHost.EnsureUserConfig(), false, true)); return Task.CompletedTask; };
        var host = BotHost.Create(path, false, true);
        view.SetHost(host);
        // Shown, ButtonOf and Radio walk the visual tree, which exists only once the view is in a
        // shown window.
        new Window { Width = 1500, Height = 950, Content = view }.Show();
        // Congress data is ready once this returns; the first test reads its rows without waiting.
        await view.ActivateAsync();
        return new(view, charts, host.CacheDir);
    }

    static T Get<T>(Control view, string name) where T : Control => view.FindControl<T>(name)!;
    /// <summary>
    /// Reads the bound row objects rather than the rendered text, and gives an empty list when no
    /// ItemsSource is set.
    /// </summary>
    static List<T> Rows<T>(Control view, string list) => Get<ItemsControl>(view, list).ItemsSource?.Cast<T>().ToList() ?? [];
    static string Text(Control view, string name) => Get<TextBlock>(view, name).Text ?? "";
    static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    /// <summary>
    /// Matches only buttons whose Content is that exact string and takes the first; tests pass a
    /// panel to reach the right one when a label repeats.
    /// </summary>
    static Button ButtonOf(Control c, string content) => c.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == content);
    static RadioButton Radio(Control view, string tag) => view.GetVisualDescendants().OfType<RadioButton>().First(r => r.Tag as string == tag);
    /// <summary>
    /// Setting SelectedItem runs the view's selection handling, as a user's click would.
    /// </summary>
    static void Pick(Control view, string list, object? row) => Get<ListBox>(view, list).SelectedItem = row;
    static BotConfig Saved() => BotConfig.Load(BotHost.EnsureUserConfig());

    /// <summary>The texts a list's rows show.</summary>
    static List<string> Shown(Control view, string list)
    {
        var c = Get<Control>(view, list);
        // Laying out first means newly bound rows have their TextBlocks; hidden texts are filtered
        // out.
        c.UpdateLayout();
        return c.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text ?? "").ToList();
    }

    /// <summary>Checks a section's tab (as a click does) and waits for its load.</summary>
    static async Task Tab(Control view, string tab, Func<bool> loaded)
    {
        Get<RadioButton>(view, tab).IsChecked = true;
        // The visible texts are handed to TestEnv.Until as the seen callback.
        await TestEnv.Until(loaded, seen: () => string.Join(" | ", view.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text)));
    }

    static string[] Names(Control view) => Rows<PoliticianRow>(view, "PolList").Select(p => p.Name).ToArray();

    [AvaloniaFact]
    public async Task Congress_FilersOfBothChambers_Filters_AMembersTrades_AndTheirFiling()
    {
        var (view, charts, _) = await Open();
        // Most trades read first; Crane's paper filing has no trades.
        Assert.Equal(["Marisol Vega", "James Holloway", "Thomas Reed", "Peggy Holloway", "Carla Benton", "Bob Ainsley", "Luis Ortega", "Walter Crane"], Names(view));
        Assert.StartsWith("4 House + 4 Senate members · 25 trades in the last 90 days · 2 scanned paper filings", Text(view, "StatusText"));
        // A row with a filing still being read shows "reading…".
        Assert.True(new[] { "Peggy Holloway", "Democrat · ME · Senate", "3 trades", "2 buys · 1 sells", "1 filing", "reading…" }.All(Shown(view, "PolList").Contains));

        // The party, chamber and all-members filters are radios told apart by their Tag: "R", "S"
        // and "".
        Radio(view, "R").IsChecked = true;
        Assert.Equal(["Thomas Reed", "Bob Ainsley", "Walter Crane"], Names(view));
        Radio(view, "S").IsChecked = true;
        Assert.Equal(["James Holloway", "Peggy Holloway", "Bob Ainsley", "Walter Crane"], Names(view));
        Radio(view, "").IsChecked = true;
        // The search also matches the state code; its result is applied later, so the test waits
        // for the list to change.
        Get<TextBox>(view, "PolSearch").Text = "tx";
        await TestEnv.Until(() => Names(view).Length == 1);
        Assert.Equal("Thomas Reed", Names(view)[0]);
        Get<TextBox>(view, "PolSearch").Text = "";
        await TestEnv.Until(() => Names(view).Length == 8);

        Pick(view, "PolList", Rows<PoliticianRow>(view, "PolList")[0]);
        Assert.True(Get<DockPanel>(view, "PolDetail").IsVisible);
        // Picking a member fills the detail panel: 5 trades, of which 4 are buys and 1 is a sell.
        Assert.Equal(("Marisol Vega", "Democrat", "5", "4", "1"),
            (Text(view, "PolName"), Text(view, "PolParty"), Text(view, "PolStatTrades"), Text(view, "PolStatBuys"), Text(view, "PolStatSells")));
        Assert.StartsWith("CA-12 · U.S. House · last filed ", Text(view, "PolSub"));
        var trades = Rows<TradeRow>(view, "PolTrades");
        // A trade without a ticker is shown with "—".
        Assert.Equal(["GOOGL", "AAPL", "MSFT", "—", "NVDA"], trades.Select(t => t.Ticker));
        Assert.True(new[] { "Mar 10, 2025", "BUY", "$1,000,001 - $5,000,000", "Spouse", "NVIDIA Corporation (NVDA) [ST]" }.All(Shown(view, "PolTrades").Contains));
        // Only stock trades open a chart: not Apple's options.
        Pick(view, "PolTrades", trades[1]);
        Pick(view, "PolTrades", trades[0]);
        Assert.Equal(["GOOGL"], charts);
        Click(ButtonOf(view, "Open latest filing"));
        // TestEnv.Launched waits for a URL ending as given to be launched and returns it.
        Assert.Contains("https://disclosures-clerk.house.gov/public_disc/ptr-pdfs/", await TestEnv.Launched("/20026101.pdf"));
    }

    [AvaloniaFact]
    public async Task Leaderboard_RanksMembersByTheirBuysAfterFilingAgainstSpy()
    {
        var (view, charts, _) = await Open();
        var members = Rows<PoliticianRow>(view, "PolList");
        // The leaderboard is scored when its tab is opened.
        await Tab(view, "BoardTab", () => Text(view, "BoardStatus").Contains(" scored"));

        // Each stock buy against SPY: from the trade date (their return) and from the day after filing (copied).
        var spy = (await PriceHistory.GetAsync("SPY"))!;
        // Gives a ticker's excess return over SPY from the first close on or after from until the
        // latest close. For example, a stock going 100→110 (1.10) while SPY goes 400→420 (1.05)
        // gives 0.05. It is null when either price series has no close that late.
        async Task<double?> Excess(string ticker, DateTime from)
        {
            var px = (await PriceHistory.GetAsync(ticker))!;
            return PriceHistory.CloseOnOrAfter(px, from) is { } a && PriceHistory.CloseOnOrAfter(spy, from) is { } s
                ? PriceHistory.Latest(px) / a - PriceHistory.Latest(spy) / s : null;
        }
        // One decimal place with a sign: +5.0% and -2.3%, but zero prints as 0.0% with no sign.
        static string Pct(double v) => $"{v * 100:+0.0;-0.0;0.0}%";
        var scored = new List<(string Member, string Ticker, string Their, double Copy)>();
        // Only stock buys that have both returns are scored: from the trade date (theirs) and from
        // the day after filing (a copier's).
        foreach (var p in members)
            foreach (var t in p.Trades.Where(t => t.IsStock && t.TxType == "Buy"))
                if (await Excess(t.Ticker, t.TradeDate) is { } their && await Excess(t.Ticker, t.Filed.AddDays(1)) is { } copy)
                    scored.Add((p.Name, t.Ticker, Pct(their), copy));
        Assert.Contains(scored, s => s.Member == "Thomas Reed");   // filed 40 days ago, so always scored
        // Top picks are every scored buy, sorted by copied return, highest first.
        Assert.Equal(scored.OrderByDescending(s => s.Copy).Select(s => (s.Member, s.Ticker, s.Their, Pct(s.Copy))),
            Rows<TopPickRow>(view, "TopPicks").Select(r => (r.Member, r.Ticker, r.Their, r.Copy)));

        // Ranked: members with two scored buys or more, by their average copied return (Vega's two count
        // once the market has opened after the day after her filing).
        var board = scored.GroupBy(s => s.Member).Where(g => g.Count() >= 2)
            .Select(g => (Name: g.Key, Avg: g.Average(s => s.Copy))).OrderByDescending(b => b.Avg).ToList();
        Assert.Equal(board.Select((b, i) => (i + 1, b.Name, Pct(b.Avg))), Rows<LeaderboardRow>(view, "BoardList").Select(r => (r.Rank, r.P.Name, r.Copy)));
        Assert.StartsWith($"{scored.Count} stock buys scored · {board.Count} members ranked", Text(view, "BoardStatus"));
        // Five members have three buys filed weeks ago; "Copy the top N" offers those whose copied return is positive.
        Assert.Equal(5, board.Count(b => scored.Count(s => s.Member == b.Name) >= 3));
        // The button counts members with three or more buys and a positive average. It is
        // disabled, with the label "Copy the top 5", when there are none.
        int top = board.Count(b => scored.Count(s => s.Member == b.Name) >= 3 && Pct(b.Avg).StartsWith('+'));
        Assert.Equal((top > 0, top > 0 ? $"Copy the top {top}" : "Copy the top 5"), (Get<Button>(view, "CopyTopButton").IsEnabled, Get<Button>(view, "CopyTopButton").Content));

        Pick(view, "TopPicks", Rows<TopPickRow>(view, "TopPicks").First(r => r is { Member: "Thomas Reed", Ticker: "MSFT" }));
        Assert.Equal(["MSFT"], charts);
        // The board is built from live prices, so it may be empty when this runs.
        if (board.Count > 0)
        {
            // Picking a leaderboard row switches to the Congress section and selects that member.
            Pick(view, "BoardList", Rows<LeaderboardRow>(view, "BoardList")[0]);
            await TestEnv.Until(() => Get<ListBox>(view, "PolList").SelectedItem is PoliticianRow p && p.Name == board[0].Name);
            Assert.True(Get<RadioButton>(view, "PolTab").IsChecked == true && Get<Grid>(view, "PolSection").IsVisible);
        }
    }

    [AvaloniaFact]
    public async Task Insiders_OpenMarketBuys_MinimumAmount_AndClusterBuys()
    {
        var (view, charts, cache) = await Open();
        // The view writes its insider store file before reporting counts at its default $100K
        // minimum.
        await Tab(view, "InsiderTab", () => File.Exists(Path.Combine(cache, "insider-buys-v2.json"))
            && Text(view, "InsiderStatus").StartsWith("6 insider purchases of $100K+ · 2 cluster buys"));
        // Newest first; a ticker two or more insiders bought is flagged as a cluster.
        Assert.Equal([("INTC", "Harlow Dana M", true), ("INTC", "Okafor Benedict", true), ("MSFT", "Lindqvist Maren", false),
                      ("PFE", "Ng Alice", true), ("PFE", "Baker Lee", true), ("PFE", "Ruiz Tomas", true)],
            Rows<InsiderRow>(view, "InsiderList").Select(r => (r.Ticker, r.Insider, r.Cluster)));
        // 50,000 × $25.10 = $1,255,000, shown as "$1.26M".
        Assert.True(new[] { "Pfizer Inc", "CEO, Dir", "$1.26M", "50,000 @ $25.10" }.All(Shown(view, "InsiderList").Contains));
        // The PFE total is the 1,557,880 worked out in the feed test, shown rounded.
        Assert.Equal([("INTC", "$646.7K"), ("PFE", "$1.56M")], Rows<ClusterRow>(view, "ClusterList").Select(c => (c.Ticker, c.Total)));
        Assert.StartsWith("3 insiders · ", Rows<ClusterRow>(view, "ClusterList")[1].Who);
        Assert.False(Get<TextBlock>(view, "NoClusters").IsVisible);

        // The minimum-amount radios carry the dollar amount as their Tag; only one purchase
        // reaches $1M.
        Radio(view, "1000000").IsChecked = true;
        Assert.Equal(["Ng Alice"], Rows<InsiderRow>(view, "InsiderList").Select(r => r.Insider));
        Assert.StartsWith("1 insider purchases of $1M+", Text(view, "InsiderStatus"));
        // A $10K minimum is below every row shown at $100K, so all six appear again.
        Radio(view, "10000").IsChecked = true;
        Assert.Equal(6, Rows<InsiderRow>(view, "InsiderList").Count);

        Pick(view, "InsiderList", Rows<InsiderRow>(view, "InsiderList")[2]);
        Pick(view, "ClusterList", Rows<ClusterRow>(view, "ClusterList")[1]);
        // An insider row charts its ticker, and so does a cluster row.
        Assert.Equal(["MSFT", "PFE"], charts);
    }

    [AvaloniaFact]
    public async Task Funds_AFundsHoldingsByChange_AndItsFiling()
    {
        var (view, charts, _) = await Open();
        await Tab(view, "FundTab", () => Text(view, "StatusText") == "Pick a fund to load its holdings.");
        var funds = Rows<FundRow>(view, "FundList");
        Assert.Equal(12, funds.Count);
        Assert.All(funds, f => Assert.StartsWith("filed ", f.Filed));
        // Rows show the date of the fund's latest filing in "MMM d, yyyy" form; the first is ten
        // days old.
        Assert.Equal("filed " + DateTime.Today.AddDays(-10).ToString("MMM d, yyyy"), funds[0].Filed);

        Pick(view, "FundList", funds.Single(f => f.Manager == "Warren Buffett"));
        // A fund's holdings load after it is picked, so the test waits for rows.
        await TestEnv.Until(() => Rows<HoldingRow>(view, "FundHoldings").Count > 0, seen: () => Text(view, "FundLoading"));
        Assert.Equal(("Berkshire Hathaway", "6", "2", "1"),
            (Text(view, "FundName"), Text(view, "FundStatCount"), Text(view, "FundStatNew"), Text(view, "FundStatSold")));
        // Checks a holdings filter radio by its Tag and returns each row as "label status change
        // value".
        string[] Holdings(string tag)
        {
            Radio(view, tag).IsChecked = true;
            return Rows<HoldingRow>(view, "FundHoldings").Select(h => $"{h.Label} {h.Status} {h.Change} {h.Value}").ToArray();
        }
        Assert.Equal(["STZ NEW new $1.29B", "DPZ NEW new $1.07B"], Holdings("NEW"));
        // A holding without a ticker match shows its issuer beside a dash.
        Assert.Equal(["— ADD +40% $14.56B", "CVX ADD +8% $18.38B"], Holdings("ADD"));
        Assert.Contains("OCCIDENTAL PETE CORP", Shown(view, "FundHoldings"));
        Assert.Equal(["AAPL TRIM -7% $61.6B"], Holdings("TRIM"));
        // The sold row's −100% uses a minus sign, not the hyphen in -7%, and shows the previous
        // value.
        Assert.Equal(["PARA SOLD −100% was $696.3M"], Holdings("SOLD"));
        // The TOP filter lists all six holdings.
        Assert.Equal(6, Holdings("TOP").Length);

        Pick(view, "FundHoldings", Rows<HoldingRow>(view, "FundHoldings").First(h => h.Label == "AXP"));
        Assert.Equal(["AXP"], charts);
        Click(ButtonOf(view, "Open filing"));
        // The filing button launches the EDGAR index page of the report's accession.
        Assert.EndsWith("https://www.sec.gov/Archives/edgar/data/1067983/000095012325005701/0000950123-25-005701-index.htm",
            await TestEnv.Launched("0000950123-25-005701-index.htm"));
    }

    [AvaloniaFact]
    public async Task EthWhales_AddAnEnsName_SeeItsTransfers_ThenRemoveIt()
    {
        var (view, charts, _) = await Open();
        await Tab(view, "WhaleTab", () => Text(view, "WhaleFeedStatus").Contains("latest moves"));
        // The known wallets are added to the config only once.
        Assert.Equal(4, Rows<WhaleRow>(view, "WhaleList").Count);   // the known wallets, seeded once
        var feed = Rows<WhaleFeedRow>(view, "WhaleFeed");
        Assert.Equal(("Justin Sun (Etherscan label)", "OUT", "5,000,000", "USDT"), (feed[0].Wallet, feed[0].Dir, feed[0].Amount, feed[0].Token));
        // A WETH move charts ETH/USD.
        Pick(view, "WhaleFeed", feed.First(f => f.Token == "WETH"));
        Assert.Equal(["ETH/USD"], charts);

        Get<TextBox>(view, "WhaleAddress").Text = "nobody.eth";
        Click(ButtonOf(view, "Add wallet"));
        // The name is resolved in the background; a name that doesn't resolve shows an error
        // instead of adding a wallet.
        await TestEnv.Until(() => Get<TextBlock>(view, "WhaleAddError").IsVisible);
        Assert.Equal("Not a valid 0x address or a registered .eth name.", Text(view, "WhaleAddError"));

        // The address that whalewatch.eth resolves to, checked against the saved wallet.
        const string address = "0x4e6C2b8A91d35F07a6B3c1D9e0F8a7B2c5D4e3F1";
        Get<TextBox>(view, "WhaleAddress").Text = "whalewatch.eth";
        Click(ButtonOf(view, "Add wallet"));
        // Once the name resolves, the wallet is saved, selected and its ETH balance shown.
        await TestEnv.Until(() => Text(view, "WhaleBal") == "0.73 ETH · whalewatch.eth", seen: () => Text(view, "WhaleBal"));
        Assert.Contains(Saved().Crypto.WhaleWallets, w => w is { Label: "whalewatch.eth", Address: address });
        Assert.Equal(("whalewatch.eth", address), (Text(view, "WhaleName"), Text(view, "WhaleAddr")));
        // Its only move is in DAI, which Alpaca doesn't trade: hidden until the box is unticked.
        Assert.Empty(Rows<TransferRow>(view, "WhaleTransfers"));
        Assert.StartsWith("No recent moves in coins you can trade.", Text(view, "WhaleLoading"));
        Get<CheckBox>(view, "WhaleTradeableOnly").IsChecked = false;
        var move = Assert.Single(Rows<TransferRow>(view, "WhaleTransfers"));
        Assert.Equal(("OUT", "420.69", "DAI", null), (move.Dir, move.Amount, move.Token, move.Symbol));

        Click(ButtonOf(view, "Etherscan"));
        await TestEnv.Launched("https://etherscan.io/address/" + address);
        // Remove is looked up inside WhaleDetail, so another section's Remove button can't be
        // clicked.
        Click(ButtonOf(Get<DockPanel>(view, "WhaleDetail"), "Remove"));
        await TestEnv.Until(() => Rows<WhaleRow>(view, "WhaleList").Count == 4);
        // With nothing selected after removal, the empty-selection text shows.
        Assert.True(Get<TextBlock>(view, "WhaleEmpty").IsVisible);
        Assert.DoesNotContain(Saved().Crypto.WhaleWallets, w => w.Address == address);
    }

    [AvaloniaFact]
    public async Task CryptoFirms_TreasuriesByCoin_AFirmsTrades_ChartAndSource()
    {
        var (view, charts, _) = await Open();
        await Tab(view, "FirmTab", () => Text(view, "FirmTradesStatus").StartsWith("Most recent disclosed trades from the top 5 holders"));
        Assert.Equal(["Strategy", "MARA Holdings", "Metaplanet", "Tesla", "Coinbase Global"], Rows<TreasuryRow>(view, "FirmList").Select(f => f.Name));
        Assert.StartsWith("5 public companies hold ", Text(view, "FirmTotals"));
        Assert.EndsWith(" BTC worth $64.2B", Text(view, "FirmTotals"));
        var latest = Rows<FirmTradeRow>(view, "FirmTrades");
        // Before a firm is picked, the list mixes trades from several of the top holders.
        Assert.True(latest.Count > 4 && latest.Select(t => t.Company).Distinct().Count() > 1);

        Pick(view, "FirmList", Rows<TreasuryRow>(view, "FirmList")[0]);
        // Picking a firm replaces the list with that firm's own disclosed trades.
        await TestEnv.Until(() => Text(view, "FirmTradesStatus").StartsWith("4 disclosed trades"));
        Assert.Equal("STRATEGY · ALL DISCLOSED TRADES", Text(view, "FirmTradesTitle"));
        var trades = Rows<FirmTradeRow>(view, "FirmTrades");
        Assert.All(trades, t => Assert.Equal("Strategy", t.Company));
        Assert.Equal(["BUY", "SELL", "BUY", "BUY"], trades.Select(t => t.Action));
        // After gives the firm's holding once that trade was done.
        Assert.Equal("580,250 BTC after", trades[0].After);
        Assert.Contains("SELL", Shown(view, "FirmTrades"));
        // The chart button charts the firm's stock ticker, not the coin.
        Click(Get<Button>(view, "FirmChartButton"));
        Assert.Equal(["MSTR"], charts);
        // Picking a firm's trade launches its source URL.
        Pick(view, "FirmTrades", trades[1]);
        await TestEnv.Launched(trades[1].SourceUrl);

        // "All" brings back the mixed list with the same number of trades as before.
        Click(Get<Button>(view, "FirmAllButton"));
        Assert.Equal(("LATEST FIRM BUYS & SELLS", latest.Count), (Text(view, "FirmTradesTitle"), Rows<FirmTradeRow>(view, "FirmTrades").Count));
        // The coin radio's Tag switches the treasury list and totals to that coin.
        Radio(view, "ethereum").IsChecked = true;
        await TestEnv.Until(() => Text(view, "FirmTotals").Contains(" ETH worth "));
        Assert.DoesNotContain("Strategy", Rows<TreasuryRow>(view, "FirmList").Select(f => f.Name));
    }

    [AvaloniaFact]
    public async Task Bitcoin_TrackedWallets_BigTransfersInTheLastSixBlocks_AddAndRemove()
    {
        var (view, _, _) = await Open();
        // Balances load one wallet at a time, so the test also waits for every row to show one.
        await Tab(view, "BtcTab", () => Text(view, "BtcFeedStatus").Contains(" transfers of 50+ BTC")
            && Rows<WhaleRow>(view, "BtcList").All(w => w.Balance.Length > 0));
        var wallets = Rows<WhaleRow>(view, "BtcList");
        Assert.Equal(BtcData.Known.Select(k => k.Label), wallets.Select(w => w.Label));
        Assert.Equal("247,780.24 BTC", wallets[0].Balance);
        // The known wallets are seeded once, and the flag is saved so they aren't added again.
        Assert.True(Saved().Crypto.KnownBtcAdded);
        var feed = Rows<BtcTransferRow>(view, "BtcFeed");
        // The feed lists only transfers of 50 BTC or more.
        Assert.All(feed, t => Assert.True(decimal.Parse(t.Amount.Split(' ')[0]) >= 50));
        // A transfer touching a tracked wallet shows its label, in amber.
        var binance = feed.Single(t => t.To == "Binance cold wallet");
        // A transfer that touches a tracked wallet shows that wallet's label, and its amount is
        // drawn in amber.
        Assert.Equal(Palette.Amber, binance.AmountFg);
        Pick(view, "BtcFeed", binance);
        await TestEnv.Launched("https://mempool.space/tx/" + binance.TxId);

        Pick(view, "BtcList", wallets[0]);
        await TestEnv.Until(() => Rows<BtcFlowRow>(view, "BtcFlows").Count > 0);
        Assert.EndsWith(" · 1,842 transactions ever", Text(view, "BtcBal"));
        // Picking a wallet loads its balance, its lifetime transaction count and its recent flows.
        Assert.Equal(["IN", "IN", "OUT"], Rows<BtcFlowRow>(view, "BtcFlows").Select(f => f.Dir));

        // A 0x address is rejected in the Bitcoin section.
        Get<TextBox>(view, "BtcAddress").Text = "0x4e6C2b8A91d35F07a6B3c1D9e0F8a7B2c5D4e3F1";
        // The search is scoped to the Bitcoin section because the whale section has its own "Add
        // wallet" button.
        Click(ButtonOf(Get<Grid>(view, "BtcSection"), "Add wallet"));
        Assert.StartsWith("That doesn't look like a Bitcoin address", Text(view, "BtcAddError"));
        const string address = "1BoatSLRHtKNngkdXEeobR76b53LETtpyT";
        Get<TextBox>(view, "BtcAddress").Text = address;
        Get<TextBox>(view, "BtcLabel").Text = "Boat";
        Click(ButtonOf(Get<Grid>(view, "BtcSection"), "Add wallet"));
        await TestEnv.Until(() => Text(view, "BtcAddr") == address);
        Assert.Equal((5, "Boat"), (Rows<WhaleRow>(view, "BtcList").Count, Text(view, "BtcName")));
        Assert.Contains(Saved().Crypto.BtcWallets, w => w is { Label: "Boat", Address: address });
        Click(ButtonOf(Get<DockPanel>(view, "BtcDetail"), "Remove"));
        await TestEnv.Until(() => Rows<WhaleRow>(view, "BtcList").Count == 4);
        // After removal the feed panel is shown again in place of the wallet detail.
        Assert.True(Get<DockPanel>(view, "BtcFeedPanel").IsVisible);
        Assert.DoesNotContain(Saved().Crypto.BtcWallets, w => w.Address == address);
    }

    [AvaloniaFact]
    public async Task WhiteHouse_WhoDisclosesWhat_TheReportedTrades_AndSuggestingTheWallet()
    {
        const string trump = "0x94845333028B1204Fbe14E1278Fd4Adde46B22ce";
        // Removing that wallet and marking the known whales as added keeps seeding from putting it
        // back, so only the suggest button can add it.
        var (view, _, _) = await Open(c => { c.Crypto.WhaleWallets.RemoveAll(w => w.Address == trump); c.Crypto.KnownWhalesAdded = true; });
        await Tab(view, "WhiteHouseTab", () => Rows<LeaderRow>(view, "LeaderList").Count > 0);
        var leaders = Rows<LeaderRow>(view, "LeaderList");
        Assert.Contains("IN OFFICE", Shown(view, "LeaderList"));

        Pick(view, "LeaderList", leaders.Single(l => l.Name == "Joe Biden"));
        // The reported-trades panel stays hidden for a leader with no reports to read.
        Assert.False(Get<DockPanel>(view, "ReportedPanel").IsVisible);
        Pick(view, "LeaderList", leaders.Single(l => l.Name == "Donald J. Trump"));
        Assert.Equal("45th & 47th President · in office", Text(view, "LeaderRole"));
        Assert.StartsWith("As president he files OGE Form 278-T", Text(view, "LeaderDisclosure"));
        // The reports are read after the pick, so the test waits for all five transactions.
        await TestEnv.Until(() => Rows<ReportedTradeRow>(view, "ReportedList").Count == 5, seen: () => Text(view, "ReportedStatus"));
        Assert.Equal("5 transactions in 2 reports", Text(view, "ReportedStatus"));
        var first = Rows<ReportedTradeRow>(view, "ReportedList")[0];
        // The first row is the latest trade date in the reports.
        Assert.Equal(("Feb 10, 2025", "PURCHASE", "Meta Platforms Inc. (META) Common Stock"), (first.Date, first.Action, first.Description));
        Pick(view, "ReportedList", first);
        Assert.Contains("extapps2.oge.gov", await TestEnv.Launched(first.Url));
        var link = Rows<LinkRow>(view, "LeaderLinks")[0];
        Assert.Contains(link.Label, Shown(view, "LeaderLinks"));
        Pick(view, "LeaderLinks", link);
        await TestEnv.Launched(link.Url);

        // Suggesting saves the wallet and selects it in the whale list, while the White House
        // section stays in view.
        Click(ButtonOf(view, "Suggest Trump wallet"));
        await TestEnv.Until(() => Get<ListBox>(view, "WhaleList").SelectedItem is WhaleRow w && w.Wallet.Address == trump);
        Assert.Contains(Saved().Crypto.WhaleWallets, w => w is { Label: "Donald Trump (attributed by Arkham)", Address: trump });
        Assert.True(Get<Grid>(view, "WhiteHouseSection").IsVisible);
    }

    [AvaloniaFact]
    public async Task CopyAMember_AndFollowAFund_SavedForTheBot()
    {
        var (view, _, _) = await Open();
        // Congress copying starts out off.
        Assert.StartsWith("Congress copying is OFF.", Text(view, "PolCopyMode"));
        var vega = Rows<PoliticianRow>(view, "PolList")[0];
        Pick(view, "PolList", vega);
        // Copying adds the member to FollowPoliticians and turns Congress on. The save rebuilds
        // the host through ConfigChanged, so the test waits for the button label to change.
        Click(Get<Button>(view, "PolCopyButton"));
        await TestEnv.Until(() => Get<Button>(view, "PolCopyButton").Content as string == "✓ Copying · stop");
        Assert.Equal(["Marisol Vega"], Saved().Congress.FollowPoliticians);
        Assert.True(Saved().Congress.Enabled);
        Assert.Equal("Bot copies 1 member(s): Marisol Vega", Text(view, "PolCopyMode"));
        Assert.Contains("COPYING", Shown(view, "PolList"));
        // The "C" filter lists only members being copied.
        Radio(view, "C").IsChecked = true;
        Assert.Equal(["Marisol Vega"], Names(view));

        await Tab(view, "FundTab", () => Text(view, "StatusText") == "Pick a fund to load its holdings.");
        var berkshire = Rows<FundRow>(view, "FundList")[0];
        Pick(view, "FundList", berkshire);
        Click(Get<Button>(view, "FundCopyButton"));
        // The fund row's Copying flag follows the saved follow list.
        await TestEnv.Until(() => berkshire.Copying);
        Assert.Equal(["1067983"], Saved().Funds.Follow);
        Assert.True(Saved().Funds.Enabled);
        Assert.Equal("✓ Copying · stop", Get<Button>(view, "FundCopyButton").Content);
        // Clicking again stops copying, which empties the fund's follow list and leaves the
        // Congress list unchanged.
        Click(Get<Button>(view, "FundCopyButton"));
        await TestEnv.Until(() => !berkshire.Copying);
        Assert.Empty(Saved().Funds.Follow);
        Assert.Equal(["Marisol Vega"], Saved().Congress.FollowPoliticians);
    }
}
