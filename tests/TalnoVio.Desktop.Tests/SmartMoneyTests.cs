/*
 * Tests the disclosure readers and the bot's signal sources against fixed filings, checking what
 * each reader parses, the fields it derives and the files it leaves in its cache. The House and
 * Senate readers list filings and then read trades from the filing they are given, caching each
 * report. SmartMoneyIndex reads those cached reports, together with a serialized insider store, so
 * that test fills the cache before it queries. The signal-source tests feed every fetch through
 * BotState.AddSignals, which keeps a record of what it has seen: a second fetch adds nothing, and
 * a capped source spreads its filings over several scans.
 */
using TalnoVio.Sources;

namespace TalnoVio.Desktop.Tests;

/// <summary>The smart-money readers and the bot's signal sources, through the web stand-in.</summary>
public class SmartMoneyTests
{
    /// <summary>
    /// SEC contact string passed to Funds13F, Form4Reader and InsiderSource; a blank or empty one
    /// makes those constructors throw InvalidOperationException, as two tests check.
    /// </summary>
    const string Agent = "THRONE tests qa@throne.test";
    /// <summary>
    /// Sorting the "Symbol:Side" strings makes the comparison ignore the order a source emits
    /// signals in, while duplicates survive: two INTC buys stay as two "INTC:Buy" entries.
    /// </summary>
    static string[] Picks(IEnumerable<Signal> s) => s.Select(x => $"{x.Symbol}:{x.Side}").Order().ToArray();

    [Fact]
    public async Task HouseAndSenate_ListTheLast90DaysOfReports_WithTradesAmountsAndOwners()
    {
        var cache = TestEnv.Dir("congress");
        var house = new HouseDisclosures(cache);
        // The argument is the look-back in days. The expected list is newest first, so filings[0]
        // is the report filed two days ago.
        var filings = await house.GetFilingsAsync(90);
        // Newest first; the 120-day-old report and the annual (non-PTR) filing are not listed.
        Assert.Equal(["20026101", "8221307", "20026105", "20026102", "20026104", "20026103"], filings.Select(f => f.DocId));
        // The second filing is a paper one; IsElectronic false marks it, and the index test skips
        // such filings before reading trades.
        Assert.Equal([true, false, true, true, true, true], filings.Select(f => f.IsElectronic));
        Assert.Equal(DateTime.Today.AddDays(-2), filings[0].FilingDate);
        var vega = await house.GetTradesAsync(filings[0]);
        Assert.Equal(5, vega.Count);
        // The amount range is parsed even when the PDF breaks it across lines, giving both bounds
        // and the printed text.
        var googl = vega.Single(t => t.Ticker == "GOOGL");   // its amount wraps onto a second line in the PDF
        Assert.Equal(("Marisol Vega", "CA12", "Spouse", "Buy", CongressSide.Buy), (googl.Member, googl.StateDst, googl.Owner, googl.TxType, googl.Side));
        Assert.Equal((1_000_001m, 5_000_000m, "$1,000,001 - $5,000,000"), (googl.AmountLow, googl.AmountHigh, googl.AmountText));
        // TradeDate comes from the report's transaction row, while Filed carries the filing's own
        // date from the listing.
        Assert.Equal((new DateTime(2025, 3, 10), DateTime.Today.AddDays(-2)), (googl.TradeDate, googl.Filed));
        Assert.Contains(vega, t => t is { Ticker: "NVDA", TxType: "Sell", Owner: "Spouse", AmountLow: 250_001m, IsStock: true });
        Assert.Contains(vega, t => t is { Ticker: "MSFT", Owner: "Self", AmountText: "$15,001 - $50,000" });
        // Options and a row with no ticker (the Treasury bill) both report IsStock false; only
        // plain stock rows are true.
        Assert.Contains(vega, t => t is { Ticker: "AAPL", IsStock: false });          // options
        Assert.Contains(vega, t => t is { Ticker: "", Owner: "Joint", IsStock: false }); // a Treasury bill
        // filings[3] is the fourth newest report; a trade made for a dependent is read with its
        // owner kept as "Child".
        Assert.Contains(await house.GetTradesAsync(filings[3]), t => t is { Ticker: "INTC", Owner: "Child", TxType: "Sell" });

        var senate = new SenateDisclosures(cache);
        var reports = await senate.GetFilingsAsync(90);
        // Senate reports are listed newest first by filer's last name; one filer with several
        // reports appears once per report.
        Assert.Equal(["Holloway", "Crane", "Ainsley", "Holloway", "Ainsley", "Holloway"], reports.Select(f => f.Last));
        Assert.Equal([true, false, true, true, true, true], reports.Select(f => f.IsElectronic));
        var holloway = await senate.GetTradesAsync(reports[0]);
        Assert.Equal(3, holloway.Count);
        var nvda = holloway.Single(t => t.Ticker == "NVDA");
        Assert.Equal(("Margaret K Holloway", "Joint", "Sell", 50_001m, 100_000m), (nvda.Member, nvda.Owner, nvda.TxType, nvda.AmountLow, nvda.AmountHigh));
        Assert.Equal((DateTime.Today.AddDays(-16), DateTime.Today.AddDays(-1)), (nvda.TradeDate, nvda.Filed));
        Assert.Contains(holloway, t => t is { Ticker: "", IsStock: false, Owner: "Self", TxType: "Buy" });
        // Parsed reports are cached for SmartMoneyIndex.
        Assert.True(File.Exists(Path.Combine(cache, "house", "20026101.json")));
        Assert.Single(Directory.GetFiles(Path.Combine(cache, "senate")));
    }

