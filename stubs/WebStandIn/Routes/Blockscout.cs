// Stands in for the Blockscout Ethereum explorer API, https://eth.blockscout.com/api/v2
// (search, address, token transfers), answering from stubs/data/blockscout/*.json.
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace WebStandIn.Routes;

public static class Blockscout
{
    const string Host = "eth.blockscout.com";

    public static void Register(Router r)
    {
        r.Add(Host, "GET", "/api/v2/search", (q, _) => Search(q.Q("q").Trim()));
        r.Add(Host, "GET", "/api/v2/addresses/([^/]+)", (_, m) => Address(m.Groups[1].Value));
        r.Add(Host, "GET", "/api/v2/addresses/([^/]+)/token-transfers", (q, m) => Transfers(q, m.Groups[1].Value));
    }

    static bool IsHash(string a) => Regex.IsMatch(a, "^0x[0-9a-fA-F]{40}$");
    static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    static IEnumerable<JsonNode> Wallets() => Data.Json("blockscout", "wallets.json")["wallets"]!.AsArray().Select(w => w!);
    static JsonNode? Wallet(string a) => Wallets().FirstOrDefault(w => Same((string?)w["address"], a));
    static string? Ens(string a) => (string?)Wallet(a)?["ens"];

    /// <summary>"12.5" with 18 decimals → "12500000000000000000".</summary>
    static string Raw(string amount, int decimals)
    {
        var p = amount.Split('.');
        string frac = (p.Length > 1 ? p[1] : "").PadRight(decimals, '0')[..decimals];
        return BigInteger.Parse(p[0] + frac).ToString();
    }

    static Response Search(string q)
    {
        if (q.Length == 0) return Response.Json(new { items = Array.Empty<object>(), next_page_params = (object?)null });
        // Search here only matches the ENS names and address prefixes in wallets.json, plus any
        // well-formed address, and next_page_params is always null. Blockscout's search also finds
        // tokens, blocks and transactions, and it pages its results.
        var ens = Wallets().Where(w => ((string?)w["ens"])?.Contains(q, StringComparison.OrdinalIgnoreCase) == true)
            .OrderBy(w => Same((string?)w["ens"], q) ? 0 : 1).ThenBy(w => (string?)w["ens"])
            .Select(w => Item("ens_domain", (string)w["address"]!, (string?)w["ens"]));
        var addr = Wallets().Where(w => q.Length > 2 && q.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                && ((string)w["address"]!).StartsWith(q, StringComparison.OrdinalIgnoreCase))
            .Select(w => Item("address", (string)w["address"]!, (string?)w["ens"])).ToList();
        if (addr.Count == 0 && IsHash(q)) addr.Add(Item("address", q, null));
        return Response.Json(new { items = ens.Concat(addr).Take(50).ToArray(), next_page_params = (object?)null });
    }

    static JsonObject Item(string type, string address, string? ens) => new()
    {
        ["type"] = type, ["address_hash"] = address, ["name"] = null, ["url"] = "/address/" + address,
        ["is_smart_contract_verified"] = false, ["certified"] = false, ["priority"] = type == "ens_domain" ? 1 : 0,
        ["ens_info"] = ens == null ? null : new JsonObject { ["name"] = ens, ["address_hash"] = address, ["names_count"] = 1, ["expiry_date"] = null },
    };

    /// <summary>
    /// Every party is shown as a plain address: is_contract is always false, and name, public_tags
    /// and implementations are empty. Blockscout fills these in from the chain.
    /// </summary>
    static JsonObject Party(string a) => new()
    {
        ["hash"] = (string?)Wallet(a)?["address"] ?? a, ["ens_domain_name"] = Ens(a), ["is_contract"] = false,
        ["name"] = null, ["public_tags"] = new JsonArray(), ["implementations"] = new JsonArray(),
    };

    static Response Address(string a)
    {
        if (!IsHash(a)) return Response.Json(new { message = "Invalid parameter(s)", errors = new[] { "Invalid hash" } }, 422);
        var w = Wallet(a);
        var doc = Party(a);
        doc["coin_balance"] = Raw((string?)w?["eth"] ?? "0", 18);
        doc["exchange_rate"] = (string?)Data.Json("blockscout", "wallets.json")["exchange_rate"];
        doc["block_number_balance_updated_at"] = Block(DateTime.UtcNow);
        doc["has_token_transfers"] = w != null;
        doc["has_tokens"] = w != null;
        return Response.Json(doc);
    }

    static long Block(DateTime t) => 19_000_000 + (long)(t - new DateTime(2024, 1, 13, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds / 12;

    /// <summary>Transfers from or to the address, newest first, 50 a page (items_count = offset);
    /// type (ERC-20, ERC-721, comma list), filter=from|to and token=contract address narrow it.</summary>
    static Response Transfers(Request q, string a)
    {
        if (!IsHash(a)) return Response.Json(new { message = "Invalid parameter(s)" }, 422);
        var doc = Data.Json("blockscout", "transfers.json");
        var tokens = doc["tokens"]!.AsObject();
        var types = q.Q("type").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        string filter = q.Q("filter").ToLowerInvariant(), token = q.Q("token");
        var now = DateTime.UtcNow;
        var list = doc["transfers"]!.AsArray().Select((t, i) => (t: t!, i, tok: tokens[(string)t!["token"]!]!))
            .Where(x => (filter != "to" && Same((string?)x.t["from"], a)) || (filter != "from" && Same((string?)x.t["to"], a)))
            .Where(x => types.Length == 0 || types.Any(ty => Same(ty, (string?)x.tok["type"] ?? "ERC-20")))
            .Where(x => token.Length == 0 || Same(token, (string?)x.tok["address"]))
            .Select(x => (x.t, x.i, x.tok, time: now.AddHours(-(double)x.t["hours_ago"]!)))
            .OrderByDescending(x => x.time).ToList();
        int skip = Math.Max(0, q.QInt("items_count", 0));
        var page = list.Skip(skip).Take(50).Select(x =>
        {
            string sym = (string)x.t["token"]!, type = (string?)x.tok["type"] ?? "ERC-20", dec = ((int)x.tok["decimals"]!).ToString();
            string hash = "0x" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes($"{x.i}|{x.t.ToJsonString()}")));
            // The method is always "transfer". An NFT's token_id is computed from the transfer's
            // position in transfers.json, so it does not match any real token id.
            return new JsonObject
            {
                ["type"] = "token_transfer", ["method"] = "transfer", ["log_index"] = x.i, ["block_number"] = Block(x.time),
                ["timestamp"] = x.time.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'"), ["transaction_hash"] = hash,
                ["from"] = Party((string)x.t["from"]!), ["to"] = Party((string)x.t["to"]!),
                ["token"] = new JsonObject
                {
                    ["address_hash"] = (string?)x.tok["address"], ["name"] = (string?)x.tok["name"], ["symbol"] = sym,
                    ["decimals"] = type == "ERC-20" ? dec : null, ["type"] = type,
                },
                ["total"] = type == "ERC-20"
                    ? new JsonObject { ["decimals"] = dec, ["value"] = Raw((string)x.t["amount"]!, (int)x.tok["decimals"]!) }
                    : new JsonObject { ["token_id"] = ((uint)x.i * 7919).ToString() },
            };
        }).ToArray();
        var next = skip + 50 < list.Count ? new JsonObject { ["items_count"] = skip + 50, ["block_number"] = Block(list[skip + 49].time), ["index"] = list[skip + 49].i } : null;
        return Response.Json(new JsonObject { ["items"] = new JsonArray(page), ["next_page_params"] = next });
    }
}
