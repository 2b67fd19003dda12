using System.Net;
using System.Text.Json;

namespace TalnoVio.Strategies;

/// <summary>Daily price history from Yahoo Finance's chart API, and the Yahoo Finance client the
/// market-data classes share (browser User-Agent, session cookie and crumb).</summary>
public static class History
{
    internal static readonly HttpClient Http = Create();
    static readonly SemaphoreSlim CrumbGate = new(1, 1);
    static string? _crumb;

    static HttpClient Create()
    {
        var h = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AutomaticDecompression = DecompressionMethods.All })
        { Timeout = TimeSpan.FromSeconds(20) };
        // Yahoo answers 429 to clients without a browser User-Agent.
        h.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "Mozilla/5.0 (X11; Linux x86_64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/126.0 Safari/537.36");
        return h;
    }

    /// <summary>Yahoo's spelling: "BTC/USD" → "BTC-USD", "BRK.B" → "BRK-B"; "^VIX", "GC=F", "EURUSD=X" stay.</summary>
    public static string YahooSymbol(string symbol) => symbol.Trim().ToUpperInvariant().Replace('/', '-').Replace('.', '-');

    /// <summary>A Yahoo Finance JSON answer, or null when Yahoo answers 404 (no such symbol or screen).
    /// The quote, quoteSummary and options endpoints need the session crumb; a 401 fetches a fresh one once.</summary>
    internal static async Task<JsonDocument?> GetJsonAsync(string url, bool crumb = false, CancellationToken ct = default)
    {
        for (int attempt = 0; ; attempt++)
        {
            string u = crumb ? url + (url.Contains('?') ? "&" : "?") + "crumb=" + Uri.EscapeDataString(await CrumbAsync(attempt > 0, ct)) : url;
            using var res = await Http.GetAsync(u, ct);
            if (res.StatusCode == HttpStatusCode.NotFound) return null;
            if (res.StatusCode == HttpStatusCode.Unauthorized && crumb && attempt == 0) continue;
            res.EnsureSuccessStatusCode();
            return JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct));
        }
    }

    static async Task<string> CrumbAsync(bool fresh, CancellationToken ct)
    {
        await CrumbGate.WaitAsync(ct);
        try
        {
            if (_crumb == null || fresh)
            {
                // fc.yahoo.com sets the session cookie (its own answer is a 404); the crumb is tied to it.
                using (await Http.GetAsync("https://fc.yahoo.com/", ct)) { }
                _crumb = (await Http.GetStringAsync("https://query1.finance.yahoo.com/v1/test/getcrumb", ct)).Trim();
            }
            return _crumb;
        }
        finally { CrumbGate.Release(); }
    }

    /// <summary>The v8 chart: its meta block and the bars oldest first, timed in the exchange's clock
    /// (a daily bar's Date is its trading day). Null for an unknown symbol.</summary>
    internal static async Task<(JsonElement Meta, List<Candle> Bars)?> ChartAsync(string yahooSymbol, string range, string interval, CancellationToken ct = default)
    {
        using var doc = await GetJsonAsync($"https://query1.finance.yahoo.com/v8/finance/chart/{Uri.EscapeDataString(yahooSymbol)}?range={range}&interval={interval}&includePrePost=false", false, ct);
        if (doc == null || doc.RootElement.GetProperty("chart").GetProperty("result") is not { ValueKind: JsonValueKind.Array } results || results.GetArrayLength() == 0)
            return null;
        var r = results[0];
        var meta = r.GetProperty("meta").Clone();
        long off = meta.TryGetProperty("gmtoffset", out var g) && g.ValueKind == JsonValueKind.Number ? g.GetInt64() : 0;
        var bars = new List<Candle>();
        if (r.TryGetProperty("timestamp", out var ts))
        {
            var q = r.GetProperty("indicators").GetProperty("quote")[0];
            // Yahoo leaves null holes in the arrays (halted or empty intervals); those bars are skipped.
            double? V(string k, int i) => q.TryGetProperty(k, out var a) && a[i].ValueKind == JsonValueKind.Number ? a[i].GetDouble() : null;
            for (int i = 0; i < ts.GetArrayLength(); i++)
                if (V("close", i) is double c)
                    bars.Add(new Candle(new DateTime(DateTime.UnixEpoch.AddSeconds(ts[i].GetInt64() + off).Ticks), V("open", i) ?? c, V("high", i) ?? c, V("low", i) ?? c, c, V("volume", i) ?? 0));
        }
        return (meta, bars);
    }

    /// <summary>Daily bars oldest first for an app symbol ("AAPL", "BTC/USD", "^VIX", "GC=F"); an unknown
    /// symbol gives an empty list, a network failure throws HttpRequestException.</summary>
    public static async Task<List<Candle>> DailyAsync(string symbol, string range = "1y", CancellationToken ct = default) =>
        (await ChartAsync(YahooSymbol(symbol), range, "1d", ct))?.Bars ?? [];
}
