// Stands in for the CoinGecko public-treasury API, https://api.coingecko.com/api/v3: holders of a
// coin (/{companies|governments}/public_treasury/{coin}), /entities/list (paged) and an entity's
// /public_treasury/{id}/transaction_history, computed from stubs/data/coingecko/treasury.json; and /search/trending:
// up to fifteen coins of stubs/data/yahoo/symbols.csv picked by the hour and how wild each is, priced like the Yahoo
// stand-in, their logos on https://coin-images.coingecko.com answered with a generated PNG (its NFTs: Routes/CoinGeckoNfts.cs).
using System.Text.Json.Nodes;

namespace WebStandIn.Routes;

public static class CoinGecko
{
    const string Host = "api.coingecko.com";

    public static void Register(Router r)
    {
        r.Add(Host, "GET", "/api/v3/(companies|governments)/public_treasury/([a-z-]+)", (_, m) => Holders(m.Groups[1].Value, m.Groups[2].Value));
        r.Add(Host, "GET", "/api/v3/entities/list", (q, _) => Entities(q));
        r.Add(Host, "GET", "/api/v3/public_treasury/([^/]+)/transaction_history", (q, m) => History(q, m.Groups[1].Value));
        r.Add(Host, "GET", "/api/v3/search/trending", (_, _) => Trending());
        // Any known coin's logo gets the same generated PNG, whatever image number and size the
        // path asks for. The real image host serves the coin's actual logo at each size.
        r.Add("coin-images.coingecko.com", "GET", "/coins/images/\\d+/(thumb|small|large)/([a-z0-9-]+)\\.png", (_, m) =>
            Coins().Any(c => c.Id == m.Groups[2].Value) ? Response.Bytes(Legislators.Png(m.Groups[2].Value), "image/png") : Response.NotFound());
    }

    /// <summary>The stand-in's coins with their CoinGecko-style ids ("Shiba Inu USD" is shiba-inu) and market-cap ranks.</summary>
    static List<(Inst I, string Id, int Rank)> Coins() => Prices.All.Where(i => i.Crypto).OrderByDescending(i => i.MarketCapB)
        .Select((i, k) => (i, i.Name.Replace(" USD", "").ToLowerInvariant().Replace(' ', '-'), k + 1)).ToList();

    static Response Trending()
    {
        string hour = DateTime.UtcNow.ToString("yyyyMMddHH");
        // Trending here is reshuffled every UTC hour and leans toward the most volatile coins; it
        // does not follow what users search for.
        var picks = Coins().OrderByDescending(c => c.I.Vol * Math.Exp(Prices.Z("cg|" + hour + "|" + c.Id))).Take(15);
        double btc = Prices.Snapshot(Prices.Find("BTC-USD")!).Price;
        var coins = picks.Select((c, k) =>
        {
            var s = Prices.Snapshot(c.I);
            string img(string size) => $"https://coin-images.coingecko.com/coins/images/{1 + (int)(Prices.U(c.Id) * 30000)}/{size}/{c.Id}.png";
            return (JsonNode)new JsonObject { ["item"] = new JsonObject
            {
                ["id"] = c.Id, ["coin_id"] = 1 + (int)(Prices.U(c.Id) * 30000), ["name"] = c.I.Name.Replace(" USD", ""), ["symbol"] = c.I.Symbol.Replace("-USD", ""),
                ["market_cap_rank"] = c.Rank, ["thumb"] = img("thumb"), ["small"] = img("small"), ["large"] = img("large"), ["slug"] = c.Id,
                ["price_btc"] = s.Price / btc, ["score"] = k,
                ["data"] = new JsonObject
                {
                    ["price"] = s.Price, ["price_btc"] = (s.Price / btc).ToString("0.############"),
                    ["price_change_percentage_24h"] = new JsonObject { ["usd"] = Math.Round(s.ChangePct, 4) },
                    ["market_cap"] = $"${c.I.MarketCapB * 1e9:N0}", ["total_volume"] = $"${s.Day.Volume * s.Price:N0}",
                },
            } };
        }).ToArray();
        // The categories list is always empty here, while CoinGecko's trending response also lists
        // trending categories.
        return Response.Json(new JsonObject { ["coins"] = new JsonArray(coins), ["nfts"] = CoinGeckoNfts.Trending(), ["categories"] = new JsonArray() });
    }

