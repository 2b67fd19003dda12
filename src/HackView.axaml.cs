using Avalonia.Media;

namespace TalnoVio.Desktop
{
    /// <summary>One Sec-Hack panel row.</summary>
    public sealed record SecHackRow(string Company, string When, string Ticker, bool HasTicker, string Move, IBrush MoveFg, string Url);

    /// <summary>One Hack-Forums panel row.</summary>
    public sealed record CryptoHackRow(string Name, string Line, string Amount);

    /// <summary>One datarepq panel row.</summary>
    public sealed record VulnRow(string Vendor, string Ticker, string Name, string When, string Cve, string Ransom, string Url);
}
