// Stands in for the Steam Community Market search, https://steamcommunity.com/market/search/render/?appid=730&norender=1
// (start, count, sort_column=price|quantity|name, sort_dir, query): the CS2 items of stubs/data/collectibles/cs2.csv whose
// name holds every word of the query, their lowest listing in cents moving a little each day; item pictures on
// https://community.cloudflare.steamstatic.com/economy/image/ are answered with a generated PNG.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace WebStandIn.Routes;

public static class SteamMarket
{
    static List<Dictionary<string, string>> Items => Data.Csv("collectibles", "cs2.csv");
    static string Icon(string hash) => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(hash))).Replace('+', '-').Replace('/', '_').TrimEnd('=');
    static long Cents(Dictionary<string, string> i) =>
        (long)Math.Round(double.Parse(i["usd"], CultureInfo.InvariantCulture) * 100 * Math.Exp(0.02 * Prices.Z("steam|" + i["hash_name"] + "|" + DateTime.UtcNow.ToString("yyyyMMdd"))));

    public static void Register(Router r)
    {
        r.Add("steamcommunity.com", "GET", "/market/search/render/?", (q, _) =>
        {
            // Any appid but 730 gets an empty result, while the real market lists other games'
            // items too.
            if (q.Q("appid") != "730") return Response.Json(new JsonObject { ["success"] = true, ["start"] = 0, ["pagesize"] = 0, ["total_count"] = 0, ["results"] = new JsonArray() });
            var words = q.Q("query").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var all = Items.Where(i => words.All(w => i["hash_name"].Contains(w, StringComparison.OrdinalIgnoreCase)));
            all = q.Q("sort_column") switch
            {
                "price" => all.OrderBy(Cents), "quantity" => all.OrderBy(i => int.Parse(i["listings"])), "name" => all.OrderBy(i => i["hash_name"], StringComparer.Ordinal), _ => all,
            };
            var list = all.ToList();
            if (q.Q("sort_dir") == "desc") list.Reverse();
            int start = Math.Max(0, q.QInt("start", 0)), count = Math.Clamp(q.QInt("count", 10), 1, 100);
            return Response.Json(new JsonObject
            {
                ["success"] = true, ["start"] = start, ["pagesize"] = count, ["total_count"] = list.Count,
                ["searchdata"] = new JsonObject { ["query"] = q.Q("query"), ["appid"] = 730 },
                ["results"] = new JsonArray(list.Skip(start).Take(count).Select(i => (JsonNode)new JsonObject
                {
                    ["name"] = i["hash_name"], ["hash_name"] = i["hash_name"], ["sell_listings"] = int.Parse(i["listings"]),
                    ["sell_price"] = Cents(i), ["sell_price_text"] = $"${Cents(i) / 100.0:N2}", ["app_name"] = "Counter-Strike 2",
                    ["asset_description"] = new JsonObject
                    {
                        ["appid"] = 730, ["icon_url"] = Icon(i["hash_name"]), ["tradable"] = 1, ["name"] = i["hash_name"],
                        ["market_hash_name"] = i["hash_name"], ["type"] = i["type"],
                    },
                }).ToArray()),
            });
        });
        // The icon name of a listed item is answered with a PNG generated from that name, not the
        // item's picture.
        r.Add("community.cloudflare.steamstatic.com", "GET", "/economy/image/([A-Za-z0-9_-]+)/(?:256fx256f|512fx512f|62fx62f)", (_, m) =>
            Items.Any(i => Icon(i["hash_name"]) == m.Groups[1].Value) ? Response.Bytes(Legislators.Png(m.Groups[1].Value), "image/png") : Response.NotFound());
    }
}
