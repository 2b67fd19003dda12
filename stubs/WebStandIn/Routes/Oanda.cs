// Stands in for OANDA's v3 REST API on the practice host (api-fxpractice.oanda.com) and the live host
// (api-fxtrade.oanda.com): accounts, account summary, open trades, market orders (FOK, with
// stop-loss / take-profit on fill) and closing a trade. Each bearer token has one USD account with
// $100k in memory for the run. Mid prices are the Yahoo stand-in's quote of the pair (Prices.cs, XXXYYY=X
// and gold as GC=F), bid and ask half the spread of stubs/data/oanda/prices.csv either side.
using System.Globalization;
using System.Text.Json.Nodes;

namespace WebStandIn.Routes;

public static class Oanda
{
    sealed class Account
    {
        public required string Id;
        public decimal Balance = 100_000m;
        public int NextId = 100;
        public readonly List<(string Id, string Instrument, decimal Units, decimal Entry)> Trades = new();
    }

    static readonly Dictionary<string, Account> Accounts = new();
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static void Register(Router r)
    {
        foreach (var host in new[] { "api-fxpractice.oanda.com", "api-fxtrade.oanda.com" })
        {
            r.Add(host, "GET", "/v3/accounts", (q, _) => Auth(q, a => new JsonObject { ["accounts"] = new JsonArray(new JsonObject { ["id"] = a.Id, ["tags"] = new JsonArray() }) }));
            r.Add(host, "GET", "/v3/accounts/([^/]+)/summary", (q, m) => Auth(q, a => Mine(a, m) ?? Summary(a)));
            r.Add(host, "GET", "/v3/accounts/([^/]+)/openTrades", (q, m) => Auth(q, a => Mine(a, m) ?? new JsonObject
            {
                ["trades"] = new JsonArray(a.Trades.AsEnumerable().Reverse().Select(t => (JsonNode?)new JsonObject
                {
                    ["id"] = t.Id, ["instrument"] = t.Instrument, ["currentUnits"] = t.Units.ToString(Inv),
                    ["price"] = t.Entry.ToString(Inv), ["unrealizedPL"] = Usd(Pl(t.Instrument, t.Units, t.Entry)),
                }).ToArray()),
            }));
            r.Add(host, "POST", "/v3/accounts/([^/]+)/orders", (q, m) => Auth(q, a => Mine(a, m) ?? Order(a, q.JsonBody()?["order"])));
            r.Add(host, "PUT", "/v3/accounts/([^/]+)/trades/([^/]+)/close", (q, m) => Auth(q, a => Mine(a, m) ?? Close(a, m.Groups[2].Value)));
        }
    }

    static Response Error(int status, string message) => Response.Json(new { errorMessage = message }, status);

    static Response Auth(Request q, Func<Account, object> handle)
    {
        var token = q.Header("Authorization") is { } h && h.StartsWith("Bearer ") ? h[7..].Trim() : "";
        if (token.Length == 0) return Error(401, "Insufficient authorization to perform request.");
        lock (Accounts)
        {
            var key = q.Host + "|" + token;
            // Any non-empty bearer token gets its own account here, made on first use per host
            // with $100,000 and kept only in memory, whereas real OANDA answers an unknown token
            // with 401.
            if (!Accounts.TryGetValue(key, out var a))
                Accounts[key] = a = new Account { Id = $"101-001-{(uint)token.Aggregate(7, (x, c) => x * 31 + c) % 10_000_000:0000000}-001" };
            return handle(a) switch { Response r => r, var x => Response.Json(x) };
        }
    }

    static object? Mine(Account a, System.Text.RegularExpressions.Match m) =>
        m.Groups[1].Value == a.Id ? null : Error(403, "The account specified is not accessible with this token.");

    static Dictionary<string, string>? Pair(string instrument) =>
        Data.Csv("oanda", "prices.csv").FirstOrDefault(p => p["instrument"] == instrument);

    static decimal Mid(string instrument) =>
        Math.Round((decimal)Prices.Snapshot(Prices.Find(instrument == "XAU_USD" ? "GC=F" : instrument.Replace("_", "") + "=X")!).Price, 5);
    static decimal Half(string instrument) => decimal.Parse(Pair(instrument)!["spread"], Inv) / 2;

    /// <summary>One unit of a currency (or gold) in dollars, through its USD pair.</summary>
    static decimal ToUsd(string ccy) => ccy == "USD" ? 1 : Pair(ccy + "_USD") is not null ? Mid(ccy + "_USD")
        : Pair("USD_" + ccy) is not null ? 1 / Mid("USD_" + ccy) : 1;

