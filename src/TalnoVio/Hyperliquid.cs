/*
 * Fetches Hyperliquid leaderboard, account and fill data over HTTP and maps the JSON into
 * immutable records. One shared HttpClient with a 30-second timeout serves the leaderboard GET and
 * every POST made through InfoAsync, which sends a {type, user} body and returns the parsed root.
 * Numeric fields are read with Util.Str and converted by Util.Dec. Orders needs no network and
 * merges the output of FillsAsync per order and direction, averaging price by size: fills of 1 at
 * 10 and 3 at 14 become size 4 at 13.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TalnoVio
{
    /// <summary>An open perp position.</summary>
    public sealed record HlPosition(string Coin, bool Long, decimal Size, decimal Entry,
        decimal ValueUsd, decimal UnrealizedPnl, decimal Leverage, decimal? Liquidation);

    /// <summary>One trade from a wallet's recent history.</summary>
    public sealed record HlFill(DateTime Time, string Coin, string Direction,
        decimal Price, decimal Size, decimal ValueUsd, decimal ClosedPnl,
        long OrderId, string Hash);

    /// <summary>A wallet's current perp account + open positions.</summary>
    public sealed record HlAccount(decimal AccountValue, List<HlPosition> Positions);

    /// <summary>
    /// One leaderboard row; each profit figure comes from one window of windowPerformances and is 0
    /// when that window is absent.
    /// </summary>
    public sealed record HlLeader(string Address, string Name,
        decimal AccountValue, decimal PnlDay, decimal PnlWeek, decimal PnlMonth,
        decimal RoiMonth, decimal PnlAllTime);

    /// <summary>
    /// Hyperliquid's public data: the leaderboard (stats-data.hyperliquid.xyz) and a wallet's perp
    /// account and fills (POST api.hyperliquid.xyz/info). No key needed.
    /// </summary>
    public static class Hyperliquid
    {
        /// <summary>
        /// Static and shared so repeated calls reuse one client instead of opening new connections.
        /// </summary>
        static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// Null gives false before the regex runs; otherwise it requires 0x followed by exactly 40
        /// hex digits of either case.
        /// </summary>
        public static bool IsAddress(string? s) => s is not null && Regex.IsMatch(s, "^0x[0-9a-fA-F]{40}$");

        static decimal D(JsonElement e, string key) => Util.Dec(Util.Str(e, key));

        static async Task<JsonElement> InfoAsync(string type, string user, CancellationToken ct)
        {
            using var resp = await Http.PostAsJsonAsync("https://api.hyperliquid.xyz/info", new { type, user }, ct);
            // Throws on a non-success status, so an error body is never parsed as data.
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadFromJsonAsync<JsonElement>(ct);
        }

        /// <summary>Every leaderboard row, with profit over the day, week, month and all time.</summary>
        public static async Task<List<HlLeader>> LeaderboardAsync(CancellationToken ct = default)
        {
            var doc = await Http.GetFromJsonAsync<JsonElement>("https://stats-data.hyperliquid.xyz/Mainnet/leaderboard", ct);
            // ToDictionary throws if a row lists the same window name twice, and GetProperty
            // throws if a row lacks windowPerformances.
            return doc.GetProperty("leaderboardRows").EnumerateArray().Select(r =>
            {
                // windowPerformances: [["day", {pnl, roi, vlm}], ["week", …], ["month", …], ["allTime", …]]
                var w = r.GetProperty("windowPerformances").EnumerateArray().ToDictionary(x => x[0].GetString() ?? "", x => x[1]);
                // A missing window yields 0 rather than throwing.
                decimal P(string window, string key) => w.TryGetValue(window, out var v) ? D(v, key) : 0m;
                return new HlLeader(Util.Str(r, "ethAddress"), Util.Str(r, "displayName"), D(r, "accountValue"),
                    P("day", "pnl"), P("week", "pnl"), P("month", "pnl"), P("month", "roi"), P("allTime", "pnl"));
            }).ToList();
        }

        public static async Task<HlAccount> AccountAsync(string address, CancellationToken ct = default)
        {
            var s = await InfoAsync("clearinghouseState", address, ct);
            var positions = s.GetProperty("assetPositions").EnumerateArray().Select(a => a.GetProperty("position")).Select(p =>
            {
                // szi is signed, so its sign gives the side and its absolute value the size: -2.5
                // gives Long false and Size 2.5. A size of 0 also yields Long false.
                var size = D(p, "szi");
                // The pattern excludes both null and empty strings, so a position with no
                // liquidation price gets null.
                return new HlPosition(Util.Str(p, "coin"), size > 0, Math.Abs(size), D(p, "entryPx"), D(p, "positionValue"),
                    D(p, "unrealizedPnl"), Util.Dec(Util.Str(p, "leverage", "value")),
                    Util.Str(p, "liquidationPx") is { Length: > 0 } liq ? Util.Dec(liq) : null);
            }).ToList();
            // Account value sits inside the nested marginSummary object, not at the root.
            return new HlAccount(Util.Dec(Util.Str(s, "marginSummary", "accountValue")), positions);
        }

        /// <summary>The wallet's most recent fills, newest first.</summary>
        public static async Task<List<HlFill>> FillsAsync(string address, CancellationToken ct = default)
        {
            var fills = await InfoAsync("userFills", address, ct);
            // Time is Unix milliseconds converted to UTC. ValueUsd is price times size, so px 2
            // and sz 3 give 6. The sort makes the result newest first whatever order the API
            // returns.
            return fills.EnumerateArray().Select(f => new HlFill(
                DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(Util.Str(f, "time"), CultureInfo.InvariantCulture)).UtcDateTime,
                Util.Str(f, "coin"), Util.Str(f, "dir"), D(f, "px"), D(f, "sz"), D(f, "px") * D(f, "sz"), D(f, "closedPnl"),
                long.Parse(Util.Str(f, "oid"), CultureInfo.InvariantCulture), Util.Str(f, "hash")))
                .OrderByDescending(f => f.Time).ToList();
        }

        /// <summary>Fills joined into one row per order: sizes, values and profit summed, the price
        /// averaged by size, the time of its first fill; newest first.</summary>
        public static List<HlFill> Orders(IEnumerable<HlFill> fills) => fills
            .GroupBy(f => (f.OrderId, f.Direction))
            .Select(g => g.First() with
            {
                Time = g.Min(f => f.Time), Size = g.Sum(f => f.Size), ValueUsd = g.Sum(f => f.ValueUsd), ClosedPnl = g.Sum(f => f.ClosedPnl),
                Price = g.Sum(f => f.Size) > 0 ? g.Sum(f => f.Price * f.Size) / g.Sum(f => f.Size) : g.First().Price,
            })
            .OrderByDescending(f => f.Time).ToList();
    }
}
