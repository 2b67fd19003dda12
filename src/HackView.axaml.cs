using Avalonia.Media;

namespace TalnoVio.Desktop
{
    /// <summary>One row of the SEC 8-K Item 1.05 cyber-incident panel.</summary>
    public sealed record SecHackRow(string Company, string When, string Ticker, bool HasTicker, string Move, IBrush MoveFg, string Url);

    /// <summary>One row of the DeFiLlama crypto-exploits panel.</summary>
    public sealed record CryptoHackRow(string Name, string Line, string Amount);

    /// <summary>One row of the CISA Known Exploited Vulnerabilities (KEV) panel.</summary>
    public sealed record VulnRow(string Vendor, string Ticker, string Name, string When, string Cve, string Ransom, string Url);
}
