// Stands in for Reddit's public JSON listings, https://www.reddit.com/r/{sub+sub…}/{hot|new|top|rising}.json
// (limit, after; r/popular and r/all take every subreddit), from the posts in stubs/data/trends/reddit.csv: each
// post's age and score are drawn from the post and the day, then sorted as asked. Image posts point at
// https://i.redd.it/{id}.png (and preview.redd.it), answered with a generated PNG.
using System.Text.Json.Nodes;

namespace WebStandIn.Routes;

public static class Reddit
{
    static readonly string[] Adj = ["quiet", "salty", "lucky", "mellow", "rapid", "sleepy", "brave", "fuzzy"];
    static readonly string[] Noun = ["otter", "falcon", "pixel", "walrus", "maple", "comet", "badger", "noodle"];

    /// <summary>A made-up user name, the same for the same key.</summary>
    internal static string Handle(string key) =>
        $"{Adj[(int)(Prices.U(key + "a") * Adj.Length)]}_{Noun[(int)(Prices.U(key + "n") * Noun.Length)]}{(int)(Prices.U(key + "d") * 100)}";

    sealed record Post(string Id, string Sub, string Flag, string Kind, string Title, string Link, double Score, int Comments, DateTime Utc);

    static string Id(Dictionary<string, string> r) => Convert.ToString((long)(Prices.U(r["sub"] + "|" + r["title"]) * 36e6), 16).PadLeft(7, '0');

    static List<Post> Posts() => Data.Csv("trends", "reddit.csv").Select(r =>
    {
        string key = r["sub"] + "|" + r["title"] + "|" + DateTime.UtcNow.ToString("yyyyMMdd");
        double score = Math.Round(double.Parse(r["base"]) * Math.Exp(0.8 * Prices.Z(key + "s")));
        return new Post(Id(r), r["sub"], r["flag"], r["kind"], r["title"], r["link"], score,
            (int)(score * (0.02 + 0.1 * Prices.U(key + "c"))), DateTime.UtcNow.AddMinutes(-5 - Prices.U(key + "t") * 1200));
    }).ToList();

    public static void Register(Router r)
    {
        // Only the hot, new, top and rising sorts are routed here, and the t= window for top is
        // never read, unlike Reddit, which also serves controversial and limits top to the window
        // asked for.
        r.Add("www.reddit.com", "GET", "/r/([^/]+)/(hot|new|top|rising)(?:\\.json|/\\.json)", (q, m) => Listing(q, m.Groups[1].Value, m.Groups[2].Value));
        foreach (var host in new[] { "i.redd.it", "preview.redd.it" })
            r.Add(host, "GET", "/([0-9a-f]{7})\\.png", (_, m) =>
                Posts().Any(p => p.Kind == "image" && p.Id == m.Groups[1].Value) ? Response.Bytes(Legislators.Png(m.Groups[1].Value), "image/png") : Response.NotFound());
    }

    static Response Listing(Request q, string subs, string sort)
    {
        var names = subs.Split('+', StringSplitOptions.RemoveEmptyEntries);
        bool everything = names.Any(n => n is "popular" or "all");
        var posts = Posts().Where(p => everything ? p.Flag != "sticky" : names.Contains(p.Sub, StringComparer.OrdinalIgnoreCase)).ToList();
        if (posts.Count == 0) return Response.Json(new { message = "Not Found", error = 404 }, 404);
        double Hot(Post p) => Math.Log10(Math.Max(1, p.Score)) - (DateTime.UtcNow - p.Utc).TotalHours / 12.5 + (p.Flag == "sticky" ? 100 : 0);
        var sorted = sort switch
        {
            "new" => posts.OrderByDescending(p => p.Utc),
            "top" => posts.OrderByDescending(p => p.Score),
            _ => posts.OrderByDescending(Hot),
        };
        var list = sorted.ToList();
        // Only after is read for paging; the before and count parameters that Reddit also accepts
        // are ignored, so paging backwards does not work here.
        int start = q.Q("after") is { Length: > 3 } after ? list.FindIndex(p => "t3_" + p.Id == after) + 1 : 0;
        var page = list.Skip(start).Take(Math.Clamp(q.QInt("limit", 25), 1, 100)).ToList();
        var children = page.Select(p =>
        {
            string slug = string.Concat(p.Title.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '_')).Trim('_');
            string permalink = $"/r/{p.Sub}/comments/{p.Id}/{(slug.Length > 40 ? slug[..40] : slug)}/";
            string url = p.Kind switch { "image" => $"https://i.redd.it/{p.Id}.png", "link" => "https://" + p.Link, _ => "https://www.reddit.com" + permalink };
            var d = new JsonObject
            {
                ["id"] = p.Id, ["name"] = "t3_" + p.Id, ["subreddit"] = p.Sub, ["subreddit_name_prefixed"] = "r/" + p.Sub,
                ["title"] = p.Title, ["author"] = Handle(p.Id), ["score"] = p.Score, ["ups"] = p.Score, ["num_comments"] = p.Comments,
                ["created_utc"] = new DateTimeOffset(p.Utc).ToUnixTimeSeconds(), ["permalink"] = permalink, ["url"] = url,
                ["domain"] = p.Kind == "self" ? "self." + p.Sub : new Uri(url).Host, ["is_self"] = p.Kind == "self",
                ["over_18"] = p.Flag == "nsfw", ["stickied"] = p.Flag == "sticky",
                ["thumbnail"] = p.Flag == "nsfw" ? "nsfw" : p.Kind == "image" ? $"https://preview.redd.it/{p.Id}.png?width=140" : p.Kind == "self" ? "self" : "default",
            };
            if (p.Kind == "image")
            {
                d["post_hint"] = "image";
                d["preview"] = new JsonObject { ["images"] = new JsonArray(new JsonObject { ["source"] = new JsonObject
                    { ["url"] = $"https://preview.redd.it/{p.Id}.png?width=640&format=png&auto=webp", ["width"] = 640, ["height"] = 640 } }) };
            }
            return (JsonNode)new JsonObject { ["kind"] = "t3", ["data"] = d };
        }).ToArray();
        string? next = start + page.Count < list.Count && page.Count > 0 ? "t3_" + page[^1].Id : null;
        return Response.Json(new JsonObject { ["kind"] = "Listing", ["data"] = new JsonObject
            { ["after"] = next, ["dist"] = page.Count, ["children"] = new JsonArray(children) } });
    }
}