    [Fact]
    public async Task FundReport_SetsTheLatestQuarterAgainstThePrevious()
    {
        // The fund is picked from FundDirectory by its Manager field; its Cik drives the filings
        // lookup.
        var fund = FundDirectory.All.Single(f => f.Manager == "Warren Buffett");
        var funds = new Funds13F(TestEnv.Dir("13f"), Agent);
        // Only one filing is asked for, and Single fails if the later non-13F form had been
        // returned in its place.
        var latest = (await funds.GetFilingsAsync(fund.Cik, 1)).Single();   // the SC 13G/A filed since is not a 13F
        Assert.Equal(DateTime.Today.AddDays(-10), latest.Filed);
        var r = await funds.GetReportAsync(fund);
        // The report uses the same latest filing that the listing returned.
        Assert.Equal((latest.Accession, latest.Period), (r.Accession, r.Period));
        Assert.Equal(["DPZ", "STZ"], r.NewBuys.Select(h => h.Ticker!).Order());
        // Ranked by dollar growth; OXY's abbreviated 13F name has no ticker match, so it shows its issuer.
        Assert.Equal(["OCCIDENTAL PETE CORP", "CVX"], r.Adds.Select(h => h.Label));
        var aapl = r.Holdings.Single(h => h.Ticker == "AAPL");   // two lines of one CUSIP add up
        // Two lines sharing one CUSIP add up to 280M shares. That is below the 300M of the
        // previous quarter, so the status is TRIM.
        Assert.Equal(("TRIM", 280_000_000m, 300_000_000m, 61_600_000_000m), (aapl.Status, aapl.Shares, aapl.PrevShares, aapl.Value));
        Assert.Equal("HOLD", r.Holdings.Single(h => h.Ticker == "AXP").Status);
        var sold = r.SoldOut.Single();
        // A sold-out holding has no value this quarter, so it carries its previous quarter's value
        // instead.
        Assert.Equal(("PARA", "SOLD", 63_300_000m * 11), (sold.Ticker, sold.Status, sold.PrevValue));
        // The put option is left out of the holdings, and TotalValue is the sum of the remaining
        // holdings' values.
        Assert.Equal(6, r.PositionCount);   // the put option is not a holding
        Assert.Equal(r.Holdings.Sum(h => h.Value), r.TotalValue);
        // A whitespace-only contact is rejected just like an empty one.
        Assert.Throws<InvalidOperationException>(() => new Funds13F(TestEnv.Dir("13f"), " "));
    }

