using System.Globalization;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TalnoVio.Desktop;

namespace TalnoVio;

/// <summary>
/// Kalshi's trade API v2, on the live exchange or the demo one (KalshiConfig.Live). Market quotes need
/// no credentials; balance, positions and orders are signed with the API key's RSA private key
/// (RSA-PSS SHA-256 over timestamp + method + path). Without a key the client is not Connected and
/// reads the live exchange's quotes.
/// </summary>
public sealed class KalshiClient
{
    /// <summary>Contracts are signed: above 0 YES, below 0 NO. Exposure is the dollars at risk.</summary>
    public sealed record MarketPosition(string Ticker, decimal Contracts, decimal Exposure);
    /// <summary>Contracts filled at an average price (fraction of $1), and those cancelled unfilled.</summary>
    public sealed record Fill(decimal Filled, decimal AvgPrice, decimal Remaining);

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    readonly string _keyId, _base;
    readonly RSA? _key;

    /// <summary>Throws InvalidOperationException when the key id or its private key file is missing or unreadable.</summary>
    public KalshiClient(KalshiConfig cfg)
    {
        _keyId = BotConfig.Secret("KALSHI_KEY_ID", cfg.KeyId);
        var path = BotConfig.Secret("KALSHI_PRIVATE_KEY_PATH", cfg.PrivateKeyPath);
        if (_keyId.Length > 0 != path.Length > 0)
            throw new InvalidOperationException("Kalshi needs both the API key id and its private key file.");
        if (path.Length > 0)
            try { _key = RSA.Create(); _key.ImportFromPem(File.ReadAllText(path)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or CryptographicException)
            { throw new InvalidOperationException($"Couldn't read the Kalshi private key {path}: {e.Message}"); }
        Live = cfg.Live;
        _base = Connected && !Live ? PredictionData.KalshiDemo : PredictionData.KalshiProd;
    }

    public bool Connected => _key is not null;
    public bool Live { get; }
    public string ModeLabel => !Connected ? "NOT CONNECTED" : Live ? "LIVE" : "DEMO";

    async Task<JsonElement> SendAsync(HttpMethod method, string path, object? body = null)
    {
        using var req = new HttpRequestMessage(method, _base + path);
        if (_key is not null)
        {
            var ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
            var signed = _key.SignData(Encoding.UTF8.GetBytes(ts + method.Method + req.RequestUri!.AbsolutePath), HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
            req.Headers.Add("KALSHI-ACCESS-KEY", _keyId);
            req.Headers.Add("KALSHI-ACCESS-TIMESTAMP", ts);
            req.Headers.Add("KALSHI-ACCESS-SIGNATURE", Convert.ToBase64String(signed));
        }
        if (body is not null) req.Content = JsonContent.Create(body);
        using var resp = await Http.SendAsync(req);
        var text = await resp.Content.ReadAsStringAsync();
        if (resp.IsSuccessStatusCode) return JsonSerializer.Deserialize<JsonElement>(text);
        string message;
        try { message = Util.Str(JsonSerializer.Deserialize<JsonElement>(text), "error", "message"); }
        catch (JsonException) { message = ""; }
        throw new HttpRequestException($"Kalshi {(int)resp.StatusCode}: {(message.Length > 0 ? message : text)}", null, resp.StatusCode);
    }

    Task<JsonElement> PrivateAsync(HttpMethod method, string path, object? body = null) => Connected
        ? SendAsync(method, path, body)
        : throw new InvalidOperationException("Kalshi isn't connected: add your API key in Settings.");

    static decimal D(JsonElement e, string key) => Util.Dec(Util.Str(e, key));

    public async Task<decimal> GetBalanceAsync() => D(await PrivateAsync(HttpMethod.Get, "/portfolio/balance"), "balance") / 100m;

    public async Task<List<MarketPosition>> GetPositionsAsync()
    {
        var r = await PrivateAsync(HttpMethod.Get, "/portfolio/positions?count_filter=position&limit=200");
        return r.TryGetProperty("market_positions", out var list)
            ? list.EnumerateArray().Select(p => new MarketPosition(Util.Str(p, "ticker"), D(p, "position_fp"), D(p, "market_exposure_dollars")))
                .Where(p => p.Contracts != 0).ToList()
            : new();
    }

    public async Task<KalshiQuote> GetQuoteAsync(string ticker)
    {
        var m = (await SendAsync(HttpMethod.Get, "/markets/" + Uri.EscapeDataString(ticker))).GetProperty("market");
        return new KalshiQuote(D(m, "yes_ask_dollars"), D(m, "no_ask_dollars"));
    }

    /// <summary>A limit buy of count contracts at up to maxPrice (a fraction of $1); whatever doesn't fill at once is cancelled.</summary>
    public async Task<Fill> BuyAsync(string ticker, bool yes, int count, decimal maxPrice)
    {
        var side = yes ? "yes" : "no";
        var order = (await PrivateAsync(HttpMethod.Post, "/portfolio/orders", new Dictionary<string, object>
        {
            ["ticker"] = ticker, ["client_order_id"] = Guid.NewGuid().ToString(), ["side"] = side, ["action"] = "buy",
            ["count"] = count, ["type"] = "limit", [side + "_price_dollars"] = maxPrice.ToString("0.00##", CultureInfo.InvariantCulture),
        })).GetProperty("order");
        // The rest of the order would wait on the book: cancel it, and count what filled up to then.
        if (Util.Str(order, "status") == "resting")
            order = (await PrivateAsync(HttpMethod.Delete, "/portfolio/orders/" + Uri.EscapeDataString(Util.Str(order, "order_id")))).GetProperty("order");
        var filled = D(order, "fill_count_fp");
        var cost = D(order, "taker_fill_cost_dollars") + D(order, "maker_fill_cost_dollars");
        return new Fill(filled, filled > 0 ? cost / filled : 0m, count - filled);
    }
}
