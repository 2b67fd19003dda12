/*
 * Reads Ethereum wallet data from the public Blockscout v2 API through one shared HttpClient.
 * ResolveAsync turns user input into an address, which GetWalletAsync and GetTransfersAsync then
 * use in their request paths. Both parse the JSON reply and convert raw integer amounts to decimal
 * units through ToUnits. Missing or unparsable fields fall back to defaults or skip the item, but
 * HTTP failures and a missing "items" array throw to the caller.
 */
using System.Globalization;
using System.Numerics;
using System.Text.Json;

namespace TalnoVio;

/// <summary>An Ethereum wallet: its address, ENS name (if any) and ETH balance.</summary>
public sealed record WalletInfo(string Address, string? Ens, decimal EthBalance);

/// <summary>Reads wallets and ERC-20 transfers from the public Blockscout API.</summary>
public static class Blockscout
{
    private const string Base = "https://eth.blockscout.com/api/v2";
    private static readonly HttpClient Http = Create();

    private static HttpClient Create()
    {
        // Every request shares this client, so the 30-second timeout and the User-Agent header
        // apply to all three API calls.
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "Mozilla/5.0 (compatible; TalnoVio)");
        return http;
    }

    /// <summary>
    /// Any 42-character string that starts with "0x" in either case passes; the other 40 characters
    /// are not inspected.
    /// </summary>
    public static bool IsAddress(string s) =>
        s.StartsWith("0x", StringComparison.OrdinalIgnoreCase) && s.Length == 42;

    /// <summary>Turns an address or an ENS name into an address; null when it can't be resolved.</summary>
    public static async Task<string?> ResolveAsync(string input, CancellationToken ct = default)
    {
        input = input.Trim();
        if (IsAddress(input)) return input;
        // Input without a dot can't be an ENS name here, so null is returned without making a
        // request.
        if (!input.Contains('.')) return null;

        using var doc = JsonDocument.Parse(
            await Http.GetStringAsync($"{Base}/search?q={Uri.EscapeDataString(input)}", ct));
        foreach (var item in doc.RootElement.GetProperty("items").EnumerateArray())
        {
            // Only ENS search hits count, and the first one with a 42-character address wins.
            if (Util.Str(item, "type") != "ens_domain") continue;
            string? address = Util.Str(item, "address_hash");
            if (address is { Length: 42 }) return address;
        }
        return null;
    }

    public static async Task<WalletInfo> GetWalletAsync(string address, CancellationToken ct = default)
    {
        using var doc = JsonDocument.Parse(await Http.GetStringAsync($"{Base}/addresses/{address}", ct));
        var root = doc.RootElement;
        string? ens = Util.Str(root, "ens_domain_name");
        // An absent or unparsable balance counts as zero wei; for example, "1500000000000000000"
        // at 18 decimals gives 1.5 ETH.
        var wei = BigInteger.TryParse(Util.Str(root, "coin_balance"), out var balance) ? balance : BigInteger.Zero;
        return new WalletInfo(address, string.IsNullOrEmpty(ens) ? null : ens, ToUnits(wei, 18));
    }

    public static async Task<List<TokenTransfer>> GetTransfersAsync(string address, CancellationToken ct = default)
    {
        using var doc = JsonDocument.Parse(
            await Http.GetStringAsync($"{Base}/addresses/{address}/token-transfers?type=ERC-20", ct));
        var transfers = new List<TokenTransfer>();
        foreach (var item in doc.RootElement.GetProperty("items").EnumerateArray())
        {
            var token = item.GetProperty("token");
            var total = item.GetProperty("total");
            // The transfer's own decimals win; the token's are the fallback, 18 the default.
            string? totalDecimals = Util.Str(total, "decimals");
            int decimals = int.TryParse(string.IsNullOrEmpty(totalDecimals) ? Util.Str(token, "decimals") : totalDecimals,
                out int parsed) ? parsed : 18;
            // A transfer whose amount can't be parsed is dropped entirely, while a bad timestamp
            // below only becomes DateTime.MinValue.
            if (!BigInteger.TryParse(Util.Str(total, "value"), out var raw)) continue;

            var time = DateTime.TryParse(Util.Str(item, "timestamp"), CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal, out var t) ? t : DateTime.MinValue;
            transfers.Add(new TokenTransfer(time,
                Util.Str(item.GetProperty("from"), "hash"),
                Util.Str(item.GetProperty("to"), "hash"),
                Util.Str(token, "symbol"),
                ToUnits(raw, decimals),
                Util.Str(item, "transaction_hash")));
        }
        return transfers;
    }

    /// <summary>Raw integer amount → whole units; 0 when it can't be represented as a decimal.</summary>
    private static decimal ToUnits(BigInteger raw, int decimals)
    {
        // decimal can hold at most 28 fractional digits, so a larger scale can't be represented.
        if (decimals > 28) return 0m;
        try
        {
            var scale = BigInteger.Pow(10, decimals);
            var whole = BigInteger.DivRem(raw, scale, out var rest);
            // For example, raw 1234567 at 6 decimals splits into whole 1 and rest 234567, giving
            // 1.234567; a whole part too large for decimal overflows and returns 0.
            return (decimal)whole + (decimal)rest / (decimal)scale;
        }
        catch (OverflowException) { return 0m; }
    }
}
