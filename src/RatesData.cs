using System.Globalization;
using System.Xml.Linq;
using TalnoVio.Strategies;

namespace TalnoVio.Desktop;

/// <summary>The Terminal's rates board: the US Treasury par yield curve (home.treasury.gov's daily XML)
/// and the dollar's exchange rates (Yahoo Finance currency quotes).</summary>
public static class RatesData
{
    /// <summary>One day's curve; Yields line up with <see cref="Tenors"/>, null where Treasury gave none.</summary>
    public sealed record Curve(DateTime Date, double?[] Yields)
    {
        public double? this[string tenor] => Yields[Array.FindIndex(Tenors, t => t.Label == tenor)];
    }

    /// <summary>The tenors shown, with the field each has in Treasury's XML.</summary>
    public static readonly (string Label, string Field)[] Tenors =
    [
        ("1M", "BC_1MONTH"), ("3M", "BC_3MONTH"), ("6M", "BC_6MONTH"), ("1Y", "BC_1YEAR"), ("2Y", "BC_2YEAR"), ("3Y", "BC_3YEAR"),
        ("5Y", "BC_5YEAR"), ("7Y", "BC_7YEAR"), ("10Y", "BC_10YEAR"), ("20Y", "BC_20YEAR"), ("30Y", "BC_30YEAR"),
    ];

    public static readonly string[] Currencies = ["USD", "EUR", "JPY", "GBP", "CHF", "CAD", "AUD", "CNH"];

    /// <summary>The latest curve, and the last ones on or before a month and a year earlier (from Treasury's
    /// daily files by year). InvalidOperationException when Treasury lists no day.</summary>
    public static async Task<(Curve Today, Curve? Month, Curve? Year)> CurvesAsync()
    {
        int year = DateTime.Today.Year;
        var days = (await Task.WhenAll(new[] { year, year - 1 }.Select(YearAsync))).SelectMany(d => d).ToList();
        var today = days.MaxBy(c => c.Date) ?? throw new InvalidOperationException("Treasury listed no yield curve.");
        // Before this year's first listed day, the year-ago curve is two files back.
        if (today.Date.Year < year) days.AddRange(await YearAsync(year - 2));
        days = days.OrderBy(c => c.Date).ToList();
        Curve? Before(DateTime d) => days.LastOrDefault(c => c.Date <= d);
        return (today, Before(today.Date.AddMonths(-1)), Before(today.Date.AddYears(-1)));
    }

    static async Task<List<Curve>> YearAsync(int year)
    {
        var xml = await History.Http.GetStringAsync("https://home.treasury.gov/resource-center/data-chart-center/interest-rates/pages/xml"
            + $"?data=daily_treasury_yield_curve&field_tdr_date_value={year}");
        return XDocument.Parse(xml).Descendants().Where(e => e.Name.LocalName == "properties").Select(p =>
        {
            string? V(string name) => p.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value;
            return new Curve(DateTime.Parse(V("NEW_DATE")!, CultureInfo.InvariantCulture),
                Tenors.Select(t => double.TryParse(V(t.Field), NumberStyles.Float, CultureInfo.InvariantCulture, out var y) ? y : (double?)null).ToArray());
        }).ToList();
    }

    /// <summary>Units of each currency per US dollar and that rate's move today in percent; USD itself is (1, 0).</summary>
    public static async Task<Dictionary<string, (double Rate, double Change)>> UsdRatesAsync()
    {
        var quotes = await ResearchData.QuotesAsync(Currencies.Skip(1).Select(c => $"USD{c}=X"));
        var rates = quotes.Where(q => q.Price > 0).ToDictionary(q => q.Symbol[3..6], q => (q.Price, q.ChangePct));
        rates["USD"] = (1, 0);
        return rates;
    }
}
