// Stands in for the Hacker News API, https://hacker-news.firebaseio.com/v0: /topstories.json, /beststories.json and
// /newstories.json (story ids in that order) and /item/{id}.json, for the stories in stubs/data/trends/hn.csv, each
// with points, comments and age drawn from the story and the day.
using System.Text.Json.Nodes;

namespace WebStandIn.Routes;

public static class HackerNews
{
    sealed record Story(long Id, string Title, string Url, double Score, int Comments, DateTime Utc);

    static List<Story> Stories() => Data.Csv("trends", "hn.csv").Select(r =>
    {
        string key = r["title"] + "|" + DateTime.UtcNow.ToString("yyyyMMdd");
        double score = Math.Round(40 + 600 * Math.Pow(Prices.U(key + "s"), 2));
        return new Story(42_000_000 + (long)(Prices.U(r["title"]) * 900_000), r["title"], r["url"], score,
            (int)(score * (0.2 + 0.8 * Prices.U(key + "c"))), DateTime.UtcNow.AddMinutes(-10 - Prices.U(key + "t") * 900));
    }).ToList();

    public static void Register(Router r)
    {
        const string Host = "hacker-news.firebaseio.com";
        r.Add(Host, "GET", "/v0/(top|best|new)stories\\.json", (_, m) =>
        {
            var s = Stories();
            var order = m.Groups[1].Value switch
            {
                "new" => s.OrderByDescending(x => x.Utc),
                "best" => s.OrderByDescending(x => x.Score),
                _ => s.OrderByDescending(x => (x.Score - 1) / Math.Pow((DateTime.UtcNow - x.Utc).TotalHours + 2, 1.8)),
            };
            return Response.Json(new JsonArray(order.Select(x => (JsonNode)x.Id).ToArray()));
        });
        r.Add(Host, "GET", "/v0/item/(\\d+)\\.json", (_, m) =>
        {
            // Firebase answers an unknown item with a JSON null.
            if (Stories().FirstOrDefault(x => x.Id.ToString() == m.Groups[1].Value) is not { } x) return Response.Json("null");
            var o = new JsonObject
            {
                ["by"] = Reddit.Handle(x.Title), ["descendants"] = x.Comments, ["id"] = x.Id, ["score"] = x.Score,
                ["time"] = new DateTimeOffset(x.Utc).ToUnixTimeSeconds(), ["title"] = x.Title, ["type"] = "story",
            };
            if (x.Url.Length > 0) o["url"] = x.Url;
            else o["text"] = "Curious what everyone is doing. Share below.";
            return Response.Json(o);
        });
    }
}
