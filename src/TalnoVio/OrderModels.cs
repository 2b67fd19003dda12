
/*
 * Defines the order shapes: a normalized request with optional sizing, pricing and bracket fields
 * that can render a one-line summary, and a flat record of an open order as the broker reports it.
 */
namespace TalnoVio;

/// <summary>
/// A normalized order request that the execution engine turns into one broker call.
/// </summary>
public sealed record OrderRequest(
    string Symbol,
    Side Side,
    bool Crypto,
    OrderType Type,
    decimal? Qty = null,
    decimal? Notional = null,
    decimal? LimitPrice = null,
    decimal? StopPrice = null,
    decimal? TrailPercent = null,
    decimal? TakeProfit = null,
    decimal? StopLoss = null,
    bool GoodTillCanceled = false)
{
    /// <summary>
    /// Either leg alone makes the order a bracket; both are not required.
    /// </summary>
    public bool IsBracket => TakeProfit.HasValue || StopLoss.HasValue;

    public string Describe()
    {
        // Notional takes precedence over Qty when both are set, e.g. Notional 1500 gives
        // "$1,500.00 of AAPL" in an en-US culture.
        var size = Notional is { } n ? $"${n:N2} of {Symbol}" : $"{Qty:0.######} {Symbol}";
        // Any type not listed falls to "market"; a null price renders as empty text.
        string px = Type switch
        {
            OrderType.Limit => $"limit {LimitPrice:0.####}",
            OrderType.Stop => $"stop {StopPrice:0.####}",
            OrderType.StopLimit => $"stop {StopPrice:0.####} / limit {LimitPrice:0.####}",
            OrderType.TrailingStop => $"trailing stop {TrailPercent:0.##}%",
            _ => "market",
        };
        string extra = IsBracket ? $" + bracket (take-profit {TakeProfit:0.####}, stop-loss {StopLoss:0.####})" : "";
        // Every non-Buy side prints SELL.
        return $"{(Side == Side.Buy ? "BUY" : "SELL")} {size} · {px}{extra} · {(GoodTillCanceled ? "good till canceled" : "day")}";
    }
}

/// <summary>An open order as reported by the broker, for the status dashboard.</summary>
public sealed record OpenOrder(
    string Id,
    string Symbol,
    string Side,
    string Type,
    decimal Qty,
    decimal? Notional,
    decimal? LimitPrice,
    decimal? StopPrice,
    decimal? TrailPercent,
    string Status,
    DateTime Created,
    string Note);
