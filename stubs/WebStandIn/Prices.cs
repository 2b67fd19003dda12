// Generated prices for the market stand-ins (Routes/Yahoo.cs, Routes/AlternativeMe.cs): a seeded random
// walk per symbol from stubs/data/yahoo/symbols.csv (and currencies.csv for any XXXYYY=X pair), walked
// back from the table's price so that the latest bar is today and any range or interval can be answered.
using System.Globalization;

namespace WebStandIn;

public sealed record Inst(string Symbol, string Name, string Type, string Exchange, string Currency, double Price, double Vol,
    double MarketCapB, double? Pe, double? Fpe, double? Beta, double? Div, string Sector, int Since)
{
    public bool Crypto => Type == "CRYPTOCURRENCY";
    /// <summary>Crypto, currencies and futures trade round the clock (UTC days); the rest 9:30-16:00 New York.</summary>
    public bool AllDay => Type is "CRYPTOCURRENCY" or "CURRENCY" or "FUTURE";
    public TimeZoneInfo Zone => AllDay ? TimeZoneInfo.Utc : Prices.NewYork;
    public double PerYear => Crypto ? 365 : 252;
    public double Drift => Type is "EQUITY" or "ETF" or "MUTUALFUND" or "CRYPTOCURRENCY" ? 0.07 : 0;
}

/// <summary>One bar; Utc is when it opened.</summary>
public sealed record Bar(DateTime Utc, double Open, double High, double Low, double Close, double Volume);

/// <summary>The latest figures of a symbol, as the quote and screener answers give them.</summary>
public sealed record Snap(Inst I, Bar Day, double PrevClose, double AvgVolume3M, double High52, double Low52, double Change52wPct)
{
    public double Price => Day.Close;
    public double ChangePct => PrevClose > 0 ? (Price / PrevClose - 1) * 100 : 0;
}

public static class Prices
{
    public static readonly TimeZoneInfo NewYork = Zone("America/New_York");
    static TimeZoneInfo Zone(string id)
    {
        try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
        catch (TimeZoneNotFoundException) { return TimeZoneInfo.CreateCustomTimeZone(id, TimeSpan.FromHours(-5), id, id); }
    }

    static readonly Dictionary<string, string> Types = new() { ["E"] = "EQUITY", ["F"] = "ETF", ["I"] = "INDEX", ["C"] = "CRYPTOCURRENCY", ["U"] = "FUTURE", ["M"] = "MUTUALFUND" };
    static readonly Dictionary<string, string> Sectors = new()
    {
        ["T"] = "Technology", ["CS"] = "Communication Services", ["CC"] = "Consumer Cyclical", ["CD"] = "Consumer Defensive",
        ["FS"] = "Financial Services", ["H"] = "Healthcare", ["I"] = "Industrials", ["E"] = "Energy", ["U"] = "Utilities",
        ["RE"] = "Real Estate", ["BM"] = "Basic Materials",
    };
    static readonly Lazy<Dictionary<string, Inst>> Table = new(Load);
    static readonly Lazy<Dictionary<string, (double Usd, double Vol)>> Currencies = new(() =>
        Data.Csv("yahoo", "currencies.csv").ToDictionary(r => r["code"], r => (D(r["usd"])!.Value, D(r["vol"])!.Value)));

