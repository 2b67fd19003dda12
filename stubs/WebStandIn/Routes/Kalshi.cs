// Stands in for Kalshi's trade API v2 on the live host (api.elections.kalshi.com) and the demo host
// (external-api.demo.kalshi.co): the open events with their nested markets (/events, in cursor pages), a
// market's quote (/markets/{ticker}), and the signed portfolio calls (balance, positions, limit orders and
// their cancelling). Events come from stubs/data/kalshi/events.csv (closing close_days after today), markets
// from stubs/data/kalshi/markets.csv (24h volume varies by day around its `volume`): each side's book has `depth` contracts at every cent from its ask up,
// and what orders take from it stays taken for the run. Each API key has a $1,000 account in memory.
using System.Globalization;
using System.Text.Json.Nodes;

namespace WebStandIn.Routes;

public static class Kalshi
{
    sealed class Account
    {
        /// <summary>
        /// Each new key starts with $1,000 held only in memory, where the real balance is the
        /// account's actual funds.
        /// </summary>
        public long BalanceCents = 100_000;
        public readonly Dictionary<string, (decimal Contracts, decimal Exposure)> Pos = new();
        public readonly Dictionary<string, JsonObject> Orders = new();
    }

    static readonly Dictionary<string, Account> Accounts = new();
    /// <summary>host|ticker|side → contracts taken from that side's book.</summary>
    static readonly Dictionary<string, decimal> Taken = new();
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static void Register(Router r)
    {
        foreach (var (host, name) in new[] { ("api.elections.kalshi.com", "prod"), ("external-api.demo.kalshi.co", "demo") })
        {
            const string api = "/trade-api/v2";
            r.Add(host, "GET", api + "/events", (q, _) => Locked(() => Events(host, name, q)));
            r.Add(host, "GET", api + "/markets/([^/]+)", (q, m) => Locked(() => Market(name, m.Groups[1].Value) is { } mk
                ? Response.Json(new JsonObject { ["market"] = MarketDoc(host, mk) }) : Error(404, "not_found", "market not found")));
            r.Add(host, "GET", api + "/portfolio/balance", (q, _) => Signed(q, a => new JsonObject { ["balance"] = a.BalanceCents }));
            // Positions come back in one page with an empty cursor, where Kalshi pages them by
            // cursor and limit.
            r.Add(host, "GET", api + "/portfolio/positions", (q, _) => Signed(q, a => new JsonObject
            {
                ["market_positions"] = new JsonArray(a.Pos.Where(p => q.Q("count_filter") != "position" || p.Value.Contracts != 0)
                    .Select(p => (JsonNode?)new JsonObject
                    {
                        ["ticker"] = p.Key, ["position_fp"] = p.Value.Contracts.ToString("0.00", Inv),
                        ["market_exposure_dollars"] = p.Value.Exposure.ToString("0.0000", Inv),
                    }).ToArray()),
                ["cursor"] = "",
            }));
            r.Add(host, "POST", api + "/portfolio/orders", (q, _) => Signed(q, a => Order(host, name, a, q.JsonBody() as JsonObject)));
            r.Add(host, "DELETE", api + "/portfolio/orders/([^/]+)", (q, m) => Signed(q, a =>
            {
                if (!a.Orders.TryGetValue(m.Groups[1].Value, out var o)) return Error(404, "not_found", "order not found");
                var reduced = o["remaining_count_fp"]!.ToString();
                if ((string?)o["status"] == "resting") { o["status"] = "canceled"; o["remaining_count_fp"] = "0.00"; }
                return new JsonObject { ["order"] = o.DeepClone(), ["reduced_by_fp"] = reduced };
            }));
        }
    }

    static Response Locked(Func<Response> f) { lock (Accounts) return f(); }

    static Response Error(int status, string code, string message) => Response.Json(new { error = new { code, message } }, status);

    static Dictionary<string, string>? Market(string hostName, string ticker) =>
        Data.Csv("kalshi", "markets.csv").FirstOrDefault(m => m["host"] == hostName && m["ticker"].Equals(ticker, StringComparison.OrdinalIgnoreCase));

    static decimal P(Dictionary<string, string> m, string key) => decimal.Parse(m[key], Inv);

    /// <summary>The side's best ask now: it rises a cent for every `depth` contracts already taken.</summary>
    static decimal Ask(string host, Dictionary<string, string> m, string side)
    {
        var first = side == "yes" ? P(m, "yes_ask") : 1 - P(m, "yes_bid");
        return Math.Min(0.99m, first + Math.Floor(Taken.GetValueOrDefault($"{host}|{m["ticker"]}|{side}") / P(m, "depth")) / 100);
    }

    static JsonObject MarketDoc(string host, Dictionary<string, string> m)
    {
        decimal yesAsk = Ask(host, m, "yes"), noAsk = Ask(host, m, "no");
        string S(decimal d) => d.ToString("0.0000", Inv);
        return new JsonObject
        {
            ["ticker"] = m["ticker"], ["event_ticker"] = m["event_ticker"], ["title"] = m["title"], ["status"] = "active",
            ["yes_ask_dollars"] = S(yesAsk), ["no_ask_dollars"] = S(noAsk), ["yes_bid_dollars"] = S(1 - noAsk), ["no_bid_dollars"] = S(1 - yesAsk),
        };
    }

