// Stands in for TCGdex, the Pokémon card API (https://api.tcgdex.net/v2/en): /cards?name= (names containing it,
// as brief cards) and /cards/{id} (the card with its TCGplayer prices in USD and Cardmarket averages in EUR), from
// stubs/data/collectibles/pokemon.csv, prices moving a little each day; card pictures on https://assets.tcgdex.net
// are answered with a generated PNG.
using System.Globalization;
using System.Text.Json.Nodes;

namespace WebStandIn.Routes;

public static class Tcgdex
{
    static List<Dictionary<string, string>> Cards => Data.Csv("collectibles", "pokemon.csv");
    static string Image(Dictionary<string, string> c) => $"https://assets.tcgdex.net/en/{c["serie"]}/{c["id"].Split('-')[0]}/{c["id"].Split('-')[1]}";
    /// <summary>The card's price on <paramref name="day"/>: its table price moved by a seeded walk of about 1.5% a day.</summary>
    static double Usd(Dictionary<string, string> c, DateTime day) =>
        double.Parse(c["usd"], CultureInfo.InvariantCulture) * Math.Exp(Enumerable.Range(0, 30).Sum(k => 0.015 * Prices.Z("tcgdex|" + c["id"] + "|" + day.AddDays(-k).ToString("yyyyMMdd"))));
    static double R(double v) => Math.Round(v, 2);

    public static void Register(Router r)
    {
        r.Add("api.tcgdex.net", "GET", "/v2/en/cards", (q, _) =>
        {
            string name = q.Q("name").Trim();
            return Response.Json(new JsonArray(Cards.Where(c => c["name"].Contains(name, StringComparison.OrdinalIgnoreCase))
                .Take(q.QInt("pagination:itemsPerPage", 100))
                .Select(c => (JsonNode)new JsonObject { ["id"] = c["id"], ["localId"] = c["id"].Split('-')[1], ["name"] = c["name"], ["image"] = Image(c) }).ToArray()));
        });
        r.Add("api.tcgdex.net", "GET", "/v2/en/cards/([^/]+)", (_, m) =>
        {
            if (Cards.FirstOrDefault(c => c["id"] == m.Groups[1].Value) is not { } c)
                return Response.Json(new JsonObject { ["type"] = "https://tcgdex.dev/errors/not-found", ["title"] = "The requested resource was not found", ["status"] = 404 }, 404);
            var today = DateTime.UtcNow.Date;
            // EUR figures are this stub's USD walk at a fixed rate of 0.92, not Cardmarket's own
            // prices, so trend and avg1 both equal today's converted price.
            double now = Usd(c, today), eur = 0.92;
            double Avg(int days) => Enumerable.Range(0, days).Average(k => Usd(c, today.AddDays(-k))) * eur;
            var holo = c["printing"] == "holofoil" ? "-holo" : "";
            return Response.Json(new JsonObject
            {
                ["id"] = c["id"], ["localId"] = c["id"].Split('-')[1], ["name"] = c["name"], ["image"] = Image(c), ["rarity"] = c["rarity"],
                ["category"] = "Pokemon", ["set"] = new JsonObject { ["id"] = c["id"].Split('-')[0], ["name"] = c["set"] },
                ["pricing"] = new JsonObject
                {
                    ["tcgplayer"] = new JsonObject
                    {
                        ["updated"] = today.ToString("yyyy-MM-ddT00:00:00.000Z"), ["unit"] = "USD",
                        [c["printing"]] = new JsonObject
                        {
                            ["productId"] = 80000 + (int)(Prices.U("tcgp|" + c["id"]) * 500000),
                            ["lowPrice"] = R(now * 0.82), ["midPrice"] = R(now * 1.04), ["highPrice"] = R(now * 1.9), ["marketPrice"] = R(now),
                        },
                    },
                    ["cardmarket"] = new JsonObject
                    {
                        ["updated"] = today.ToString("yyyy-MM-ddT00:00:00.000Z"), ["unit"] = "EUR",
                        ["avg"] = R(Avg(30)), ["trend"] = R(now * eur), ["avg1"] = R(now * eur),
                        ["avg7" + holo] = R(Avg(7)), ["avg30" + holo] = R(Avg(30)),
                    },
                },
            });
        });
        r.Add("assets.tcgdex.net", "GET", "(/en/.+)/(low|high)\\.png", (_, m) =>
            Cards.Any(c => Image(c).EndsWith(m.Groups[1].Value)) ? Response.Bytes(Legislators.Png(m.Groups[1].Value), "image/png") : Response.NotFound());
    }
}
