// Stands in for the FEC API, https://api.open.fec.gov/v1: /schedules/schedule_e/ (independent
// expenditures; cycle, min_amount, sort, per_page, page) and /candidates/, from
// stubs/data/fec/schedule_e.csv. Like api.data.gov it wants an api_key: DEMO_KEY or a key listed in
// stubs/data/fec/keys.txt; any other key gets its 403 API_KEY_INVALID answer.
using System.Text.Json.Nodes;

namespace WebStandIn.Routes;

public static class Fec
{
    const string Host = "api.open.fec.gov";

    public static void Register(Router r)
    {
        r.Add(Host, "GET", "/v1/schedules/schedule_e/?", (q, _) => KeyError(q) ?? ScheduleE(q));
        r.Add(Host, "GET", "/v1/candidates/?", (q, _) => KeyError(q) ?? Candidates(q));
    }

    static Response? KeyError(Request q)
    {
        string key = q.Q("api_key");
        if (key.Length == 0) return Err("API_KEY_MISSING", "No api_key was supplied.");
        return key == "DEMO_KEY" || Data.Text("fec", "keys.txt").Split('\n').Skip(1).Any(k => k.Trim() == key) ? null
            : Err("API_KEY_INVALID", "An invalid api_key was supplied.");
    }

    static Response Err(string code, string msg) =>
        Response.Json(new { error = new { code, message = msg + " Get one at https://api.data.gov:443" } }, 403);

    static IEnumerable<Dictionary<string, string>> Rows() => Data.Csv("fec", "schedule_e.csv");
    static DateTime Date(Dictionary<string, string> e) => DateTime.Today.AddDays(-int.Parse(e["days_ago"]));

    static JsonObject Page(IEnumerable<JsonNode> all, Request q)
    {
        var list = all.ToList();
        int per = Math.Clamp(q.QInt("per_page", 20), 1, 100), page = Math.Max(1, q.QInt("page", 1));
        return new JsonObject
        {
            ["api_version"] = "1.0",
            ["pagination"] = new JsonObject { ["count"] = list.Count, ["page"] = page, ["pages"] = (list.Count + per - 1) / per, ["per_page"] = per },
            ["results"] = new JsonArray(list.Skip((page - 1) * per).Take(per).ToArray()),
        };
    }

    /// <summary>cycle = the two years ending in that even year; sort by expenditure_date or
    /// expenditure_amount ("-" for descending, the default being -expenditure_date).</summary>
    static Response ScheduleE(Request q)
    {
        int cycle = q.QInt("cycle", 0);
        double min = double.TryParse(q.Q("min_amount"), out var m) ? m : 0;
        string sort = q.Q("sort", "-expenditure_date");
        var rows = Rows().Where(e => (cycle == 0 || Date(e).Year == cycle || Date(e).Year == cycle - 1) && double.Parse(e["amount"]) >= min);
        Func<Dictionary<string, string>, double> key = sort.TrimStart('-') == "expenditure_amount" ? e => double.Parse(e["amount"]) : e => Date(e).Ticks;
        rows = sort.StartsWith('-') ? rows.OrderByDescending(key) : rows.OrderBy(key);
        return Response.Json(Page(rows.Select(e => (JsonNode)new JsonObject
        {
            // committee_type is always O here, whatever the committee, whereas the FEC gives each
            // committee its own type.
            ["committee_id"] = e["committee_id"],
            ["committee"] = new JsonObject { ["committee_id"] = e["committee_id"], ["name"] = e["committee_name"], ["committee_type"] = "O" },
            ["expenditure_date"] = Date(e).ToString("yyyy-MM-dd'T'00:00:00"), ["expenditure_amount"] = double.Parse(e["amount"]),
            ["candidate_name"] = e["candidate_name"].Length > 0 ? e["candidate_name"] : null,
            ["candidate_office"] = e["office"].Length > 0 ? e["office"] : null,
            ["candidate_office_state"] = e["state"].Length > 0 ? e["state"] : null,
            ["support_oppose_indicator"] = e["support_oppose"].Length > 0 ? e["support_oppose"] : null,
            ["expenditure_description"] = e["description"],
        }), q));
    }

    /// <summary>
    /// Candidates are only the names found in the schedule_e rows, in name order, with office and
    /// state taken from each name's first row; query filters are ignored and only paging applies,
    /// whereas the FEC lists registered candidates with ids, party and more fields.
    /// </summary>
    static Response Candidates(Request q) => Response.Json(Page(Rows().Where(e => e["candidate_name"].Length > 0)
        .GroupBy(e => e["candidate_name"]).OrderBy(g => g.Key, StringComparer.Ordinal)
        .Select(g => (JsonNode)new JsonObject { ["name"] = g.Key, ["office"] = g.First()["office"], ["state"] = g.First()["state"] }), q));
}
