// Stands in for Polymarket's Gamma API, GET https://gamma-api.polymarket.com/events: the events of
// stubs/data/polymarket/events.json, filtered by active/closed, sorted by the field `order` names
// (ascending or not), cut at offset/limit. Each market's outcomes and prices are JSON arrays held in
// strings, as Gamma sends them; a market without a group title is the event's own Yes/No question.
// 24h volume varies by day around the event's `volume`; endDate is end_days after today.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WebStandIn.Routes;

public static class Polymarket
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static void Register(Router r) => r.Add("gamma-api.polymarket.com", "GET", "/events", (q, _) => Events(q));

    static JsonObject Event(JsonNode e, int id)
    {
        var today = DateTime.UtcNow.Date;
        string slug = (string)e["slug"]!;
        bool closed = (bool?)e["closed"] ?? false;
        static string Strings(IEnumerable<string> s) => JsonSerializer.Serialize(s);
        return new JsonObject
        {
            ["id"] = (10000 + id).ToString(Inv), ["slug"] = slug, ["title"] = (string)e["title"]!,
            ["active"] = !closed, ["closed"] = closed,
            ["endDate"] = today.AddDays((int)e["end_days"]!).AddHours(12).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", Inv),
            ["volume24hr"] = Math.Round((double)e["volume"]! * (0.7 + 0.6 * Prices.U(slug + today.ToString("yyyyMMdd", Inv))), 2),
            ["tags"] = new JsonArray(e["tags"]!.AsArray().Select(t => (JsonNode?)new JsonObject
                { ["label"] = (string)t!, ["slug"] = ((string)t!).ToLowerInvariant().Replace(' ', '-') }).ToArray()),
            ["markets"] = new JsonArray(e["markets"]!.AsArray().Select((m, i) =>
            {
                double yes = (double)m!["yes"]!;
                return (JsonNode?)new JsonObject
                {
                    ["id"] = (500000 + id * 100 + i).ToString(Inv), ["question"] = (string)m["question"]!,
                    ["groupItemTitle"] = (string?)m["group"] ?? "",
                    ["outcomes"] = Strings(["Yes", "No"]),
                    ["outcomePrices"] = Strings([yes.ToString("0.####", Inv), (1 - yes).ToString("0.####", Inv)]),
                    ["active"] = !closed, ["closed"] = closed || ((bool?)m["closed"] ?? false),
                };
            }).ToArray()),
        };
    }

    static Response Events(Request q)
    {
        var events = Data.Json("polymarket", "events.json").AsArray().Select((e, i) => Event(e!, i))
            .Where(e => q.Q("active") is not ("true" or "false") || (bool)e["active"]! == (q.Q("active") == "true"))
            .Where(e => q.Q("closed") is not ("true" or "false") || (bool)e["closed"]! == (q.Q("closed") == "true"));
        if (q.Q("order") is { Length: > 0 } field)
        {
            IComparable Key(JsonObject e) => e[field] is JsonValue v && v.TryGetValue<double>(out var d) ? d : e[field]?.ToString() ?? "";
            events = q.Q("ascending") == "false" ? events.OrderByDescending(Key) : events.OrderBy(Key);
        }
        var page = events.Skip(Math.Max(0, q.QInt("offset", 0))).Take(Math.Clamp(q.QInt("limit", 20), 0, 500));
        return Response.Json(new JsonArray(page.Select(e => (JsonNode?)e).ToArray()));
    }
}
