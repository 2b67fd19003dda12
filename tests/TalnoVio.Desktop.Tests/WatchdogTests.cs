/*
 * Calls the watchdog data classes' static methods directly and checks their parsed, filtered and
 * sorted results against fixed expected values. The areas covered are company crypto holdings and
 * trades, bitcoin wallets and large transfers, FEC outside spending and its key handling, lobbying
 * filings, sanctioned wallets, pharma lobbying, returns and recalls, SEC cyber filings, crypto
 * hacks, exploited vulnerabilities, breach news and enforcement news. The collection attribute
 * keeps these tests from running alongside DirtyMoneyViewTests, since both use the same
 * user-folder key and caches. Expected dates are offsets from today, so the checks hold on any run
 * day.
 */
namespace TalnoVio.Desktop.Tests;

/// <summary>The watchdog data (Firms, BTC, Dirty money, Hacks, Pharma) through the web stand-in.</summary>
[Collection(nameof(DirtyMoneyData))]   // the user folder's FEC key and caches, shared with DirtyMoneyViewTests
public class WatchdogTests
{
    /// <summary>
    /// Wallet addresses checked against the tracked-wallet list and against the endpoints of the
    /// scanned transfers.
    /// </summary>
    const string Binance = "34xp4vRoCGJym3xR7yCVPFHoCNxv4Twseo", HotWallet = "bc1qh0tw4llet7m2x9c4k8n3q6v5r0ds2ly7hgfzw";

    [Avalonia.Headless.XUnit.AvaloniaFact]   // on the UI thread: LineChart's number formats sit beside its Avalonia brushes
    public async Task CryptoTreasury_BitcoinHoldersWithTotals_AndOneCompanysTrades()
    {
        // Alongside the rows come total coins and a USD total; 661,907 coins times 97,000 gives
        // the expected value.
        var (rows, coins, usd) = await CryptoTreasury.GetAsync("bitcoin");
        Assert.Equal(["Strategy", "MARA Holdings", "Metaplanet", "Tesla", "Coinbase Global"], rows.Select(r => r.Name));
        Assert.Equal(661_907, coins);
        Assert.Equal(661_907 * 97_000.0, usd);
        var s = rows[0];
        // ChartSymbol and Ticker drop ".US" from RawSymbol; holdings get thousands separators,
        // supply share three decimals and gain a sign with one decimal.
        Assert.Equal((1, "MSTR", "MSTR", "MSTR.US", "580,250 BTC", "2.763%", "+38.6%"), (s.Rank, s.Ticker, s.ChartSymbol, s.RawSymbol, s.Holdings, s.PctSupply, s.Gain));
        Assert.Equal(("3350.T", "—"), (rows[2].Ticker, rows[3].Gain)); // only ".US" is cut; no entry cost gives no gain

        var trades = await CryptoTreasury.GetTradesAsync("Strategy", "MSTR.US");
        // Amounts are signed, so -704 is a sale; ToRow shows it as SELL with the plain amount and
        // the balance after it.
        Assert.Equal([10107.0, -704, 6911, 15400], trades.Select(t => t.Amount));
        Assert.Equal(DateTime.UtcNow.Date.AddDays(-9), trades[0].Date);
        var sell = CryptoTreasury.ToRow(trades[1]);
        Assert.Equal(("SELL", "704 BTC", "570,143 BTC after", "Strategy"), (sell.Action, sell.Amount, sell.After, sell.Company));
        // An unknown company gives an empty list.
        Assert.Empty(await CryptoTreasury.GetTradesAsync("Nobody", "NOPE.US"));
    }

    [Fact]
    public async Task Btc_TrackedWalletBalanceAndFlows()
    {
        Assert.Contains(BtcData.Known, w => w.Address == Binance);
        var info = await BtcData.GetWalletAsync(Binance);
        Assert.Equal((247_780.24m, 1842), (info.Balance, info.TxCount));
        // Newest first: the unconfirmed receipt has no time; a spend that returns change nets out.
        var flows = await BtcData.GetFlowsAsync(Binance);
        Assert.Equal([12.5m, 500m, -1000.01m], flows.Select(f => f.NetBtc));
        Assert.Null(flows[0].Time);
        // The oldest flow's time is about two days ago, checked to within a tenth of a day either
        // way.
        Assert.InRange(flows[2].Time!.Value, DateTime.Now.AddDays(-2.1), DateTime.Now.AddDays(-1.9));
    }

