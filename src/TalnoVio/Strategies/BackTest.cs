namespace TalnoVio.Strategies;

public sealed record BacktestTrade(DateTime Entry, DateTime Exit, double EntryPrice, double ExitPrice,
                                   double PnlPct, string Reason, bool Open);

public sealed record BacktestResult(string Symbol, DateTime From, DateTime To,
    double ReturnPct, double BuyHoldPct, int Trades, double WinRatePct, double AvgTradePct,
    double MaxDrawdownPct, double ExposurePct,
    List<BacktestTrade> TradeList,
    List<(DateTime Date, double Value)> Equity,
    List<(DateTime Date, double Value)> BuyHold)    // just buying the stock instead
{
    /// <summary>
    /// Positive when the strategy returned more than buying and holding over the same span.
    /// </summary>
    public double EdgePct => ReturnPct - BuyHoldPct;   // beating holding is the whole game
    /// <summary>Where the price stood around the signal and what data it came from, for the scan list.</summary>
    public string PriceContext { get; init; } = "";
}