    /// <summary>One page of the open events (limit up to 200); the cursor is the next event's index.</summary>
    static Response Events(string host, string hostName, Request q)
    {
        // Any status other than open yields no events here, while Kalshi also lists closed and
        // settled events for those filters.
        var all = q.Q("status", "open") == "open" ? Data.Csv("kalshi", "events.csv").Where(e => e["host"] == hostName).ToList() : [];
        int from = int.TryParse(q.Q("cursor"), out var c) ? Math.Max(0, c) : 0, limit = Math.Clamp(q.QInt("limit", 200), 1, 200);
        var markets = Data.Csv("kalshi", "markets.csv").Where(m => m["host"] == hostName).ToList();
        var today = DateTime.UtcNow.Date;
        var page = all.Skip(from).Take(limit).Select(e =>
        {
            var ev = new JsonObject
            {
                ["event_ticker"] = e["event_ticker"], ["series_ticker"] = e["series_ticker"], ["title"] = e["title"],
                ["category"] = e["category"], ["sub_title"] = "", ["mutually_exclusive"] = false,
            };
            if (q.Q("with_nested_markets") == "true")
                ev["markets"] = new JsonArray(markets.Where(m => m["event_ticker"] == e["event_ticker"]).Select(m =>
                {
                    var doc = MarketDoc(host, m);
                    var volume = P(m, "volume") * (decimal)(0.7 + 0.6 * Prices.U(m["ticker"] + today.ToString("yyyyMMdd", Inv)));
                    doc["yes_sub_title"] = m["sub_title"];
                    doc["last_price_dollars"] = volume > 0 ? Math.Round((Ask(host, m, "yes") + 1 - Ask(host, m, "no")) / 2, 2).ToString("0.0000", Inv) : "0.0000";
                    doc["volume_24h_fp"] = Math.Round(volume).ToString("0.00", Inv);
                    doc["close_time"] = today.AddDays(int.Parse(e["close_days"], Inv)).AddHours(15).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", Inv);
                    return (JsonNode?)doc;
                }).ToArray());
            return (JsonNode?)ev;
        }).ToArray();
        return Response.Json(new JsonObject { ["events"] = new JsonArray(page), ["cursor"] = from + limit < all.Count ? (from + limit).ToString(Inv) : "" });
    }

    static Response Signed(Request q, Func<Account, object> handle)
    {
        var key = q.Header("KALSHI-ACCESS-KEY");
        // Only the presence of the three headers and a numeric timestamp is checked here; Kalshi
        // also verifies the RSA-PSS signature against the key.
        if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(q.Header("KALSHI-ACCESS-SIGNATURE")) || !long.TryParse(q.Header("KALSHI-ACCESS-TIMESTAMP"), out _))
            return Error(401, "authentication_error", "missing or invalid KALSHI-ACCESS headers");
        return Locked(() =>
        {
            if (!Accounts.TryGetValue(q.Host + "|" + key, out var a)) Accounts[q.Host + "|" + key] = a = new Account();
            return handle(a) switch { Response r => r, var x => Response.Json(x) };
        });
    }

    /// <summary>A limit buy: fills from the side's ask up to the limit, the rest rests on the book.</summary>
    static object Order(string host, string hostName, Account a, JsonObject? b)
    {
        string ticker = (string?)b?["ticker"] ?? "", side = (string?)b?["side"] ?? "";
        if (Market(hostName, ticker) is not { } m) return Error(404, "not_found", "market not found");
        // Only limit buys are accepted here; Kalshi also takes sells and market orders.
        if ((string?)b!["action"] != "buy" || side is not ("yes" or "no") || (string?)b["type"] != "limit")
            return Error(400, "invalid_parameters", "this market takes limit buys of yes or no");
        var count = decimal.Parse(b["count"]?.ToString() ?? b["count_fp"]?.ToString() ?? "0", Inv);
        var limit = b[side + "_price_dollars"] is { } d ? decimal.Parse(d.ToString(), Inv) : decimal.Parse(b[side + "_price"]?.ToString() ?? "0", Inv) / 100;
        if (count < 1 || limit is <= 0 or >= 1) return Error(400, "invalid_parameters", "count and a price between 1 and 99 cents are required");
        if (count * limit * 100 > a.BalanceCents) return Error(400, "insufficient_balance", "insufficient balance");
        decimal filled = 0, cost = 0, ask;
        var book = $"{host}|{m["ticker"]}|{side}";
        while (filled < count && (ask = Ask(host, m, side)) <= limit)
        {
            var atLevel = P(m, "depth") - Taken.GetValueOrDefault(book) % P(m, "depth");
            var take = Math.Min(count - filled, atLevel);
            filled += take;
            cost += take * ask;
            Taken[book] = Taken.GetValueOrDefault(book) + take;
            if (ask == 0.99m && take == atLevel) break;
        }
        a.BalanceCents -= (long)Math.Round(cost * 100);
        var pos = a.Pos.GetValueOrDefault(m["ticker"]);
        a.Pos[m["ticker"]] = (pos.Contracts + (side == "yes" ? filled : -filled), pos.Exposure + cost);
        var o = new JsonObject
        {
            ["order_id"] = Guid.NewGuid().ToString(), ["client_order_id"] = (string?)b["client_order_id"], ["ticker"] = m["ticker"],
            ["side"] = side, ["action"] = "buy", ["type"] = "limit", ["status"] = filled < count ? "resting" : "executed",
            [side + "_price_dollars"] = limit.ToString("0.0000", Inv), ["initial_count_fp"] = count.ToString("0.00", Inv),
            ["fill_count_fp"] = filled.ToString("0.00", Inv), ["remaining_count_fp"] = (count - filled).ToString("0.00", Inv),
            ["taker_fill_cost_dollars"] = cost.ToString("0.0000", Inv), ["maker_fill_cost_dollars"] = "0.0000",
            ["created_time"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", Inv),
        };
        a.Orders[(string)o["order_id"]!] = o;
        return new JsonObject { ["order"] = o.DeepClone() };
    }
}
