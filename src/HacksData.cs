/*
 * Gathers four kinds of public security-incident data and returns each as a newest-first list of
 * records, all fetched through the shared Watchdog.Http client. EDGAR 8-K search hits are filtered
 * to Item 1.05, parsed into company, ticker and filing link, and deduplicated. Each kept filing
 * then gets its stock move since disclosure, looked up concurrently. DeFiLlama hacks and CISA's
 * exploited-vulnerability list are mapped straight to records, with vulnerability vendors matched
 * against VendorTickers. Headlines from seven RSS feeds are merged, deduplicated by title and
 * tagged by Classify. The public methods share no state and can be called in any order.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using TalnoVio.Strategies;

namespace TalnoVio.Desktop;

/// <summary>Cyber hacks / breaches / leaks — publicly logged incidents.</summary>
public static class HacksData
{
    /// <summary>SEC EDGAR full-text search for 8-K Item 1.05 ("Material Cybersecurity Incidents") filed over the last year.</summary>
    public static async Task<List<CyberFiling>> SecCyberFilingsAsync(string? secUserAgent)
    {
        // The window runs from 365 days before local today up to today, both formatted as
        // yyyy-MM-dd for the query string.
        var from = DateTime.Today.AddDays(-365).ToString("yyyy-MM-dd");
        string url = $"https://efts.sec.gov/LATEST/search-index?q=%22Item%201.05%22&forms=8-K&dateRange=custom&startdt={from}&enddt={DateTime.Today:yyyy-MM-dd}";
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // A null or empty agent falls back to the fixed app string, so the header is sent on every
        // request.
        request.Headers.TryAddWithoutValidation("User-Agent", secUserAgent is { Length: > 0 } ? secUserAgent : "TalnoVio desktop app");
        using var response = await Watchdog.Http.SendAsync(request);
        response.EnsureSuccessStatusCode();
        var json = await response.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(json);
        var list = new List<CyberFiling>();
        // A response missing hits.hits throws KeyNotFoundException here, and nothing in this
        // method catches it.
        foreach (var hit in doc.RootElement.GetProperty("hits").GetProperty("hits").EnumerateArray())
        {
            var src = hit.GetProperty("_source");
            // _id looks like "0001193125-24-000123:d8k123456.htm"
            var items = src.TryGetProperty("items", out var iv) && iv.ValueKind == JsonValueKind.Array ? iv.EnumerateArray().Select(x => x.GetString() ?? "").ToList() : new List<string>();
            // Hits with no items array, or an empty one, are kept; only hits whose item list lacks
            // 1.05 are dropped.
            if (items.Count > 0 && !items.Contains("1.05")) continue;   // the search matches the phrase anywhere — keep only actual Item 1.05 disclosures

            string displayName = src.GetProperty("display_names")[0].GetString() ?? "";      // e.g. "AIQ INC  (AIQ)  (CIK 0001808805)"
            // Captures one to six uppercase letters, dots or hyphens after an opening parenthesis
            // and before a comma or closing one. "(AIQ)" yields "AIQ", while "(CIK 0001808805)"
            // fails on the space and digits. No match leaves the ticker empty.
            var tickerMatch = Regex.Match(displayName, @"\(([A-Z.\-]{1,6})(?:,|\))");
            string ticker = tickerMatch.Groups[1].Value;
            // Drops everything from the first parenthesis and its leading whitespace, so the
            // example becomes "AIQ INC".
            string company = Regex.Replace(displayName, @"\s*\(.*$", "");
            // An unparsable date becomes DateTime.MinValue, which sorts such filings last.
            DateTime filed = DateTime.TryParse(Util.Str(src, "file_date"), out var fd) ? fd : DateTime.MinValue;
            var id = (hit.GetProperty("_id").GetString() ?? "").Split(':');
            // "0001193125-24-000123:d8k123456.htm" with CIK "0001808805" gives
            // .../data/1808805/000119312524000123/d8k123456.htm. An _id without exactly one colon
            // falls back to the EDGAR home page.
            string cik = src.GetProperty("ciks")[0].GetString()?.TrimStart('0') ?? "", link = id.Length == 2 ? $"https://www.sec.gov/Archives/edgar/data/{cik}/{id[0].Replace("-", "")}/{id[1]}" : "https://www.sec.gov/";
            // A filing counts as a duplicate when a kept one has the same company name and a
            // filing date less than three days away. The first one seen wins.
            if (!list.Any(x => x.Company == company && Math.Abs((x.Filed - filed).TotalDays) < 3))   // dedupe the same incident
                list.Add(new CyberFiling(filed, company, ticker, link, null));
        }
        // the stock's move since the incident was disclosed, from daily history. A filing without a ticker, or whose history can't be loaded, leaves it blank.
        return (await Task.WhenAll(list.Select(async f =>
        {
            // With no ticker there is no history to look up, so MoveSincePct stays null.
            if (f.Ticker.Length == 0) return f;
            try
            {
                var candles = await History.DailyAsync(f.Ticker, "2y");
                // Takes the last candle strictly before the filing day as the pre-disclosure
                // close, with candles[^1] read as the latest. For example, a close of 50 before
                // and 40 now gives -20%.
                var before = candles.LastOrDefault(b => b.Time.Date < f.Filed.Date);
                // A missing or zero prior close would make the percentage meaningless, so the
                // filing is returned unchanged.
                return before is { Close: > 0 } ? f with { MoveSincePct = (candles[^1].Close / before.Close - 1) * 100 } : f;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or KeyNotFoundException or InvalidOperationException) { return f; }
        }))).OrderByDescending(f => f.Filed).ToList();
    }

    /// <summary>Crypto exploits/hacks (DeFiLlama /hacks).</summary>
    public static async Task<List<CryptoHack>> CryptoHacksAsync()
    {
        using var doc = JsonDocument.Parse(await Watchdog.Http.GetStringAsync("https://api.llama.fi/hacks"));
        // Yields null for a missing key or a non-numeric value, so each caller picks its own
        // default.
        double? Num(string k, JsonElement h) => h.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;
        return doc.RootElement.EnumerateArray().Select(h =>
        {
            string chains = h.TryGetProperty("chain", out var cv) && cv.ValueKind == JsonValueKind.Array ? string.Join(", ", cv.EnumerateArray().Select(x => x.GetString())) : "";
            // A missing date becomes Unix time 0, converted to local time.
            var date = DateTimeOffset.FromUnixTimeSeconds((long)(Num("date", h) ?? 0)).LocalDateTime;
            string protocol = Util.Str(h, "name"), tech = Util.Str(h, "technique");
            // An empty technique falls back to classification, and a missing amount becomes 0.
            // Returned funds stay null when absent, so "unknown" stays distinct from zero.
            return new CryptoHack(date, protocol, Num("amount", h) ?? 0, tech is { Length: > 0 } ? tech : Util.Str(h, "classification"), chains, Num("returnedFunds", h));
        }).OrderByDescending(h => h.Date).ToList();
    }

    /// <summary>CISA Known Exploited Vulnerabilities — vulns actively exploited in the wild (with vendor-ticker map).</summary>
    public static async Task<List<ExploitedVuln>> ExploitedVulnsAsync()
    {
        using var doc = JsonDocument.Parse(await Watchdog.Http.GetStringAsync("https://www.cisa.gov/sites/default/files/feeds/known_exploited_vulnerabilities.json"));
        var vulns = doc.RootElement.GetProperty("vulnerabilities");
        return vulns.EnumerateArray().Select(v =>
        {
            string vendor = Util.Str(v, "vendorProject");
            // Uses the first map entry whose key appears anywhere in the vendor name, ignoring
            // case. With no match the ticker is empty.
            string ticker = VendorTickers.FirstOrDefault(kv => vendor.Contains(kv.Key, StringComparison.OrdinalIgnoreCase)).Value ?? "";
            // Ransomware use is true only for the exact value "Known". An unparsable dateAdded
            // becomes MinValue.
            return new ExploitedVuln(DateTime.TryParse(Util.Str(v, "dateAdded"), out var d) ? d : DateTime.MinValue, vendor,
                Util.Str(v, "product"), Util.Str(v, "vulnerabilityName"), Util.Str(v, "cveID"), Util.Str(v, "knownRansomwareCampaignUse") == "Known", ticker);
        }).OrderByDescending(v => v.Added).ToList();
    }

    /// <summary>Mainstream + niche + crypto security news feeds (deduped).</summary>
    public static async Task<List<FeedItem>> BreachNewsAsync()
    {
        var tasks = new[]
        {
            Watchdog.RssAsync("BleepingComputer", "https://www.bleepingcomputer.com/feed/", null, ""),
            Watchdog.RssAsync("The Record",        "https://therecord.media/feed", null, ""),
            Watchdog.RssAsync("Krebs on Security", "https://krebsonsecurity.com/feed/", null, ""),
            Watchdog.RssAsync("DataBreaches.net",  "https://databreaches.net/feed/", null, ""),
            Watchdog.RssAsync("SecurityWeek",      "https://www.securityweek.com/feed/", null, ""),
            Watchdog.RssAsync("The Hacker News",   "https://feeds.feedburner.com/TheHackersNews", null, ""),
            Watchdog.RssAsync("rekt.news (crypto)","https://rekt.news/rss/feed.xml", null, ""),
        };
        // The feeds are fetched concurrently and their items flattened into one sequence.
        var all = (await Task.WhenAll(tasks)).SelectMany(x => x);
        // Titles must match exactly. The copy kept comes from the feed listed earliest above.
        return all.GroupBy(x => x.Title).Select(g => g.First())   // dedupe same story across feeds
            .Select(x => x with { Tag = Classify(x.Title) }).OrderByDescending(x => x.Time).Take(200).ToList();
    }

    /// <summary>Categorise a headline by what it is: ransomware / breach / crypto-hack / exploit / generic security.</summary>
    private static string Classify(string t)
    {
        // The checks run in order and the first match wins. "Ransomware gang leaks stolen data" is
        // tagged Ransomware, and "Crypto wallet exploit" is tagged Exploit.
        string l = t.ToLowerInvariant();
        if (l.Contains("ransomware")) return "Ransomware";
        if (l.Contains("breach") || l.Contains("leak") || l.Contains("exposed") || l.Contains("stolen data")) return "Breach / leak";
        if (l.Contains("zero-day") || l.Contains("exploit") || l.Contains("vulnerab") || l.Contains("cve-")) return "Exploit";
        if (l.Contains("crypto") || l.Contains("defi") || l.Contains("bridge") || l.Contains("wallet")) return "Crypto hack";
        return "Security";
    }

    /// <summary>Common vendor-company → ticker map for the KEV correlation. Partial matching: a vendor "Microsoft Corporation" matches "Microsoft".</summary>
    private static readonly Dictionary<string, string> VendorTickers = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Microsoft"] = "MSFT", ["Apple"] = "AAPL", ["Google"] = "GOOGL", ["Android"] = "GOOGL", ["Cisco"] = "CSCO",
        ["Fortinet"] = "FTNT", ["Palo Alto Networks"] = "PANW", ["Oracle"] = "ORCL", ["Adobe"] = "ADBE",
        ["VMware"] = "AVGO", ["Broadcom"] = "AVGO", ["SAP"] = "SAP", ["Atlassian"] = "TEAM", ["Juniper"] = "HPE",
        ["F5"] = "FFIV", ["Check Point"] = "CHKP", ["Progress"] = "PRGS", ["Commvault"] = "CVLT", ["Qualcomm"] = "QCOM",
        ["Samsung"] = "SSNLF", ["IBM"] = "IBM", ["Zscaler"] = "ZS", ["CrowdStrike"] = "CRWD", ["Okta"] = "OKTA", ["Salesforce"] = "CRM",
        ["Akamai"] = "AKAM", ["NetApp"] = "NTAP", ["Dell"] = "DELL", ["HP"] = "HPQ", ["Hewlett Packard Enterprise"] = "HPE",
        ["Trimble"] = "TRMB", ["SolarWinds"] = "SWI", ["Arista"] = "ANET", ["Intel"] = "INTC", ["NVIDIA"] = "NVDA", ["Mitel"] = "MITL",
    };
}
