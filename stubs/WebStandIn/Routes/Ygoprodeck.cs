// Stands in for YGOPRODeck's Yu-Gi-Oh! card database, https://db.ygoprodeck.com/api/v7/cardinfo.php: by ?id=, by
// ?name= (exact names joined by |) or by ?fname= (names containing it, paged by num and offset), from
// stubs/data/collectibles/yugioh.csv, with each printing's set price and the shops' prices (strings, moving a little
// each day); no match is its 400 error. Card pictures on https://images.ygoprodeck.com are answered with a generated PNG.
using System.Globalization;
using System.Text.Json.Nodes;

namespace WebStandIn.Routes;

public static class Ygoprodeck
{
    static List<Dictionary<string, string>> Cards => Data.Csv("collectibles", "yugioh.csv");
    static string P(string id, string k, string v) =>
        (double.Parse(v, CultureInfo.InvariantCulture) * Math.Exp(0.02 * Prices.Z("ygo|" + id + "|" + k + "|" + DateTime.UtcNow.ToString("yyyyMMdd")))).ToString("0.00", CultureInfo.InvariantCulture);

    public static void Register(Router r)
    {
        r.Add("db.ygoprodeck.com", "GET", "/api/v7/cardinfo\\.php", (q, _) =>
        {
            var names = q.Q("name").Split('|', StringSplitOptions.RemoveEmptyEntries);
            var cards = Cards.Where(c => q.Query.ContainsKey("id") ? c["id"] == q.Q("id").TrimStart('0')
                : q.Query.ContainsKey("name") ? names.Contains(c["name"], StringComparer.OrdinalIgnoreCase)
                : c["name"].Contains(q.Q("fname"), StringComparison.OrdinalIgnoreCase)).ToList();
            if (q.Query.ContainsKey("num")) cards = cards.Skip(q.QInt("offset", 0)).Take(q.QInt("num", 100)).ToList();
            if (cards.Count == 0)
                return Response.Json(new JsonObject { ["error"] = "No card matching your query was found in the database. Please see https://db.ygoprodeck.com/api-guide/ for syntax usage." }, 400);
            return Response.Json(new JsonObject
            {
                ["data"] = new JsonArray(cards.Select(c => (JsonNode)new JsonObject
                {
                    ["id"] = long.Parse(c["id"]), ["name"] = c["name"], ["type"] = c["type"],
                    ["card_sets"] = new JsonArray(c["sets"].Split(';').Select(s => s.Split('|')).Select(s => (JsonNode)new JsonObject
                    {
                        ["set_name"] = s[1], ["set_code"] = s[0], ["set_rarity"] = s[2], ["set_price"] = P(c["id"], s[0], s[3]),
                    }).ToArray()),
                    ["card_images"] = new JsonArray(new JsonObject
                    {
                        ["id"] = long.Parse(c["id"]), ["image_url"] = $"https://images.ygoprodeck.com/images/cards/{c["id"]}.jpg",
                        ["image_url_small"] = $"https://images.ygoprodeck.com/images/cards_small/{c["id"]}.jpg",
                    }),
                    ["card_prices"] = new JsonArray(new JsonObject
                    {
                        ["cardmarket_price"] = P(c["id"], "cm", c["cardmarket"]), ["tcgplayer_price"] = P(c["id"], "tcg", c["tcgplayer"]),
                        ["ebay_price"] = P(c["id"], "ebay", c["ebay"]), ["amazon_price"] = P(c["id"], "amzn", c["amazon"]),
                        ["coolstuffinc_price"] = P(c["id"], "csi", c["coolstuffinc"]),
                    }),
                }).ToArray()),
            });
        });
        r.Add("images.ygoprodeck.com", "GET", "/images/(?:cards|cards_small)/(\\d+)\\.jpg", (_, m) =>
            Cards.Any(c => c["id"] == m.Groups[1].Value) ? Response.Bytes(Legislators.Png("ygo" + m.Groups[1].Value), "image/png") : Response.NotFound());
    }
}