    static double? D(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;

    static Dictionary<string, Inst> Load() => Data.Csv("yahoo", "symbols.csv").Select(r =>
    {
        string type = Types[r["type"]], x = r["exch"];
        string exch = type switch
        {
            "EQUITY" => x == "N" ? "NYQ" : x.Length > 0 ? x : "NMS", "ETF" => x.Length > 0 ? x : "PCX",
            "CRYPTOCURRENCY" => "CCC", "MUTUALFUND" => "NAS", _ => x,
        };
        // An index's sector column holds its currency.
        string sector = type == "INDEX" ? "" : Sectors.GetValueOrDefault(r["sector"], "");
        string ccy = type == "INDEX" && r["sector"].Length > 0 ? r["sector"] : "USD";
        return new Inst(r["symbol"], r["name"], type, exch, ccy, D(r["price"])!.Value, D(r["vol"])!.Value, D(r["mcap"]) ?? 0,
            D(r["pe"]), D(r["fpe"]), D(r["beta"]), D(r["div"]), sector, (int)D(r["since"])!.Value);
    }).ToDictionary(i => i.Symbol, StringComparer.OrdinalIgnoreCase);

    public static IEnumerable<Inst> All => Table.Value.Values;

    /// <summary>A symbol of the table, or any pair of known currencies ("EURUSD=X", or "RUB=X" against the dollar); null when unknown.</summary>
    public static Inst? Find(string symbol)
    {
        symbol = symbol.Trim().ToUpperInvariant();
        if (Table.Value.TryGetValue(symbol, out var i)) return i;
        // Yahoo's "RUB=X" is the dollar in rubles, as "USDRUB=X".
        if (symbol.Length == 5 && symbol.EndsWith("=X")) return Find("USD" + symbol) is { } usd ? usd with { Symbol = symbol } : null;
        var c = Currencies.Value;
        if (symbol.Length == 8 && symbol.EndsWith("=X") && symbol[..3] != symbol[3..6]
            && c.TryGetValue(symbol[..3], out var b) && c.TryGetValue(symbol[3..6], out var q))
            return new Inst(symbol, symbol[..3] + "/" + symbol[3..6], "CURRENCY", "CCY", symbol[3..6], b.Usd / q.Usd,
                Math.Sqrt(b.Vol * b.Vol + q.Vol * q.Vol), 0, null, null, null, null, "", 2003);
        return null;
    }

    // ---- deterministic noise: the same key always gives the same number
    static ulong Hash(string s)
    {
        ulong h = 14695981039346656037;
        foreach (char ch in s) { h ^= ch; h *= 1099511628211; }
        h ^= h >> 33; h *= 0xff51afd7ed558ccd; h ^= h >> 33;
        return h;
    }
    /// <summary>Uniform in (0, 1).</summary>
    public static double U(string key) => ((Hash(key) >> 11) + 0.5) / (1UL << 53);
    /// <summary>Standard normal.</summary>
    public static double Z(string key) => Math.Sqrt(-2 * Math.Log(U(key))) * Math.Cos(2 * Math.PI * U(key + "'"));

    // ---- calendar
    public static bool Trades(Inst i, DateTime day) => i.Crypto || day.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday);
    static TimeSpan OpenAt(Inst i) => i.AllDay ? TimeSpan.Zero : new TimeSpan(9, 30, 0);
    static int SessionBars(Inst i) => i.AllDay ? 288 : 78; // five-minute bars a session
    public static DateTime SessionOpenUtc(Inst i, DateTime day) => TimeZoneInfo.ConvertTimeToUtc(day.Date + OpenAt(i), i.Zone);
    public static DateTime LocalDay(Inst i, DateTime utc) => TimeZoneInfo.ConvertTimeFromUtc(utc, i.Zone).Date;
    public static long GmtOffset(Inst i) => (long)i.Zone.GetUtcOffset(DateTime.UtcNow).TotalSeconds;

