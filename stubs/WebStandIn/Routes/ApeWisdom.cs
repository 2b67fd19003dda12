// Stands in for ApeWisdom's Reddit-mention counts, https://apewisdom.io/api/v1.0/filter/{filter}/page/{n}: the stocks
// (or, for all-crypto and other crypto filters, the coins as "BTC.X") of stubs/data/yahoo/symbols.csv, their mentions
// drawn from the filter, the day and how wild the symbol is (its volatility), ranked, 100 to a page.
using System.Text.Json.Nodes;

namespace WebStandIn.Routes;

public static class ApeWisdom
{
    /// <summary>Every symbol of the filter's kind with its mentions on <paramref name="day"/>, most mentioned first.</summary>
    internal static List<(Inst I, string Ticker, int Mentions)> Ranked(string filter, DateTime day)
    {
        bool crypto = filter.Contains("crypto", StringComparison.OrdinalIgnoreCase);
        return Prices.All.Where(i => crypto ? i.Crypto : i.Type == "EQUITY")
            .Select(i => (i, Ticker: crypto ? i.Symbol.Replace("-USD", "") + ".X" : i.Symbol,
                Mentions: (int)Math.Round(3000 * Math.Pow(i.Vol, 3) * Math.Exp(0.6 * Prices.Z(filter + "|" + i.Symbol + "|" + day.ToString("yyyyMMdd"))))))
            .Where(x => x.Mentions > 0).OrderByDescending(x => x.Mentions).ToList();
    }

    public static void Register(Router r) => r.Add("apewisdom.io", "GET", "/api/v1.0/filter/([A-Za-z0-9_-]+)(?:/page/(\\d+))?/?", (_, m) =>
    {
        string filter = m.Groups[1].Value;
        int page = m.Groups[2].Success ? Math.Max(1, int.Parse(m.Groups[2].Value)) : 1;
        var today = Ranked(filter, DateTime.UtcNow.Date);
        var before = Ranked(filter, DateTime.UtcNow.Date.AddDays(-1));
        var results = today.Select((x, k) => (x, k)).Skip((page - 1) * 100).Take(100).Select(t =>
        {
            int was = before.FindIndex(b => b.Ticker == t.x.Ticker);
            return (JsonNode)new JsonObject
            {
                ["rank"] = t.k + 1, ["ticker"] = t.x.Ticker, ["name"] = t.x.I.Name.Replace(" USD", ""),
                ["mentions"] = t.x.Mentions.ToString(), ["upvotes"] = (t.x.Mentions * 7).ToString(),
                ["rank_24h_ago"] = (was + 1).ToString(), ["mentions_24h_ago"] = before[was].Mentions.ToString(),
            };
        }).ToArray();
        return Response.Json(new JsonObject
        {
            ["count"] = today.Count, ["pages"] = (today.Count + 99) / 100, ["currentPage"] = page, ["results"] = new JsonArray(results),
        });
    });
}
