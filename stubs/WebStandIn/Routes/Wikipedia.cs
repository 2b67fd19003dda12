// Stands in for Wikipedia's REST page summaries, https://en.wikipedia.org/api/rest_v1/page/summary/{title},
// and the thumbnails they point to on https://upload.wikimedia.org, for the titles in
// stubs/data/wikipedia/summaries.json and the members' pages in stubs/data/legislators.
using System.Text.Json.Nodes;

namespace WebStandIn.Routes;

public static class Wikipedia
{
    static IEnumerable<string> Titles() => Data.Json("wikipedia", "summaries.json")["titles"]!.AsArray().Select(t => (string)t!)
        .Concat(Legislators.Members().Select(m => (string?)m["wiki"]).OfType<string>());

    static string File(string title) => title.Replace(' ', '_').Replace("(", "").Replace(")", "").Replace(".", "") + "_portrait.jpg";

    public static void Register(Router r)
    {
        r.Add("en.wikipedia.org", "GET", "/api/rest_v1/page/summary/(.+)", (_, m) =>
        {
            var title = Titles().FirstOrDefault(t => t.Equals(m.Groups[1].Value.Replace('_', ' '), StringComparison.OrdinalIgnoreCase));
            if (title == null)
                return Response.Json(new { type = "https://mediawiki.org/wiki/HyperSwitch/errors/not_found", title = "Not found.", method = "get",
                    detail = "Page or revision not found.", uri = "/en.wikipedia.org/v1/page/summary/" + m.Groups[1].Value }, 404);
            // The thumbnail always claims 320 by 391 pixels and the extract is a fixed sentence,
            // where real summaries give the image's own size and the article's lead text.
            string f = File(title), h = Convert.ToHexStringLower(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(f)));
            return Response.Json(new JsonObject
            {
                ["type"] = "standard", ["title"] = title.Replace(' ', '_'), ["displaytitle"] = title,
                ["thumbnail"] = new JsonObject { ["source"] = $"https://upload.wikimedia.org/wikipedia/commons/thumb/{h[0]}/{h[..2]}/{f}/320px-{f}", ["width"] = 320, ["height"] = 391 },
                ["content_urls"] = new JsonObject { ["desktop"] = new JsonObject { ["page"] = "https://en.wikipedia.org/wiki/" + title.Replace(' ', '_') } },
                ["extract"] = title + " is the subject of this article.",
            });
        });
        r.Add("upload.wikimedia.org", "GET", "/wikipedia/commons/thumb/[0-9a-f]/[0-9a-f]{2}/([^/]+)/\\d+px-[^/]+", (_, m) =>
            Titles().Any(t => File(t) == m.Groups[1].Value) ? Response.Bytes(Legislators.Png(m.Groups[1].Value), "image/png") : Response.NotFound());
    }
}
