// Stands in for Rolimons' item list, https://www.rolimons.com/itemapi/itemdetails (each Roblox limited as
// [name, acronym, rap, value, default value, demand, trend, projected, hyped, rare], -1 where not set), from
// stubs/data/collectibles/roblox.csv with the recent average price moving a little each day; and for Roblox's
// thumbnail API, https://thumbnails.roblox.com/v1/assets?assetIds= (known items only), whose pictures on
// https://tr.rbxcdn.com are answered with a generated PNG.
using System.Text.Json.Nodes;

namespace WebStandIn.Routes;

public static class Rolimons
{
    static List<Dictionary<string, string>> Items => Data.Csv("collectibles", "roblox.csv");
    static string Hex(string id) => Convert.ToHexString(BitConverter.GetBytes(long.Parse(id) * 2654435761)).ToLowerInvariant();

    public static void Register(Router r)
    {
        r.Add("www.rolimons.com", "GET", "/itemapi/itemdetails", (_, _) =>
        {
            var items = new JsonObject();
            foreach (var i in Items)
            {
                long rap = (long)(long.Parse(i["rap"]) * Math.Exp(0.02 * Prices.Z("roli|" + i["id"] + "|" + DateTime.UtcNow.ToString("yyyyMMdd"))));
                long value = long.Parse(i["value"]);
                items[i["id"]] = new JsonArray(i["name"], i["acronym"], rap, value, value > 0 ? value : rap,
                    int.Parse(i["demand"]), int.Parse(i["trend"]), int.Parse(i["projected"]) == 1 ? 1 : -1,
                    int.Parse(i["hyped"]) == 1 ? 1 : -1, int.Parse(i["rare"]) == 1 ? 1 : -1);
            }
            return Response.Json(new JsonObject { ["success"] = true, ["item_count"] = items.Count, ["items"] = items });
        });
        r.Add("thumbnails.roblox.com", "GET", "/v1/assets", (q, _) =>
        {
            var ids = q.Q("assetIds").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            string size = q.Q("size", "420x420");
            return Response.Json(new JsonObject
            {
                ["data"] = new JsonArray(ids.Where(id => Items.Any(i => i["id"] == id)).Select(id => (JsonNode)new JsonObject
                {
                    ["targetId"] = long.Parse(id), ["state"] = "Completed", ["version"] = "TN3",
                    ["imageUrl"] = $"https://tr.rbxcdn.com/180DAY-{Hex(id)}/{size.Replace('x', '/')}/Hat/Png/noFilter",
                }).ToArray()),
            });
        });
        r.Add("tr.rbxcdn.com", "GET", "/180DAY-([0-9a-f]+)/\\d+/\\d+/Hat/Png/noFilter", (_, m) =>
            Items.Any(i => Hex(i["id"]) == m.Groups[1].Value) ? Response.Bytes(Legislators.Png(m.Groups[1].Value), "image/png") : Response.NotFound());
    }
}
