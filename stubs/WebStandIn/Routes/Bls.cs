// Stands in for the BLS public data API, https://api.bls.gov/publicAPI/v1|v2/timeseries/data/ (POST
// {seriesid, startyear, endyear}): monthly values per series, newest first, made from the level,
// monthly trend and noise in stubs/data/bls/series.csv; the latest month is last month after the
// 15th, else the month before.
using System.Globalization;
using System.Text.Json.Nodes;

namespace WebStandIn.Routes;

public static class Bls
{
    public static void Register(Router r) => r.Add("api.bls.gov", "POST", "/publicAPI/v[12]/timeseries/data/?", (q, _) => Series(q));

    static Response Series(Request q)
    {
        // Only seriesid, startyear and endyear are read from the body. The v2 options, such as
        // calculations and annualaverage, are ignored here, so the extra fields they add on the
        // real API never appear.
        var body = q.JsonBody();
        var ids = body?["seriesid"]?.AsArray().Select(x => (string?)x ?? "").ToList() ?? [];
        var known = Data.Csv("bls", "series.csv").ToDictionary(r => r["id"]);
        var today = DateTime.Today;
        var latest = new DateTime(today.Year, today.Month, 1).AddMonths(today.Day >= 15 ? -1 : -2);
        int from = int.TryParse((string?)body?["startyear"], out var a) ? a : latest.Year - 2, to = int.TryParse((string?)body?["endyear"], out var b) ? b : latest.Year;
        var messages = new JsonArray();
        var series = ids.Select(id =>
        {
            var data = new JsonArray();
            if (!known.TryGetValue(id, out var row)) messages.Add("Series does not exist for Series " + id);
            else
            {
                double D(string k) => double.Parse(row[k], CultureInfo.InvariantCulture);
                for (var m = latest; m.Year >= from; m = m.AddMonths(-1))
                {
                    if (m.Year > to) continue;
                    int back = (latest.Year - m.Year) * 12 + latest.Month - m.Month;
                    double v = D("latest") - D("change") * back + D("noise") * WebStandIn.Prices.Z(id + m.ToString("yyyyMM"));
                    var item = new JsonObject
                    {
                        ["year"] = m.Year.ToString(), ["period"] = "M" + m.Month.ToString("00"), ["periodName"] = m.ToString("MMMM", CultureInfo.InvariantCulture),
                        ["value"] = v.ToString("F" + row["decimals"], CultureInfo.InvariantCulture), ["footnotes"] = new JsonArray(new JsonObject()),
                    };
                    if (back == 0) item["latest"] = "true";
                    data.Add(item);
                }
            }
            return (JsonNode)new JsonObject { ["seriesID"] = id, ["data"] = data };
        }).ToArray();
        return Response.Json(new JsonObject
        {
            ["status"] = "REQUEST_SUCCEEDED", ["responseTime"] = 41, ["message"] = messages,
            ["Results"] = new JsonObject { ["series"] = new JsonArray(series) },
        });
    }
}
