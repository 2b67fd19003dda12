using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace TalnoVio;

/// <summary>
/// Reads funds' 13F-HR holdings reports from SEC EDGAR: the filing list from data.sec.gov's
/// submissions JSON, then each filing's information table XML. A report sets the latest quarter
/// against the one before (NEW, ADD, TRIM, HOLD, and SOLD for positions that are gone).
/// </summary>
public sealed partial class Funds13F
{
    private readonly HttpClient _http;
    private readonly string _cache;
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public Funds13F(string cacheDir, string userAgent)
    {
        // SEC asks every caller for a contact in the User-Agent.
        if (string.IsNullOrWhiteSpace(userAgent) || userAgent.Contains("example.com"))
            throw new InvalidOperationException("Fund (13F) data needs your contact email for the SEC (Settings).");
        _http = new HttpClient(new HttpClientHandler { AutomaticDecompression = System.Net.DecompressionMethods.All }) { Timeout = TimeSpan.FromSeconds(120) };
        _http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", userAgent);
        _cache = Path.Combine(cacheDir, "13f");
        Directory.CreateDirectory(_cache);
    }

    /// <summary>SEC allows about ten requests a second; calls are spaced like Form4Reader's.</summary>
    private async Task<string> GetAsync(string url)
    {
        await Gate.WaitAsync();
        try { await Task.Delay(120); return await _http.GetStringAsync(url); }
        finally { Gate.Release(); }
    }

    /// <summary>The fund's newest <paramref name="n"/> 13F-HR filings, newest first.</summary>
    public async Task<List<Filing13F>> GetFilingsAsync(string cik, int n)
    {
        using var doc = JsonDocument.Parse(await GetAsync($"https://data.sec.gov/submissions/CIK{long.Parse(cik):D10}.json"));
        var recent = doc.RootElement.GetProperty("filings").GetProperty("recent");
        string[] Col(string name) => recent.GetProperty(name).EnumerateArray().Select(e => e.GetString() ?? "").ToArray();
        var (acc, form, filed, period) = (Col("accessionNumber"), Col("form"), Col("filingDate"), Col("reportDate"));
        return Enumerable.Range(0, acc.Length).Where(i => form[i] == "13F-HR")
            .Select(i => new Filing13F(acc[i], Day(filed[i]), Day(period[i])))
            .OrderByDescending(f => f.Filed).Take(n).ToList();
    }

    private static DateTime Day(string s) => DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : DateTime.MinValue;

    /// <summary>The latest report set against the quarter before it.</summary>
    public async Task<FundReport> GetReportAsync(FundProfile fund)
    {
        var filings = await GetFilingsAsync(fund.Cik, 2);
        if (filings.Count == 0) throw new InvalidOperationException($"{fund.Name} has no 13F-HR filings on EDGAR.");
        var now = await PositionsAsync(fund.Cik, filings[0]);
        var before = filings.Count > 1 ? await PositionsAsync(fund.Cik, filings[1]) : [];
        var tickers = await TickersAsync();
        string? Ticker(string issuer) => tickers.GetValueOrDefault(NameKey(issuer));

        var report = new FundReport
        {
            Fund = fund, Accession = filings[0].Accession, Period = filings[0].Period, Filed = filings[0].Filed,
            FilingUrl = $"https://www.sec.gov/Archives/edgar/data/{long.Parse(fund.Cik)}/{filings[0].Accession.Replace("-", "")}/{filings[0].Accession}-index.htm",
            TotalValue = now.Values.Sum(p => p.Value), PositionCount = now.Count,
        };
        foreach (var (cusip, p) in now)
        {
            var prev = before.GetValueOrDefault(cusip);
            report.Holdings.Add(new Holding
            {
                Cusip = cusip, Issuer = p.Issuer, Ticker = Ticker(p.Issuer), Value = p.Value, Shares = p.Shares,
                PrevShares = prev?.Shares ?? 0, PrevValue = prev?.Value ?? 0,
                Status = prev is null ? "NEW" : p.Shares > prev.Shares ? "ADD" : p.Shares < prev.Shares ? "TRIM" : "HOLD",
            });
        }
        report.Holdings.Sort((a, b) => b.Value.CompareTo(a.Value));
        report.SoldOut.AddRange(before.Where(b => !now.ContainsKey(b.Key)).OrderByDescending(b => b.Value.Value).Select(b => new Holding
            { Cusip = b.Key, Issuer = b.Value.Issuer, Ticker = Ticker(b.Value.Issuer), PrevShares = b.Value.Shares, PrevValue = b.Value.Value, Status = "SOLD" }));
        return report;
    }

