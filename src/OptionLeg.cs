namespace TalnoVio.Desktop;

/// <summary>
/// One leg of a position: an option leg, or a "Stock" leg standing for shares (100 per contract).
/// </summary>
public sealed record OptionLeg(string Kind, bool Long, double Strike, double Premium, int Contracts = 1)
{
    /// <summary>
    /// The match is exact and case-sensitive, so "stock" or "STOCK" is treated as an option kind.
    /// </summary>
    public bool IsStock => Kind == "Stock";

    /// <summary>
    /// A stock leg shows shares as Contracts × 100 and ignores Strike; an option leg shows
    /// contracts and strike. Example: Stock, Long, 2 contracts, premium 41.5 reads "Buy 200 shares
    /// @ 41.50"; Call, short, strike 105.5, premium 2 reads "Sell 1 105.5 Call @ 2.00".
    /// </summary>
    public string Label => IsStock
        ? $"{(Long ? "Buy" : "Sell")} {Contracts * 100} shares @ {Premium:0.00}"
        : $"{(Long ? "Buy" : "Sell")} {Contracts} {Strike:0.##} {Kind} @ {Premium:0.00}";
}
