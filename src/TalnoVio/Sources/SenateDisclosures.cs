using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TalnoVio.Sources;

/// <summary>
/// The Senate's electronic financial disclosures (efdsearch.senate.gov): the search answers only after
/// its usage agreement is accepted in the session, then its report-data endpoint lists the periodic
/// transaction reports and each e-filed report is an HTML page with a table of transactions. Parsed
/// trades are cached per report as senate/{id}.json, which SmartMoneyIndex also reads.
/// </summary>
public sealed partial class SenateDisclosures
{
    private const string Base = "https://efdsearch.senate.gov";
    private readonly CookieContainer _cookies = new();
    private readonly HttpClient _http;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly string _dir;
    private bool _agreed;

    public SenateDisclosures(string cacheDir)
    {
        _dir = Path.Combine(cacheDir, "senate");
        Directory.CreateDirectory(_dir);
        _http = new HttpClient(new HttpClientHandler { CookieContainer = _cookies, AutomaticDecompression = DecompressionMethods.All })
            { Timeout = TimeSpan.FromSeconds(60) };
        _http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "Mozilla/5.0 (compatible; TalnoVio)");
    }

    private string Csrf => _cookies.GetCookies(new Uri(Base))["csrftoken"]?.Value ?? "";

    /// <summary>Accepts the search agreement once per session (the home page's form, with its CSRF token).</summary>
    private async Task AgreeAsync()
    {
        await _gate.WaitAsync();
        try
        {
            if (_agreed) return;
            var home = await _http.GetStringAsync(Base + "/search/home/");
            var token = Regex.Match(home, "name=\"csrfmiddlewaretoken\" value=\"([^\"]+)\"").Groups[1].Value;
            using var req = new HttpRequestMessage(HttpMethod.Post, Base + "/search/home/")
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["prohibition_agreement"] = "1", ["csrfmiddlewaretoken"] = token }),
            };
            req.Headers.Referrer = new Uri(Base + "/search/home/");
            using var resp = await _http.SendAsync(req);
            resp.EnsureSuccessStatusCode();
            _agreed = true;
        }
        finally { _gate.Release(); }
    }

    /// <summary>Senators' periodic transaction reports filed in the last <paramref name="days"/> days, newest first.</summary>
    public async Task<List<SenateFiling>> GetFilingsAsync(int days)
    {
        await AgreeAsync();
        var list = new List<SenateFiling>();
        for (int start = 0; ; start += 100)
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, Base + "/search/report/data/")
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["start"] = start.ToString(CultureInfo.InvariantCulture), ["length"] = "100",
                    ["report_types"] = "[11]", ["filer_types"] = "[1]",   // periodic transactions, by senators
                    ["submitted_start_date"] = DateTime.Today.AddDays(-days).ToString("MM/dd/yyyy 00:00:00", CultureInfo.InvariantCulture),
                    ["submitted_end_date"] = "", ["candidate_state"] = "", ["senator_state"] = "", ["office_id"] = "",
                    ["first_name"] = "", ["last_name"] = "", ["csrfmiddlewaretoken"] = Csrf,
                }),
            };
            req.Headers.Referrer = new Uri(Base + "/search/");
            req.Headers.TryAddWithoutValidation("X-CSRFToken", Csrf);
            using var resp = await _http.SendAsync(req);
            resp.EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            // Each row: first name, last name, "Name (Senator)", the report link, the date received.
            var rows = doc.RootElement.GetProperty("data").EnumerateArray().Select(r => r.EnumerateArray().Select(c => c.GetString() ?? "").ToList()).ToList();
            foreach (var r in rows)
                if (Regex.Match(r[3], "href=\"([^\"]+)\"") is { Success: true } href)
                    list.Add(new SenateFiling(r[0].Trim(), r[1].Trim(), CongressTrade.Date(r[4]), new Uri(new Uri(Base), href.Groups[1].Value).ToString()));
            if (rows.Count < 100 || start + 100 >= doc.RootElement.GetProperty("recordsFiltered").GetInt32()) break;
        }
        return list.OrderByDescending(f => f.FilingDate).ToList();
    }

    /// <summary>The transactions of one e-filed report, read from its page (cached after the first read).</summary>
    public async Task<List<CongressTrade>> GetTradesAsync(SenateFiling f)
    {
        var path = Path.Combine(_dir, f.Url.TrimEnd('/').Split('/')[^1] + ".json");
        if (File.Exists(path)) return JsonSerializer.Deserialize<List<CongressTrade>>(await File.ReadAllTextAsync(path)) ?? [];
        await AgreeAsync();
        var trades = Parse(await _http.GetStringAsync(f.Url), f);
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(trades));
        return trades;
    }

    private static string Text(string html) => WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]+>", "")).Trim();

    /// <summary>The report's table: #, Transaction Date, Owner, Ticker, Asset Name, Asset Type, Type, Amount, Comment.</summary>
    internal static List<CongressTrade> Parse(string html, SenateFiling f)
    {
        var cells = (string row, string tag) => Regex.Matches(row, $"<{tag}[^>]*>(.*?)</{tag}>", RegexOptions.Singleline).Select(m => Text(m.Groups[1].Value)).ToList();
        var head = cells(html, "th");
        var trades = new List<CongressTrade>();
        int body = html.IndexOf("<tbody", StringComparison.OrdinalIgnoreCase);
        if (body < 0) return trades;
        foreach (Match tr in Regex.Matches(html[body..], "<tr[^>]*>(.*?)</tr>", RegexOptions.Singleline))
        {
            var td = cells(tr.Groups[1].Value, "td");
            string Get(string name) => head.FindIndex(h => h.Equals(name, StringComparison.OrdinalIgnoreCase)) is var i and >= 0 && i < td.Count ? td[i] : "";
            if (td.Count < head.Count) continue;
            var ticker = Util.IsTicker(Get("Ticker")) ? Get("Ticker") : "";
            var (tx, side) = CongressTrade.Kind(Get("Type"));
            var (low, high) = CongressTrade.Range(Get("Amount"));
            trades.Add(new CongressTrade(f.Name, "", Get("Owner"), Get("Asset Name"), ticker, ticker.Length > 0 && Get("Asset Type") == "Stock",
                tx, side, CongressTrade.Date(Get("Transaction Date")), f.FilingDate, low, high, Get("Amount")));
        }
        return trades;
    }
}
