// Stands in for the Wikimedia featured-content feed's most-read list,
// https://api.wikimedia.org/feed/v1/wikipedia/en/featured/{yyyy}/{MM}/{dd}: the articles of
// stubs/data/trends/mostread.csv (the Main Page and a Special: page among them, as in the real list), their views
// drawn from the article and the date, most read first; a date after today is not found.
using System.Globalization;
using System.Text.Json.Nodes;

namespace WebStandIn.Routes;

public static class Wikimedia
{
    public static void Register(Router r) => r.Add("api.wikimedia.org", "GET", "/feed/v1/wikipedia/en/featured/(\\d{4})/(\\d{2})/(\\d{2})", (_, m) =>
    {
        if (!DateTime.TryParseExact(m.Groups[1].Value + m.Groups[2].Value + m.Groups[3].Value, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
            || day > DateTime.UtcNow.Date)
            return Response.Json(new { type = "https://mediawiki.org/wiki/HyperSwitch/errors/not_found", title = "Not found.", method = "get" }, 404);
        string d = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var rows = Data.Csv("trends", "mostread.csv")
            .Select(a => (a, views: (long)((a["title"] == "Main Page" ? 4_000_000 : 60_000) * Math.Exp(Prices.Z(d + "|" + a["title"])))))
            .OrderByDescending(x => x.views).ToList();
        var articles = rows.Select((x, k) =>
        {
            string t = x.a["title"], canon = t.Replace(' ', '_');
            var o = new JsonObject
            {
                ["views"] = x.views, ["rank"] = k + 1, ["type"] = t.StartsWith("Special:") ? "no-extract" : "standard",
                ["titles"] = new JsonObject { ["canonical"] = canon, ["normalized"] = t, ["display"] = t },
                ["content_urls"] = new JsonObject { ["desktop"] = new JsonObject { ["page"] = "https://en.wikipedia.org/wiki/" + canon } },
            };
            if (x.a["description"].Length > 0) o["description"] = x.a["description"];
            return (JsonNode)o;
        }).ToArray();
        return Response.Json(new JsonObject { ["mostread"] = new JsonObject { ["date"] = d + "Z", ["articles"] = new JsonArray(articles) } });
    });
}
