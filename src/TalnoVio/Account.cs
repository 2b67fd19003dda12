/*
 * Account snapshot with equity, prior equity, cash and a trading-blocked flag.
 */
namespace TalnoVio;

public sealed record Account(decimal Equity, decimal LastEquity, decimal Cash, bool TradingBlocked)
{
    /// <summary>
    /// Percent change from LastEquity, e.g. 110 against 100 gives 10; a LastEquity of zero or below
    /// yields 0, avoiding division by zero.
    /// </summary>
    public decimal DayChangePct => LastEquity > 0 ? (Equity - LastEquity) / LastEquity * 100 : 0;
}
