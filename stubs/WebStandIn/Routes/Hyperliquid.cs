// Stands in for Hyperliquid's public data: the leaderboard (stats-data.hyperliquid.xyz/Mainnet/leaderboard)
// and the info endpoint (POST api.hyperliquid.xyz/info, types clearinghouseState and userFills). The
// traders in stubs/data/hyperliquid/traders.json come with positions and fills (hours before the
// stand-in started); one with "live_every_s" also trades its live_coin on every multiple of that many
// seconds (opening, then closing, a long). 80 more leaderboard wallets are made up from their index.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace WebStandIn.Routes;

public static class Hyperliquid
{
    static readonly DateTime Started = DateTime.UtcNow;
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static void Register(Router r)
    {
        r.Add("stats-data.hyperliquid.xyz", "GET", "/Mainnet/leaderboard", (_, _) => Leaderboard());
        r.Add("api.hyperliquid.xyz", "POST", "/info", (q, _) =>
        {
            var b = q.JsonBody();
            var user = ((string?)b?["user"] ?? "").ToLowerInvariant();
            return (string?)b?["type"] switch
            {
                "clearinghouseState" => Response.Json(State(Trader(user))),
                "userFills" => Response.Json(new JsonArray(Fills(Trader(user), DateTime.UtcNow).ToArray<JsonNode?>())),
                _ => Response.Json(new { error = "unknown request type" }, 422),
            };
        });
    }

    static JsonNode Doc => Data.Json("hyperliquid", "traders.json");
    static JsonNode? Trader(string address) => Doc["traders"]!.AsArray().FirstOrDefault(t => ((string)t!["address"]!).Equals(address, StringComparison.OrdinalIgnoreCase));
    static double Mark(string coin, DateTime t) => Alpaca.Wave(coin + "USD", (double)Doc["coins"]![coin]!, t);
    static string S(double d) => d.ToString("0.######", Inv);

    static JsonObject Window(double pnl, double roi) => new() { ["pnl"] = S(pnl), ["roi"] = S(roi), ["vlm"] = S(Math.Abs(pnl) * 40) };

    static Response Leaderboard()
    {
        var rows = Doc["traders"]!.AsArray().Select(t => (Address: (string)t!["address"]!, Name: (string?)t["name"], Account: (double)t["account"]!,
            Pnl: t["pnl"]!.AsArray().Select(p => (double)p!).ToArray(), RoiMonth: (double)t["roi_month"]!)).ToList();
        for (var i = 0; i < 80; i++)
        {
            // Account values from ~$9k to ~$9M; month profit swings with the index.
            double account = 9_000 * Math.Pow(1.093, i), month = account * 0.25 * Math.Sin(i * 1.7);
            rows.Add(("0x" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("hl" + i)))[..40], null, account,
                [month / 40, month / 5, month, month * 3], month / account));
        }
        return Response.Json(new JsonObject
        {
            ["leaderboardRows"] = new JsonArray(rows.Select(x => (JsonNode?)new JsonObject
            {
                ["ethAddress"] = x.Address, ["accountValue"] = S(x.Account), ["displayName"] = x.Name, ["prize"] = 0,
                ["windowPerformances"] = new JsonArray(new[] { "day", "week", "month", "allTime" }.Select((w, k) =>
                    (JsonNode?)new JsonArray(w, Window(x.Pnl[k], w == "month" ? x.RoiMonth : x.Pnl[k] / x.Account))).ToArray()),
            }).ToArray()),
        });
    }

    static JsonObject State(JsonNode? t)
    {
        var now = DateTime.UtcNow;
        var positions = (t?["positions"]?.AsArray() ?? []).Select(p =>
        {
            double szi = (double)p!["szi"]!, entry = (double)p["entry"]!, lev = (double)p["lev"]!, mark = Mark((string)p["coin"]!, now);
            return (JsonNode?)new JsonObject
            {
                // Every position is reported as one-way with cross leverage and a liquidation
                // price from a fixed formula, while the real service reports each position's own
                // margin mode, isolated included.
                ["type"] = "oneWay",
                ["position"] = new JsonObject
                {
                    ["coin"] = (string)p["coin"]!, ["szi"] = S(szi), ["entryPx"] = S(entry), ["positionValue"] = S(Math.Abs(szi) * mark),
                    ["unrealizedPnl"] = S(szi * (mark - entry)), ["leverage"] = new JsonObject { ["type"] = "cross", ["value"] = lev },
                    ["liquidationPx"] = S(entry * (1 - Math.Sign(szi) * 0.9 / lev)),
                },
            };
        }).ToArray();
        // The margin summary carries only accountValue here, while the real clearinghouseState
        // also gives notional, margin used, a cross-margin summary and the withdrawable amount.
        return new JsonObject
        {
            ["marginSummary"] = new JsonObject { ["accountValue"] = S((double?)t?["account"] ?? 0) },
            ["assetPositions"] = new JsonArray(positions), ["time"] = (long)(now - DateTime.UnixEpoch).TotalMilliseconds,
        };
    }

    /// <summary>The trader's fills, newest first: the listed ones, then the live ones up to now.</summary>
    static IEnumerable<JsonObject> Fills(JsonNode? t, DateTime now)
    {
        if (t is null) yield break;
        JsonObject Fill(DateTime time, string coin, string dir, double sz, double pnl, long oid) => new()
        {
            ["coin"] = coin, ["px"] = S(Mark(coin, time)), ["sz"] = S(sz), ["side"] = dir.Contains("Long") == dir.StartsWith("Open") ? "B" : "A",
            ["time"] = (long)(time - DateTime.UnixEpoch).TotalMilliseconds, ["dir"] = dir, ["closedPnl"] = S(pnl),
            ["hash"] = "0x" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes($"{oid}{coin}{dir}"))), ["oid"] = oid, ["crossed"] = true, ["fee"] = "0.0",
        };
        if ((double?)t["live_every_s"] is { } every)
        {
            var last = (long)((now - DateTime.UnixEpoch).TotalSeconds / every);
            for (var k = last; k > last - 10; k--)
                yield return Fill(DateTime.UnixEpoch.AddSeconds(k * every), (string)t["live_coin"]!, k % 2 == 0 ? "Open Long" : "Close Long",
                    (double)t["live_sz"]!, k % 2 == 0 ? 0 : (double)t["live_sz"]! * 40, k);
        }
        foreach (var f in (t["fills"]?.AsArray() ?? []).OrderBy(f => (double)f!["hours_ago"]!))
            yield return Fill(Started.AddHours(-(double)f!["hours_ago"]!), (string)f["coin"]!, (string)f["dir"]!, (double)f["sz"]!, (double)f["pnl"]!, (long)f["oid"]!);
    }
}
