// Stands in for Scryfall's Magic card search, https://api.scryfall.com/cards/search?q=&order=usd&dir=desc: the cards of
// stubs/data/collectibles/magic.csv that match the query (words or "phrases" in the name, !"exact name", is:reserved,
// t:type, usd>N / usd<N and the like), priced in USD (strings, moving a little each day), most expensive first; no match
// is Scryfall's 404 error object. Card pictures on https://cards.scryfall.io are answered with a generated PNG.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace WebStandIn.Routes;

public static class Scryfall
{
    static string Id(Dictionary<string, string> c) =>
        new Guid(MD5.HashData(Encoding.UTF8.GetBytes(c["name"] + "|" + c["set"]))).ToString();
    static double? Price(Dictionary<string, string> c, string k) =>
        double.TryParse(c[k], NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
            ? Math.Round(v * Math.Exp(0.02 * Prices.Z("scryfall|" + k + "|" + Id(c) + "|" + DateTime.UtcNow.ToString("yyyyMMdd"))), 2) : null;

    /// <summary>Whether card <paramref name="c"/> passes one term of the query.</summary>
    static bool Match(Dictionary<string, string> c, string term)
    {
        if (term.Equals("is:reserved", StringComparison.OrdinalIgnoreCase)) return c["reserved"] == "1";
        if (Regex.Match(term, @"^usd(>=|<=|>|<|=)(\d+(?:\.\d+)?)$", RegexOptions.IgnoreCase) is { Success: true } u)
        {
            if (Price(c, "usd") is not double p) return false;
            double n = double.Parse(u.Groups[2].Value, CultureInfo.InvariantCulture);
            return u.Groups[1].Value switch { ">=" => p >= n, "<=" => p <= n, ">" => p > n, "<" => p < n, _ => p == n };
        }
        if (Regex.Match(term, "^(?:t|type):(.+)$", RegexOptions.IgnoreCase) is { Success: true } t) return c["type"].Contains(t.Groups[1].Value, StringComparison.OrdinalIgnoreCase);
        if (term.StartsWith('!')) return c["name"].Equals(term[1..].Trim('"'), StringComparison.OrdinalIgnoreCase);
        return c["name"].Contains(term.Trim('"'), StringComparison.OrdinalIgnoreCase);
    }

    public static void Register(Router r)
    {
        r.Add("api.scryfall.com", "GET", "/cards/search", (q, _) =>
        {
            var terms = Regex.Matches(q.Q("q"), @"!?""[^""]*""|\S+").Select(m => m.Value).ToList();
            var cards = Data.Csv("collectibles", "magic.csv").Where(c => terms.All(t => Match(c, t)))
                .OrderByDescending(c => Price(c, "usd") ?? Price(c, "usd_foil") ?? 0).ToList();
            if (q.Q("dir") == "asc") cards.Reverse();
            if (cards.Count == 0)
                return Response.Json(new JsonObject { ["object"] = "error", ["code"] = "not_found", ["status"] = 404, ["details"] = "Your query didn't match any cards. Adjust your search terms or refer to the syntax guide at https://scryfall.com/docs/reference" }, 404);
            // Every match comes back in this one response, with has_more always false, unlike
            // Scryfall, which pages search results.
            return Response.Json(new JsonObject
            {
                ["object"] = "list", ["total_cards"] = cards.Count, ["has_more"] = false,
                ["data"] = new JsonArray(cards.Select(c =>
                {
                    string id = Id(c);
                    string img(string size) => $"https://cards.scryfall.io/{size}/front/{id[0]}/{id[1]}/{id}.jpg";
                    string? S(string k) => Price(c, k)?.ToString("0.00", CultureInfo.InvariantCulture);
                    return (JsonNode)new JsonObject
                    {
                        ["object"] = "card", ["id"] = id, ["name"] = c["name"], ["set_name"] = c["set"], ["released_at"] = c["released"],
                        ["rarity"] = c["rarity"], ["type_line"] = c["type"], ["reserved"] = c["reserved"] == "1",
                        ["image_uris"] = new JsonObject { ["small"] = img("small"), ["normal"] = img("normal"), ["large"] = img("large") },
                        ["prices"] = new JsonObject { ["usd"] = S("usd"), ["usd_foil"] = S("usd_foil"), ["usd_etched"] = null, ["eur"] = S("eur"), ["eur_foil"] = null, ["tix"] = S("tix") },
                        ["purchase_uris"] = new JsonObject { ["tcgplayer"] = "https://www.tcgplayer.com/search/magic/product?q=" + Uri.EscapeDataString(c["name"]) },
                        ["scryfall_uri"] = "https://scryfall.com/search?q=" + Uri.EscapeDataString($"!\"{c["name"]}\""),
                    };
                }).ToArray()),
            });
        });
        // These URLs end in .jpg as on Scryfall's image host, but the body is a generated PNG sent
        // as image/png rather than a JPEG.
        r.Add("cards.scryfall.io", "GET", "/(small|normal|large)/front/[0-9a-f]/[0-9a-f]/([0-9a-f-]+)\\.jpg", (_, m) =>
            Data.Csv("collectibles", "magic.csv").Any(c => Id(c) == m.Groups[2].Value) ? Response.Bytes(Legislators.Png(m.Groups[2].Value), "image/png") : Response.NotFound());
    }
}