    private sealed record Position(string Issuer, decimal Value, decimal Shares);

    /// <summary>A filing's positions by CUSIP (share lines only; options are left out), cached per accession.</summary>
    private async Task<Dictionary<string, Position>> PositionsAsync(string cik, Filing13F f)
    {
        var path = Path.Combine(_cache, f.Accession + ".json");
        if (File.Exists(path)) return JsonSerializer.Deserialize<Dictionary<string, Position>>(await File.ReadAllTextAsync(path)) ?? [];
        string folder = $"https://www.sec.gov/Archives/edgar/data/{long.Parse(cik)}/{f.Accession.Replace("-", "")}/";
        using var idx = JsonDocument.Parse(await GetAsync(folder + "index.json"));
        // The information table is the filing's XML other than the cover page (primary_doc.xml).
        var table = idx.RootElement.GetProperty("directory").GetProperty("item").EnumerateArray().Select(i => Util.Str(i, "name"))
            .First(n => n.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) && !n.Equals("primary_doc.xml", StringComparison.OrdinalIgnoreCase));
        // Values were reported in thousands of dollars until the 2023 form change.
        decimal unit = f.Filed < new DateTime(2023, 1, 3) ? 1000 : 1;
        var positions = new Dictionary<string, Position>();
        foreach (var row in XDocument.Parse(await GetAsync(folder + table)).Descendants().Where(e => e.Name.LocalName == "infoTable"))
        {
            string V(params string[] path) => path.Aggregate((XElement?)row, (e, n) => e?.Elements().FirstOrDefault(c => c.Name.LocalName == n))?.Value.Trim() ?? "";
            if (V("putCall").Length > 0) continue;
            var cusip = V("cusip").ToUpperInvariant();
            var old = positions.GetValueOrDefault(cusip);
            positions[cusip] = new Position(V("nameOfIssuer"), (old?.Value ?? 0) + Util.Dec(V("value")) * unit, (old?.Shares ?? 0) + Util.Dec(V("shrsOrPrnAmt", "sshPrnamt")));
        }
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(positions));
        return positions;
    }

    /// <summary>Issuer name → ticker from SEC's company_tickers.json (13F tables carry CUSIPs and names, no tickers).</summary>
    private async Task<Dictionary<string, string>> TickersAsync()
    {
        var path = Path.Combine(_cache, "company_tickers.json");
        if (!File.Exists(path) || DateTime.Now - File.GetLastWriteTime(path) > TimeSpan.FromDays(7))
            await File.WriteAllTextAsync(path, await GetAsync("https://www.sec.gov/files/company_tickers.json"));
        using var doc = JsonDocument.Parse(await File.ReadAllTextAsync(path));
        var map = new Dictionary<string, string>();
        foreach (var c in doc.RootElement.EnumerateObject())
            map.TryAdd(NameKey(Util.Str(c.Value, "title")), Util.Str(c.Value, "ticker"));
        return map;
    }

    [GeneratedRegex(@"\b(INC|CORP|CORPORATION|CO|COMPANY|LTD|PLC|HLDGS?|HOLDINGS?|GROUP|THE|NEW|DEL|COM|CL [A-C]|CLASS [A-C])\b")]
    private static partial Regex Suffixes();

    /// <summary>"Apple Inc." and "APPLE INC" both give "APPLE"; "Domino's" and "DOMINOS" "DOMINOS".</summary>
    private static string NameKey(string name) =>
        Regex.Replace(Suffixes().Replace(Regex.Replace(name.ToUpperInvariant().Replace("'", ""), @"[^A-Z0-9 ]", " "), " "), @"\s+", " ").Trim();
}
