// Stands in for Nasdaq's earnings calendar, https://api.nasdaq.com/api/calendar/earnings?date=YYYY-MM-DD:
// the companies of stubs/data/yahoo/symbols.csv (type E) reporting that day. Each company reports once a
// calendar quarter; the quarter's weekdays are dealt out over the companies in an order seeded by
// Prices.U(symbol + quarter), so every weekday has two or three and weekends none ("rows": null).
// EPS figures come from the table's price and P/E; a fiscal year may end a month or two off the calendar.
using System.Globalization;
using System.Text.Json.Nodes;

namespace WebStandIn.Routes;

public static class Nasdaq
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static void Register(Router r) => r.Add("api.nasdaq.com", "GET", "/api/calendar/earnings", (q, _) => Earnings(q));

    static List<Inst> Companies => Prices.All.Where(i => i.Type == "EQUITY").OrderBy(i => i.Symbol, StringComparer.Ordinal).ToList();

    /// <summary>The day each company reports in the calendar quarter holding <paramref name="inQuarter"/>.</summary>
    static Dictionary<string, DateTime> Schedule(DateTime inQuarter)
    {
        var start = new DateTime(inQuarter.Year, (inQuarter.Month - 1) / 3 * 3 + 1, 1);
        var days = Enumerable.Range(0, (start.AddMonths(3) - start).Days).Select(n => start.AddDays(n))
            .Where(d => d.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday)).ToList();
        string quarter = start.ToString("yyyyMM", Inv);
        var order = Companies.OrderBy(c => Prices.U(c.Symbol + quarter)).ToList();
        return order.Select((c, n) => (c.Symbol, Day: days[n * days.Count / order.Count])).ToDictionary(x => x.Symbol, x => x.Day);
    }

    static string Money(double v) => (v < 0 ? "($" : "$") + Math.Abs(v).ToString("0.00", Inv) + (v < 0 ? ")" : "");

    static Response Earnings(Request q)
    {
        string ds = q.Q("date", TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, Prices.NewYork).ToString("yyyy-MM-dd", Inv));
        if (!DateTime.TryParseExact(ds, "yyyy-MM-dd", Inv, DateTimeStyles.None, out var day) || day.Year is < 1900 or > 2200)
            return Response.Json(new JsonObject
            {
                ["data"] = null, ["message"] = null,
                ["status"] = new JsonObject { ["rCode"] = 400, ["bCodeMessage"] = new JsonArray(new JsonObject { ["code"] = 1001, ["errorMessage"] = "Please enter a valid date" }), ["developerMessage"] = null },
            }, 400);
        var rows = new JsonArray();
        var lastYear = Schedule(day.AddYears(-1));
        var schedule = Schedule(day);
        foreach (var i in Companies.Where(c => schedule[c.Symbol] == day).OrderByDescending(c => c.MarketCapB))
        {
            // Quarterly EPS from the P/E (else the forward P/E); a loss maker without either.
            double eps = i.Pe is > 0 ? i.Price / i.Pe.Value / 4 : i.Fpe is > 0 ? i.Price / i.Fpe.Value / 4 * 0.8 : -i.Price * 0.004;
            int fy = (int)(Prices.U(i.Symbol + "fy") * 5) switch { 3 => 1, 4 => 2, _ => 0 }; // months the fiscal quarters end before the calendar's
            var qEnd = new DateTime(day.Year, day.Month, 1).AddDays(-1); // the last quarter that ended two weeks or more before
            while (qEnd > day.AddDays(-14) || (qEnd.Month + fy) % 3 != 0) qEnd = new DateTime(qEnd.Year, qEnd.Month, 1).AddDays(-1);
            double u = Prices.U(i.Symbol + "time");
            rows.Add(new JsonObject
            {
                ["lastYearRptDt"] = lastYear[i.Symbol].ToString("MM/dd/yyyy", Inv),
                ["lastYearEPS"] = Money(eps / (1 + 0.3 * (Prices.U(i.Symbol + ds + "g") - 0.3))),
                ["time"] = u < 0.45 ? "time-pre-market" : u < 0.9 ? "time-after-hours" : "time-not-supplied",
                ["symbol"] = i.Symbol, ["name"] = i.Name,
                ["marketCap"] = "$" + Math.Round(i.MarketCapB * 1e9 * (0.97 + 0.06 * Prices.U(i.Symbol + ds))).ToString("N0", Inv),
                ["fiscalQuarterEnding"] = qEnd.ToString("MMM/yyyy", Inv),
                ["epsForecast"] = Money(eps * (0.95 + 0.1 * Prices.U(i.Symbol + ds + "f"))),
                ["noOfEsts"] = ((int)(2 + Math.Log(i.MarketCapB) * 2 + Prices.U(i.Symbol + ds + "n") * 6)).ToString(Inv),
            });
        }
        var headers = new JsonObject
        {
            ["time"] = "Time", ["symbol"] = "Symbol", ["name"] = "Company Name", ["marketCap"] = "Market Cap",
            ["fiscalQuarterEnding"] = "Fiscal Quarter Ending", ["epsForecast"] = "Consensus EPS* Forecast", ["noOfEsts"] = "# of Ests",
            ["lastYearRptDt"] = "Last Year's Report Date", ["lastYearEPS"] = "Last year's EPS*",
        };
        return Response.Json(new JsonObject
        {
            ["data"] = new JsonObject { ["asOf"] = day.ToString("ddd, MMM d, yyyy", Inv), ["headers"] = headers, ["rows"] = rows.Count > 0 ? rows : null },
            ["message"] = null, ["status"] = new JsonObject { ["rCode"] = 200, ["bCodeMessage"] = null, ["developerMessage"] = null },
        });
    }
}
