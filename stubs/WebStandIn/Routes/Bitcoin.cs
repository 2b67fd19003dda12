// Stands in for the public Bitcoin explorers: mempool.space (/api/address/{a}, /api/address/{a}/txs,
// /api/v1/blocks[/{height}]) and blockchain.info (/rawblock/{hash}), both reading one small chain
// built from stubs/data/btc/chain.json. The tip is fixed when the stand-in starts, so a scan that
// reads the block list and then each block sees the same chain.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace WebStandIn.Routes;

public static class Bitcoin
{
    static readonly DateTime Tip = new(DateTime.UtcNow.Ticks / TimeSpan.TicksPerMinute / 10 * TimeSpan.TicksPerMinute * 10, DateTimeKind.Utc);
    static readonly int TipHeight = 880_000 + (int)((Tip - new DateTime(2025, 1, 20, 0, 0, 0, DateTimeKind.Utc)).TotalMinutes / 10);
    const string Miner = "bc1qm1nerp00lk7x2c9n4m8q3v5w6tr0dly2hsgfz9";

    public static void Register(Router r)
    {
        r.Add("mempool.space", "GET", "/api/address/([^/]+)", (_, m) => Address(m.Groups[1].Value));
        r.Add("mempool.space", "GET", "/api/address/([^/]+)/txs", (_, m) => AddressTxs(m.Groups[1].Value));
        r.Add("mempool.space", "GET", @"/api/v1/blocks(?:/(\d+))?", (_, m) => Blocks(m.Groups[1].Success ? int.Parse(m.Groups[1].Value) : TipHeight));
        r.Add("blockchain.info", "GET", "/rawblock/([0-9a-fA-F]{64})", (_, m) => RawBlock(m.Groups[1].Value.ToLowerInvariant()));
    }

    sealed record Tx(string Id, int? Height, List<(string Addr, long Sats)> In, List<(string Addr, long Sats)> Out)
    {
        public long Fee => In.Count == 0 ? 0 : In.Sum(i => i.Sats) - Out.Sum(o => o.Sats);
    }

