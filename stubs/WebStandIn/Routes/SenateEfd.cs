// Stands in for the Senate's electronic financial disclosures, https://efdsearch.senate.gov: the search
// home and its usage agreement (CSRF token and session cookies), the report-data endpoint the search page
// calls (DataTables JSON), and the periodic transaction report pages /search/view/ptr/{id}/ (paper ones
// /search/view/paper/{id}/), from stubs/data/senate/reports.json.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace WebStandIn.Routes;

public static class SenateEfd
{
    const string Host = "efdsearch.senate.gov";
    /// <summary>
    /// Tokens are a hash of the name and today's date, so the CSRF token and session id are the
    /// same for every client through a day and change at midnight, unlike the real site's random
    /// per-client tokens.
    /// </summary>
    static string Token(string what) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(what + DateTime.Today.ToString("yyyyMMdd"))))[..32];
    static string Csrf => Token("csrf");
    static string Session => Token("session");

    static string? Cookie(Request q, string name) => (q.Header("Cookie") ?? "").Split(';').Select(c => c.Trim().Split('=', 2))
        .FirstOrDefault(c => c.Length == 2 && c[0] == name)?[1];
    static bool Agreed(Request q) => Cookie(q, "sessionid") == Session;
    static Response Page(string title, string body) => Response.Text($"<!DOCTYPE html><html><head><title>{title}</title></head><body>{body}</body></html>", "text/html; charset=utf-8");
    static Response Redirect(string to, string? cookie = null) => new(302, "text/html", [],
        cookie == null ? new() { ["Location"] = to } : new() { ["Location"] = to, ["Set-Cookie"] = cookie });

    static IEnumerable<(JsonNode R, DateTime Filed)> Reports() => Data.Json("senate", "reports.json")["reports"]!.AsArray()
        .Select(r => (r!, DateTime.Today.AddDays(-(double)r!["filed_days_ago"]!)));

    public static void Register(Router r)
    {
        r.Add(Host, "GET", "/search/home/", (_, _) => Page("eFD: Home",
            "<form method=\"post\" action=\"/search/home/\" id=\"agreement_form\">" +
            $"<input type=\"hidden\" name=\"csrfmiddlewaretoken\" value=\"{Csrf}\">" +
            "<p>Prohibition on use of the information: I understand the prohibitions on obtaining and use of financial disclosure reports.</p>" +
            "<input type=\"checkbox\" id=\"agree_statement\" name=\"prohibition_agreement\" value=\"1\"></form>") with
            { Headers = new() { ["Set-Cookie"] = $"csrftoken={Csrf}; Path=/; SameSite=Lax; Secure" } });
        r.Add(Host, "POST", "/search/home/", (q, _) =>
        {
            var form = Request.ParseQuery(q.Body);
            return form.GetValueOrDefault("prohibition_agreement") == "1" && form.GetValueOrDefault("csrfmiddlewaretoken") == Csrf && Cookie(q, "csrftoken") == Csrf
                ? Redirect("/search/", $"sessionid={Session}; Path=/; HttpOnly; Secure")
                : Page("403 Forbidden", "<h1>Forbidden (403)</h1><p>CSRF verification failed. Request aborted.</p>") with { Status = 403 };
        });
        r.Add(Host, "GET", "/search/", (q, _) => Agreed(q) ? Page("eFD: Search", "<table id=\"filedReports\"></table>") : Redirect("/search/home/"));
        r.Add(Host, "POST", "/search/report/data/", (q, _) => Agreed(q) && q.Header("X-CSRFToken") == Csrf ? ReportData(Request.ParseQuery(q.Body))
            : Page("403 Forbidden", "<h1>Forbidden (403)</h1>") with { Status = 403 });
        r.Add(Host, "GET", "/search/view/(ptr|paper)/([0-9a-f-]{36})/", (q, m) => !Agreed(q) ? Redirect("/search/home/") : View(m.Groups[1].Value, m.Groups[2].Value));
    }

    /// <summary>Reports of the asked types filed since submitted_start_date, newest first, start/length paged.</summary>
    static Response ReportData(Dictionary<string, string> f)
    {
        var since = DateTime.TryParse(f.GetValueOrDefault("submitted_start_date", ""), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : DateTime.MinValue;
        // The stub only checks whether the report_types value contains "11": a request without it
        // gets no rows, and a request with no report_types at all counts as asking for it.
        var all = Reports().Where(x => f.GetValueOrDefault("report_types", "[11]").Contains("11") && x.Filed >= since.Date)
            .Where(x => (f.GetValueOrDefault("last_name") ?? "") is var ln && (ln.Length == 0 || ((string)x.R["last"]!).StartsWith(ln, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(x => x.Filed).ToList();
        int start = int.TryParse(f.GetValueOrDefault("start"), out var s) ? s : 0, length = int.TryParse(f.GetValueOrDefault("length"), out var l) ? l : 25;
        var rows = all.Skip(start).Take(length).Select(x =>
        {
            string kind = (bool?)x.R["paper"] == true ? "paper" : "ptr", first = (string)x.R["first"]!, last = (string)x.R["last"]!;
            return (JsonNode)new JsonArray(first, last, $"{first} {last} (Senator)",
                $"<a href=\"/search/view/{kind}/{x.R["id"]}/\" target=\"_blank\">Periodic Transaction Report for {x.Filed:MM/dd/yyyy}</a>",
                x.Filed.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture));
        }).ToArray();
        return Response.Json(new JsonObject { ["draw"] = int.TryParse(f.GetValueOrDefault("draw"), out var dr) ? dr : 1,
            ["recordsTotal"] = all.Count, ["recordsFiltered"] = all.Count, ["data"] = new JsonArray(rows), ["result"] = "ok" });
    }

    static Response View(string kind, string id)
    {
        var hit = Reports().FirstOrDefault(x => (string?)x.R["id"] == id && ((bool?)x.R["paper"] == true) == (kind == "paper"));
        if (hit.R is null) return Page("404", "<h1>Not Found</h1>") with { Status = 404 };
        var name = WebUtility.HtmlEncode($"{hit.R["first"]} {hit.R["last"]}");
        if (kind == "paper") return Page("eFD: View Paper Report", $"<h1>{name}</h1><div class=\"img-wrap\"><img src=\"/media/gif/{id}-1.gif\" alt=\"filing page\"></div>");
        static string Td(string s) => $"<td>{s}</td>";
        var rows = hit.R["trades"]!.AsArray().Select((t, i) => "<tr>" + Td((i + 1).ToString()) +
            Td(DateTime.Today.AddDays(-(double)t!["days_ago"]!).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture)) + Td((string)t["owner"]!) +
            Td((string?)t["ticker"] == "--" ? "--" : $"<a href=\"https://finance.yahoo.com/quote/{t["ticker"]}\" target=\"_blank\">{t["ticker"]}</a>") +
            Td(WebUtility.HtmlEncode((string)t["asset"]!)) + Td((string)t["asset_type"]!) + Td((string)t["type"]!) + Td((string)t["amount"]!) + Td("--") + "</tr>");
        return Page("eFD: View Periodic Transaction Report",
            $"<h1>The Honorable {name} (Senator)</h1><p>Filed {hit.Filed:MM/dd/yyyy}</p><div class=\"table-responsive\"><table class=\"table table-striped\">" +
            "<thead><tr class=\"header\"><th>#</th><th>Transaction Date</th><th>Owner</th><th>Ticker</th><th>Asset Name</th><th>Asset Type</th><th>Type</th><th>Amount</th><th>Comment</th></tr></thead>" +
            $"<tbody>{string.Concat(rows)}</tbody></table></div>");
    }
}
