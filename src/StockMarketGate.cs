namespace TalnoVio.Desktop;

/// <summary>Whether stocks can trade now: the broker's clock, or the session hours when it can't be asked.</summary>
public static class StockMarketGate
{
    public static async Task<bool> IsOpenAsync(BotHost host)
    {
        try { return await host.Alpaca.IsMarketOpenAsync(); }
        catch (HttpRequestException) { return MarketClock.Status(DateTime.UtcNow).Open; }
    }
}
