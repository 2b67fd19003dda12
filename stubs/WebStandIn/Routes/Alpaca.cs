// Stands in for Alpaca: the trading API (paper-api.alpaca.markets, api.alpaca.markets: account,
// positions, orders, assets, clock, portfolio history) and the market-data API (data.alpaca.markets:
// stock and crypto bars, latest trades, news). Prices move along a fixed wave per symbol around the
// prices in stubs/data/alpaca/assets.csv; news comes from news.csv (minutes ago). Each API key gets a
// $100k account whose orders, positions and cash live in memory for the run.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace WebStandIn.Routes;

public static class Alpaca
{
    sealed class Account
    {
        public decimal Cash = 100_000m;
        public DateTime? FirstFill;
        public readonly Dictionary<string, (decimal Qty, decimal Avg)> Pos = new();
        public readonly List<JsonObject> Orders = new();
    }

    static readonly Dictionary<string, Account> Accounts = new();
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly TimeZoneInfo NewYork = TimeZoneInfo.FindSystemTimeZoneById("America/New_York");

    public static void Register(Router r)
    {
        foreach (var host in new[] { "paper-api.alpaca.markets", "api.alpaca.markets" })
        {
            r.Add(host, "GET", "/v2/account", (q, _) => Trade(q, a => AccountDoc(a)));
            r.Add(host, "GET", "/v2/positions", (q, _) => Trade(q, a => new JsonArray(a.Pos.Select(p => PositionDoc(p.Key, p.Value)).ToArray())));
            r.Add(host, "DELETE", "/v2/positions/(.+)", (q, m) => Trade(q, a => Close(a, m.Groups[1].Value)));
            // Real Alpaca asset objects carry more fields, such as id, exchange and status; this
            // one sends only symbol, tradable, fractionable and class, and marks every known asset
            // tradable.
            r.Add(host, "GET", "/v2/assets/(.+)", (q, m) => Trade(q, _ => Asset(m.Groups[1].Value) is { } x
                ? new JsonObject { ["symbol"] = x["symbol"], ["tradable"] = true, ["fractionable"] = x["fractionable"] == "true", ["class"] = x["class"] }
                : Response.Json(new { code = 40410000, message = "asset not found" }, 404)));
            // Real Alpaca's clock also returns next_open and next_close; this one sends only
            // timestamp and is_open.
            r.Add(host, "GET", "/v2/clock", (q, _) => Trade(q, _ => new JsonObject { ["timestamp"] = Iso(DateTime.UtcNow), ["is_open"] = Open(DateTime.UtcNow) }));
            r.Add(host, "POST", "/v2/orders", (q, _) => Trade(q, a => Place(a, q.JsonBody()?.AsObject() ?? new JsonObject())));
            // Any status other than "open" returns every order here, open ones included, whereas
            // real Alpaca gives only finished orders for "closed".
            r.Add(host, "GET", "/v2/orders", (q, _) => Trade(q, a => new JsonArray(a.Orders
                .Where(o => q.Q("status", "open") != "open" || IsOpen(o)).OrderByDescending(o => (string?)o["created_at"])
                .Take(q.QInt("limit", 50)).Select(o => o.DeepClone()).ToArray())));
            r.Add(host, "DELETE", "/v2/orders/([^/]+)", (q, m) => Trade(q, a => Cancel(a, m.Groups[1].Value)));
            r.Add(host, "GET", "/v2/account/portfolio/history", (q, _) => Trade(q, a => History(a, q)));
        }
        const string data = "data.alpaca.markets";
        r.Add(data, "GET", "/v2/stocks/([^/]+)/trades/latest", (q, m) => Keyed(q) ?? (Asset(m.Groups[1].Value) is { } x
            ? Response.Json(new JsonObject { ["symbol"] = x["symbol"], ["trade"] = TradeDoc(x["symbol"], DateTime.UtcNow) })
            : Response.Json(new { message = "not found" }, 404)));
        r.Add(data, "GET", "/v1beta3/crypto/us/latest/trades", (q, _) => Response.Json(new JsonObject
        {
            ["trades"] = new JsonObject(Symbols(q).Select(s => KeyValuePair.Create(s, (JsonNode?)TradeDoc(s, DateTime.UtcNow)))),
        }));
        // Bars here carry only t, o, h, l, c and v, without the real API's n and vw, and
        // next_page_token is a plain row offset rather than an opaque token.
        r.Add(data, "GET", "/v2/stocks/([^/]+)/bars", (q, m) => Keyed(q) ?? Bars(q, m.Groups[1].Value, crypto: false));
        r.Add(data, "GET", "/v1beta3/crypto/us/bars", (q, _) => Bars(q, Symbols(q).FirstOrDefault() ?? "", crypto: true));
        // Real news items also carry id, author, summary and images and link to the real article;
        // here the url is built from the source and headline, and next_page_token is always null.
        r.Add(data, "GET", "/v1beta1/news", (q, _) => Keyed(q) ?? News(q));
    }

