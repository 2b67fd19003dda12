/*
 * Wraps Alpaca's trading and market-data REST endpoints in one client that decides, call by call,
 * between a simulated account, a keyless pretend account and real HTTP requests. Public methods
 * first fall back to Sim, keyless results or dry-run returns; only then do they reach TradeAsync
 * (trading host, keys required) or SendAsync (any URL). SendAsync attaches keys when present and
 * turns a non-success status into an HttpRequestException carrying the status code, which
 * GetAssetAsync uses to map 404 to null. Responses stay as JsonElement, and fields are read by
 * name through Util helpers with invariant-culture numbers.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using TalnoVio.Desktop;

namespace TalnoVio;

/// <summary>
/// Alpaca's trading API (paper-api.alpaca.markets, or api.alpaca.markets when live) and market-data API
/// (data.alpaca.markets). Keys come from the config or ALPACA_KEY_ID / ALPACA_SECRET_KEY. Without keys,
/// a client given a state file is the SIMULATED account (<see cref="Sim"/>); one without is a pretend
/// $100k account (<see cref="Simulated"/>) that places nothing, and its prices come from the
/// market-data layer. In a dry run no order, cancel or close is sent.
/// </summary>
public sealed class AlpacaClient
{
    public sealed record NewsItem(string Headline, string Source, string Url, DateTime UpdatedAt);

    const string Data = "https://data.alpaca.markets";
    /// <summary>
    /// One static HttpClient is shared by every instance, so the 30-second timeout applies to all
    /// requests from all clients.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Invariant culture keeps the decimal point a dot when parsing responses and formatting order
    /// prices, whatever the machine locale.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    readonly string _secret, _trading;
    readonly bool _dryRun;

    public AlpacaClient(AlpacaConfig cfg, bool live, bool dryRun, string? stateFile = null)
    {
        KeyId = BotConfig.Secret("ALPACA_KEY_ID", cfg.KeyId);
        _secret = BotConfig.Secret("ALPACA_SECRET_KEY", cfg.SecretKey);
        // Only live selects the real trading host; market data always goes to the Data host below.
        _trading = live ? "https://api.alpaca.markets" : "https://paper-api.alpaca.markets";
        _dryRun = dryRun;
        // The state file is used only without keys; a client with keys ignores it and Sim stays
        // null.
        if (stateFile is not null && !HasKeys) Sim = SimAccount.Load(stateFile);
    }

    public string KeyId { get; }
    /// <summary>
    /// Both the key id and the secret must be non-empty; one without the other counts as no keys.
    /// </summary>
    public bool HasKeys => KeyId.Length > 0 && _secret.Length > 0;
    /// <summary>The simulated account, when this client is one.</summary>
    public SimAccount? Sim { get; }
    /// <summary>No broker behind the figures: the pretend $100k account of a client with neither keys nor a simulated account.</summary>
    public bool Simulated => !HasKeys && Sim is null;

    async Task<JsonElement> SendAsync(HttpMethod method, string url, object? body = null, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(method, url);
        if (HasKeys)
        {
            req.Headers.Add("APCA-API-KEY-ID", KeyId);
            req.Headers.Add("APCA-API-SECRET-KEY", _secret);
        }
        if (body is not null) req.Content = JsonContent.Create(body);
        using var resp = await Http.SendAsync(req, ct);
        var text = await resp.Content.ReadAsStringAsync(ct);
        // The status code rides on the exception so callers can filter on it, as GetAssetAsync
        // does for 404.
        if (!resp.IsSuccessStatusCode) throw new HttpRequestException($"HTTP {(int)resp.StatusCode}: {text}", null, resp.StatusCode);
        // An empty or whitespace body, such as a DELETE with no content, yields a default
        // JsonElement instead of a deserialize error.
        return text.Trim().Length == 0 ? default : JsonSerializer.Deserialize<JsonElement>(text);
    }

    /// <summary>
    /// The throw happens as soon as the method is called; ClosePositionAsync and CancelOrderAsync
    /// reach it when there are no keys, no Sim and no dry run.
    /// </summary>
    Task<JsonElement> TradeAsync(HttpMethod method, string path, object? body = null) => HasKeys
        ? SendAsync(method, _trading + path, body)
        : throw new InvalidOperationException("Alpaca keys missing. Set Alpaca.KeyId/SecretKey (or ALPACA_KEY_ID / ALPACA_SECRET_KEY).");

    static decimal D(JsonElement e, string key) => Util.Dec(Util.Str(e, key));
    /// <summary>
    /// N returns null when the field's string is empty, so unset order prices stay null rather than
    /// becoming zero.
    /// </summary>
    static decimal? N(JsonElement e, string key) => Util.Str(e, key) is { Length: > 0 } s ? Util.Dec(s) : null;
    /// <summary>
    /// AssumeUniversal treats a string without an offset as UTC, and AdjustToUniversal returns the
    /// result in UTC.
    /// </summary>
    static DateTime Time(string s) => DateTime.Parse(s, Inv, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
    /// <summary>
    /// Escaping lets symbols go into paths and queries, e.g. "BTC/USD" becomes "BTC%2FUSD".
    /// </summary>
    static string Esc(string symbol) => Uri.EscapeDataString(symbol);

    /// <summary>
    /// Any type not listed, Market included, is sent as "market".
    /// </summary>
    internal static string TypeName(OrderType t) => t switch
    {
        OrderType.Limit => "limit", OrderType.Stop => "stop", OrderType.StopLimit => "stop_limit",
        OrderType.TrailingStop => "trailing_stop", _ => "market",
    };

    public async Task<Account> GetAccountAsync()
    {
        if (Sim is not null) return await Sim.AccountAsync();
        // Equity, last equity and cash are all the starting cash, so the keyless account shows no
        // day change and is never blocked.
        if (!HasKeys) return new Account(SimAccount.StartingCash, SimAccount.StartingCash, SimAccount.StartingCash, false);
        var a = await TradeAsync(HttpMethod.Get, "/v2/account");
        // The account counts as blocked when either flag reads "true".
        return new Account(D(a, "equity"), D(a, "last_equity"), D(a, "cash"),
            Util.Str(a, "trading_blocked") == "true" || Util.Str(a, "account_blocked") == "true");
    }

    public async Task<List<Position>> GetPositionsAsync()
    {
        if (Sim is not null) return await Sim.PositionsAsync();
        if (!HasKeys) return new();
        var list = await TradeAsync(HttpMethod.Get, "/v2/positions");
        return list.EnumerateArray().Select(p => new Position(Util.Str(p, "symbol"), D(p, "qty"), D(p, "market_value"),
            D(p, "unrealized_plpc"), Util.Str(p, "asset_class") == "crypto")).ToList();
    }

    /// <summary>Null when Alpaca doesn't know the symbol. Without keys every symbol counts as tradable in fractions.</summary>
    public async Task<AssetInfo?> GetAssetAsync(string symbol)
    {
        if (!HasKeys) return new AssetInfo(true, true);
        try
        {
            var a = await TradeAsync(HttpMethod.Get, "/v2/assets/" + Esc(symbol));
            return new AssetInfo(Util.Str(a, "tradable") == "true", Util.Str(a, "fractionable") == "true");
        }
        catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.NotFound) { return null; }
    }

    public async Task<bool> IsMarketOpenAsync() => HasKeys
        ? Util.Str(await TradeAsync(HttpMethod.Get, "/v2/clock"), "is_open") == "true"
        : SimAccount.MarketOpen(DateTime.UtcNow);

    public async Task<decimal> GetLatestStockPriceAsync(string symbol)
    {
        if (!HasKeys) return await SimAccount.PriceAsync(symbol);
        // A response without a "trade" object gives 0, so callers get zero rather than an
        // exception.
        var r = await SendAsync(HttpMethod.Get, $"{Data}/v2/stocks/{Esc(symbol)}/trades/latest?feed=iex");
        return r.TryGetProperty("trade", out var t) ? D(t, "p") : 0m;
    }

    /// <summary>The latest trade of a crypto pair such as "BTC/USD".</summary>
    public async Task<decimal> GetLatestCryptoPriceAsync(string pair)
    {
        if (!HasKeys) return await SimAccount.PriceAsync(pair);
        var r = await SendAsync(HttpMethod.Get, $"{Data}/v1beta3/crypto/us/latest/trades?symbols={Esc(pair)}");
        // The trades object is keyed by the pair exactly as passed, so "BTC/USD" must match
        // Alpaca's spelling.
        return r.TryGetProperty("trades", out var all) && all.TryGetProperty(pair, out var t) ? D(t, "p") : 0m;
    }

    public async Task ClosePositionAsync(string symbol)
    {
        if (_dryRun) return;
        if (Sim is not null) { await Sim.CloseAsync(symbol); return; }
        // The slash is removed for the positions path, so "BTC/USD" closes "BTCUSD".
        await TradeAsync(HttpMethod.Delete, "/v2/positions/" + Esc(symbol.Replace("/", "")));
    }

    /// <summary>Sends the order and returns its id ("dry-run" in a dry run, where nothing is sent).</summary>
    public async Task<string> PlaceOrderAsync(OrderRequest req)
    {
        // The dry-run check comes before Sim, so a dry run leaves the simulated account untouched
        // too.
        if (_dryRun) return "dry-run";
        if (Sim is not null) return await Sim.PlaceAsync(req);
        var body = new Dictionary<string, object>
        {
            ["symbol"] = req.Symbol,
            ["side"] = req.Side == Side.Buy ? "buy" : "sell",
            ["type"] = TypeName(req.Type),
            // Alpaca takes crypto orders as gtc or ioc only.
            ["time_in_force"] = req.Crypto || req.GoodTillCanceled ? "gtc" : "day",
        };
        // Put adds a field only when the value is set, formatted with invariant culture.
        void Put(string key, decimal? v) { if (v is { } d) body[key] = d.ToString(Inv); }
        // A dollar amount wins over a quantity; it is rounded to cents with the default to-even
        // rule, e.g. 12.345 becomes 12.34.
        if (req.Notional is { } usd) body["notional"] = Math.Round(usd, 2).ToString(Inv);
        else Put("qty", req.Qty);
        Put("limit_price", req.LimitPrice);
        Put("stop_price", req.StopPrice);
        Put("trail_percent", req.TrailPercent);
        if (req.IsBracket)
        {
            // Both exit legs make a bracket; only one makes a one-triggers-other order.
            body["order_class"] = req.TakeProfit.HasValue && req.StopLoss.HasValue ? "bracket" : "oto";
            if (req.TakeProfit is { } tp) body["take_profit"] = new { limit_price = tp.ToString(Inv) };
            if (req.StopLoss is { } sl) body["stop_loss"] = new { stop_price = sl.ToString(Inv) };
        }
        // The returned id is read from the created order's "id" field.
        return Util.Str(await TradeAsync(HttpMethod.Post, "/v2/orders", body), "id");
    }

    /// <summary>A market order for a dollar amount (usd) or a quantity.</summary>
    public Task<string> SubmitOrderAsync(string symbol, Side side, bool crypto, decimal? usd = null, decimal? qty = null)
        => PlaceOrderAsync(new OrderRequest(symbol, side, crypto, OrderType.Market, qty, usd));

    public async Task<List<OpenOrder>> GetOpenOrdersAsync()
    {
        if (Sim is not null) return await Sim.OpenOrdersAsync();
        if (!HasKeys) return new();
        var list = await TradeAsync(HttpMethod.Get, "/v2/orders?status=open&limit=100");
        // The order class is kept only for bracket, oto and oco; any other value becomes an empty
        // string.
        return list.EnumerateArray().Select(o => new OpenOrder(Util.Str(o, "id"), Util.Str(o, "symbol"), Util.Str(o, "side"),
            Util.Str(o, "type"), D(o, "qty"), N(o, "notional"), N(o, "limit_price"), N(o, "stop_price"), N(o, "trail_percent"),
            Util.Str(o, "status"), Time(Util.Str(o, "created_at")).ToLocalTime(),
            Util.Str(o, "order_class") is "bracket" or "oto" or "oco" ? Util.Str(o, "order_class") : "")).ToList();
    }

    public async Task CancelOrderAsync(string id)
    {
        if (_dryRun) return;
        if (Sim is not null) { Sim.Cancel(id); return; }
        await TradeAsync(HttpMethod.Delete, "/v2/orders/" + Esc(id));
    }

    /// <summary>Bars from Alpaca's market data since startUtc, oldest first; timeframe such as "5Min",
    /// "1Hour", "1Day"; crypto as "BTC/USD" (crypto bars need no keys).</summary>
    public async Task<List<Candle>> GetBarsAsync(string symbol, string timeframe, DateTime startUtc, CancellationToken ct = default)
    {
        var crypto = symbol.Contains('/');
        var url = crypto
            ? $"{Data}/v1beta3/crypto/us/bars?symbols={Esc(symbol)}&timeframe={timeframe}"
            : $"{Data}/v2/stocks/{Esc(symbol)}/bars?timeframe={timeframe}&adjustment=all&feed=iex";
        // The start is written as UTC ISO time, and up to 10000 bars are asked for per page.
        url += $"&start={startUtc.ToUniversalTime():yyyy-MM-ddTHH:mm:ssZ}&limit=10000";
        var bars = new List<Candle>();
        // Pages are fetched until the response has no next_page_token, with each token escaped and
        // appended to the same base URL.
        for (string token = ""; ;)
        {
            var r = await SendAsync(HttpMethod.Get, url + (token.Length > 0 ? "&page_token=" + Esc(token) : ""), null, ct);
            r.TryGetProperty("bars", out var page);
            // Crypto bars come nested under the symbol key; when that key is missing the page is
            // left non-array and adds no bars.
            if (crypto && page.ValueKind == JsonValueKind.Object) page = page.TryGetProperty(symbol, out var one) ? one : default;
            if (page.ValueKind == JsonValueKind.Array)
                bars.AddRange(page.EnumerateArray().Select(x => new Candle(Time(Util.Str(x, "t")), (double)D(x, "o"), (double)D(x, "h"),
                    (double)D(x, "l"), (double)D(x, "c"), (double)D(x, "v"), "Alpaca")));
            if ((token = Util.Str(r, "next_page_token")).Length == 0) return bars;
        }
    }

    /// <summary>The account's equity over an Alpaca period (1D, 1W, 1M, 3M, 1A) at a timeframe (5Min, 1H, 1D), local times.</summary>
    public async Task<List<(DateTime Time, double Equity)>> GetPortfolioHistoryAsync(string period, string timeframe)
    {
        if (Sim is not null) return await Sim.HistoryAsync(period);
        if (!HasKeys) return new();
        var r = await TradeAsync(HttpMethod.Get, $"/v2/account/portfolio/history?period={period}&timeframe={timeframe}");
        // Without both the timestamp and equity arrays the history is empty.
        if (!r.TryGetProperty("timestamp", out var ts) || !r.TryGetProperty("equity", out var eq)) return new();
        // Zip pairs entries by position and stops at the shorter array; entries whose equity is
        // not a number are skipped, and Unix seconds become local times.
        return ts.EnumerateArray().Zip(eq.EnumerateArray())
            .Where(x => x.Second.ValueKind == JsonValueKind.Number)
            .Select(x => (DateTimeOffset.FromUnixTimeSeconds(x.First.GetInt64()).LocalDateTime, x.Second.GetDouble())).ToList();
    }

    /// <summary>Recent news for a symbol from Alpaca's news API (needs keys; none without).</summary>
    public async Task<List<NewsItem>> GetNewsAsync(string symbol)
    {
        if (!HasKeys) return new();
        var r = await SendAsync(HttpMethod.Get, $"{Data}/v1beta1/news?symbols={Esc(symbol)}&limit=10");
        // A response without a "news" array gives an empty list; at most 10 items are asked for.
        return r.TryGetProperty("news", out var news)
            ? news.EnumerateArray().Select(n => new NewsItem(Util.Str(n, "headline"), Util.Str(n, "source"), Util.Str(n, "url"),
                Time(Util.Str(n, "updated_at")))).ToList()
            : new();
    }
}
