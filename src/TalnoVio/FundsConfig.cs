using System.Collections.Generic;

namespace TalnoVio;

/// <summary>
/// Configuration for filings-based sentiment: watch whether Berkshire Hathaway (and other big
/// activist filers) are buying or selling. Source: SEC EDGAR 13F-HR, which only lists SEC-registered
/// securities (stocks, and stock ETFs) — not gold, crypto or futures.
///
/// 13F reports are quarterly and arrive up to 45 days late, so signals persist over many scans.
/// </summary>
public sealed class FundsConfig
{
    /// <summary>
    /// Filing checks run only while this is true; on by default.
    /// </summary>
    public bool Enabled { get; set; } = true;
    /// <summary>Investors whose 13F-HRs to mirror. Resolved to SEC filer CIKs at startup.</summary>
    public List<string> Follow { get; set; } = new();
    /// <summary>Minimum position value (USD) in the newer 13F period to count. Filters out noise positions.</summary>
    public decimal MinPositionUsd { get; set; } = 10_000_000m;
    /// <summary>Minimum position increase (%) since the previous 13F to count as a buy signal.</summary>
    public decimal MinAddPct { get; set; } = 25m;
    /// <summary>Ignore holdings dated more than this many days ago (default ~1 month).</summary>
    public int MaxFilingAgeDays { get; set; } = 30;
    /// <summary>
    /// Multiplier applied to this source's sentiment relative to other sources.
    /// </summary>
    public double Weight { get; set; } = 1.0;
    /// <summary>
    /// Six hours (21,600 seconds); holdings filings change quarterly, so frequent scans find little
    /// new.
    /// </summary>
    public int ScanEverySeconds { get; set; } = 6 * 60 * 60;
}
