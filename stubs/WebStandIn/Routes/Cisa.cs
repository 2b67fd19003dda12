// Stands in for CISA's Known Exploited Vulnerabilities catalog,
// https://www.cisa.gov/sites/default/files/feeds/known_exploited_vulnerabilities.json, built from
// stubs/data/cisa/kev.csv (dates added as days ago, oldest first; due three weeks after).
using System.Text.Json.Nodes;

namespace WebStandIn.Routes;

public static class Cisa
{
    public static void Register(Router r) =>
        r.Add("www.cisa.gov", "GET", "/sites/default/files/feeds/known_exploited_vulnerabilities.json", (_, _) => Catalog());

    static Response Catalog()
    {
        var rows = Data.Csv("cisa", "kev.csv").OrderByDescending(v => int.Parse(v["days_ago"])).ToList();
        string Day(int ago) => DateTime.Today.AddDays(-ago).ToString("yyyy-MM-dd");
        return Response.Json(new JsonObject
        {
            ["title"] = "CISA Catalog of Known Exploited Vulnerabilities", ["catalogVersion"] = DateTime.Today.ToString("yyyy.MM.dd"),
            ["dateReleased"] = DateTime.Today.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"), ["count"] = rows.Count,
            ["vulnerabilities"] = new JsonArray(rows.Select(v => (JsonNode)new JsonObject
            {
                // shortDescription is just the vulnerability name followed by a period, and notes
                // and cwes are always empty. The published catalog fills these fields per entry.
                ["cveID"] = v["cve"], ["vendorProject"] = v["vendor"], ["product"] = v["product"], ["vulnerabilityName"] = v["name"],
                ["dateAdded"] = Day(int.Parse(v["days_ago"])), ["shortDescription"] = v["name"] + ".",
                ["requiredAction"] = "Apply mitigations per vendor instructions or discontinue use of the product if mitigations are unavailable.",
                ["dueDate"] = Day(int.Parse(v["days_ago"]) - 21), ["knownRansomwareCampaignUse"] = v["ransomware"], ["notes"] = "", ["cwes"] = new JsonArray(),
            }).ToArray()),
        });
    }
}
