using System.Text.Json;
using TalnoVio.Sources;

namespace TalnoVio.Desktop;

/// <summary>
/// The smart-money data already on this machine: the Congress trades the House and Senate readers
/// cached (house/*.json, senate/*.json) and the insider filings of the Form 4 reader (form4/*.json) and
/// the insider desk (insider-buys-v2.json). Read once per cache folder and kept for five minutes.
/// </summary>
public static class SmartMoneyIndex
{
    private sealed record Snapshot(DateTime Built, List<CongressTrade> Congress, List<InsiderFiling> Insiders);
    private static readonly Dictionary<string, Snapshot> Cache = new();

    /// <summary>Forgets what was read, so the next call reads the folder again.</summary>
    public static void Invalidate() { lock (Cache) Cache.Clear(); }

    private static Snapshot Load(string cacheDir)
    {
        lock (Cache)
        {
            if (Cache.TryGetValue(cacheDir, out var s) && DateTime.Now - s.Built < TimeSpan.FromMinutes(5)) return s;
            var congress = new[] { "house", "senate" }.Where(d => Directory.Exists(Path.Combine(cacheDir, d)))
                .SelectMany(d => Directory.GetFiles(Path.Combine(cacheDir, d), "*.json"))
                .SelectMany(f => JsonSerializer.Deserialize<List<CongressTrade>>(File.ReadAllText(f)) ?? []).ToList();
            var insiders = Directory.Exists(Path.Combine(cacheDir, "form4"))
                ? Directory.GetFiles(Path.Combine(cacheDir, "form4"), "*.json").Select(f => File.ReadAllText(f))
                    .Where(t => t != "null").Select(t => JsonSerializer.Deserialize<InsiderFiling>(t)!).ToList()
                : [];
            var desk = Path.Combine(cacheDir, "insider-buys-v2.json");
            if (File.Exists(desk)) insiders.AddRange(JsonSerializer.Deserialize<List<InsiderFiling>>(File.ReadAllText(desk)) ?? []);
            // The desk keeps OpenInsider's rows under their SEC link, which holds the same 18-digit accession.
            insiders = insiders.DistinctBy(i => System.Text.RegularExpressions.Regex.Match(i.Accession, @"\d{18}") is { Success: true } m ? m.Value : i.Accession).ToList();
            return Cache[cacheDir] = new Snapshot(DateTime.Now, congress, insiders);
        }
    }

    /// <summary>Congress trades filed in the last <paramref name="congressDays"/> days and insider purchases
    /// made in the last <paramref name="insiderDays"/> days, newest first.</summary>
    public static (List<CongressTrade> congress, List<InsiderFiling> insiders) Recent(string cacheDir, int congressDays, int insiderDays)
    {
        var s = Load(cacheDir);
        return (s.Congress.Where(c => c.Filed >= DateTime.Today.AddDays(-congressDays)).OrderByDescending(c => c.Filed).ToList(),
                s.Insiders.Where(i => i.Bought > 0 && (i.TradeDate ?? i.Seen) >= DateTime.Today.AddDays(-insiderDays))
                    .OrderByDescending(i => i.TradeDate ?? i.Seen).ToList());
    }

    /// <summary>Every cached Congress and insider trade in <paramref name="ticker"/>, newest first, and a one-line summary.</summary>
    public static (List<WhoRow> rows, string summary) ForTicker(string ticker, string cacheDir)
    {
        var s = Load(cacheDir);
        var key = Util.Norm(ticker);
        var congress = s.Congress.Where(c => Util.Norm(c.Ticker) == key).ToList();
        var insiders = s.Insiders.Where(i => Util.Norm(i.Ticker) == key).ToList();
        var rows = congress.Select(c => (When: c.TradeDate, Row: new WhoRow(c.TradeDate.ToString("MMM d, yyyy"),
                (c.StateDst.Length >= 4 ? "Rep. " : "Sen. ") + c.Member, c.Side.ToString().ToUpperInvariant(), c.AmountText,
                $"{c.Owner} · {c.Asset} · filed {c.Filed:MMM d}")))
            .Concat(insiders.SelectMany(i => new[] { (Side: "BUY", Usd: i.Bought), (Side: "SELL", Usd: i.Sold) }.Where(x => x.Usd > 0)
                .Select(x => (When: i.TradeDate ?? i.Seen, Row: new WhoRow((i.TradeDate ?? i.Seen).ToString("MMM d, yyyy"),
                    $"{i.Owner} ({i.Role})", x.Side, "$" + x.Usd.ToString("N0"), $"{i.Company} · SEC Form 4")))))
            .OrderByDescending(r => r.When).Select(r => r.Row).ToList();
        if (rows.Count == 0) return (rows, "no Congress or insider trades in the filings read so far (open Smart money to load them).");
        int cBuys = congress.Count(c => c.Side == CongressSide.Buy), iBuys = insiders.Count(i => i.Bought > 0);
        return (rows, $"{congress.Count} Congress trade{(congress.Count == 1 ? "" : "s")} ({cBuys} buys) · " +
                      $"{insiders.Count} insider filing{(insiders.Count == 1 ? "" : "s")} ({iBuys} buys, ${insiders.Sum(i => i.Bought):N0} bought, ${insiders.Sum(i => i.Sold):N0} sold)");
    }
}
