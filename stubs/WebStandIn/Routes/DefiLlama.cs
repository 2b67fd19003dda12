// Stands in for DeFiLlama's hacks list, https://api.llama.fi/hacks (every recorded crypto hack,
// newest first), from stubs/data/llama/hacks.json.
using System.Text.Json.Nodes;

namespace WebStandIn.Routes;

public static class DefiLlama
{
    public static void Register(Router r) => r.Add("api.llama.fi", "GET", "/hacks", (_, _) => Response.Json(new JsonArray(
        Data.Json("llama", "hacks.json")["hacks"]!.AsArray().Select(h => h!).OrderBy(h => (double)h["days_ago"]!).Select(h => (JsonNode)new JsonObject
        {
            // Here language is always Solidity and source is built from the name, whereas
            // DeFiLlama gives each hack its own.
            ["date"] = DateTimeOffset.UtcNow.AddDays(-(double)h["days_ago"]!).ToUnixTimeSeconds(), ["name"] = (string?)h["name"],
            ["classification"] = (string?)h["classification"], ["technique"] = (string?)h["technique"], ["amount"] = (double)h["amount"]!,
            ["chain"] = h["chain"]!.DeepClone(), ["bridgeHack"] = (bool)h["bridge"]!, ["targetType"] = (string?)h["target"],
            ["returnedFunds"] = (double?)h["returned"], ["language"] = "Solidity",
            ["source"] = "https://rekt.news/" + ((string)h["name"]!).ToLowerInvariant().Replace(' ', '-') + "-rekt",
        }).ToArray())));
}
