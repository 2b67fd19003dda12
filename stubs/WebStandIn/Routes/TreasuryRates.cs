// Stands in for the US Treasury's daily par yield curve XML, https://home.treasury.gov/resource-center/
// data-chart-center/interest-rates/pages/xml?data=daily_treasury_yield_curve&field_tdr_date_value=YYYY:
// the OData Atom feed with one entry per business day of that year up to today (today's after 16:00 New
// York). The curve is Nelson-Siegel from three mean-reverting factors (level, slope, bend) walked day by
// day from 1990 with Prices.Z(date), so a day has the same curve whichever year is asked; the slope drifts
// across zero, so the short end is inverted on some stretches and not on others.
using System.Globalization;
using System.Text;

namespace WebStandIn.Routes;

/// <summary>
/// Rebuilds the asked year by walking the factors forward from the origin through its last day and
/// writing entries only for that year's days. Any other data value gets a 404 here, while the real
/// page also serves other Treasury rate sets.
/// </summary>
public static class TreasuryRates
{
    const string Path = "/resource-center/data-chart-center/interest-rates/pages/xml";
    static readonly DateTime Origin = new(1990, 1, 2);
    static readonly (string Field, double Years)[] Tenors =
    [
        ("BC_1MONTH", 1 / 12.0), ("BC_2MONTH", 2 / 12.0), ("BC_3MONTH", 0.25), ("BC_4MONTH", 4 / 12.0), ("BC_6MONTH", 0.5), ("BC_1YEAR", 1),
        ("BC_2YEAR", 2), ("BC_3YEAR", 3), ("BC_5YEAR", 5), ("BC_7YEAR", 7), ("BC_10YEAR", 10), ("BC_20YEAR", 20), ("BC_30YEAR", 30),
    ];

    public static void Register(Router r) => r.Add("home.treasury.gov", "GET", Path, (q, _) => q.Q("data") != "daily_treasury_yield_curve"
        ? Response.Text("<html><body>Page not found</body></html>", "text/html; charset=utf-8", 404)
        : int.TryParse(q.Q("field_tdr_date_value"), out var y) && y is >= 1990 and <= 9998 ? Year(y) : Response.Text("Bad field_tdr_date_value", status: 400));

    /// <summary>
    /// Only these four fixed dates count as holidays here. The real feed also has no rows on other
    /// market holidays, such as Thanksgiving or Labor Day, or on the weekday when a weekend holiday
    /// is observed.
    /// </summary>
    static bool Business(DateTime d) => d.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday) && d.ToString("MM-dd", CultureInfo.InvariantCulture) is not ("01-01" or "06-19" or "07-04" or "12-25");

    static Response Year(int year)
    {
        var now = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, Prices.NewYork);
        var last = new DateTime(Math.Min(year, now.Year), year < now.Year ? 12 : now.Month, year < now.Year ? 31 : now.Day).AddDays(now.Hour >= 16 || year < now.Year ? 0 : -1);
        var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"yes\"?>\n<feed xml:base=\"https://home.treasury.gov" + Path
            + "\" xmlns:d=\"http://schemas.microsoft.com/ado/2007/08/dataservices\" xmlns:m=\"http://schemas.microsoft.com/ado/2007/08/dataservices/metadata\" xmlns=\"http://www.w3.org/2005/Atom\">\n"
            + $"<title type=\"text\">DailyTreasuryYieldCurveRateData</title>\n<id>https://home.treasury.gov{Path}?data=daily_treasury_yield_curve&amp;field_tdr_date_value={year}</id>\n"
            + $"<updated>{DateTime.UtcNow:yyyy-MM-dd'T'HH:mm:ss'Z'}</updated>\n<link rel=\"self\" title=\"DailyTreasuryYieldCurveRateData\" href=\"DailyTreasuryYieldCurveRateData\" />\n");
        double level = 4.4, slope = -0.35, bend = 0;
        int id = 0;
        for (var d = Origin; d <= last; d = d.AddDays(1))
        {
            if (!Business(d)) continue;
            string k = "ust" + d.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            level += (4.4 - level) / 150 + 0.05 * Prices.Z(k + "l");
            slope += (-0.35 - slope) / 200 + 0.055 * Prices.Z(k + "s");
            bend += -bend / 60 + 0.03 * Prices.Z(k + "b");
            id++;
            if (d.Year != year) continue;
            sb.Append($"<entry>\n<id>https://home.treasury.gov{Path}/DailyTreasuryYieldCurveRateDatum({id})</id>\n<title type=\"text\"></title>\n")
              .Append($"<updated>{d:yyyy-MM-dd}T00:00:00Z</updated>\n<author><name /></author>\n<link rel=\"edit\" title=\"DailyTreasuryYieldCurveRateDatum\" href=\"DailyTreasuryYieldCurveRateDatum({id})\" />\n")
              .Append($"<content type=\"application/xml\"><m:properties>\n<d:Id m:type=\"Edm.Int32\">{id}</d:Id>\n<d:NEW_DATE m:type=\"Edm.DateTime\">{d:yyyy-MM-dd}T00:00:00</d:NEW_DATE>\n");
            foreach (var (field, years) in Tenors)
            {
                double x = years / 1.8, f = (1 - Math.Exp(-x)) / x;
                double y = Math.Max(0.02, level + slope * f + bend * (f - Math.Exp(-x)) + 0.01 * Prices.Z(k + field));
                sb.Append($"<d:{field} m:type=\"Edm.Double\">{y.ToString("0.00", CultureInfo.InvariantCulture)}</d:{field}>\n");
            }
            sb.Append("</m:properties></content>\n</entry>\n");
        }
        return new Response(200, "application/atom+xml; charset=utf-8", Encoding.UTF8.GetBytes(sb.Append("</feed>\n").ToString()));
    }
}