    /// <summary>Profit in USD if the trade closed now (longs sell at the bid, shorts buy at the ask).</summary>
    static decimal Pl(string instrument, decimal units, decimal entry) =>
        (Mid(instrument) + (units > 0 ? -Half(instrument) : Half(instrument)) - entry) * units * ToUsd(instrument[(instrument.IndexOf('_') + 1)..]);

    static string Usd(decimal d) => Math.Round(d, 4).ToString(Inv);

    static JsonObject Summary(Account a)
    {
        var upl = a.Trades.Sum(t => Pl(t.Instrument, t.Units, t.Entry));
        // Margin at 2% of each trade's size in dollars.
        var margin = a.Trades.Sum(t => Math.Abs(t.Units) * ToUsd(t.Instrument[..t.Instrument.IndexOf('_')]) * 0.02m);
        return new JsonObject
        {
            ["account"] = new JsonObject
            {
                ["id"] = a.Id, ["currency"] = "USD", ["balance"] = Usd(a.Balance), ["NAV"] = Usd(a.Balance + upl),
                ["unrealizedPL"] = Usd(upl), ["marginUsed"] = Usd(margin), ["openTradeCount"] = a.Trades.Count,
            },
        };
    }

    static object Order(Account a, JsonNode? o)
    {
        string instrument = (string?)o?["instrument"] ?? "";
        // Only MARKET orders fill here, and any other type gets 400, though OANDA also takes
        // LIMIT, STOP and other order types.
        if ((string?)o?["type"] != "MARKET" || Pair(instrument) is null)
            return Error(400, "Invalid value specified for 'instrument' or 'type'");
        if (!decimal.TryParse((string?)o!["units"], NumberStyles.Float, Inv, out var units) || units == 0)
            return Error(400, "Invalid value specified for 'units'");
        var price = Mid(instrument) + (units > 0 ? Half(instrument) : -Half(instrument));
        var id = (a.NextId++).ToString(Inv);
        var sl = decimal.TryParse((string?)o["stopLossOnFill"]?["price"], NumberStyles.Float, Inv, out var s) ? s : (decimal?)null;
        var tp = decimal.TryParse((string?)o["takeProfitOnFill"]?["price"], NumberStyles.Float, Inv, out var t) ? t : (decimal?)null;
        // A stop on the wrong side of the fill price makes OANDA cancel the FOK order.
        var reason = sl is { } stop && (units > 0 ? stop >= price : stop <= price) ? "STOP_LOSS_ON_FILL_LOSS"
            : tp is { } take && (units > 0 ? take <= price : take >= price) ? "TAKE_PROFIT_ON_FILL_LOSS" : null;
        if (reason is not null)
            return Response.Json(new JsonObject { ["orderCreateTransaction"] = new JsonObject { ["id"] = id }, ["orderCancelTransaction"] = new JsonObject { ["id"] = id, ["reason"] = reason } }, 201);
        a.Trades.Add((id, instrument, units, price));
        return Response.Json(new JsonObject
        {
            ["orderCreateTransaction"] = new JsonObject { ["id"] = id, ["type"] = "MARKET_ORDER", ["instrument"] = instrument, ["units"] = units.ToString(Inv) },
            ["orderFillTransaction"] = new JsonObject { ["id"] = id, ["price"] = price.ToString(Inv), ["tradeOpened"] = new JsonObject { ["tradeID"] = id, ["units"] = units.ToString(Inv) } },
        }, 201);
    }

    static object Close(Account a, string tradeId)
    {
        // The request body is never read, so the whole trade always closes; OANDA's close endpoint
        // takes an optional units value for a partial close.
        var i = a.Trades.FindIndex(t => t.Id == tradeId);
        if (i < 0) return Error(404, "The Trade specified does not exist");
        var (id, instrument, units, entry) = a.Trades[i];
        var pl = Pl(instrument, units, entry);
        a.Trades.RemoveAt(i);
        a.Balance += pl;
        return new JsonObject
        {
            ["orderFillTransaction"] = new JsonObject
            {
                ["id"] = (a.NextId++).ToString(Inv), ["instrument"] = instrument, ["units"] = (-units).ToString(Inv), ["pl"] = Usd(pl),
                ["tradesClosed"] = new JsonArray(new JsonObject { ["tradeID"] = id, ["units"] = (-units).ToString(Inv), ["realizedPL"] = Usd(pl) }),
            },
        };
    }
}
