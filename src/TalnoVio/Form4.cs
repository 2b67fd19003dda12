/*
 * Collects recent Form 4 insider filings from EDGAR by reading filing folders from the
 * current-filings Atom feed, then fetching each folder's index and its XML document. The XML is
 * reduced to one summary per filing: issuer ticker, owner role, purchase and sale totals and the
 * latest trade date. Every HTTP request in the process passes through one shared gate with a short
 * delay. Parsed results, including filings that were rejected, can be cached as JSON files so a
 * folder is not fetched twice.
 */
using System.Net.Http;
using System.Text.Json;
using System.Xml.Linq;

namespace TalnoVio;

/// <summary>One insider filing. <c>Url</c> is a regular <i>https</i> page you can open in a browser.</summary>
public record InsiderFiling(string Accession, string Folder, string Ticker, string Company,
                            string Owner, string Role, bool IsDirector, bool IsOfficer, bool IsTopExec,
                            decimal Bought, decimal Sold, decimal BuyShares, decimal AvgBuyPrice,
                            DateTime? TradeDate, DateTime Seen)
{
    /// <summary>
    /// Folder is the archive directory link taken from the feed, so it serves as the page URL.
    /// </summary>
    public string Url => Folder;
}

/// <summary>Reads Form 4 insider trades from EDGAR.</summary>
public sealed class Form4Reader
{
    private readonly HttpClient _http;
    private readonly string? _cache;
    /// <summary>
    /// Static, so it serializes requests across every reader instance, not just this one.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private const string Feed = "https://www.sec.gov/cgi-bin/browse-edgar?action=getcurrent&type=4&company=&dateb=&owner=include&count=100&output=atom";

    public Form4Reader(string userAgent, string? cacheDir = null)
    {
        // A blank agent or one still containing example.com is refused before any request is made.
        if (string.IsNullOrWhiteSpace(userAgent) || userAgent.Contains("example.com"))
            throw new InvalidOperationException("Insider data needs your contact email for the SEC (Settings).");
        _http = new HttpClient(new HttpClientHandler { AutomaticDecompression = System.Net.DecompressionMethods.All }) { Timeout = TimeSpan.FromSeconds(30) };
        _http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", userAgent);
        // Cache files live in a form4 subfolder, created up front so later writes do not fail on a
        // missing directory.
        if (cacheDir != null) { _cache = Path.Combine(cacheDir, "form4"); Directory.CreateDirectory(_cache); }
    }

    private async Task<string> GetAsync(string url, CancellationToken ct)
    {
        // Waiting happens outside the try, so a cancelled wait never releases a slot it did not
        // take; the 120 ms delay inside spaces out consecutive requests.
        await Gate.WaitAsync(ct);
        try { await Task.Delay(120, ct); return await _http.GetStringAsync(url, ct); }
        finally { Gate.Release(); }
    }

    /// <summary>Folders of the most recent insider filings, across a few feed pages.</summary>
    public async Task<List<string>> LatestFoldersAsync(int pages, CancellationToken ct = default)
    {
        var folders = new List<string>();
        for (int p = 0; p < pages; p++)
        {
            // Each feed page holds up to 100 entries, so page p starts at offset p*100.
            var doc = XDocument.Parse(await GetAsync($"{Feed}&start={p * 100}", ct));
            // Only archive links are kept, cut back to the folder including its trailing slash,
            // e.g. .../data/1/2/x-index.htm becomes .../data/1/2/.
            folders.AddRange(doc.Descendants().Where(e => e.Name.LocalName == "link")
                .Select(e => (string?)e.Attribute("href") ?? "")
                .Where(h => h.Contains("/Archives/edgar/data/"))
                .Select(h => h[..(h.LastIndexOf('/') + 1)]));
        }
        // The same folder can appear more than once across entries, so duplicates are dropped
        // while keeping feed order.
        return folders.Distinct().ToList();
    }

    // Substrings that identify an issuer's top executive officers.
    private static readonly string[] TopTitles =
        { "chief executive", "ceo", "chief financial", "cfo", "president", "chairman", "coo", "chief operating" };