    [Fact]
    public async Task InsiderFeed_ListsClusterBuys_AndPurchasesLinkingTheirForm4()
    {
        var clusters = await InsiderFeed.ClustersAsync();
        // A cluster needs at least two buyers of one ticker; clusters are listed in ticker order
        // here.
        Assert.Equal(["INTC", "PFE"], clusters.Select(c => c.Ticker));   // MSFT had one buyer
        var pfe = clusters[1];
        Assert.Equal((3, "Pharmaceutical Preparations", DateTime.Today.AddDays(-6)), (pfe.Insiders, pfe.Industry, pfe.TradeDate));
        // Value sums shares times price over the three buys: 1,255,000 + 202,800 + 100,080 =
        // 1,557,880, which the view shows as "$1.56M".
        Assert.Equal(50000 * 25.10m + 8000 * 25.35m + 4000 * 25.02m, pfe.Value);
        // $25k+ purchases of the last 30 days: no sale, no $9k buy, no 42-day-old filing.
        var buys = await InsiderFeed.PurchasesAsync();
        // Only purchases of at least $25k within 30 days are kept; the sale, the $9k buy and the
        // 42-day-old filing drop out.
        Assert.Equal(["INTC", "INTC", "MSFT", "PFE", "PFE", "PFE"], buys.Select(b => b.Ticker).Order());
        var ceo = buys.Single(b => b.Owner == "Ng Alice");
        Assert.True(ceo.IsTopExec && ceo.IsDirector && ceo.IsOfficer);
        // Bought is BuyShares times AvgBuyPrice: 50,000 × 25.10 = 1,255,000.
        Assert.Equal((50000 * 25.10m, 50000m, 25.10m, DateTime.Today.AddDays(-6)), (ceo.Bought, ceo.BuyShares, ceo.AvgBuyPrice, ceo.TradeDate));
        // Url points into the SEC EDGAR archive folder of the Form 4 behind the purchase.
        Assert.StartsWith("http://www.sec.gov/Archives/edgar/data/78003/000199001125000211/", ceo.Url);
        Assert.Equal((true, false, false), buys.Where(b => b.Owner == "Baker Lee").Select(b => (b.IsOfficer, b.IsDirector, b.IsTopExec)).Single());
    }

    [Fact]
    public async Task PresidentReports_ReadsTheTransactionsOfHisOgeReports()
    {
        var cache = TestEnv.Dir("oge");
        // The reports are downloaded once into an "oge" folder under the cache; an empty Progress
        // discards the status messages.
        var trades = await PresidentReports.LoadAsync(cache, new Progress<string>());
        // His two 278-T reports; his annual report and the Vice President's are not read.
        Assert.Equal(2, PresidentReports.Trump.Length);
        Assert.Equal(2, Directory.GetFiles(Path.Combine(cache, "oge")).Length);
        Assert.Equal(5, trades.Count);
        var apple = trades.Single(t => t.Description == "Apple Inc. (AAPL)");
        Assert.Equal(("Sale", new DateTime(2025, 2, 3), "$15,001 - $50,000", DateTime.Today.AddDays(-30)), (apple.Type, apple.TradeDate, apple.Amount, apple.ReportDate));
        // Each trade keeps the URL of the report it came from, which here is the first entry of
        // PresidentReports.Trump.
        Assert.Equal(PresidentReports.Trump[0], apple.ReportUrl);
        Assert.Contains(trades, t => t is { Description: "Fort Worth Tex Wtr & Swr Rev Bond 5% Due 02/15/2040", Type: "Purchase", Amount: "$100,001 - $250,000" });
        Assert.Contains(trades, t => t is { Description: "Meta Platforms Inc. (META) Common Stock", Type: "Purchase" });
        Assert.Contains(trades, t => t.Type == "Exchange" && t.ReportDate == DateTime.Today.AddDays(-75));
        // A transaction printed as "Sale (partial)" is read with Type "Sale".
        Assert.Contains(trades, t => t is { Type: "Sale", Amount: "Over $5,000,000" });   // "Sale (partial)"
    }

    [Fact]
    public async Task SmartMoneyIndex_ForTicker_SummarisesCongressAndInsiderTrades()
    {
        var cache = TestEnv.Dir("index");
        var house = new HouseDisclosures(cache);
        // Reading the trades of each electronic filing is what writes the cached reports that
        // SmartMoneyIndex reads.
        foreach (var f in (await house.GetFilingsAsync(90)).Where(f => f.IsElectronic)) await house.GetTradesAsync(f);
        var sec = new Form4Reader(Agent, cache);
        // The Form 4s read here are cached in the same directory, so the index sees them alongside
        // the Congress reports.
        foreach (var folder in await sec.LatestFoldersAsync(1)) await sec.ReadAsync(folder);
        // The insider desk's store: OpenInsider's rows, some of them the same filings as above.
        File.WriteAllText(Path.Combine(cache, "insider-buys-v2.json"), System.Text.Json.JsonSerializer.Serialize(await InsiderFeed.PurchasesAsync()));
        // Invalidate clears the index's earlier results, so the queries below use the files just
        // written.
        SmartMoneyIndex.Invalidate();

        // The ticker is given in lower case and still matches.
        var (rows, summary) = SmartMoneyIndex.ForTicker("msft", cache);
        // Rows from Congress and insiders are merged newest first; an insider's name is followed
        // by its role in parentheses.
        Assert.Equal(["Lindqvist Maren (Director)", "Rep. Marisol Vega", "Rep. Thomas Reed"], rows.Select(r => r.Who));   // newest first
        Assert.All(rows, r => Assert.Equal("BUY", r.What));
        Assert.Equal(("$498,120", "Mar 5, 2025"), (rows[0].Amount, rows[1].Date));
        // The summary line counts each group separately; with only buys present, the sold total is
        // $0.
        Assert.Equal("2 Congress trades (2 buys) · 1 insider filing (1 buys, $498,120 bought, $0 sold)", summary);
        Assert.Equal(["SELL"], SmartMoneyIndex.ForTicker("NVDA", cache).rows.Select(r => r.What).Distinct().ToArray());
        Assert.Equal(3, SmartMoneyIndex.ForTicker("PFE", cache).rows.Count);
        Assert.Empty(SmartMoneyIndex.ForTicker("ZZZZ", cache).rows);

        // Congress trades from the last 7 days and insider purchases from the last 2 days.
        var (congress, insiders) = SmartMoneyIndex.Recent(cache, 7, 2);
        Assert.Equal(5, congress.Count);   // Vega's report of 2 days ago; Reed's is 40 days old
        Assert.Equal(["Harlow Dana M"], insiders.Select(i => i.Owner));   // the only purchase of the last 2 days
    }