    // ----- prices -----

    static Dictionary<string, string>? Asset(string symbol) => Data.Csv("alpaca", "assets.csv")
        .FirstOrDefault(a => Norm(a["symbol"]) == Norm(symbol));
    static string Norm(string s) => s.Replace("/", "").ToUpperInvariant();
    static bool Crypto(string symbol) => Asset(symbol)?["class"] == "crypto";
    static IEnumerable<string> Symbols(Request q) => q.Q("symbols").Split(',', StringSplitOptions.RemoveEmptyEntries)
        .Where(s => Asset(s) is { } a && a["class"] == "crypto");

    /// <summary>A smooth made-up path around base: slow and fast waves, phase from the name.</summary>
    public static double Wave(string name, double basePrice, DateTime utc)
    {
        double h = name.Aggregate(17.0, (acc, c) => (acc * 31 + c) % 6283) / 1000, d = (utc - DateTime.UnixEpoch).TotalDays;
        return basePrice * Math.Exp(0.06 * Math.Sin(d / 23 + h) + 0.03 * Math.Sin(d / 5.1 + 2 * h) + 0.004 * Math.Sin(d * 9.7 + 3 * h));
    }

    public static decimal Price(string symbol, DateTime utc) =>
        Math.Round((decimal)Wave(Norm(symbol), double.Parse(Asset(symbol)!["price"], Inv), utc), 4);

