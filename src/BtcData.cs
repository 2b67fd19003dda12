/*
 * Reads public Bitcoin chain data over HTTP for three purposes: one address's balance and
 * transaction count, its per-transaction net flows, and a scan of recent blocks for large
 * transfers. All requests share one HttpClient. Each JSON reply is parsed with JsonDocument, and
 * satoshi amounts are turned into BTC by dividing by 1e8 as a decimal. Block scanning works in two
 * stages: it fetches the recent block list from mempool.space, then downloads each full block from
 * blockchain.info. The BTC price comes from a separate market-data client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TalnoVio.Desktop;

/// <summary>
/// Free, account-less on-chain data via mempool.space and blockchain.info. No wallet keys are involved:
/// this only reads PUBLIC block history.
/// </summary>
public static class BtcData
{
    /// <summary>
    /// One client serves every call in this class, so its default headers and its timeout apply to
    /// all requests.
    /// </summary>
    private static readonly HttpClient Http = Create();

    private static HttpClient Create()
    {
        // A 60-second timeout leaves room for full raw-block downloads, which can be large.
        var h = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        // TryAddWithoutValidation sets the header without the client checking its format.
        h.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "Mozilla/5.0 (compatible; TalnoVio)");
        return h;
    }

    /// <summary>Well-known institutional wallets.</summary>
    public static readonly WhaleWallet[] Known =
    {
        new() { Label = "Binance cold wallet", Address = "34xp4vRoCGJym3xR7yCVPFHoCNxv4Twseo" },
        new() { Label = "Bitfinex cold wallet",
                Address = "bc1qgdjqv0av3q56jvd82tkdjpy7gdp9ut8tlqmgrpmv24sq90ecnvqqjwvw97" },
        new() { Label = "US Government (Silk Road seizure)",
                Address = "bc1qa5wkgaew2dkv56kfvj49j0av5nml45x9ek9hz6" },
        new() { Label = "Satoshi Nakamoto (genesis address)", Address = "1A1zP1eP5QGefi2DMPTfTL5SLmv7DivfNa" },
    };

    /// <summary>Is this a valid-looking BTC address (basic shape check)?</summary>
    public static bool IsAddress(string s)
    {
        // Only the length is tested here. Anything shorter than 26 or longer than 90 characters is
        // rejected before the prefix is looked at.
        if (s.Length < 26 || s.Length > 90) return false;
        // The prefix check accepts legacy "1", script "3" and bech32 "bc1" in any letter case. No
        // checksum is verified.
        bool typical = s.StartsWith('1') || s.StartsWith('3') || s.StartsWith("bc1", StringComparison.OrdinalIgnoreCase);
        return typical && s.All(char.IsLetterOrDigit);
    }

    /// <summary>Balance + transaction count for one address.</summary>
    public static async Task<BtcWalletInfo> GetWalletAsync(string address, CancellationToken ct = default)
    {
        string body = await Http.GetStringAsync("https://mempool.space/api/address/" + address, ct);
        using var doc = JsonDocument.Parse(body);
        var c = doc.RootElement.GetProperty("chain_stats");
        // The balance is total funded minus total spent. For example, 150,000,000 funded minus
        // 50,000,000 spent gives 100,000,000 sats, which is 1 BTC.
        long sats = c.GetProperty("funded_txo_sum").GetInt64() - c.GetProperty("spent_txo_sum").GetInt64();
        int count = c.GetProperty("tx_count").GetInt32();
        // Dividing by the decimal literal keeps the result exact rather than floating-point.
        return new BtcWalletInfo(sats / 1e8m, count);
    }

    /// <summary>Net inflow/outflow per recent transaction for one address
    ///  (positive = received, negative = spent).</summary>
    public static async Task<List<BtcFlow>> GetFlowsAsync(string address, CancellationToken ct = default)
    {
        string body = await Http.GetStringAsync("https://mempool.space/api/address/" + address + "/txs", ct);
        using var doc = JsonDocument.Parse(body);
        var flows = new List<BtcFlow>();
        foreach (var tx in doc.RootElement.EnumerateArray())
        {
            // Net starts at zero for each transaction. Inputs from this address subtract their
            // value and outputs to it add theirs. For example, spending 2 BTC with 0.5 BTC change
            // gives -1.5 BTC.
            long net = 0;
            // The prevout-is-an-object test skips inputs that have no previous output.
            foreach (var vin in tx.GetProperty("vin").EnumerateArray())
                if (vin.TryGetProperty("prevout", out var prev) && prev.ValueKind == JsonValueKind.Object)
                    if (Util.Str(prev, "scriptpubkey_address") == address)
                        net -= prev.GetProperty("value").GetInt64();
            // Only outputs whose address exactly equals the queried string count as received.
            foreach (var vout in tx.GetProperty("vout").EnumerateArray())
                if (Util.Str(vout, "scriptpubkey_address") == address)
                    net += vout.GetProperty("value").GetInt64();
            // The time stays null when there is no numeric block_time.
            DateTime? when = null;
            if (tx.TryGetProperty("status", out var st) && st.TryGetProperty("block_time", out var bt)
                    && bt.ValueKind == JsonValueKind.Number)
                when = DateTimeOffset.FromUnixTimeSeconds(bt.GetInt64()).LocalDateTime;
            flows.Add(new BtcFlow(when, net / 1e8m, Util.Str(tx, "txid")));
        }
        return flows;
    }

    /// <summary>BTC market price in USD (best-effort — 0 if unavailable).</summary>
    public static async Task<decimal> BtcPriceAsync(AlpacaClient? alpaca)
    {
        // When no client is passed, a default one is built. Any exception yields 0, so callers
        // must treat 0 as "no price".
        try { return await (alpaca ?? new AlpacaClient(new AlpacaConfig(), false, true, null)).GetLatestCryptoPriceAsync("BTC/USD"); }
        catch { return 0; }
    }

    /// <summary>Scan recent blocks (newest first) and return the biggest native
    ///  transfers, largest first.</summary>
    public static async Task<List<BtcTransfer>> ScanBigTransfersAsync(int blocksBack, decimal minBtc,
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // The reply lists recent blocks, and only their id, height and timestamp are used.
        string tipsJson = await Http.GetStringAsync("https://mempool.space/api/v1/blocks", ct);
        using var tips = JsonDocument.Parse(tipsJson);
        // Blocks come newest first, so taking `blocksBack` items keeps the most recent ones.
        var blocks = tips.RootElement.EnumerateArray().Take(blocksBack)
                         .Select(b => (Hash: Util.Str(b, "id"), Height: b.GetProperty("height").GetInt32(),
                                       Time: DateTimeOffset.FromUnixTimeSeconds(b.GetProperty("timestamp").GetInt64()).LocalDateTime))
                         .ToList();

        var found = new List<BtcTransfer>();
        int done = 0;
        foreach (var (hash, height, time) in blocks)
        {
            // The pre-increment makes progress read 1/N for the first block.
            progress?.Report($"Scanning block {++done}/{blocks.Count} ({height:N0})…");
            await using var stream = await Http.GetStreamAsync(
                "https://blockchain.info/rawblock/" + hash, ct);
            // The block is parsed straight from the response stream rather than read into a string
            // first.
            using var doc = await JsonDocument.ParseAsync(stream, default, ct);
            foreach (var tx in doc.RootElement.GetProperty("tx").EnumerateArray())
            {
                // Input addresses form the sender set. Outputs back to any of them count as
                // change.
                var senders = new HashSet<string>();
                foreach (var inp in tx.GetProperty("inputs").EnumerateArray())
                    if (inp.TryGetProperty("prev_out", out var prev))
                    {
                        var a = Util.Str(prev, "addr");
                        if (!string.IsNullOrEmpty(a)) senders.Add(a);
                    }
                if (senders.Count == 0) continue;           // coinbase / no visible input
                // Starting biggest at -1 lets even a zero-value output become the payee. The payee
                // stays "" if every output goes back to a sender.
                long moved = 0, biggest = -1;
                string payee = "";
                // For example, with inputs from A and outputs of 3 BTC to B, 0.5 to A and 1 to C,
                // moved is 4 BTC and the payee is B.
                foreach (var o in tx.GetProperty("out").EnumerateArray())
                {
                    string a = Util.Str(o, "addr");
                    if (senders.Contains(a)) continue;       // skip change going back
                    long v = o.GetProperty("value").GetInt64();
                    moved += v;
                    if (v > biggest) { biggest = v; payee = a; }
                }
                // The threshold is compared in BTC, so a transfer exactly equal to minBtc is kept.
                if (moved / 1e8m < minBtc) continue;
                // The reported sender is whichever input address the HashSet yields first.
                found.Add(new BtcTransfer(time, moved / 1e8m, senders.First(), payee,
                                          Util.Str(tx, "hash"), height));
            }
        }
        // Results from all blocks are merged and then sorted by amount, largest first.
        return found.OrderByDescending(t => t.Btc).ToList();
    }
}
