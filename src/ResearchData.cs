namespace TalnoVio.Desktop;

/// <summary>Company facts, peers, quotes and option chains for the Research and Pro screens.</summary>
public static partial class ResearchData
{
    /// <summary>One listed option at one strike; prices are null where the exchange shows none.</summary>
    public sealed record OptionRow(double Strike, double? Bid, double? Ask, double? Last, long? Volume, long? OpenInterest, double? Iv);

    /// <summary>
    /// The calls and puts of one expiry, with the underlying's price, all listed expiries, and the
    /// put/call open-interest ratio, max-pain strike and expected move (straddle price) read from it.
    /// </summary>
    public sealed record OptionChain(string Symbol, double? Underlying, DateTime Expiry, List<DateTime> Expirations,
        List<OptionRow> Calls, List<OptionRow> Puts, double? PutCallOi, double? MaxPain, double? ExpectedMove);
}
