// Stands in for PriceCharting's product API, https://www.pricecharting.com/api/product?t={token}&q={search}: the
// best match among the games and consoles of stubs/data/collectibles/games.csv (most query words found in its name
// and console), its loose, complete-in-box and new prices in cents moving a little each day. The token must be one
// of stubs/data/collectibles/pricecharting-tokens.txt; anything else, or no match, is its error status.
using System.Globalization;
using System.Text.Json.Nodes;

namespace WebStandIn.Routes;

public static class PriceCharting
{
    static readonly char[] Seps = [' ', ',', '(', ')', ':', '-', '\'', '.', '/'];

    public static void Register(Router r) => r.Add("www.pricecharting.com", "GET", "/api/product", (q, _) =>
    {
        if (!Data.Text("collectibles", "pricecharting-tokens.txt").Split('\n', StringSplitOptions.TrimEntries).Contains(q.Q("t")) || q.Q("t").Length == 0)
            return Response.Json(new JsonObject { ["status"] = "error", ["error-message"] = "invalid access token" });
        var words = q.Q("q").ToLowerInvariant().Split(Seps, StringSplitOptions.RemoveEmptyEntries);
        var best = Data.Csv("collectibles", "games.csv")
            .Select(g => (g, hits: words.Count(w => (g["name"] + " " + g["console"]).ToLowerInvariant().Split(Seps, StringSplitOptions.RemoveEmptyEntries).Contains(w))))
            .OrderByDescending(x => x.hits).FirstOrDefault();
        if (words.Length == 0 || best.hits * 3 < words.Length * 2)
            return Response.Json(new JsonObject { ["status"] = "error", ["error-message"] = "no matching product" });
        var g = best.g;
        JsonNode? Cents(string k) => double.TryParse(g[k], NumberStyles.Float, CultureInfo.InvariantCulture, out var usd)
            ? (long)Math.Round(usd * 100 * Math.Exp(0.02 * Prices.Z("pc|" + g["name"] + "|" + k + "|" + DateTime.UtcNow.ToString("yyyyMMdd")))) : null;
        return Response.Json(new JsonObject
        {
            ["status"] = "success", ["id"] = ((int)(Prices.U("pcid|" + g["name"]) * 9_000_000)).ToString(),
            ["product-name"] = g["name"], ["console-name"] = g["console"],
            ["loose-price"] = Cents("loose"), ["cib-price"] = Cents("cib"), ["new-price"] = Cents("new"),
        });
    });
}