    static string Hex(string s) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(s)));
    static long Sats(JsonNode n) => (long)Math.Round((decimal)n * 100_000_000m);
    static List<(string, long)> Legs(JsonNode? a) => a!.AsArray().Select(l => ((string)l![0]!, Sats(l[1]!))).ToList();
    /// <summary>
    /// Block hashes here end with the block height as eight hex digits, which RawBlock reads back
    /// and then checks against Hash. Real block hashes do not encode the height, and they are
    /// looked up rather than decoded.
    /// </summary>
    static string Hash(int h) => "0000000000000000000" + Hex("block " + h)[..37] + h.ToString("x8");
    static long Time(int h) => new DateTimeOffset(Tip.AddMinutes(-10 * (TipHeight - h))).ToUnixTimeSeconds();
    static JsonNode Doc => Data.Json("btc", "chain.json");

    static List<Tx> Txs() => Doc["txs"]!.AsArray().Select((t, i) => new Tx(Hex($"tx {i} {t!.ToJsonString()}"),
        (int?)t["blocks_ago"] is { } k ? TipHeight - k : null, Legs(t["in"]), Legs(t["out"]))).ToList();

    /// <summary>A block's transactions: the miner's coinbase (subsidy plus fees) first.</summary>
    static List<Tx> BlockTxs(int h)
    {
        var txs = Txs().Where(t => t.Height == h).ToList();
        return [new Tx(Hex("coinbase " + h), h, [], [(Miner, 312_500_000 + txs.Sum(t => t.Fee))]), .. txs];
    }

    static bool Valid(string a) => Regex.IsMatch(a, "^([13][1-9A-HJ-NP-Za-km-z]{25,34}|bc1[a-z0-9]{11,87})$");

    static Response Address(string a)
    {
        if (!Valid(a)) return Response.Text("Invalid Bitcoin address", status: 400);
        var w = Doc["wallets"]![a];
        JsonObject Stats(IEnumerable<Tx> txs, bool history)
        {
            var got = txs.SelectMany(t => t.Out).Where(o => o.Addr == a).ToList();
            var spent = txs.SelectMany(t => t.In).Where(i => i.Addr == a).ToList();
            return new JsonObject
            {
                ["funded_txo_count"] = got.Count, ["funded_txo_sum"] = got.Sum(o => o.Sats) + (history && w != null ? Sats(w[0]!) : 0),
                ["spent_txo_count"] = spent.Count, ["spent_txo_sum"] = spent.Sum(i => i.Sats) + (history && w != null ? Sats(w[1]!) : 0),
                ["tx_count"] = txs.Count() + (history && w != null ? (int)w[2]! : 0),
            };
        }
        var mine = Txs().Where(t => t.In.Concat(t.Out).Any(x => x.Addr == a)).ToList();
        return Response.Json(new JsonObject
        {
            ["address"] = a, ["chain_stats"] = Stats(mine.Where(t => t.Height != null), true),
            ["mempool_stats"] = Stats(mine.Where(t => t.Height == null), false),
        });
    }

    /// <summary>Up to 50 unconfirmed transactions, then the 25 newest confirmed ones.</summary>
    static Response AddressTxs(string a)
    {
        if (!Valid(a)) return Response.Text("Invalid Bitcoin address", status: 400);
        var mine = Txs().Where(t => t.In.Concat(t.Out).Any(x => x.Addr == a)).ToList();
        var list = mine.Where(t => t.Height == null).Take(50).Concat(mine.Where(t => t.Height != null).OrderByDescending(t => t.Height).Take(25));
        return Response.Json(new JsonArray(list.Select(t => (JsonNode)new JsonObject
        {
            // Every transaction here has a fixed version of 2 and a locktime of 0. mempool.space
            // reports each transaction's own version and locktime.
            ["txid"] = t.Id, ["version"] = 2, ["locktime"] = 0,
            ["vin"] = new JsonArray(t.In.Select((i, n) => (JsonNode)new JsonObject
            {
                // The spent outpoint is made up here: its txid names no transaction of this chain,
                // and vout is always 0. mempool.space gives the txid and index of the output that
                // was actually spent.
                ["txid"] = Hex($"prev {t.Id} {n}"), ["vout"] = 0, ["is_coinbase"] = false,
                ["prevout"] = new JsonObject { ["scriptpubkey_address"] = i.Addr, ["value"] = i.Sats },
            }).ToArray()),
            ["vout"] = new JsonArray(t.Out.Select(o => (JsonNode)new JsonObject { ["scriptpubkey_address"] = o.Addr, ["value"] = o.Sats }).ToArray()),
            ["fee"] = t.Fee,
            ["status"] = t.Height is { } h
                ? new JsonObject { ["confirmed"] = true, ["block_height"] = h, ["block_hash"] = Hash(h), ["block_time"] = Time(h) }
                : new JsonObject { ["confirmed"] = false },
        }).ToArray()));
    }

    /// <summary>15 blocks from the given height down, newest first.</summary>
    static Response Blocks(int from)
    {
        var list = Enumerable.Range(0, 15).Select(i => Math.Min(from, TipHeight) - i).Select(h => (JsonNode)new JsonObject
        {
            ["id"] = Hash(h), ["height"] = h, ["version"] = 0x20000000, ["timestamp"] = Time(h), ["tx_count"] = BlockTxs(h).Count,
            ["previousblockhash"] = Hash(h - 1),
        });
        return Response.Json(new JsonArray(list.ToArray()));
    }

    static Response RawBlock(string hash)
    {
        int h = Convert.ToInt32(hash[^8..], 16);
        if (h > TipHeight || Hash(h) != hash) return Response.Text("Block Not Found", status: 404);
        var txs = BlockTxs(h);
        return Response.Json(new JsonObject
        {
            ["hash"] = hash, ["ver"] = 0x20000000, ["prev_block"] = Hash(h - 1), ["time"] = Time(h), ["height"] = h, ["n_tx"] = txs.Count,
            ["tx"] = new JsonArray(txs.Select(t => (JsonNode)new JsonObject
            {
                ["hash"] = t.Id, ["fee"] = t.Fee,
                ["inputs"] = t.In.Count == 0
                    ? new JsonArray(new JsonObject { ["sequence"] = 4294967295, ["script"] = "03" + h.ToString("x6") })
                    : new JsonArray(t.In.Select(i => (JsonNode)new JsonObject { ["prev_out"] = new JsonObject { ["addr"] = i.Addr, ["value"] = i.Sats } }).ToArray()),
                ["out"] = new JsonArray(t.Out.Select(o => (JsonNode)new JsonObject { ["addr"] = o.Addr, ["value"] = o.Sats }).ToArray()),
            }).ToArray()),
        });
    }
}
