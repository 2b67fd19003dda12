// Stands in for openFDA's drug recall reports, https://api.fda.gov/drug/enforcement.json
// (sort=field:asc|desc, limit, skip), from stubs/data/fda/enforcement.csv (report dates as days ago).
using System.Text.Json.Nodes;

namespace WebStandIn.Routes;

public static class OpenFda
{
    public static void Register(Router r) => r.Add("api.fda.gov", "GET", "/drug/enforcement.json", (q, _) => Enforcement(q));

    static Response Enforcement(Request q)
    {
        var rows = Data.Csv("fda", "enforcement.csv").Select((e, i) => new JsonObject
        {
            ["status"] = e["status"], ["classification"] = e["classification"], ["product_type"] = "Drugs",
            ["recalling_firm"] = e["firm"], ["reason_for_recall"] = e["reason"], ["product_description"] = e["product"],
            ["report_date"] = DateTime.Today.AddDays(-int.Parse(e["days_ago"])).ToString("yyyyMMdd"),
            ["recall_number"] = $"D-{1000 + i:0000}-{DateTime.Today:yyyy}",
        }).ToList();
        // Only sort, skip and limit are read; a search parameter, which openFDA uses to filter
        // results, is ignored here.
        if (q.Q("sort").Split(':') is [var field, var dir])
            rows = (dir == "desc" ? rows.OrderByDescending(x => (string?)x[field], StringComparer.Ordinal) : rows.OrderBy(x => (string?)x[field], StringComparer.Ordinal)).ToList();
        int skip = Math.Max(0, q.QInt("skip", 0)), limit = q.QInt("limit", 1);
        if (limit > 1000) return Response.Json(new { error = new { code = "BAD_REQUEST", message = "Limit cannot exceed 1000 results for search requests." } }, 400);
        var page = rows.Skip(skip).Take(limit).ToArray();
        if (page.Length == 0) return Response.Json(new { error = new { code = "NOT_FOUND", message = "No matches found!" } }, 404);
        return Response.Json(new JsonObject
        {
            ["meta"] = new JsonObject { ["last_updated"] = DateTime.Today.ToString("yyyy-MM-dd"), ["results"] = new JsonObject { ["skip"] = skip, ["limit"] = limit, ["total"] = rows.Count } },
            ["results"] = new JsonArray(page),
        });
    }
}
