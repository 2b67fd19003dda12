/*
 * Held position with symbol, quantity, market value, unrealized profit/loss percent and a crypto
 * flag.
 */
namespace TalnoVio;

public sealed record Position(string Symbol, decimal Qty, decimal MarketValue, decimal UnrealizedPlPct, bool IsCrypto);
