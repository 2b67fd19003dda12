/*
 * Holds the data for comparing a filer's quarterly holdings: a fixed directory of tracked filers
 * keyed by CIK, per-security holdings that carry current and previous-quarter figures, and a
 * per-filing report that groups them. The report's derived lists read each holding's Status, so
 * whatever fills a report must set it.
 */
namespace TalnoVio;

/// <summary>One investment manager tracked for 13F filings.</summary>
public sealed record FundProfile(string Cik, string Name, string Manager);

public static class FundDirectory
{
    // CIK numbers are the public SEC identifiers for each filer.
    public static readonly FundProfile[] All =
    {
        new("1067983", "Berkshire Hathaway", "Warren Buffett"),
        new("1649339", "Scion Asset Management", "Michael Burry"),
        new("1336528", "Pershing Square", "Bill Ackman"),
        new("1536411", "Duquesne Family Office", "Stanley Druckenmiller"),
        new("1656456", "Appaloosa", "David Tepper"),
        new("1029160", "Soros Fund Management", "George Soros' family office"),
        new("1697748", "ARK Investment Management", "Cathie Wood"),
        new("1350694", "Bridgewater Associates", "Founded by Ray Dalio"),
        new("1423053", "Citadel Advisors", "Ken Griffin"),
        new("1037389", "Renaissance Technologies", "Quant fund (Medallion)"),
        new("2012383", "BlackRock", "Larry Fink · largest asset manager"),
        new("102909", "Vanguard Group", "Index-fund giant"),
    };
}

/// <summary>One line of a fund's portfolio, set against the previous quarter.</summary>
public sealed class Holding
{
    public string Cusip { get; set; } = "";
    public string Issuer { get; set; } = "";
    public string? Ticker { get; set; }
    public decimal Value { get; set; }
    public decimal Shares { get; set; }
    public decimal PrevShares { get; set; }
    public decimal PrevValue { get; set; }

    /// <summary>
    /// Defaults to HOLD; NewBuys and Adds pick up only an exact, case-sensitive NEW or ADD.
    /// </summary>
    public string Status { get; set; } = "HOLD";

    /// <summary>
    /// Percent change in share count: 200 before and 250 now gives (250-200)/200*100 = 25; a
    /// previous count of zero or less yields 0 instead of dividing.
    /// </summary>
    public decimal ChangePct => PrevShares > 0 ? (Shares - PrevShares) / PrevShares * 100 : 0;
    public string Label => Ticker ?? Issuer;
}

public sealed class FundReport
{
    public FundProfile Fund { get; set; } = new("", "", "");
    public string Accession { get; set; } = "";
    public string FilingUrl { get; set; } = "";
    public DateTime Period { get; set; }
    public DateTime Filed { get; set; }
    public decimal TotalValue { get; set; }
    public int PositionCount { get; set; }
    public List<Holding> Holdings { get; set; } = new();
    /// <summary>
    /// Kept outside Holdings, so NewBuys and Adds never include these.
    /// </summary>
    public List<Holding> SoldOut { get; set; } = new();

    public IEnumerable<Holding> NewBuys => Holdings.Where(h => h.Status == "NEW").OrderByDescending(h => h.Value);
    /// <summary>
    /// Adds rank by value gained over the previous quarter, largest first: 1000 now against 600
    /// before sorts on 400.
    /// </summary>
    public IEnumerable<Holding> Adds => Holdings.Where(h => h.Status == "ADD").OrderByDescending(h => h.Value - h.PrevValue);
}
