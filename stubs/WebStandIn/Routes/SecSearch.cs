// Stands in for SEC EDGAR full-text search, https://efts.sec.gov/LATEST/search-index (q: words or a
// "quoted phrase"; forms: comma list of root forms; dateRange=custom with startdt/enddt; from: offset,
// 100 hits a page), over the few filings in stubs/data/efts/filings.csv (filed days ago), newest first.
// Like EDGAR it refuses requests without a User-Agent.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace WebStandIn.Routes;

public static class SecSearch
{
    public static void Register(Router r) => r.Add("efts.sec.gov", "GET", "/LATEST/search-index", (q, _) => Sec.Guard(q) ?? Search(q));

    static Response Search(Request q)
    {
        var terms = Regex.Matches(q.Q("q"), "\"([^\"]+)\"|(\\S+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();
        var forms = q.Q("forms").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        bool custom = q.Q("dateRange") == "custom";
        DateTime from = custom && DateTime.TryParse(q.Q("startdt"), out var s) ? s : DateTime.MinValue;
        DateTime to = custom && DateTime.TryParse(q.Q("enddt"), out var e) ? e : DateTime.MaxValue;
        var hits = Data.Csv("efts", "filings.csv").Select(f => (f, filed: DateTime.Today.AddDays(-int.Parse(f["days_ago"]))))
            .Where(x => terms.All(t => x.f["text"].Contains(t, StringComparison.OrdinalIgnoreCase))
                && (forms.Length == 0 || forms.Contains(x.f["form"].Split('/')[0])) && x.filed >= from && x.filed <= to)
            .OrderByDescending(x => x.filed).ToList();
        // Unlike the real search, "took" and every hit's "_score" are fixed values, and a filing
        // matches only when each term occurs in its text as a case-insensitive substring.
        return Response.Json(new JsonObject
        {
            ["took"] = 12, ["timed_out"] = false,
            ["hits"] = new JsonObject
            {
                ["total"] = new JsonObject { ["value"] = hits.Count, ["relation"] = "eq" },
                ["hits"] = new JsonArray(hits.Skip(Math.Max(0, q.QInt("from", 0))).Take(100).Select(x =>
                {
                    var f = x.f;
                    string name = f["company"] + "  " + (f["tickers"].Length > 0 ? $"({f["tickers"].Replace(",", ", ")})  " : "") + $"(CIK {f["cik"]})";
                    return (JsonNode)new JsonObject
                    {
                        ["_index"] = "edgar_file", ["_id"] = f["accession"] + ":" + f["doc"], ["_score"] = 10.5,
                        ["_source"] = new JsonObject
                        {
                            ["ciks"] = new JsonArray(f["cik"]), ["display_names"] = new JsonArray(name), ["root_forms"] = new JsonArray(f["form"].Split('/')[0]),
                            ["form"] = f["form"], ["file_type"] = f["form"], ["adsh"] = f["accession"], ["file_date"] = x.filed.ToString("yyyy-MM-dd"),
                            ["items"] = new JsonArray(f["items"].Split(',', StringSplitOptions.RemoveEmptyEntries).Select(i => (JsonNode)i).ToArray()),
                        },
                    };
                }).ToArray()),
            },
        });
    }
}