    [Fact]
    public async Task Btc_BigTransferScan_CountsWhatLeavesTheSenders()
    {
        // Six newest blocks: change back to a sender doesn't count (100 in, 30 out is too small),
        // the 5,000 BTC move seven blocks back is out of reach, and the coinbase is skipped.
        var t = await BtcData.ScanBigTransfersAsync(blocksBack: 6, minBtc: 50);
        // Transfers come largest first; the top two came from blocks three apart.
        Assert.Equal([1999.9m, 500m, 79.9m, 74.99m], t.Select(x => x.Btc));
        Assert.Equal((HotWallet, Binance, 3), (t[1].From, t[1].To, t[0].Block - t[1].Block));
        Assert.Equal("bc1qpoo1one8x4c2k7w9m3q5tr0dn6ly2hs8gfzv4", t[2].From);
        Assert.Equal("bc1qsp1itbig5k2x8c4n9m3q7w6v0rd2ly4hsgfzt", t[3].To);
    }

    [Fact]
    public async Task SuperPacs_OutsideSpendingWithTopSpenders_AndARefusedKey()
    {
        // The key file goes in the user data folder and is deleted in finally, so later tests in
        // the collection find no saved key.
        string keyFile = Path.Combine(BotHost.UserDataDir, "fec-key.txt");
        Directory.CreateDirectory(BotHost.UserDataDir);
        File.WriteAllText(keyFile, "THRONEtestKEY0000000000000000000000000001");
        try
        {
            Assert.False(DirtyMoneyData.UsingDemoKey);
            // With a key file present UsingDemoKey is false, and force: true skips the cache.
            var res = await DirtyMoneyData.OutsideSpendingCachedAsync(force: true);
            var items = res.Items;
            Assert.False(res.RateLimited);
            // Every item is at least 50,000, and items come newest first.
            Assert.All(items, s => Assert.InRange(s.Amount, 50_000, double.MaxValue));
            Assert.Equal(items.OrderByDescending(s => s.Date).Select(s => s.Date), items.Select(s => s.Date));
            // Summing amounts per spender picks the biggest spender, 6,950,000 in total.
            var top = items.GroupBy(s => s.Spender).Select(g => (g.Key, g.Sum(x => x.Amount))).MaxBy(x => x.Item2);
            Assert.Equal(("SENATE LEADERSHIP FUND", 6_950_000.0), top);
            var ad = items.First(s => s.Spender == "SENATE LEADERSHIP FUND" && s.Candidate == "BROWN, SHERROD");
            Assert.Equal((false, "S OH", "DIGITAL ADVERTISING", 2_750_000.0), (ad.Support, ad.Office, ad.Purpose, ad.Amount));
            // Spending with no candidate is labelled "(issue ad)".
            Assert.Contains(items, s => s.Candidate == "(issue ad)" && s.Spender == "FAIRSHAKE");

            Assert.Equal("That key was rejected. Check you copied the whole key from the email.",
                await DirtyMoneyData.TestFecKeyAsync("WRONGkey00000000000000000000000000000000"));
            // A key the FEC accepts gives null, meaning there is no error text to show.
            Assert.Null(await DirtyMoneyData.TestFecKeyAsync("DEMO_KEY"));
            // A saved key the FEC refuses: the call is retried once as a guest.
            File.WriteAllText(keyFile, "WRONGkey00000000000000000000000000000000");
            // After the refused key, the guest retry still returns the same number of items.
            Assert.Equal(items.Count, (await DirtyMoneyData.OutsideSpendingAsync()).Count);
        }
        finally { File.Delete(keyFile); }
    }

    [Fact]
    public async Task Lobbying_NewestFilings()
    {
        var f = await DirtyMoneyData.LobbyingAsync();
        // Exactly 100 filings, newest first.
        Assert.Equal(100, f.Count);
        Assert.Equal(f.OrderByDescending(x => x.Posted).Select(x => x.Posted), f.Select(x => x.Posted));
        Assert.Equal(("ELI LILLY AND COMPANY", "ELI LILLY AND COMPANY", 250_000.0, "Health Issues, Medicare/Medicaid, Pharmacy"),
            (f[0].Client, f[0].Firm, f[0].Amount, f[0].Issues));
        Assert.Contains(f, x => x.Firm == "AKIN GUMP STRAUSS HAUER & FELD" && x.Amount == 250_000 && x.Url.StartsWith("https://lda.senate.gov/filings/public/filing/"));
        // Issues is a ", "-joined list, so splitting it counts one client's four issue areas.
        Assert.Equal(4, f.First(x => x.Client.StartsWith("PHARMACEUTICAL RESEARCH")).Issues.Split(", ").Length);
    }

