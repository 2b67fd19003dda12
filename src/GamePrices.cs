using System.Net.Http;
using System.Text.Json.Nodes;

namespace TalnoVio.Desktop;

/// <summary>PriceCharting API for real game/console values (loose / complete-in-box / new).
/// Needs a token, read from pricecharting-token.txt in the user data folder (one line, the token).</summary>
public static class GamePrices
{
    /// <summary>
    /// One shared client is reused for all lookups; the 20-second timeout makes a stalled request
    /// throw instead of hanging the caller.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public static string TokenPath => Path.Combine(BotHost.UserDataDir, "pricecharting-token.txt");

    /// <summary>The configured token, or null if none.</summary>
    public static string? Token
    {
        get
        {
            try
            {
                // The file is read again on every access, so editing it takes effect without a
                // restart; surrounding whitespace and newlines are trimmed.
                var t = File.Exists(TokenPath) ? File.ReadAllText(TokenPath).Trim() : null;
                // An empty or whitespace-only file counts as no token.
                return t is { Length: > 0 } ? t : null;
            }
            catch (IOException) { return null; }
        }
    }

    public sealed record GamePrice(string Name, string Console, double? Loose, double? Complete, double? New);

    /// <summary>Look up one product by free-text query. Null = no match. Prices come back in cents from the API.</summary>
    public static async Task<GamePrice?> LookupAsync(string query)
    {
        // Without a token, no request is sent and the result is the same as no match.
        if (Token is not { } token) return null;
        var json = await Http.GetStringAsync(
            $"https://www.pricecharting.com/api/product?t={Uri.EscapeDataString(token)}&q={Uri.EscapeDataString(query)}");
        var root = JsonNode.Parse(json);
        // Any status other than "success" or a body that is not an object is treated as no match;
        // network errors and invalid JSON still throw from here.
        if (root?["status"]?.ToString() != "success")
            return null;   // any other status = no price
        // Prices arrive in cents, so 4599 becomes 45.99; a missing, non-numeric, zero or negative
        // value becomes null.
        static double? Cents(string k, JsonNode? r) =>
            r?[k] is JsonValue v && v.TryGetValue<double>(out var c) && c > 0 ? c / 100.0 : null;
        return new GamePrice(
            root["product-name"]?.ToString() ?? query,
            root["console-name"]?.ToString() ?? "",
            Cents("loose-price", root), Cents("cib-price", root), Cents("new-price", root));
    }
}
