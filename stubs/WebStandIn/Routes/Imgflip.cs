// Stands in for Imgflip's meme-template list, https://api.imgflip.com/get_memes (most captioned first, caption counts
// drawn from the template and the day), for the templates in stubs/data/trends/imgflip.csv; their pictures on
// https://i.imgflip.com/{code}.jpg are answered with a generated PNG.
using System.Text.Json.Nodes;

namespace WebStandIn.Routes;

public static class Imgflip
{
    static string Code(string name) => Convert.ToString((long)(Prices.U("imgflip|" + name) * 2e9), 16);

    static IEnumerable<(Dictionary<string, string> R, long Captions)> Templates() => Data.Csv("trends", "imgflip.csv")
        .Select(r => (r, Captions: (long)(20_000 + 900_000 * Prices.U(r["name"] + "|" + DateTime.UtcNow.ToString("yyyyMMdd")))))
        .OrderByDescending(x => x.Captions);

    public static void Register(Router r)
    {
        r.Add("api.imgflip.com", null, "/get_memes", (_, _) => Response.Json(new JsonObject
        {
            ["success"] = true,
            ["data"] = new JsonObject { ["memes"] = new JsonArray(Templates().Select(t => (JsonNode)new JsonObject
            {
                ["id"] = ((long)(Prices.U("id|" + t.R["name"]) * 3e8)).ToString(), ["name"] = t.R["name"],
                ["url"] = $"https://i.imgflip.com/{Code(t.R["name"])}.jpg", ["width"] = int.Parse(t.R["width"]),
                ["height"] = int.Parse(t.R["height"]), ["box_count"] = int.Parse(t.R["boxes"]), ["captions"] = t.Captions,
            }).ToArray()) },
        }));
        r.Add("i.imgflip.com", "GET", "/([0-9a-f]+)\\.jpg", (_, m) =>
            Templates().Any(t => Code(t.R["name"]) == m.Groups[1].Value) ? Response.Bytes(Legislators.Png(m.Groups[1].Value), "image/png") : Response.NotFound());
    }
}