    [Fact]
    public async Task SanctionedWallets_FromTheSdnList()
    {
        var w = await DirtyMoneyData.SanctionedWalletsAsync();
        Assert.Equal(["XBT", "ETH", "XBT", "USDT", "XMR"], w.Select(x => x.Currency));
        Assert.Equal(("VOLKOV, Dmitri Andreevich", "CYBER2] [RUSSIA-EO14024"), (w[2].Entity, w[2].Program));
        Assert.Equal(("CRIMSON MIXER LLC", "CYBER2", "1CrMxQ7vLd3nWzK9cRbF4eYm8aJtGd5Uh2"), (w[0].Entity, w[0].Program, w[0].Address));
        Assert.Equal("https://mempool.space/address/" + w[2].Address, DirtyMoneyData.ExplorerUrl(w[2]));
        Assert.Equal("0 BTC (at last check)", await DirtyMoneyData.WalletStatusAsync(w[2]));
        Assert.Equal("8712.0315 ETH (at last check)", await DirtyMoneyData.WalletStatusAsync(w[1]));
        Assert.StartsWith("No free API", await DirtyMoneyData.WalletStatusAsync(w[4]));
    }

    /// <summary>Needs History (owner M) for the returns.</summary>
    [Fact]
    public async Task Pharma_FifteenCompaniesReturnsWithLobbyingTotals()
    {
        var totals = await PharmaData.RefreshLobbyingAsync();
        // Each entry maps a company to its summed amount and filing count.
        Assert.Equal((7_500_000.0, 30), totals["Eli Lilly"]); // two pages of filings
        Assert.Equal((720_000.0, 3), totals["GSK"]);
        var rows = await PharmaData.CompaniesAsync();
        Assert.True(PharmaData.LobbyingFresh);
        Assert.Equal(15, rows.Count);
        Assert.Equal(("PhRMA (industry lobby group)", 29_900_000.0, 26), (rows[0].Name, rows[0].Lobbying, rows[0].Filings));
        Assert.Equal(rows.OrderByDescending(r => r.Lobbying).Select(r => r.Name), rows.Select(r => r.Name));
        // The first row is the industry group, which has no returns; every listed company after it
        // has both one-month and one-year returns.
        Assert.Null(rows[0].Ret1Y);
        Assert.All(rows.Skip(1), r => Assert.True(r.Ret1M != null && r.Ret1Y != null, r.Ticker + " has no returns"));
    }

    [Fact]
    public async Task Pharma_FdaRecalls()
    {
        var r = await PharmaData.RecallsAsync();
        Assert.Equal(["Pfizer Inc.", "QualityCare Compounding Pharmacy LLC", "GlaxoSmithKline LLC", "Eli Lilly and Company", "Granules Pharmaceuticals Inc.", "Merck Sharp & Dohme LLC"], r.Select(x => x.Firm));
        Assert.Equal((DateTime.Today.AddDays(-3), "Class II", true), (r[0].Date, r[0].Class, r[0].BigPharma));
        Assert.Equal([true, false, false, false, false, true], r.Select(x => x.BigPharma));
        // Long product texts are cut to 140 characters and an ellipsis, 141 in all.
        Assert.Equal(141, r[1].Product.Length);
        Assert.EndsWith("…", r[1].Product);
    }