    [Fact]
    public async Task Legislators_GiveParty_Chamber_AndPhoto()
    {
        var cache = TestEnv.Dir("legislators");
        var house = await Legislators.LoadHouseAsync(cache);
        // House members are keyed by state and district code, such as "CA12".
        Assert.Equal(("V000901", "D", "Marisol Vega"), (house["CA12"].Bioguide, house["CA12"].Party, house["CA12"].Wiki));
        Assert.Equal("R", house["TX07"].Party);
        // A member is listed under the chamber of their last term, so this one is missing from the
        // House map.
        Assert.False(house.ContainsKey("ME01"));   // Holloway's last term is in the Senate
        var senators = await Legislators.LoadSenateAsync(cache);
        Assert.Equal(4, senators.Count);
        // MatchSenator matches on last name and uses the first name to choose between senators who
        // share it. It returns null when no senator matches.
        var peggy = Legislators.MatchSenator(senators, "Margaret K", "Holloway");   // two Holloways: the first name decides
        Assert.Equal(("ME", "D", "Peggy", "H000905"), (peggy!.State, peggy.Party, peggy.Nickname, peggy.Bioguide));
        Assert.Equal("I", Legislators.MatchSenator(senators, "James", "Holloway")!.Party);
        Assert.Null(Legislators.MatchSenator(senators, "J", "Nobody"));

        // The portrait by bioguide id; without one, the Wikipedia page's image.
        await Legislators.PhotoAsync("V000901", cache);
        await Legislators.PhotoAsync("B000903", cache, "Carla Benton");
        await Legislators.PhotoAsync("Z000999", cache);
        var photos = Directory.GetFiles(Path.Combine(cache, "photos")).Select(Path.GetFileName).Order();
        Assert.Equal(["B000903.jpg", "V000901.jpg"], photos);
        Assert.Equal(0x89, File.ReadAllBytes(Path.Combine(cache, "photos", "B000903.jpg"))[0]);
    }

