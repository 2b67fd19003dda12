/*
 * Fetches up to twenty stories from Yahoo's finance search for the Yahoo spelling of a symbol. It
 * keeps those whose related tickers include that symbol or whose title contains the company's
 * first word, and turns each into a NewsRow with a local time and an age label, newest first.
 */
using System.Text.Json;
using TalnoVio.Strategies;

namespace TalnoVio.Desktop;

/// <summary>Company news from Yahoo Finance's search (query2.finance.yahoo.com/v1/finance/search).</summary>
public static class NewsFeed
{
    /// <summary>The latest stories tagged with the ticker or naming the company, newest first.</summary>
    public static async Task<List<NewsRow>> CompanyPulseAsync(string symbol, string company)
    {
        var ticker = History.YahooSymbol(symbol);
        using var doc = await History.GetJsonAsync($"https://query2.finance.yahoo.com/v1/finance/search?q={Uri.EscapeDataString(ticker)}&quotesCount=0&newsCount=20");
        // A null document or a reply without a news array gives an empty list rather than an
        // error.
        if (doc == null || !doc.RootElement.TryGetProperty("news", out var news) || news.ValueKind != JsonValueKind.Array) return [];
        var name = company.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";   // "NVIDIA Corporation" → "NVIDIA"
        return news.EnumerateArray()
            .Where(n => (n.TryGetProperty("relatedTickers", out var t) && t.ValueKind == JsonValueKind.Array && t.EnumerateArray().Any(x => x.GetString() == ticker))
                        || (name.Length > 1 && Util.Str(n, "title").Contains(name, StringComparison.OrdinalIgnoreCase)))
            .Select(n =>
            {
                // A missing or unreadable publish time falls back to zero seconds, so the story is
                // dated at the Unix epoch and sorts last.
                var time = DateTime.UnixEpoch.AddSeconds(double.TryParse(Util.Str(n, "providerPublishTime"), out var s) ? s : 0).ToLocalTime();
                return new NewsRow(time, Watchdog.Ago(time), Util.Str(n, "publisher"), Util.Str(n, "title"), Util.Str(n, "link"));
            })
            .OrderByDescending(n => n.Time).ToList();
    }
}