    /// <summary>Needs History (owner M) for the move since filing.</summary>
    [Fact]
    public async Task Hacks_SecCyberFilingsWithMoveSinceFiling()
    {
        var f = await HacksData.SecCyberFilingsAsync(null);
        // The amendment and its 8-K are one incident; an 8-K filed under 8.01, a 10-Q and a filing over a year old are left out.
        Assert.Equal(["UNITEDHEALTH GROUP INC", "HALCYON LOGISTICS HOLDINGS LLC", "BRIGHTLINE MEDIA CORP", "HALLIBURTON CO"], f.Select(x => x.Company));
        Assert.Equal((DateTime.Today.AddDays(-10), "UNH", "https://www.sec.gov/Archives/edgar/data/731766/000073176626000041/unh-20260110.htm"),
            (f[0].Filed, f[0].Ticker, f[0].Url));
        // A company with no ticker gets an empty Ticker and no move since filing.
        Assert.Equal(("", null, "BLMA"), (f[1].Ticker, f[1].MoveSincePct, f[2].Ticker));
        Assert.NotNull(f[0].MoveSincePct);
        Assert.NotNull(f[3].MoveSincePct);
    }

    [Fact]
    public async Task Hacks_CryptoHacksWithTwelveMonthTotal()
    {
        var h = await HacksData.CryptoHacksAsync();
        Assert.Equal(["Cetra Bridge", "Lendix Finance", "Byvault Exchange", "Orbix DEX", "Radiant Vault"], h.Select(x => x.Name));
        // Money formats the sum of the last 365 days' hacks in billions with two decimals.
        Assert.Equal("$1.52B", Watchdog.Money(h.Where(x => x.Date > DateTime.Now.AddDays(-365)).Sum(x => x.Amount)));
        Assert.Equal(("Ethereum, Arbitrum", null), (h[0].Chain, h[0].Returned));
        // Returned is null when nothing came back, and an amount when some did.
        Assert.Equal(("Protocol Logic", 4_000_000.0), (h[1].Technique, h[1].Returned)); // no technique: its classification
    }

    [Fact]
    public async Task Hacks_KevListOfTheLastSixtyDays()
    {
        // The 60-day window is applied here by the test, not by ExploitedVulnsAsync; Ticker is an
        // empty string where none is given.
        var v = (await HacksData.ExploitedVulnsAsync()).Where(x => x.Added > DateTime.Now.AddDays(-60)).ToList();
        Assert.Equal(["CVE-2026-21333", "CVE-2026-0012", "CVE-2026-1120", "CVE-2026-20352", "CVE-2025-55180", "CVE-2025-53770"], v.Select(x => x.Cve));
        Assert.Equal(["MSFT", "FTNT", "MSFT", "CSCO", "", "MSFT"], v.Select(x => x.Ticker));
        Assert.Equal([false, true, false, true, false, true], v.Select(x => x.Ransomware));
    }

    [Fact]
    public async Task Hacks_BreachNewsFromSevenFeeds_DedupedAndTagged()
    {
        var n = await HacksData.BreachNewsAsync();
        // The story on two feeds is kept once, from the feed listed first (BleepingComputer, 9h ago).
        Assert.Equal(["BleepingComputer", "The Record", "DataBreaches.net", "BleepingComputer", "SecurityWeek", "The Hacker News", "rekt.news (crypto)", "Krebs on Security"], n.Select(x => x.Source));
        // Each story carries one tag, in the same order as the sources above.
        Assert.Equal(["Ransomware", "Breach / leak", "Breach / leak", "Exploit", "Exploit", "Security", "Crypto hack", "Security"], n.Select(x => x.Tag));
        Assert.InRange(n[3].Time, DateTime.Now.AddHours(-9.1), DateTime.Now.AddHours(-8.9));
    }

    [Fact]
    public async Task EnforcementNews_DojPressReleases_AndOfacSanctions()
    {
        var news = await DirtyMoneyData.EnforcementNewsAsync();
        var doj = news.Where(x => x.Source == "DOJ").ToList();
        // Only press releases about enforcement, from the last 60 days, newest first.
        Assert.Equal(["Founder of Crypto Mixing Service Sentenced for Money Laundering Conspiracy", "Two Executives Charged in $300 Million Ponzi Scheme",
            "Pharmaceutical Distributor Agrees to Pay $45 Million to Resolve Kickback Allegations"], doj.Select(x => x.Title));
        Assert.All(doj, x => Assert.Equal("Prosecution", x.Tag));
        Assert.Equal("https://www.justice.gov/opa/pr/two-executives-charged-ponzi-scheme", doj[1].Url);
        // OFAC's actions of the last 60 days, all tagged as sanctions.
        Assert.Equal(6, news.Count(x => x is { Source: "Treasury OFAC", Tag: "Sanctions" }));
    }
}