    [Fact]
    public async Task SignalSources_TurnEachNewFilingIntoASignalOnce()
    {
        var dir = TestEnv.Dir("bot");
        string cacheDir = Path.Combine(dir, "cache");
        var cfg = new BotConfig();
        // With a Quiver key set, CongressSource returns trades from both chambers in one fetch.
        cfg.Congress.QuiverApiKey = "test-key";
        cfg.Funds.Follow.Add("1067983");
        // Only the wallet flagged Copy yields crypto signals.
        cfg.Crypto.WhaleWallets.First(w => w.Label.StartsWith("vitalik")).Copy = true;
        (cfg.Crypto.LookbackHours, cfg.Crypto.MinUsd) = (12, 1000);
        (cfg.Alpaca.KeyId, cfg.Alpaca.SecretKey) = ("test", "test");   // prices from Alpaca's data API
        var state = BotState.Load(Path.Combine(dir, "state.json"));
        // The whale source takes its prices from this client, which uses Alpaca's data API with
        // the test keys.
        var alpaca = new AlpacaClient(cfg.Alpaca, false, true);
        // Built as BotHost.Create builds them.
        List<ISignalSource> sources =
        [
            new InsiderSource(cfg.Insiders, state, Agent, cacheDir),
            new CongressSource(cfg.Congress),
            new HouseSource(cfg.Congress, state, new HouseDisclosures(cacheDir)),
            new SenateSource(cfg.Congress, state, new SenateDisclosures(cacheDir)),
            new FundSource(cfg.Funds, state, new Funds13F(cacheDir, Agent)),
            new CryptoWhaleSource(cfg.Crypto, alpaca),
        ];
        var first = new Dictionary<string, string[]>();
        // AddSignals returns only the signals that state had not yet stored, so each entry records
        // what was new on the first scan.
        foreach (var s in sources) first[s.Name] = Picks(state.AddSignals(await s.FetchAsync(default)));
        Assert.Equal(["INTC:Buy", "INTC:Buy", "MSFT:Buy"], first["Insider"]);
        Assert.Equal(["GOOGL:Buy", "MSFT:Buy", "MSFT:Buy", "NVDA:Sell", "NVDA:Sell"], first["Congress"]);
        Assert.Equal(["GOOGL:Buy", "MSFT:Buy", "NVDA:Sell"], first["House"]);
        Assert.Equal(["MSFT:Buy", "NVDA:Sell"], first["Senate"]);
        Assert.Equal(["DPZ:Buy", "PARA:Sell", "STZ:Buy"], first["Funds"]);
        Assert.Equal(["ETH/USD:Buy"], first["CryptoWhale"]);
        var whale = state.Signals.Single(s => s.Source == "CryptoWhale");
        Assert.Equal((AssetClass.Crypto, "vitalik.eth (Vitalik Buterin)"), (whale.Asset, whale.Actor));
        var googl = state.Signals.Single(s => s.Source == "House" && s.Symbol == "GOOGL");
        // An Id is Source:DocId:Symbol:Side. ValueUsd takes the low bound of the range
        // (1,000,001), and EventDate is the trade date rather than the filing date.
        Assert.Equal(("House:20026101:GOOGL:Buy", "Marisol Vega", 1_000_001m, new DateTime(2025, 3, 10)), (googl.Id, googl.Actor, googl.ValueUsd, googl.EventDate));
        // Score grows with the amount range, so the $1M+ buy outranks the $15k–$50k one.
        Assert.True(googl.Score > state.Signals.Single(s => s.Source == "House" && s.Symbol == "MSFT").Score);   // bigger ranges weigh more

        // A second fetch returns the same filings, and AddSignals adds none of them because their
        // Ids are already stored.
        foreach (var s in sources) Assert.Empty(state.AddSignals(await s.FetchAsync(default)));
        // Without a SEC contact the SEC sources refuse to start, which BotHost reports as a problem.
        Assert.Throws<InvalidOperationException>(() => new InsiderSource(cfg.Insiders, state, "", cacheDir));
    }

    [Fact]
    public async Task SignalRules_FollowList_MinimumAmount_ReportAge_AndFilingsPerScan()
    {
        // Names to follow may carry a title, party and state, or be written in lower case, and
        // still match the filers.
        var cfg = new CongressConfig { QuiverApiKey = "k", MinAmountUsd = 50_000, MaxReportAgeDays = 30, FollowPoliticians = ["Sen. Margaret Holloway (D-ME)", "rep. thomas reed"] };
        // Holloway's $15k buy is under the minimum; Reed's report is 40 days old; the others aren't followed.
        Assert.Equal(["NVDA:Sell"], Picks(await new CongressSource(cfg).FetchAsync(default)));
        var dir = TestEnv.Dir("rules");
        var state = BotState.Load(Path.Combine(dir, "state.json"));
        // A limit of 90 days lets the 40-day-old report through for HouseSource.
        cfg.MaxReportAgeDays = 90;
        // Reed's $100k buy, not his child's $1k sale; Benton's paper report is never fetched.
        var house = await new HouseSource(cfg, state, new HouseDisclosures(dir)).FetchAsync(default);
        // The child's $1k sale falls under the $50k minimum, and the paper filing is never read.
        Assert.Equal(["House:20026102:MSFT:Buy"], house.Select(s => s.Id));

        // Two Form 4s a scan, newest first; the rest wait for the next scan. Sales only when asked.
        var insiders = new InsiderConfig { MaxFilingsPerScan = 2, FollowSells = true };
        var source = new InsiderSource(insiders, state, Agent, dir);
        Assert.Equal(["INTC:Buy", "NVDA:Sell"], Picks(await source.FetchAsync(default)));
        Assert.Equal(["INTC:Buy", "MSFT:Buy"], Picks(await source.FetchAsync(default)));
        // The third scan finds only a stock award, which yields no signal.
        Assert.Empty(await source.FetchAsync(default));   // a stock award is no purchase
    }
}
