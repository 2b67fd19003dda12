namespace TalnoVio;

/// <summary>What one contract of each side costs right now: the ask, as a fraction of $1 (0 when nobody is selling).</summary>
public sealed record KalshiQuote(decimal YesCost, decimal NoCost);
