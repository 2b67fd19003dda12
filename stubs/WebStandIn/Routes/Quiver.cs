// Stands in for Quiver Quantitative's API, https://api.quiverquant.com/beta/live/congresstrading (needs
// an API key): recent congressional trades, built from the House and Senate stand-ins' filings.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace WebStandIn.Routes;

public static class Quiver
{
    public static void Register(Router r) => r.Add("api.quiverquant.com", "GET", "/beta/live/congresstrading", (q, _) =>
    {
        var auth = q.Header("Authorization") ?? "";
        // Any non-blank word after Bearer or Token is let through here, whereas Quiver's real API
        // also checks that the key is a valid one.
        if (!Regex.IsMatch(auth, @"^(Bearer|Token) \S+")) return Response.Json(new { detail = "Authentication credentials were not provided." }, 401);
        static string Day(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        static string Word(string tx) => tx switch { "P" => "Purchase", "E" => "Exchange", "S" => "Sale (Full)", _ => tx.StartsWith('S') ? "Sale (Partial)" : tx };
        var house = HouseClerk.Filings().Where(x => x.F["trades"] != null).SelectMany(x => x.F["trades"]!.AsArray().Select(t =>
        {
            var asset = (string)t!["asset"]!;
            return (Report: x.Filed, Row: new JsonObject
            {
                ["Representative"] = $"{x.F["first"]} {x.F["last"]}", ["BioGuideID"] = null, ["ReportDate"] = Day(x.Filed),
                ["TransactionDate"] = Day(DateTime.ParseExact((string)t["date"]!, "MM/dd/yyyy", CultureInfo.InvariantCulture)),
                ["Ticker"] = Regex.Match(asset, @"\(([A-Z.]+)\)").Groups[1].Value, ["TickerType"] = Regex.Match(asset, @"\[([A-Z]{2})\]").Groups[1].Value,
                ["Description"] = Regex.Replace(asset, @"\s*[\(\[].*$", ""), ["Transaction"] = Word((string)t["tx"]!), ["Range"] = (string?)t["amount"],
                ["House"] = "Representatives", ["Party"] = null,
            });
        }));
        var senate = Data.Json("senate", "reports.json")["reports"]!.AsArray().Where(x => x!["trades"] != null).SelectMany(x =>
        {
            var filed = DateTime.Today.AddDays(-(double)x!["filed_days_ago"]!);
            return x["trades"]!.AsArray().Select(t => (Report: filed, Row: new JsonObject
            {
                ["Representative"] = $"{((string)x["first"]!).Split(' ')[0]} {x["last"]}", ["BioGuideID"] = null, ["ReportDate"] = Day(filed),
                ["TransactionDate"] = Day(DateTime.Today.AddDays(-(double)t!["days_ago"]!)),
                ["Ticker"] = (string?)t["ticker"] == "--" ? "" : (string?)t["ticker"], ["TickerType"] = (string?)t["asset_type"] == "Stock" ? "ST" : "OT",
                ["Description"] = (string?)t["asset"], ["Transaction"] = (string?)t["type"], ["Range"] = (string?)t["amount"], ["House"] = "Senate", ["Party"] = null,
            }));
        });
        // BioGuideID and Party are always null in these rows, while Quiver fills them in for each
        // member of Congress.
        return Response.Json(new JsonArray(house.Concat(senate).OrderByDescending(x => x.Report).Select(x => (JsonNode)x.Row).ToArray()));
    });
}