    static JsonNode Doc => Data.Json("coingecko", "treasury.json");
    static IEnumerable<JsonNode> All => Doc["entities"]!.AsArray().Select(e => e!);
    static Response NotFound() => Response.Json(new { error = "coin not found" }, 404);
    static string Kind(string plural) => plural switch { "companies" => "company", "governments" => "government", _ => "" };

    static Response Holders(string kind, string coin)
    {
        if (Doc["coins"]![coin] is not { } c) return NotFound();
        double price = (double)c["price"]!, supply = (double)c["supply"]!;
        var rows = All.Where(e => (string)e["type"]! == Kind(kind) && e["holdings"]![coin] is not null)
            .Select(e => (e, amt: (double)e["holdings"]![coin]![0]!, entry: (double)e["holdings"]![coin]![1]!))
            .OrderByDescending(x => x.amt).ToList();
        double total = rows.Sum(x => x.amt);
        return Response.Json(new JsonObject
        {
            ["total_holdings"] = total, ["total_value_usd"] = total * price,
            ["market_cap_dominance"] = Math.Round(total / supply * 100, 2),
            [kind] = new JsonArray(rows.Select(x => (JsonNode)new JsonObject
            {
                ["name"] = (string?)x.e["name"], ["symbol"] = (string?)x.e["symbol"], ["country"] = (string?)x.e["country"],
                ["total_holdings"] = x.amt, ["total_entry_value_usd"] = x.entry, ["total_current_value_usd"] = x.amt * price,
                ["percentage_of_total_supply"] = Math.Round(x.amt / supply * 100, 3),
            }).ToArray()),
        });
    }

    /// <summary>Entities by id; entity_type = companies|governments; per_page (1-250, default 100) and page.</summary>
    static Response Entities(Request q)
    {
        string type = Kind(q.Q("entity_type"));
        int per = Math.Clamp(q.QInt("per_page", 100), 1, 250), page = Math.Max(1, q.QInt("page", 1));
        var list = All.Where(e => type.Length == 0 || (string)e["type"]! == type).OrderBy(e => (string)e["id"]!, StringComparer.Ordinal)
            .Skip((page - 1) * per).Take(per)
            .Select(e => (JsonNode)new JsonObject { ["id"] = (string?)e["id"], ["symbol"] = (string?)e["symbol"], ["name"] = (string?)e["name"], ["country"] = (string?)e["country"] });
        return Response.Json(new JsonArray(list.ToArray()));
    }

    /// <summary>Buys and sells, newest first (order=date_asc reverses); coin_ids narrows; per_page (default 100) and page.
    /// Each balance is today's holding less the changes after it.</summary>
    static Response History(Request q, string id)
    {
        if (All.FirstOrDefault(e => (string)e["id"]! == id) is not { } e) return Response.Json(new { error = "entity not found" }, 404);
        var coins = q.Q("coin_ids").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var txs = e["tx"]!.AsArray().Select(t => (days: (double)t![0]!, coin: (string)t[1]!, chg: (double)t[2]!, usd: (double)t[3]!)).ToList();
        var rows = txs.Where(t => coins.Length == 0 || coins.Contains(t.coin)).OrderBy(t => t.days).Select(t => (JsonNode)new JsonObject
        {
            ["date"] = new DateTimeOffset(DateTime.UtcNow.Date.AddDays(-t.days)).ToUnixTimeMilliseconds(),
            ["source_url"] = (string?)e["source"] ?? "", ["coin_id"] = t.coin, ["type"] = t.chg >= 0 ? "buy" : "sell",
            ["holding_net_change"] = t.chg, ["transaction_value_usd"] = t.usd,
            ["holding_balance"] = (double)e["holdings"]![t.coin]![0]! - txs.Where(o => o.coin == t.coin && o.days < t.days).Sum(o => o.chg),
            ["average_entry_value_usd"] = Math.Round(t.usd / Math.Abs(t.chg)),
        });
        if (q.Q("order") == "date_asc") rows = rows.Reverse();
        int per = Math.Clamp(q.QInt("per_page", 100), 1, 250), page = Math.Max(1, q.QInt("page", 1));
        return Response.Json(new JsonObject { ["transactions"] = new JsonArray(rows.Skip((page - 1) * per).Take(per).ToArray()) });
    }
}