    /// <summary>One filing, read from the local cache when it has been parsed before.</summary>
    public async Task<InsiderFiling?> ReadAsync(string folder, CancellationToken ct = default)
    {
        // The accession is the folder's last path segment: a/b/c/ gives c.
        var accession = folder.TrimEnd('/')[(folder.TrimEnd('/').LastIndexOf('/') + 1)..];
        var cachePath = _cache == null ? null : Path.Combine(_cache, accession + ".json");
        if (cachePath != null && File.Exists(cachePath))
        {
            try
            {
                var cached = await File.ReadAllTextAsync(cachePath, ct);
                // A filing that parsed to null is stored as the text null, so rejected folders are
                // not fetched again; unreadable JSON falls through and is re-parsed and
                // overwritten.
                return cached == "null" ? null : JsonSerializer.Deserialize<InsiderFiling>(cached);
            }
            catch (JsonException) { /* fall through */ }
        }
        var parsed = await ParseAsync(folder, accession, ct);
        if (cachePath != null) await File.WriteAllTextAsync(cachePath, JsonSerializer.Serialize(parsed), ct);
        return parsed;
    }

    private async Task<InsiderFiling?> ParseAsync(string folder, string accession, CancellationToken ct)
    {
        using var idx = JsonDocument.Parse(await GetAsync(folder + "index.json", ct));
        var items = idx.RootElement.GetProperty("directory").GetProperty("item").EnumerateArray();
        var xmlName = items.Select(i => Util.Str(i, "name"))
                           .FirstOrDefault(n => n.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) &&
                                                !n.Equals("FilingSummary.xml", StringComparison.OrdinalIgnoreCase));
        if (xmlName == null) return null;

        var root = XDocument.Parse(await GetAsync(folder + xmlName, ct)).Root!;
        // A prefix check accepts both 4 and amended types such as 4/A.
        if (!Val(root, "documentType").StartsWith('4')) return null;

        string ticker = Val(root, "issuer", "issuerTradingSymbol").ToUpperInvariant();
        if (!Util.IsTicker(ticker)) return null;

        var owner = Child(root, "reportingOwner");
        var rel = Child(owner, "reportingOwnerRelationship");
        bool director = Flag(Val(rel, "isDirector"));
        bool officer = Flag(Val(rel, "isOfficer"));
        string title = Val(rel, "officerTitle");
        // An explicit officer title wins, then Director, Officer, 10% owner, and Other as the last
        // resort.
        string role = title.Length > 0 ? title : director ? "Director" : officer ? "Officer" : Flag(Val(rel, "isTenPercentOwner")) ? "10% owner" : "Other";

        decimal bought = 0, sold = 0, buyShares = 0;
        DateTime? tradeDate = null;
        // Only non-derivative rows count; code P adds to purchases and bought shares, S adds to
        // sales, and any other code changes no total but its date still counts toward the latest
        // trade date.
        foreach (var t in root.Descendants().Where(e => e.Name.LocalName == "nonDerivativeTransaction"))
        {
            string code = Val(t, "transactionCoding", "transactionCode");
            decimal shares = Util.Dec(Val(t, "transactionAmounts", "transactionShares", "value"));
            // Value is shares times price, e.g. 100 shares at 12.50 gives 1250.
            decimal value = shares * Util.Dec(Val(t, "transactionAmounts", "transactionPricePerShare", "value"));
            if (code == "P") { bought += value; buyShares += shares; }
            else if (code == "S") sold += value;
            if (DateTime.TryParse(Val(t, "transactionDate", "value"), out var d) && (tradeDate == null || d > tradeDate)) tradeDate = d;
        }

        // Vice president is blanked out of the title before matching so it does not count as
        // president; average buy price is purchase value over bought shares, e.g. 1250/100 =
        // 12.50, or 0 with no purchases.
        return new InsiderFiling(accession, folder, ticker, Val(root, "issuer", "issuerName"),
                                 Val(owner, "reportingOwnerId", "rptOwnerName"), role, director, officer,
                                 TopTitles.Any(k => title.Replace("vice president", " ", StringComparison.OrdinalIgnoreCase)
                                                         .Replace("vice-president", " ", StringComparison.OrdinalIgnoreCase)
                                                         .Contains(k, StringComparison.OrdinalIgnoreCase)),
                                 bought, sold, buyShares, buyShares > 0 ? bought / buyShares : 0, tradeDate, DateTime.Now);
    }

    private static XElement? Child(XElement? e, string localName) =>
        e?.Elements().FirstOrDefault(c => c.Name.LocalName == localName);

    /// <summary>
    /// Walks the path one child at a time by local name, ignoring namespaces; any missing step
    /// yields an empty string rather than null.
    /// </summary>
    private static string Val(XElement? e, params string[] path)
    {
        foreach (var p in path) e = Child(e, p);
        return e?.Value.Trim() ?? "";
    }

    /// <summary>
    /// Only 1 or true in any case counts as set; an empty value is false.
    /// </summary>
    private static bool Flag(string s) => s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);

}
