// Stands in for StockTwits' trending symbols, https://api.stocktwits.com/api/2/trending/symbols.json: thirty stocks and
// coins of stubs/data/yahoo/symbols.csv (coins as "BTC.X"), picked by the hour and how wild each is, each with a
// trend summary from the Yahoo stand-in's move of the day.
using System.Text.Json.Nodes;

namespace WebStandIn.Routes;

public static class StockTwits
{
    public static void Register(Router r) => r.Add("api.stocktwits.com", "GET", "/api/2/trending/symbols\\.json", (q, _) =>
    {
        string hour = DateTime.UtcNow.ToString("yyyyMMddHH");
        var picks = Prices.All.Where(i => i.Type == "EQUITY" || i.Crypto)
            .OrderByDescending(i => i.Vol * Math.Exp(Prices.Z("st|" + hour + "|" + i.Symbol))).Take(Math.Clamp(q.QInt("limit", 30), 1, 30));
        var symbols = picks.Select((i, k) =>
        {
            var s = Prices.Snapshot(i);
            string sym = i.Crypto ? i.Symbol.Replace("-USD", ".X") : i.Symbol, title = i.Name.Replace(" USD", "");
            return (JsonNode)new JsonObject
            {
                ["id"] = 600 + (int)(Prices.U("id|" + i.Symbol) * 90_000), ["symbol"] = sym, ["title"] = title, ["aliases"] = new JsonArray(),
                ["is_following"] = false, ["watchlist_count"] = (int)(i.Vol * 200_000 * Prices.U("w|" + i.Symbol)) + 1000, ["trending_score"] = Math.Round(30 - k * 0.7, 2),
                ["trends"] = new JsonObject { ["summary"] = $"{title} is trending as it {(s.ChangePct >= 0 ? "rises" : "falls")} {Math.Abs(s.ChangePct):0.0}% on the day." },
            };
        }).ToArray();
        return Response.Json(new JsonObject { ["response"] = new JsonObject { ["status"] = 200 }, ["symbols"] = new JsonArray(symbols) });
    });
}
