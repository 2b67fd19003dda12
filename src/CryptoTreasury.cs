/*
 * Fetches public-company crypto treasury data from the CoinGecko API and turns it into display
 * rows. GetAsync reads one coin's company list and builds ranked TreasuryRow values with formatted
 * holdings, value, supply share and gain. GetTradesAsync looks up a company's entity id by symbol
 * in a lazily built symbol map, then loads that entity's transaction history as FirmTrade records.
 * ToRow formats those records for display. All requests share one HttpClient, and missing or
 * non-numeric JSON numbers read as 0.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;

namespace TalnoVio.Desktop;

/// <summary>Public company crypto treasuries and their transaction history.</summary>
public static class CryptoTreasury
{
    private static Dictionary<string, string>? _entityIds;

    /// <summary>
    /// Builds the shared client with a 30-second timeout and a browser-like User-Agent that is sent
    /// on every request.
    /// </summary>
    private static HttpClient Create()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "Mozilla/5.0 (compatible; TalnoVio)");
        return http;
    }

    /// <summary>
    /// Reads a numeric property and yields 0 when it is absent or not a JSON number, so callers
    /// cannot tell a missing field from a real zero.
    /// </summary>
    private static double D(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;

    public static async Task<(List<TreasuryRow> Rows, double TotalHoldings, double TotalValue)> GetAsync(string coin, CancellationToken ct = default)
    {
        using var doc = JsonDocument.Parse(await Http.GetStringAsync("https://api.coingecko.com/api/v3/companies/public_treasury/" + coin, ct));
        var root = doc.RootElement;
        // Any coin other than "bitcoin" is labelled ETH.
        var unit = coin == "bitcoin" ? "BTC" : "ETH";
        var rows = new List<TreasuryRow>();
        var rank = 0;
        foreach (var company in root.GetProperty("companies").EnumerateArray())
        {
            var name = Util.Str(company, new[] { "name" });
            var symbol = Util.Str(company, new[] { "symbol" });
            // Strips a trailing ".US", so "MSTR.US" gives "MSTR". An empty symbol gives a null
            // ticker, which is shown as a dash but passed on as null.
            var ticker = symbol.EndsWith(".US", StringComparison.OrdinalIgnoreCase)
                ? symbol[..^3]
                : symbol.Length > 0 ? symbol : null;
            var holdings = D(company, "total_holdings");
            var value = D(company, "total_current_value_usd");
            var entry = D(company, "total_entry_value_usd");
            // This is the percent gain over entry cost: an entry of 100 and a value of 150 give
            // +50.0%. Without a positive entry cost it is NaN, which is shown as a dash in the
            // muted colour.
            var chg = entry > 0 ? (value - entry) / entry * 100 : double.NaN;
            rows.Add(new TreasuryRow(
                ++rank, name, ticker ?? "—", Util.Str(company, new[] { "country" }),
                holdings.ToString("N0", CultureInfo.InvariantCulture) + " " + unit,
                "$" + LineChart.CompactNumber(value),
                $"{D(company, "percentage_of_total_supply"):0.###}%",
                double.IsNaN(chg) ? "—" : $"{chg:+0.0;-0.0}%",
                double.IsNaN(chg) ? Palette.Muted : chg >= 0 ? Palette.Green : Palette.Red,
                Palette.Initials(name), Palette.Avatar(name), ticker, symbol));
        }
        return (rows, D(root, "total_holdings"), D(root, "total_value_usd"));
    }

    /// <summary>
    /// After the first completed call, the cached map is returned without any requests. Symbols
    /// match case-insensitively, and the first id seen for a symbol wins.
    /// </summary>
    private static async Task<Dictionary<string, string>> EntityIdsAsync(CancellationToken ct)
    {
        if (_entityIds != null) return _entityIds;
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var page = 1; page <= 10; page++)
        {
            using var doc = JsonDocument.Parse(await Http.GetStringAsync($"https://api.coingecko.com/api/v3/entities/list?per_page=250&page={page}", ct));
            var items = doc.RootElement.EnumerateArray().ToList();
            foreach (var item in items)
            {
                var symbol = Util.Str(item, new[] { "symbol" });
                if (!string.IsNullOrEmpty(symbol))
                    map.TryAdd(symbol, Util.Str(item, new[] { "id" }));
            }
            // A page with fewer than 250 items is taken as the last one, so at most 2,500 entities
            // are read.
            if (items.Count < 250) break;
        }
        return _entityIds = map;
    }

    public static async Task<List<FirmTrade>> GetTradesAsync(string company, string symbol, CancellationToken ct = default)
    {
        // An unknown symbol, or a response without a transactions array, yields an empty list
        // rather than an error.
        if (!(await EntityIdsAsync(ct)).TryGetValue(symbol, out var id))
            return new List<FirmTrade>();
        using var doc = JsonDocument.Parse(await Http.GetStringAsync("https://api.coingecko.com/api/v3/public_treasury/" + id + "/transaction_history", ct));
        if (!doc.RootElement.TryGetProperty("transactions", out var txs) || txs.ValueKind != JsonValueKind.Array)
            return new List<FirmTrade>();
        return txs.EnumerateArray().Select(t => new FirmTrade(
            company,
            DateTimeOffset.FromUnixTimeMilliseconds((long)D(t, "date")).UtcDateTime.Date,
            Util.Str(t, new[] { "coin_id" }),
            Util.Str(t, new[] { "type" }),
            D(t, "holding_net_change"),
            D(t, "transaction_value_usd"),
            D(t, "holding_balance"),
            Util.Str(t, new[] { "source_url" }))).ToList();
    }

    public static FirmTradeRow ToRow(FirmTrade t)
    {
        // A trade counts as a buy unless its type is "sell" in any case or its amount is negative.
        // The amount is shown without its sign.
        var buy = !t.Type.Equals("sell", StringComparison.OrdinalIgnoreCase) && t.Amount >= 0;
        var unit = t.Coin == "bitcoin" ? "BTC" : t.Coin == "ethereum" ? "ETH" : t.Coin.ToUpperInvariant();
        return new FirmTradeRow(
            t.Date.ToString("MMM d, yyyy"), t.Company,
            buy ? "BUY" : "SELL",
            buy ? Palette.Green : Palette.Red,
            buy ? Palette.GreenBg : Palette.RedBg,
            Math.Abs(t.Amount).ToString("N0", CultureInfo.InvariantCulture) + " " + unit,
            t.ValueUsd > 0 ? "$" + LineChart.CompactNumber(t.ValueUsd) : "—",
            t.BalanceAfter.ToString("N0", CultureInfo.InvariantCulture) + " " + unit + " after",
            t.SourceUrl);
    }

    /// <summary>
    /// This field is declared last, but static initializers run before any static method, so the
    /// client exists for every call.
    /// </summary>
    private static readonly HttpClient Http = Create();
}
