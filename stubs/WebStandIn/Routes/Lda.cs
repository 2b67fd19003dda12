// Stands in for the Senate lobbying disclosure API, https://lda.senate.gov/api/v1/filings/
// (filing_year, client_name and registrant_name as case-insensitive "contains", ordering by
// dt_posted, page and page_size with a "next" link). The filings are generated from
// stubs/data/lda/clients.csv: each client files that many reports of this year, newest a day ago,
// six days apart, cycling through its registrants; a client filing for itself reports expenses,
// an outside firm income.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace WebStandIn.Routes;

public static class Lda
{
    const string Host = "lda.senate.gov";

    public static void Register(Router r) => r.Add(Host, "GET", "/api/v1/filings/?", (q, _) => Filings(q));

    sealed record Filing(string Client, string Registrant, DateTime Posted, int Year, string Amount, string[] Issues, int N);

    static IEnumerable<Filing> All()
    {
        int year = DateTime.Today.Year;
        return Data.Csv("lda", "clients.csv").SelectMany((c, ci) =>
        {
            var regs = c["registrants"].Split(';');
            return Enumerable.Range(0, int.Parse(c["filings"])).Select(i =>
            {
                int ago = 1 + ci + 6 * i;
                var posted = DateTime.Today.AddHours(10).AddDays(-ago);
                // Early in the year the older ones are packed into January 1st, still in order.
                if (posted.Year < year) posted = new DateTime(year, 1, 1).AddMinutes(600.0 / ago);
                return new Filing(c["client"], regs[i % regs.Length], posted, year, c["amount"], c["issues"].Split(';'), i);
            });
        });
    }

    static readonly string[] Periods = ["first_quarter", "second_quarter", "third_quarter", "fourth_quarter"];
    static readonly string[] PeriodNames = ["1st Quarter (Jan 1 - Mar 31)", "2nd Quarter (Apr 1 - June 30)", "3rd Quarter (July 1 - Sep 30)", "4th Quarter (Oct 1 - Dec 31)"];

    static Response Filings(Request q)
    {
        bool Has(string field, string key) => q.Q(key).Length == 0 || field.Contains(q.Q(key), StringComparison.OrdinalIgnoreCase);
        var list = All().Where(f => (q.Q("filing_year").Length == 0 || q.QInt("filing_year", 0) == f.Year)
            && Has(f.Client, "client_name") && Has(f.Registrant, "registrant_name"));
        list = q.Q("ordering") == "dt_posted" ? list.OrderBy(f => f.Posted) : list.OrderByDescending(f => f.Posted);
        var all = list.ToList();
        int size = Math.Clamp(q.QInt("page_size", 25), 1, 100), page = Math.Max(1, q.QInt("page", 1));
        string Link(int p) => "https://lda.senate.gov/api/v1/filings/?" + string.Join("&", q.Query.Where(kv => kv.Key != "page")
            .Append(new("page", p.ToString())).Select(kv => kv.Key + "=" + Uri.EscapeDataString(kv.Value)));
        return Response.Json(new JsonObject
        {
            ["count"] = all.Count,
            ["next"] = page * size < all.Count ? Link(page + 1) : null,
            ["previous"] = page > 1 ? Link(page - 1) : null,
            ["results"] = new JsonArray(all.Skip((page - 1) * size).Take(size).Select(f =>
            {
                // Each result carries a small subset of a real filing's fields; its lobbying
                // activities list only issue codes, without the descriptions, lobbyists and
                // government entities the real API returns.
                string uuid = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(f.Client + f.N))).ToString();
                int quarter = f.N % 4;
                bool self = f.Registrant == f.Client;
                return (JsonNode)new JsonObject
                {
                    ["url"] = $"https://lda.senate.gov/api/v1/filings/{uuid}/", ["filing_uuid"] = uuid,
                    ["filing_type"] = "Q" + (quarter + 1), ["filing_type_display"] = PeriodNames[quarter][..11] + " - Report",
                    ["filing_year"] = f.Year, ["filing_period"] = Periods[quarter], ["filing_period_display"] = PeriodNames[quarter],
                    ["filing_document_url"] = $"https://lda.senate.gov/filings/public/filing/{uuid}/print/",
                    ["income"] = self ? null : f.Amount + ".00", ["expenses"] = self ? f.Amount + ".00" : null,
                    ["dt_posted"] = f.Posted.ToString("yyyy-MM-dd'T'HH:mm:ss") + "-04:00",
                    ["registrant"] = new JsonObject { ["name"] = f.Registrant.ToUpperInvariant() },
                    ["client"] = new JsonObject { ["name"] = f.Client.ToUpperInvariant() },
                    ["lobbying_activities"] = new JsonArray(f.Issues.Select(i => (JsonNode)new JsonObject
                        { ["general_issue_code"] = i.Split('=')[0], ["general_issue_code_display"] = i.Split('=')[1] }).ToArray()),
                };
            }).ToArray()),
        });
    }
}
