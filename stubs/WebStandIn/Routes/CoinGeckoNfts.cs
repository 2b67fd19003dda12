// Stands in for CoinGecko's NFT data, https://api.coingecko.com/api/v3: /nfts/list (by market cap, paged), /nfts/{id}
// (floor in the chain's coin and in USD, 24h change, volume, market cap, links, pictures), /search?query= (coins of
// stubs/data/yahoo/symbols.csv and collections whose name or id holds the query) and the NFTs of /search/trending
// (Routes/CoinGecko.cs), for the collections of stubs/data/collectibles/nfts.csv, floors moving each day and priced in
// USD by the stand-in's ETH or SOL price; collection pictures on https://coin-images.coingecko.com/nft_contracts/.
using System.Globalization;
using System.Text.Json.Nodes;

namespace WebStandIn.Routes;

public static class CoinGeckoNfts
{
    const string Host = "api.coingecko.com";
    static List<Dictionary<string, string>> All => Data.Csv("collectibles", "nfts.csv");
    static string Coin(Dictionary<string, string> n) => n["platform"] == "solana" ? "SOL" : "ETH";
    static double Native(Dictionary<string, string> n, int daysAgo) =>
        double.Parse(n["floor"], CultureInfo.InvariantCulture) * Math.Exp(0.05 * Prices.Z("nft|" + n["id"] + "|" + DateTime.UtcNow.Date.AddDays(-daysAgo).ToString("yyyyMMdd")));
    static double Usd(Dictionary<string, string> n, int daysAgo) => Native(n, daysAgo) * Prices.Snapshot(Prices.Find(Coin(n) + "-USD")!).Price;
    static double Change(Dictionary<string, string> n) => Math.Round((Usd(n, 0) / Usd(n, 1) - 1) * 100, 2);
    static double Volume(Dictionary<string, string> n) => Math.Round(Usd(n, 0) * int.Parse(n["supply"]) * 0.004 * Math.Exp(0.5 * Prices.Z("nftvol|" + n["id"] + DateTime.UtcNow.ToString("yyyyMMdd"))));
    static int Num(string id) => 1 + (int)(Prices.U("nftimg|" + id) * 9000);
    static string Img(string id, string size) => $"https://coin-images.coingecko.com/nft_contracts/images/{Num(id)}/{size}/{id}.png";

    /// <summary>The NFTs of /search/trending: seven collections picked by the hour.</summary>
    public static JsonArray Trending()
    {
        string hour = DateTime.UtcNow.ToString("yyyyMMddHH");
        return new JsonArray(All.OrderByDescending(n => Prices.U("cgnft|" + hour + "|" + n["id"])).Take(7).Select(n => (JsonNode)new JsonObject
        {
            ["id"] = n["id"], ["name"] = n["name"], ["symbol"] = n["symbol"], ["thumb"] = Img(n["id"], "standard"),
            ["native_currency_symbol"] = Coin(n).ToLowerInvariant(), ["floor_price_in_native_currency"] = Math.Round(Native(n, 0), 4),
            ["floor_price_24h_percentage_change"] = Change(n),
            ["data"] = new JsonObject { ["floor_price"] = $"{Native(n, 0):0.####} {Coin(n)}", ["h24_volume"] = $"{Volume(n) / Usd(n, 0) * Native(n, 0):0.##} {Coin(n)}" },
        }).ToArray());
    }

    public static void Register(Router r)
    {
        r.Add(Host, "GET", "/api/v3/nfts/list", (q, _) =>
        {
            int per = Math.Clamp(q.QInt("per_page", 100), 1, 250), page = Math.Max(1, q.QInt("page", 1));
            // Any order value that starts with market_cap sorts by USD market cap from highest
            // down, even an _asc one, and every other order keeps the CSV's order, whereas
            // CoinGecko honours each order value and direction.
            var list = All.OrderByDescending(n => q.Q("order").StartsWith("market_cap") ? Usd(n, 0) * int.Parse(n["supply"]) : 0).Skip((page - 1) * per).Take(per);
            return Response.Json(new JsonArray(list.Select(n => (JsonNode)new JsonObject
            {
                ["id"] = n["id"], ["contract_address"] = "0x" + Convert.ToHexString(BitConverter.GetBytes(Prices.U(n["id"]))).ToLowerInvariant(),
                ["name"] = n["name"], ["asset_platform_id"] = n["platform"], ["symbol"] = n["symbol"],
            }).ToArray()));
        });
        r.Add(Host, "GET", "/api/v3/nfts/([a-z0-9-]+)", (_, m) =>
        {
            if (All.FirstOrDefault(x => x["id"] == m.Groups[1].Value) is not { } n) return Response.Json(new { error = "NFT collection not found" }, 404);
            double usd = Usd(n, 0), supply = int.Parse(n["supply"]);
            return Response.Json(new JsonObject
            {
                ["id"] = n["id"], ["name"] = n["name"], ["symbol"] = n["symbol"], ["asset_platform_id"] = n["platform"],
                ["image"] = new JsonObject { ["small"] = Img(n["id"], "small"), ["small_2x"] = Img(n["id"], "small_2x") },
                ["native_currency"] = Coin(n) == "SOL" ? "solana" : "ethereum", ["native_currency_symbol"] = Coin(n).ToLowerInvariant(),
                ["floor_price"] = new JsonObject { ["native_currency"] = Math.Round(Native(n, 0), 4), ["usd"] = Math.Round(usd, 2) },
                ["market_cap"] = new JsonObject { ["usd"] = Math.Round(usd * supply) },
                ["volume_24h"] = new JsonObject { ["usd"] = Volume(n) },
                ["floor_price_in_usd_24h_percentage_change"] = Change(n),
                ["number_of_unique_addresses"] = int.Parse(n["owners"]), ["total_supply"] = supply,
                ["links"] = new JsonObject { ["homepage"] = n["homepage"] },
            });
        });
        r.Add(Host, "GET", "/api/v3/search", (q, _) =>
        {
            string s = q.Q("query").Trim();
            bool Hit(string x) => s.Length > 0 && x.Contains(s, StringComparison.OrdinalIgnoreCase);
            // Exchanges, icos and categories always come back empty here, whereas CoinGecko also
            // fills exchanges and categories that match the query.
            return Response.Json(new JsonObject
            {
                ["coins"] = new JsonArray(Prices.All.Where(i => i.Crypto && (Hit(i.Name) || Hit(i.Symbol))).Select(i => (JsonNode)new JsonObject
                {
                    ["id"] = i.Name.Replace(" USD", "").ToLowerInvariant().Replace(' ', '-'), ["name"] = i.Name.Replace(" USD", ""), ["symbol"] = i.Symbol.Replace("-USD", ""),
                }).ToArray()),
                ["exchanges"] = new JsonArray(), ["icos"] = new JsonArray(), ["categories"] = new JsonArray(),
                ["nfts"] = new JsonArray(All.Where(n => Hit(n["name"]) || Hit(n["id"])).Select(n => (JsonNode)new JsonObject
                {
                    ["id"] = n["id"], ["name"] = n["name"], ["symbol"] = n["symbol"], ["thumb"] = Img(n["id"], "thumb"),
                }).ToArray()),
            });
        });
        r.Add("coin-images.coingecko.com", "GET", "/nft_contracts/images/\\d+/(?:thumb|standard|small|small_2x)/([a-z0-9-]+)\\.png", (_, m) =>
            All.Any(n => n["id"] == m.Groups[1].Value) ? Response.Bytes(Legislators.Png(m.Groups[1].Value), "image/png") : Response.NotFound());
    }
}
