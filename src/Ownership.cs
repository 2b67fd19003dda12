/*
 * Asks Yahoo's quoteSummary, with a crumb, for three modules of one symbol and turns them into
 * display rows: institution and fund owners share one mapping, and insider transactions have their
 * own. Small helpers read numbers that may be wrapped in an object with a raw field, walk a path
 * of keys down to an array, and format epoch seconds as dates. A missing step on the way gives an
 * empty sequence, so absent data yields empty lists rather than errors.
 */
using System.Text.Json;
using TalnoVio.Strategies;

namespace TalnoVio.Desktop;

/// <summary>Who owns a stock, from Yahoo Finance's quoteSummary: the largest institutions (13F),
/// the largest mutual funds and the insiders' latest transactions (Form 4).</summary>
public static class Ownership
{
    public sealed record Holders(List<ResearchView.Row> Institutional, List<ResearchView.Row> Fund, List<ResearchView.Row> InsiderTransactions);

    /// <summary>
    /// Accepts either a bare number or an object carrying a raw number and returns that number;
    /// anything else, including a non-object element, gives null.
    /// </summary>
    static double? N(JsonElement e, string key) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) && (v.ValueKind == JsonValueKind.Object && v.TryGetProperty("raw", out var r) ? r : v) is { ValueKind: JsonValueKind.Number } n ? n.GetDouble() : null;
    static IEnumerable<JsonElement> Arr(JsonElement e, params string[] path)
    {
        // Each key must be found on an object, and the first miss returns empty; a default
        // JsonElement has kind Undefined, so it stops here too.
        foreach (var k in path) if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(k, out e)) return [];
        return e.ValueKind == JsonValueKind.Array ? e.EnumerateArray() : [];
    }
    static string Date(JsonElement e, string key) => N(e, key) is double s ? DateTime.UnixEpoch.AddSeconds(s).ToString("yyyy-MM-dd") : "";

    /// <summary>The three lists for <paramref name="symbol"/>; empty lists when Yahoo has none (funds, crypto, unknown tickers).</summary>
    public static async Task<Holders> GetAsync(string symbol)
    {
        using var doc = await History.GetJsonAsync($"https://query2.finance.yahoo.com/v10/finance/quoteSummary/{Uri.EscapeDataString(History.YahooSymbol(symbol))}" +
            "?modules=institutionOwnership,fundOwnership,insiderTransactions", crumb: true);
        // With no document or no result object, r stays default, and every Arr call on it then
        // yields nothing.
        var r = doc != null && Arr(doc.RootElement, "quoteSummary", "result").FirstOrDefault() is { ValueKind: JsonValueKind.Object } res ? res : default;
        List<ResearchView.Row> Owners(string module) => Arr(r, module, "ownershipList").Select(o => new ResearchView.Row
        {
            Name = Util.Str(o, "organization"), PctHeld = N(o, "pctHeld") is double p ? $"{p:P2}" : "—", Value = ResearchData.Big(N(o, "value")),
            Change = N(o, "pctChange") is double c ? $"{c * 100:+0.0;-0.0;0.0}%" : "—", Date = Date(o, "reportDate"),
        }).ToList();
        var insiders = Arr(r, "insiderTransactions", "transactions").Select(t =>
        {
            // "Sale at price 224.12 - 226.54 per share." → "Sale"; gifts and grants come without a text.
            var text = Util.Str(t, "transactionText");
            var kind = text.Length == 0 ? "Other" : text.Split(" at price")[0];
            // Sales are shown as negative shares in Change, so a sale of 1,000 shares reads
            // -1,000.
            bool sale = kind.StartsWith("Sale");
            return new ResearchView.Row
            {
                Name = $"{Util.Str(t, "filerName")} · {Util.Str(t, "filerRelation")}", PctHeld = kind, Value = N(t, "value") is > 0 and var v ? ResearchData.Big(v) : "—",
                Change = N(t, "shares") is double sh ? (sale ? -sh : sh).ToString("+#,0;-#,0") : "—", Date = Date(t, "startDate"),
            };
        }).ToList();
        return new Holders(Owners("institutionOwnership"), Owners("fundOwnership"), insiders);
    }
}
