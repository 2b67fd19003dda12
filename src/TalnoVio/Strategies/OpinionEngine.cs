namespace TalnoVio.Strategies;

/// <summary>Puts a backtest in the context of where the price stands now against its signal bar.</summary>
public static class OpinionEngine
{
    public static BacktestResult AttachPriceContext(BacktestResult result, double[] closes, List<Candle> candles, int signalBar)
    {
        double at = closes[signalBar], now = closes[^1];
        return result with
        {
            PriceContext = $"Signal {candles[signalBar].Time:yyyy-MM-dd} at ${at:0.####}; now ${now:0.####} ({(at > 0 ? (now / at - 1) * 100 : 0):+0.0;-0.0}% since)"
        };
    }
}