    /// <summary>
    /// Market holidays and early closes, which shut the real market, count as ordinary trading days
    /// here.
    /// </summary>
    public static bool Open(DateTime utc)
    {
        var ny = TimeZoneInfo.ConvertTimeFromUtc(utc, NewYork);
        return ny.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday) && ny.TimeOfDay >= new TimeSpan(9, 30, 0) && ny.TimeOfDay < new TimeSpan(16, 0, 0);
    }

    static string Iso(DateTime utc) => utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", Inv);
    static string Num(decimal d) => d.ToString("0.#########", Inv);
    static JsonObject TradeDoc(string symbol, DateTime utc) => new() { ["t"] = Iso(utc), ["p"] = Price(symbol, utc), ["s"] = 100 };

    static readonly Regex Frame = new(@"^(\d+)(Min|T|Hour|H|Day|D|Week|W)$", RegexOptions.IgnoreCase);

    /// <summary>Bars from start (default: a day back) to end or now, limit a page (page_token = offset);
    /// stock bars only on weekdays, intraday ones only in market hours.</summary>
    static Response Bars(Request q, string symbol, bool crypto)
    {
        var m = Frame.Match(q.Q("timeframe", "1Day"));
        if (Asset(symbol) is null || !m.Success) return Response.Json(new { message = "invalid symbol or timeframe" }, 422);
        int n = int.Parse(m.Groups[1].Value);
        var step = char.ToUpperInvariant(m.Groups[2].Value[0]) switch { 'M' or 'T' => TimeSpan.FromMinutes(n), 'H' => TimeSpan.FromHours(n), 'D' => TimeSpan.FromDays(n), _ => TimeSpan.FromDays(7 * n) };
        DateTime At(string key, DateTime fallback) => DateTime.TryParse(q.Q(key), Inv, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t) ? t : fallback;
        DateTime end = At("end", DateTime.UtcNow), start = At("start", DateTime.UtcNow.AddDays(-1));
        if (start < end.AddYears(-12)) start = end.AddYears(-12);
        int skip = Math.Max(0, q.QInt("page_token", 0)), limit = Math.Clamp(q.QInt("limit", 1000), 1, 10000);
        var list = new List<JsonObject>();
        for (var t = new DateTime(start.Ticks - start.Ticks % step.Ticks, DateTimeKind.Utc); t <= end && list.Count <= skip + limit; t += step)
        {
            if (t < start) continue;
            if (!crypto && (step >= TimeSpan.FromDays(1) ? t.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday : !Open(t))) continue;
            decimal o = Price(symbol, t), c = Price(symbol, t + step > end ? end : t + step);
            list.Add(new JsonObject
            {
                ["t"] = Iso(t), ["o"] = o, ["h"] = Math.Round(Math.Max(o, c) * 1.002m, 4), ["l"] = Math.Round(Math.Min(o, c) * 0.998m, 4),
                ["c"] = c, ["v"] = 1000 + t.Ticks / TimeSpan.TicksPerMinute % 9000,
            });
        }
        var page = new JsonArray(list.Skip(skip).Take(limit).ToArray<JsonNode?>());
        var next = skip + limit < list.Count ? (skip + limit).ToString(Inv) : null;
        var sym = Asset(symbol)!["symbol"];
        return Response.Json(crypto
            ? new JsonObject { ["bars"] = new JsonObject { [sym] = page }, ["next_page_token"] = next }
            : new JsonObject { ["bars"] = page, ["symbol"] = sym, ["next_page_token"] = next });
    }

    static Response News(Request q)
    {
        var wanted = q.Q("symbols").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(Norm).ToHashSet();
        var items = Data.Csv("alpaca", "news.csv")
            .Where(n => wanted.Count == 0 || n["symbols"].Split(' ').Any(s => wanted.Contains(Norm(s))))
            .Select(n => (n, time: DateTime.UtcNow.AddMinutes(-double.Parse(n["minutes_ago"], Inv))))
            .OrderByDescending(x => x.time).Take(Math.Clamp(q.QInt("limit", 10), 1, 50))
            .Select(x => new JsonObject
            {
                ["headline"] = x.n["headline"], ["source"] = x.n["source"], ["created_at"] = Iso(x.time), ["updated_at"] = Iso(x.time),
                ["url"] = $"https://www.{x.n["source"]}.com/news/{Regex.Replace(x.n["headline"].ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-')}",
                ["symbols"] = new JsonArray(x.n["symbols"].Split(' ').Select(s => (JsonNode?)s).ToArray()),
            });
        return Response.Json(new JsonObject { ["news"] = new JsonArray(items.ToArray<JsonNode?>()), ["next_page_token"] = null });
    }

    // ----- the account -----

    static Response? Keyed(Request q) => string.IsNullOrEmpty(q.Header("APCA-API-KEY-ID")) || string.IsNullOrEmpty(q.Header("APCA-API-SECRET-KEY"))
        ? Response.Json(new { code = 40110000, message = "request is not authorized" }, 401) : null;

    /// <summary>Runs a trading call on the key's account (after working its resting orders), one call at a time.</summary>
    static Response Trade(Request q, Func<Account, object> handle)
    {
        if (Keyed(q) is { } denied) return denied;
        lock (Accounts)
        {
            var key = q.Host + "|" + q.Header("APCA-API-KEY-ID");
            if (!Accounts.TryGetValue(key, out var a)) Accounts[key] = a = new Account();
            foreach (var o in a.Orders.Where(IsOpen).ToList()) Work(a, o);
            return handle(a) switch { Response r => r, JsonNode n => Response.Json(n), var x => Response.Json(x) };
        }
    }

    /// <summary>
    /// Real account objects also carry buying_power, portfolio_value, status and more; only these
    /// five fields come back here.
    /// </summary>
    static JsonObject AccountDoc(Account a)
    {
        decimal Equity(DateTime t) => a.Cash + a.Pos.Sum(p => p.Value.Qty * Price(p.Key, t));
        return new JsonObject
        {
            ["cash"] = Num(a.Cash), ["equity"] = Num(Equity(DateTime.UtcNow)),
            ["last_equity"] = Num(a.FirstFill < DateTime.UtcNow.Date ? Equity(DateTime.UtcNow.Date) : 100_000m),
            ["trading_blocked"] = false, ["account_blocked"] = false,
        };
    }

    /// <summary>
    /// Real positions also carry current_price, cost_basis, unrealized_pl, side and other fields
    /// that are left out here.
    /// </summary>
    static JsonObject PositionDoc(string symbol, (decimal Qty, decimal Avg) p)
    {
        var px = Price(symbol, DateTime.UtcNow);
        return new JsonObject
        {
            ["symbol"] = Norm(symbol), ["qty"] = Num(p.Qty), ["avg_entry_price"] = Num(p.Avg), ["market_value"] = Num(Math.Round(p.Qty * px, 2)),
            ["unrealized_plpc"] = Num(Math.Round(px / p.Avg - 1, 6)), ["asset_class"] = Crypto(symbol) ? "crypto" : "us_equity",
        };
    }

    static bool IsOpen(JsonNode? o) => (string?)o?["status"] is "new" or "accepted" or "held";
    static decimal? Dec(JsonNode? n) => n is null ? null : decimal.Parse(n.ToString(), NumberStyles.Float, Inv);

    /// <summary>
    /// The order is worked as soon as it is placed, so a marketable one comes back already filled,
    /// whereas real Alpaca answers with the accepted order and fills it afterwards.
    /// </summary>
    static object Place(Account a, JsonObject b)
    {
        string symbol = (string?)b["symbol"] ?? "", side = (string?)b["side"] ?? "", type = (string?)b["type"] ?? "market", tif = (string?)b["time_in_force"] ?? "";
        var asset = Asset(symbol);
        if (asset is null) return Response.Json(new { code = 42210000, message = $"asset \"{symbol}\" not found" }, 422);
        decimal? qty = Dec(b["qty"]), notional = Dec(b["notional"]);
        if (side is not ("buy" or "sell") || (qty is null) == (notional is null) || (qty ?? notional) <= 0)
            return Response.Json(new { code = 42210000, message = "qty or notional is required, and side must be buy or sell" }, 422);
        if (asset["class"] == "crypto" && tif is not ("gtc" or "ioc")) return Response.Json(new { code = 42210000, message = "invalid crypto time_in_force" }, 422);
        var o = new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString(), ["client_order_id"] = Guid.NewGuid().ToString(), ["created_at"] = Iso(DateTime.UtcNow),
            ["symbol"] = asset["symbol"], ["asset_class"] = asset["class"] == "crypto" ? "crypto" : "us_equity", ["side"] = side, ["type"] = type,
            ["time_in_force"] = tif, ["qty"] = qty is { } q ? Num(q) : null, ["notional"] = notional is { } n ? Num(n) : null,
            ["limit_price"] = b["limit_price"]?.ToString(), ["stop_price"] = b["stop_price"]?.ToString(), ["trail_percent"] = b["trail_percent"]?.ToString(),
            ["order_class"] = (string?)b["order_class"] ?? "simple", ["status"] = "accepted", ["filled_qty"] = "0", ["filled_avg_price"] = null,
            ["take_profit"] = b["take_profit"]?.DeepClone(), ["stop_loss"] = b["stop_loss"]?.DeepClone(),
        };
        if (Work(a, o) is { } refused) return refused;
        a.Orders.Add(o);
        return o;
    }

    /// <summary>Fills the order if its price has come (stocks in market hours only); a triggered stop
    /// becomes a market order. A filled bracket entry adds its exit legs. A fill the account can't cover
    /// is refused with Alpaca's 403.</summary>
    static Response? Work(Account a, JsonObject o)
    {
        string symbol = (string)o["symbol"]!, type = (string)o["type"]!;
        var now = DateTime.UtcNow;
        bool buy = (string?)o["side"] == "buy";
        if (!Crypto(symbol) && !Open(now)) return null;
        var px = Price(symbol, now);
        if (type is "stop" or "stop_limit" && Dec(o["stop_price"]) is { } stop && (buy ? px >= stop : px <= stop))
            o["type"] = type = type == "stop" ? "market" : "limit";
        if (!(type == "market" || type == "limit" && Dec(o["limit_price"]) is { } lim && (buy ? px <= lim : px >= lim)))
        {
            o["status"] = "new";
            return null;
        }
        var key = Asset(symbol)!["symbol"];
        var qty = Dec(o["qty"]) ?? Math.Round(Dec(o["notional"])!.Value / px, 9);
        var value = Dec(o["notional"]) ?? qty * px;
        a.Pos.TryGetValue(key, out var held);
        string? refusal = buy && value > a.Cash ? "insufficient buying power"
            : !buy && qty > held.Qty ? $"insufficient qty available for order (requested: {Num(qty)}, available: {Num(held.Qty)})" : null;
        if (refusal is not null)
        {
            o["status"] = "canceled";
            return Response.Json(new { code = 40310000, message = refusal }, 403);
        }
        a.Cash += buy ? -value : value;
        var left = held.Qty + (buy ? qty : -qty);
        if (left <= 0) a.Pos.Remove(key);
        else a.Pos[key] = (left, buy ? (held.Qty * held.Avg + value) / left : held.Avg);
        a.FirstFill ??= now;
        o["status"] = "filled"; o["filled_qty"] = Num(qty); o["filled_avg_price"] = Num(px); o["filled_at"] = Iso(now);
        if (buy && (string?)o["order_class"] is "bracket" or "oto")
        {
            var group = (string)o["id"]!;
            if (Dec(o["take_profit"]?["limit_price"]) is { } tp) a.Orders.Add(Leg(o, group, "limit", "limit_price", tp, qty));
            if (Dec(o["stop_loss"]?["stop_price"]) is { } sl) a.Orders.Add(Leg(o, group, "stop", "stop_price", sl, qty));
        }
        // One exit leg filling cancels its sibling.
        if ((string?)o["group"] is { } g) foreach (var x in a.Orders.Where(x => (string?)x["group"] == g && x != o && IsOpen(x))) x["status"] = "canceled";
        return null;
    }

    /// <summary>
    /// Real Alpaca creates a bracket's exit legs with the entry order, holds them until it fills
    /// and nests them under the parent's legs; here they appear as separate orders only after the
    /// entry fills.
    /// </summary>
    static JsonObject Leg(JsonObject parent, string group, string type, string field, decimal price, decimal qty) => new()
    {
        ["id"] = Guid.NewGuid().ToString(), ["created_at"] = Iso(DateTime.UtcNow), ["symbol"] = parent["symbol"]?.ToString(),
        ["side"] = "sell", ["type"] = type, ["qty"] = Num(qty), ["notional"] = null, [field] = Num(price), ["order_class"] = parent["order_class"]?.ToString(),
        ["time_in_force"] = parent["time_in_force"]?.ToString(), ["status"] = "new", ["group"] = group,
    };

    static object Close(Account a, string symbol)
    {
        var key = a.Pos.Keys.FirstOrDefault(k => Norm(k) == Norm(symbol));
        if (key is null) return Response.Json(new { code = 40410000, message = "position does not exist" }, 404);
        return Place(a, new JsonObject
        {
            ["symbol"] = key, ["side"] = "sell", ["type"] = "market", ["qty"] = Num(a.Pos[key].Qty), ["time_in_force"] = Crypto(key) ? "gtc" : "day",
        });
    }

    static Response Cancel(Account a, string id)
    {
        var o = a.Orders.FirstOrDefault(x => (string?)x["id"] == id);
        if (o is null) return Response.Json(new { code = 40410000, message = "order not found" }, 404);
        if (!IsOpen(o)) return Response.Json(new { code = 42210000, message = $"order is already in \"{o["status"]}\" state" }, 422);
        o["status"] = "canceled";
        return new Response(204, "application/json", []);
    }

    /// <summary>The account's equity over the period at the timeframe's steps: $100k before its first
    /// fill, afterwards cash plus today's holdings at each step's price.</summary>
    static JsonObject History(Account a, Request q)
    {
        var now = DateTime.UtcNow;
        var span = q.Q("period", "1M") switch { "1D" => TimeSpan.FromDays(1), "1W" => TimeSpan.FromDays(7), "3M" => TimeSpan.FromDays(91), "1A" => TimeSpan.FromDays(365), _ => TimeSpan.FromDays(30) };
        var step = q.Q("timeframe", "1D") switch { "1Min" => TimeSpan.FromMinutes(1), "5Min" => TimeSpan.FromMinutes(5), "15Min" => TimeSpan.FromMinutes(15), "1H" => TimeSpan.FromHours(1), _ => TimeSpan.FromDays(1) };
        var times = new List<DateTime>();
        for (var t = new DateTime((now - span).Ticks - (now - span).Ticks % step.Ticks, DateTimeKind.Utc); t <= now; t += step) times.Add(t);
        // Real portfolio history also returns profit_loss, profit_loss_pct and base_value; only
        // timestamp, equity and timeframe come back here.
        return new JsonObject
        {
            ["timestamp"] = new JsonArray(times.Select(t => (JsonNode?)(long)(t - DateTime.UnixEpoch).TotalSeconds).ToArray()),
            ["equity"] = new JsonArray(times.Select(t => (JsonNode?)Math.Round(a.FirstFill is { } f && t >= f
                ? a.Cash + a.Pos.Sum(p => p.Value.Qty * Price(p.Key, t)) : 100_000m, 2)).ToArray()),
            ["timeframe"] = q.Q("timeframe", "1D"),
        };
    }
}
