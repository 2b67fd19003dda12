using System.Collections.Concurrent;
using System.Text.Json;
using TalnoVio.Strategies;

namespace TalnoVio.Desktop;

/// <summary>Five years of daily closes per ticker for the smart-money scores, fetched once per run and shared.</summary>
public static class PriceHistory
{
    static readonly ConcurrentDictionary<string, Task<SortedList<DateTime, double>?>> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Closes by trading day, or null when the ticker has none or the prices can't be had
    /// (a failed load is not kept, so a later call tries again).</summary>
    public static async Task<SortedList<DateTime, double>?> GetAsync(string ticker)
    {
        var task = Cache.GetOrAdd(ticker, LoadAsync);
        var list = await task;
        if (list == null) Cache.TryRemove(new(ticker, task));
        return list;
    }

    static async Task<SortedList<DateTime, double>?> LoadAsync(string ticker)
    {
        try
        {
            var bars = await History.DailyAsync(ticker, "5y");
            if (bars.Count == 0) return null;
            var list = new SortedList<DateTime, double>();
            foreach (var b in bars) list[b.Time.Date] = b.Close;
            return list;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException) { return null; }
    }

    /// <summary>The first close on or after <paramref name="date"/>'s day; null when the series ends before it.</summary>
    public static double? CloseOnOrAfter(SortedList<DateTime, double> list, DateTime date)
    {
        var keys = list.Keys;
        int lo = 0, hi = keys.Count;
        while (lo < hi) { int mid = (lo + hi) / 2; if (keys[mid] < date.Date) lo = mid + 1; else hi = mid; }
        return lo < keys.Count ? list.Values[lo] : null;
    }

    public static double Latest(SortedList<DateTime, double> list) => list.Values[^1];
}
