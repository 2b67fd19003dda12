// Stands in for Forex Factory's weekly calendar feed, https://nfs.faireconomy.media/ff_calendar_thisweek.json
// and ff_calendar_nextweek.json: the releases of stubs/data/econ/events.csv (a weekday and New York time, or
// a fixed MM-DD for holidays) in the week, Sunday to Saturday New York time, that holds today or the next
// one; a country's weekly releases skip its holidays. Forecasts are the typical value moved by
// Prices.U(title + country + week); "previous" is last week's outcome. No "actual" (the feed has none).
using System.Globalization;
using System.Text.Json.Nodes;

namespace WebStandIn.Routes;

public static class ForexFactory
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static void Register(Router r) =>
        r.Add("nfs.faireconomy.media", "GET", @"/ff_calendar_(thisweek|nextweek)\.json", (_, m) => Week(m.Groups[1].Value == "nextweek" ? 7 : 0));

    /// <summary>The figure of <paramref name="e"/> in the week of <paramref name="sunday"/>: forecast, or "a" for the outcome.</summary>
    static string Value(Dictionary<string, string> e, DateTime sunday, string kind = "")
    {
        if (e["value"].Length == 0) return "";
        double v = double.Parse(e["value"], Inv), spread = double.Parse(e["spread"], Inv);
        string k = e["title"] + e["country"] + sunday.ToString("yyyyMMdd", Inv);
        v += spread * (2 * Prices.U(k) - 1) + (kind == "a" ? spread * 0.6 * (2 * Prices.U(k + "a") - 1) : 0);
        int decimals = e["value"].Contains('.') ? e["value"].Length - e["value"].IndexOf('.') - 1 : 0;
        return Math.Round(v, decimals).ToString("F" + decimals, Inv) + e["unit"];
    }

    static Response Week(int plusDays)
    {
        var today = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, Prices.NewYork).Date;
        var sunday = today.AddDays(-(int)today.DayOfWeek + plusDays);
        var days = Enumerable.Range(0, 7).Select(n => sunday.AddDays(n)).ToList();
        var events = Data.Csv("econ", "events.csv");
        bool On(Dictionary<string, string> e, DateTime d) => e["day"] == d.ToString(e["day"].Contains('-') ? "MM-dd" : "ddd", Inv);
        // A weekly release is not on a holiday of its country.
        var list = events.SelectMany(e => days
            .Where(d => On(e, d) && (e["impact"] == "Holiday" || !events.Any(h => h["impact"] == "Holiday" && h["country"] == e["country"] && On(h, d))))
            .Select(d => (At: d + (e["time"].Length > 0 ? TimeSpan.Parse(e["time"], Inv) : TimeSpan.Zero), E: e)))
            .OrderBy(x => x.At);
        return Response.Json(new JsonArray(list.Select(x => (JsonNode)new JsonObject
        {
            ["title"] = x.E["title"], ["country"] = x.E["country"],
            ["date"] = new DateTimeOffset(x.At, Prices.NewYork.GetUtcOffset(x.At)).ToString("yyyy-MM-dd'T'HH:mm:sszzz", Inv),
            ["impact"] = x.E["impact"], ["forecast"] = Value(x.E, sunday), ["previous"] = Value(x.E, sunday.AddDays(-7), "a"),
        }).ToArray()));
    }
}