    /// <summary>The latest trading day whose session has begun.</summary>
    public static DateTime LastDay(Inst i)
    {
        var local = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, i.Zone);
        var d = local.TimeOfDay >= OpenAt(i) ? local.Date : local.Date.AddDays(-1);
        while (!Trades(i, d)) d = d.AddDays(-1);
        return d;
    }

    /// <summary>Daily bars from <paramref name="from"/> (or the symbol's first year) to the last trading day,
    /// oldest first, and the close of the trading day before the first of them.</summary>
    public static (List<Bar> Bars, double PrevClose) Daily(Inst i, DateTime from)
    {
        var first = new DateTime(i.Since, 1, 1);
        if (from < first) from = first;
        double sd = i.Vol / Math.Sqrt(i.PerYear), mu = i.Drift / i.PerYear - sd * sd / 2, close = i.Price;
        double baseVol = i.Type switch
        {
            "EQUITY" or "ETF" => i.MarketCapB * 1e9 / i.Price * 0.006, "CRYPTOCURRENCY" => i.MarketCapB * 1e9 * 0.03 / i.Price,
            "FUTURE" => 150_000, "INDEX" when i.Currency == "USD" && i.Symbol is not ("^VIX" or "^IRX" or "^FVX" or "^TNX" or "^TYX") => 3e9, _ => 0,
        };
        var bars = new List<Bar>();
        for (var d = LastDay(i); d >= from; d = d.AddDays(-1))
        {
            if (!Trades(i, d)) continue;
            string k = i.Symbol + d.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            double r = mu + sd * Z(k), prev = close / Math.Exp(r);
            double open = prev * Math.Exp(sd * 0.3 * Z(k + "o"));
            double hi = Math.Max(open, close) * Math.Exp(Math.Abs(Z(k + "h")) * sd * 0.5), lo = Math.Min(open, close) * Math.Exp(-Math.Abs(Z(k + "l")) * sd * 0.5);
            bars.Add(new Bar(SessionOpenUtc(i, d), open, hi, lo, close, Math.Round(baseVol * Math.Exp(0.3 * Z(k + "v")) * (1 + 0.5 * Math.Abs(r) / sd))));
            close = prev;
        }
        bars.Reverse();
        return (bars, close);
    }

    /// <summary>The five-minute bars of one daily bar's session, from its open to its close along a
    /// random bridge; on the day in progress only the bars up to now.</summary>
    public static List<Bar> Intraday(Inst i, Bar day)
    {
        int total = SessionBars(i), n = Math.Clamp((int)((DateTime.UtcNow - day.Utc).TotalMinutes / 5) + 1, 1, total);
        string k = i.Symbol + day.Utc.ToString("yyyyMMddHH", CultureInfo.InvariantCulture) + "i";
        double sd = i.Vol / Math.Sqrt(i.PerYear * total), drift = Math.Log(day.Close / day.Open);
        var w = new double[n + 1];
        for (int j = 1; j <= n; j++) w[j] = w[j - 1] + sd * Z(k + j);
        double X(int j) => day.Open * Math.Exp(drift * j / n + w[j] - (double)j / n * w[n]);
        return Enumerable.Range(1, n).Select(j =>
        {
            double o = X(j - 1), c = X(j);
            return new Bar(day.Utc.AddMinutes(5 * (j - 1)), o, Math.Max(o, c) * Math.Exp(Math.Abs(Z(k + "h" + j)) * sd * 0.4),
                Math.Min(o, c) * Math.Exp(-Math.Abs(Z(k + "l" + j)) * sd * 0.4), c, Math.Round(day.Volume / total * (0.5 + U(k + "v" + j))));
        }).ToList();
    }

    static Bar Merge(IEnumerable<Bar> g) { var b = g.ToList(); return new Bar(b[0].Utc, b[0].Open, b.Max(x => x.High), b.Min(x => x.Low), b[^1].Close, b.Sum(x => x.Volume)); }

    /// <summary>The first day of a Yahoo range ("1d", "5d", "1mo", "3mo", "6mo", "ytd", "1y", "2y", "5y", "10y", "max"); null when unknown.</summary>
    static DateTime? From(Inst i, string range, DateTime last) => range switch
    {
        "1d" => last,
        "5d" => Enumerable.Range(0, 14).Select(n => last.AddDays(-n)).Where(d => Trades(i, d)).Take(5).Last(),
        "1mo" => last.AddMonths(-1).AddDays(1), "3mo" => last.AddMonths(-3).AddDays(1), "6mo" => last.AddMonths(-6).AddDays(1),
        "ytd" => new DateTime(last.Year, 1, 1), "1y" => last.AddYears(-1).AddDays(1), "2y" => last.AddYears(-2).AddDays(1),
        "5y" => last.AddYears(-5).AddDays(1), "10y" => last.AddYears(-10).AddDays(1), "max" => DateTime.MinValue, _ => null,
    };

    /// <summary>The bars of a range at an interval (5m…1h, 1d, 1wk, 1mo, 3mo), the close before the first
    /// of them, and the latest figures; null for a range or interval Yahoo doesn't offer.</summary>
    public static (List<Bar> Bars, double PrevClose, Snap Snap)? Chart(Inst i, string range, string interval)
    {
        var last = LastDay(i);
        if (From(i, range, last) is not DateTime from) return null;
        var (daily, before) = Daily(i, from < last.AddYears(-1) ? from : last.AddYears(-1));
        var snap = SnapOf(i, daily, before);
        int firstIn = daily.FindIndex(b => LocalDay(i, b.Utc) >= from);
        if (firstIn < 0) firstIn = daily.Count;
        var inRange = daily.Skip(firstIn).ToList();
        double prev = firstIn > 0 ? daily[firstIn - 1].Close : before;
        int minutes = interval switch { "1m" or "2m" or "5m" => 5, "15m" => 15, "30m" => 30, "60m" or "1h" => 60, "90m" => 90, _ => 0 };
        List<Bar>? bars = minutes > 0
            ? inRange.SelectMany(d => Intraday(i, d).Select((b, j) => (b, j)).GroupBy(x => x.j / (minutes / 5), x => x.b).Select(Merge)).ToList()
            : interval switch
            {
                "1d" => inRange,
                "1wk" => inRange.GroupBy(b => LocalDay(i, b.Utc).AddDays(-(((int)LocalDay(i, b.Utc).DayOfWeek + 6) % 7))).Select(Merge).ToList(),
                "1mo" => inRange.GroupBy(b => LocalDay(i, b.Utc).ToString("yyyyMM")).Select(Merge).ToList(),
                "3mo" => inRange.GroupBy(b => LocalDay(i, b.Utc).Year * 4 + (LocalDay(i, b.Utc).Month - 1) / 3).Select(Merge).ToList(),
                _ => null,
            };
        return bars == null ? null : (bars, prev, snap);
    }

    static Snap SnapOf(Inst i, List<Bar> daily, double before)
    {
        var year = daily.Where(b => LocalDay(i, b.Utc) > LastDay(i).AddYears(-1)).ToList();
        var day = daily[^1];
        return new Snap(i, day, daily.Count > 1 ? daily[^2].Close : before, year.TakeLast(63).Average(b => b.Volume),
            year.Max(b => b.High), year.Min(b => b.Low), (day.Close / year[0].Open - 1) * 100);
    }

    /// <summary>The latest figures of a symbol (from its last year of daily bars).</summary>
    public static Snap Snapshot(Inst i)
    {
        var (daily, before) = Daily(i, LastDay(i).AddYears(-1));
        return SnapOf(i, daily, before);
    }
}
