using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TalnoVio;

/// <summary>Small helpers shared by the bot and the screens: symbol forms, JSON reads and number parsing.</summary>
public static partial class Util
{
    /// <summary>One key per symbol whatever its spelling: "btc/usd", "BTCUSD" and "BTC-USD" all give "BTCUSD".</summary>
    public static string Norm(string symbol) =>
        new(symbol.Trim().ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>The Alpaca crypto pair form: "BTCUSD", "btc-usd" or "BTC" give "BTC/USD".</summary>
    public static string ToPair(string symbol)
    {
        var s = symbol.Trim().ToUpperInvariant().Replace("-", "/");
        if (s.Contains('/')) return s;
        foreach (var quote in new[] { "USDT", "USDC", "USD" })
            if (s.Length > quote.Length && s.EndsWith(quote)) return s[..^quote.Length] + "/" + quote;
        return s + "/USD";
    }

    [GeneratedRegex(@"^[A-Z]{1,5}([.\-][A-Z]{1,2})?$")]
    private static partial Regex TickerRegex();

    /// <summary>A plain exchange ticker (1-5 capital letters, with an optional class suffix such as BRK.B).</summary>
    public static bool IsTicker(string? s) => s is not null && TickerRegex().IsMatch(s);

    /// <summary>
    /// The text at <paramref name="path"/> below <paramref name="e"/>: strings as they are, numbers and
    /// booleans as their raw JSON text, anything missing or null as "".
    /// </summary>
    public static string Str(JsonElement e, params string[] path)
    {
        foreach (var key in path)
        {
            if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(key, out e)) return "";
        }
        return e.ValueKind switch
        {
            JsonValueKind.String => e.GetString() ?? "",
            JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => e.GetRawText(),
            _ => "",
        };
    }

    /// <summary>A decimal from text such as "1,234.50" or "$12"; 0 when it is not a number.</summary>
    public static decimal Dec(string? s) =>
        decimal.TryParse((s ?? "").Replace("$", "").Replace(",", "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0m;
}
