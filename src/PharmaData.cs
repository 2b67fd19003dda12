/*
 * Collects figures on large drug companies: share-price returns from daily candles, yearly
 * lobbying spend crawled from the Senate LDA filings API, recent FDA drug recalls and news from
 * several RSS searches. CompaniesAsync reads lobbying only from the on-disk cache, so those
 * figures appear only after RefreshLobbyingAsync has crawled and written it. Every LDA request
 * passes through one semaphore that runs requests one at a time and retries on 429. A crawl in
 * progress is kept in a field guarded by a lock on Companies and cleared when it ends, so
 * overlapping refreshes share it.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using TalnoVio.Strategies;

namespace TalnoVio.Desktop;

/// <summary>The biggest pharma companies by market cap: recent share-price returns, yearly lobbying totals from the
/// Senate LDA API, FDA drug recalls and news about the industry.</summary>
public static class PharmaData
{
    /// <summary>
    /// Percentage change from the close `back` bars before the last one to the last close, or null
    /// when there are too few bars or that base close is not positive; with a base of 100 and a
    /// last close of 110 it gives 10.
    /// </summary>
    private static System.Nullable<double> Ret(System.Collections.Generic.List<Candle> b, int back)
    {
        // b[^(back + 1)] is the bar `back` places before the last, so Count must exceed back for
        // the index to exist.
        if (back < 0 || b.Count <= back || b[^(back + 1)].Close <= 0) return null;
        return (b[^1].Close / b[^(back + 1)].Close - 1) * 100;
    }

    // The LDA disclosure API gets its own gate: one request in flight, a steady trickle, and on a
    // 429 back off — honouring Retry-After — and try again rather than leaving the rest of the companies blank.
    private static readonly System.Threading.SemaphoreSlim LdaGate = new(1, 1);

    private static async System.Threading.Tasks.Task<string> LdaGetAsync(string url)
    {
        // Held across the retries and the trailing pause, so no two LDA requests from any caller
        // overlap.
        await LdaGate.WaitAsync();
        try
        {
            // A 429 is retried on attempts 0 to 3; a fifth 429 falls through to
            // EnsureSuccessStatusCode, which throws.
            for (int attempt = 0; ; attempt++)
            {
                using var resp = await Watchdog.Http.GetAsync(url);
                if (resp.StatusCode == System.Net.HttpStatusCode.TooManyRequests && attempt < 4)
                {
                    // Without a Retry-After delta the wait grows 8, 16, 24, 32 seconds; the next
                    // line caps any wait at 60 seconds.
                    var wait = resp.Headers.RetryAfter?.Delta ?? System.TimeSpan.FromSeconds(8 * (attempt + 1));
                    await System.Threading.Tasks.Task.Delay(wait > System.TimeSpan.FromSeconds(60) ? System.TimeSpan.FromSeconds(60) : wait);
                    continue;
                }
                resp.EnsureSuccessStatusCode();
                // Pausing while still holding the gate spaces each request at least 400 ms after
                // the previous one.
                await System.Threading.Tasks.Task.Delay(400);
                return await resp.Content.ReadAsStringAsync();
            }
        }
        finally { LdaGate.Release(); }
    }

    private static string CachePath => System.IO.Path.Combine(BotHost.UserDataDir, "cache", "pharma-lobbying.json");

    /// <summary>
    /// The file maps company name to a two-element array of USD and filing count. A missing file or
    /// an IO or JSON error yields an empty map and DateTime.MinValue, which LobbyingFresh reads as
    /// stale.
    /// </summary>
    private static (System.Collections.Generic.Dictionary<string, (double, int)>, System.DateTime) LoadLobbyCache()
    {
        try
        {
            if (File.Exists(CachePath))
            {
                var d = JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, double[]>>(File.ReadAllText(CachePath));
                if (d != null) return (d.ToDictionary(kv => kv.Key, kv => (kv.Value[0], (int)kv.Value[1])), File.GetLastWriteTime(CachePath));
            }
        }
        catch (System.Exception ex) when (ex is IOException or JsonException) { }
        return (new(), System.DateTime.MinValue);
    }

    /// <summary>True if the cache holds data and was written within the last 12 h.</summary>
    public static bool LobbyingFresh
    {
        // Compared against local time, since the write time is local too.
        get { var (d, at) = LoadLobbyCache(); return d.Count > 0 && System.DateTime.Now - at < System.TimeSpan.FromHours(12); }
    }

    /// <summary>
    /// Name is the display and cache key, the second value is the LDA client-name search term and
    /// the third the ticker; an empty ticker skips the price lookup. The array also serves as the
    /// lock object for _refresh.
    /// </summary>
    public static readonly PharmaCo[] Companies =
    {
        // Pharma's own lobby group isn't a maker — it's the industry's voice in Washington.
        new("Eli Lilly", "Eli Lilly", "LLY"), new("Novo Nordisk", "Novo Nordisk", "NVO"), new("Pfizer", "Pfizer", "PFE"),
        new("Johnson & Johnson", "Johnson & Johnson", "JNJ"), new("AbbVie", "AbbVie", "ABBV"), new("Merck", "Merck", "MRK"),
        new("Bristol Myers Squibb", "Bristol-Myers Squibb", "BMY"), new("AstraZeneca", "AstraZeneca", "AZN"),
        new("Amgen", "Amgen", "AMGN"), new("Gilead", "Gilead", "GILD"), new("Regeneron", "Regeneron", "REGN"),
        new("Sanofi", "Sanofi", "SNY"), new("GSK", "GlaxoSmithKline", "GSK"), new("Vertex", "Vertex Pharmaceuticals", "VRTX"),
        new("PhRMA (industry lobby group)", "Pharmaceutical Research", ""),
    };

    public static async System.Threading.Tasks.Task<System.Collections.Generic.List<PharmaRow>> CompaniesAsync()
    {
        // Only the cache is read here; no crawl is started.
        var (cached, _) = LoadLobbyCache();
        var rows = await System.Threading.Tasks.Task.WhenAll(Companies.Select(async c =>
        {
            double? m1 = null, y1 = null;
            // Passing 21 compares with the close 21 bars back; passing Count - 1 compares with the
            // oldest bar returned. A failed fetch leaves both returns null.
            if (c.Ticker.Length > 0) try { var bars = await History.DailyAsync(c.Ticker); m1 = Ret(bars, 21); y1 = Ret(bars, bars.Count - 1); }
                catch (System.Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or System.Collections.Generic.KeyNotFoundException or System.InvalidOperationException) { }
            // Uncached companies get lobbying -1, so the descending sort puts them last.
            return cached.TryGetValue(c.Name, out var v) ? new PharmaRow(c.Name, c.Ticker, m1, y1, v.Item1, v.Item2) : new PharmaRow(c.Name, c.Ticker, m1, y1, -1, 0);
        }));
        return rows.OrderByDescending(r => r.Lobbying).ToList();
    }

    /// <summary>
    /// The crawl currently running, or null when none is.
    /// </summary>
    private static System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<string, (double, int)>>? _refresh;

    /// <summary>Re-crawls the Senate LDA filings of the current year for every company; a crawl already running is shared.
    /// A company's spending is the sum over its filings, keeping the cached figure when the crawl for it fails.</summary>
    public static System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<string, (double USD, int Filings)>> RefreshLobbyingAsync()
    {
        // Under the lock the first caller starts CrawlAsync and later callers get the same task
        // until its finally block resets the field.
        lock (Companies) return _refresh ??= CrawlAsync();
    }

    private static async System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<string, (double, int)>> CrawlAsync()
    {
        try
        {
            var (cached, _) = LoadLobbyCache();
            var fresh = new System.Collections.Generic.Dictionary<string, (double, int)>();
            foreach (var co in Companies)
            {
                double total = 0; int filings = 0; bool ok = true;
                // Searches filings for the current calendar year by client name, 25 per page.
                var url = $"https://lda.senate.gov/api/v1/filings/?filing_year={System.DateTime.Today.Year}&client_name={System.Uri.EscapeDataString(co.LdaClient)}&page_size=25";
                try
                {
                    // Follows the "next" links for at most 20 pages, so at most 500 filings per
                    // company.
                    for (int page = 0; url != null && page < 20; page++)
                    {
                        using var doc = JsonDocument.Parse(await LdaGetAsync(url));
                        foreach (var f in doc.RootElement.GetProperty("results").EnumerateArray())
                        {
                            // Amounts arrive as JSON strings; a missing, non-string or unparsable
                            // value counts as 0.
                            static double Amt(JsonElement f, string k) => f.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String
                                && double.TryParse(v.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var x) ? x : 0;
                            // Takes the larger of the two fields, so income 50000 with no expenses
                            // field adds 50000.
                            total += System.Math.Max(Amt(f, "income"), Amt(f, "expenses")); filings++;
                        }
                        url = doc.RootElement.TryGetProperty("next", out var nx) && nx.ValueKind == JsonValueKind.String ? nx.GetString() : null;
                    }
                }
                catch (System.Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or System.Collections.Generic.KeyNotFoundException) { ok = false; }
                // A failed crawl or one with no filings keeps the previously cached figure, or (0,
                // 0) when there is none.
                fresh[co.Name] = ok && filings > 0 ? (total, filings) : (cached.TryGetValue(co.Name, out var prev) ? prev : (0, 0));
            }
            // With 15 companies, 15 / 2 is 7, so at least seven companies must have filings before
            // the file is written.
            if (fresh.Values.Count(v => v.Item2 > 0) >= Companies.Length / 2) // never clobber the cache with a crawl that mostly failed
                try { Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!); File.WriteAllText(CachePath, JsonSerializer.Serialize(fresh.ToDictionary(kv => kv.Key, kv => new[] { kv.Value.Item1, (double)kv.Value.Item2 }))); }
                catch (System.IO.IOException) { }
            // The result is returned whether or not it was saved.
            return fresh;
        }
        finally { lock (Companies) _refresh = null; }
    }

    /// <summary>The latest FDA drug recalls, flagging those whose recalling firm matches one of the big companies.</summary>
    public static async System.Threading.Tasks.Task<System.Collections.Generic.List<DrugRecall>> RecallsAsync()
    {
        // The 100 most recent enforcement reports, newest report date first.
        using var doc = JsonDocument.Parse(await Watchdog.Http.GetStringAsync("https://api.fda.gov/drug/enforcement.json?sort=report_date:desc&limit=100"));
        // Match keys are the first word of each name, lowercased, kept only when longer than three
        // letters: "pfizer" stays while "eli" and "gsk" are dropped.
        var big = Companies.Select(c => c.Name.Split(' ')[0].ToLowerInvariant()).Where(n => n.Length > 3).ToList();
        return doc.RootElement.GetProperty("results").EnumerateArray().Select(r =>
        {
            string firm = Util.Str(r, "recalling_firm");
            // Report dates are yyyyMMdd strings; one that will not parse becomes
            // DateTime.MinValue.
            var date = System.DateTime.TryParseExact(Util.Str(r, "report_date"), "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) ? d : System.DateTime.MinValue;
            string product = Util.Str(r, "product_description");
            // Product text longer than 140 characters is cut and marked with an ellipsis. A firm
            // is flagged when its name contains any match key, ignoring case.
            return new DrugRecall(date, firm, product.Length > 140 ? product[..140] + "…" : product, Util.Str(r, "reason_for_recall"), Util.Str(r, "classification"), big.Any(b => firm.Contains(b, System.StringComparison.OrdinalIgnoreCase)));
        }).ToList();
    }

    /// <summary>
    /// Google News RSS search for the escaped query, set to US English.
    /// </summary>
    internal static string NewsSearchUrl(string q) => "https://news.google.com/rss/search?q=" + System.Uri.EscapeDataString(q) + "&hl=en-US&gl=US&ceid=US:en";

    public static async System.Threading.Tasks.Task<System.Collections.Generic.List<FeedItem>> NewsAsync()
    {
        // Five searches run at once, each tagged with the category shown in the list.
        var tasks = new[]
        {
            Watchdog.RssAsync("News", NewsSearchUrl("drug price hike OR drug prices pharma"), null, "Prices"),
            Watchdog.RssAsync("News", NewsSearchUrl("pharmaceutical settlement Justice Department OR \"False Claims Act\" drugmaker"), null, "Settlement"),
            Watchdog.RssAsync("News", NewsSearchUrl("drugmaker lawsuit OR pharma lawsuit"), null, "Lawsuit"),
            Watchdog.RssAsync("News", NewsSearchUrl("FDA warning letter drugmaker"), null, "FDA"),
            Watchdog.RssAsync("News", NewsSearchUrl("pharma lobbying OR PhRMA Congress"), null, "Lobbying"),
        };
        // Keeps items from the last 45 days and removes duplicate titles, keeping the copy from
        // the earliest search in the list. It returns up to 120 items, newest first.
        return (await System.Threading.Tasks.Task.WhenAll(tasks)).SelectMany(x => x)
            .Where(x => x.Time > System.DateTime.Now.AddDays(-45)).GroupBy(x => x.Title).Select(g => g.First()).OrderByDescending(x => x.Time).Take(120).ToList();
    }
}
