using System.Text.Json;

namespace TalnoVio.Strategies;

/// <summary>Where a symbol trades against its 50-day average and how far it ran in 10 days,
/// with the bot's trend guard for buys (RiskConfig.TrendFilter).</summary>
public sealed record Trend(double VsSma50Pct, double Change10dPct)
{
    /// <summary>Null when there are fewer than 51 daily bars or the prices can't be had.</summary>
    public static async Task<Trend?> GetAsync(string symbol, bool isCrypto)
    {
        try
        {
            var bars = await History.DailyAsync(isCrypto ? Util.ToPair(symbol) : symbol, "6mo");
            if (bars.Count < 51) return null;
            double last = bars[^1].Close;
            return new Trend((last / bars.TakeLast(50).Average(b => b.Close) - 1) * 100, (last / bars[^11].Close - 1) * 100);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException) { return null; }
    }

    /// <summary>Why the bot would skip a buy: a falling knife under the 50-day average or a parabolic
    /// 10-day run-up; null when the trend passes or the filter is off.</summary>
    public static string? Reject(Trend t, RiskConfig risk) =>
        !risk.TrendFilter ? null
        : t.VsSma50Pct < -(double)risk.MaxBelowSma50Pct ? $"{-t.VsSma50Pct:0.0}% below its 50-day average (limit {risk.MaxBelowSma50Pct:0.#}%)"
        : t.Change10dPct > (double)risk.MaxRunup10dPct ? $"up {t.Change10dPct:0.0}% in 10 days (limit {risk.MaxRunup10dPct:0.#}%)"
        : null;
}
