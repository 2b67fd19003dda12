/*
 * Pulls open events from two prediction-market APIs and turns each into a PredictionEvent whose
 * outcomes are sorted by probability, with the source's own category text mapped onto Categories
 * by Normalize. GetKalshiAsync follows a page cursor and reads prices as dollars per yes contract.
 * GetPolymarketAsync reads one page and handles both single-market and grouped events. Both share
 * one HttpClient, and D, Date and ParseArray turn missing or malformed fields into 0, null or an
 * empty list rather than throwing.
 */
using System.Globalization;
using System.Text.Json;

namespace TalnoVio.Desktop;

/// <summary>Fetches and normalizes open prediction-market events from Kalshi
/// and Polymarket. Both are unauthenticated read endpoints. Categories are
/// mapped to one shared list so the two are comparable side by side.</summary>
public static class PredictionData
{
    /// <summary>
    /// GetKalshiAsync compares baseUrl with KalshiProd: any other base keeps events with no 24h
    /// volume and links them to the demo site.
    /// </summary>
    public const string KalshiProd = "https://api.elections.kalshi.com/trade-api/v2";
    public const string KalshiDemo = "https://external-api.demo.kalshi.co/trade-api/v2";

    /// <summary>
    /// One client for every request of both sources, so connections are reused; each call gives up
    /// after 30 seconds.
    /// </summary>
    private static readonly HttpClient Http = Create();

    public static readonly string[] Categories =
        { "Politics", "Economics", "Sports", "Crypto", "Tech", "Culture", "World", "Weather", "Other" };

    private static HttpClient Create()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "Mozilla/5.0 (compatible; TalnoVio)");
        return http;
    }

    /// <summary>
    /// The rules run in order and the first match wins, so "election sports betting" is Politics.
    /// Matching is by substring: "NBA Finals" lowercases to "nba finals" and lands in Sports. Text
    /// matching none of them falls to Other.
    /// </summary>
    private static string Normalize(string raw)
    {
        var s = raw.ToLowerInvariant();
        if (s.Contains("elect") || s.Contains("politic") || s.Contains("trump") || s.Contains("congress"))
            return "Politics";
        if (s.Contains("sport") || s.Contains("nfl") || s.Contains("nba") || s.Contains("soccer") || s.Contains("mlb")
            || s.Contains("nhl") || s.Contains("tennis") || s.Contains("ufc") || s.Contains("golf") || s.Contains("f1")
            || s.Contains("champions"))
            return "Sports";
        if (s.Contains("crypto") || s.Contains("bitcoin") || s.Contains("ethereum"))
            return "Crypto";
        if (s.Contains("econ") || s.Contains("financ") || s.Contains("compan") || s.Contains("fed")
            || s.Contains("business") || s.Contains("stock"))
            return "Economics";
        // Needing a space before "ai", or the whole text being "ai", keeps words such as "rain"
        // out of Tech.
        if (s.Contains("tech") || s.Contains("science") || s.Contains(" ai") || s == "ai")
            return "Tech";
        if (s.Contains("entertain") || s.Contains("culture") || s.Contains("music") || s.Contains("movie") || s.Contains("award"))
            return "Culture";
        if (s.Contains("weather") || s.Contains("climate"))
            return "Weather";
        if (s.Contains("world") || s.Contains("geopolit") || s.Contains("global"))
            return "World";
        return "Other";
    }

    /// <summary>
    /// A number is read as is and a string is parsed with the invariant culture; a missing field,
    /// an unparsable string or any other JSON kind gives 0, so callers read 0 as "no value".
    /// </summary>
    private static double D(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var value)) return 0;
        return value.ValueKind switch
        {
            JsonValueKind.Number => value.GetDouble(),
            JsonValueKind.String => double.TryParse(value.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0,
            _ => 0
        };
    }

    /// <summary>
    /// AdjustToUniversal converts a timestamp with an offset to UTC; text that doesn't parse gives
    /// null, not an exception.
    /// </summary>
    private static DateTime? Date(JsonElement e, string name) =>
        DateTime.TryParse(Util.Str(e, name), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var d)
            ? d
            : null;

    /// <summary>Live pull of currently open Kalshi events with their nested markets.
    /// A market's probability is its last_price_dollars, or the yes bid/ask midpoint
    /// when there is no last trade. On production, events with no 24h volume are
    /// dropped. Reads at most five pages.</summary>
    public static async Task<List<PredictionEvent>> GetKalshiAsync(string baseUrl = KalshiProd, CancellationToken ct = default)
    {
        var events = new List<PredictionEvent>();
        string? cursor = null;
        // At most five pages of up to 200 events, so one call reads no more than 1000 events.
        for (int page = 0; page < 5; page++)
        {
            var url = baseUrl + "/events?status=open&with_nested_markets=true&limit=200"
                + (!string.IsNullOrEmpty(cursor) ? "&cursor=" + Uri.EscapeDataString(cursor) : "");
            // The document is disposed at the end of each page, so every value is copied out as a
            // string or number before then.
            using var doc = JsonDocument.Parse(await Http.GetStringAsync(url, ct));

            foreach (var ev in doc.RootElement.GetProperty("events").EnumerateArray())
            {
                if (!ev.TryGetProperty("markets", out var markets) || markets.ValueKind != JsonValueKind.Array)
                    continue;

                var outcomes = new List<Outcome>();
                double volume = 0;
                DateTime? closes = null;
                foreach (var market in markets.EnumerateArray())
                {
                    var status = Util.Str(market, "status");
                    // A market with no status is kept; any status other than "active" is skipped,
                    // taking no part in volume or close time.
                    if (!string.IsNullOrEmpty(status) && status != "active")
                        continue;

                    volume += D(market, "volume_24h_fp");
                    double last = D(market, "last_price_dollars");
                    double bid = D(market, "yes_bid_dollars");
                    double ask = D(market, "yes_ask_dollars");
                    // With no last trade, bid 0.40 and ask 0.46 give 0.43; if either side is 0 as
                    // well, prob stays 0 and the market is left out of the outcomes, though its
                    // volume and close time still count.
                    double prob = last > 0 ? last : bid > 0 && ask > 0 ? (bid + ask) / 2 : 0;

                    var subTitle = Util.Str(market, "yes_sub_title");
                    var name = !string.IsNullOrEmpty(subTitle) ? subTitle : Util.Str(market, "title");
                    if (prob > 0)
                        outcomes.Add(new Outcome(name, prob, Util.Str(market, "ticker")));

                    var close = Date(market, "close_time");
                    // Closes ends as the earliest close time among the event's active markets.
                    if (close.HasValue && (!closes.HasValue || close < closes))
                        closes = close;
                }

                // An event needs at least one priced outcome; one whose markets all lack a price
                // is dropped.
                if (outcomes.Count == 0) continue;
                if (volume <= 0 && baseUrl == KalshiProd) continue;

                events.Add(new PredictionEvent
                {
                    Source = "Kalshi",
                    Title = Util.Str(ev, "title"),
                    Category = Normalize(Util.Str(ev, "category")),
                    Volume24 = volume,
                    VolumeLabel = LineChart.CompactNumber(volume) + " contracts 24h",
                    Closes = closes,
                    Url = (baseUrl == KalshiProd ? "https://kalshi.com" : "https://demo.kalshi.co")
                        + "/markets/" + Util.Str(ev, "series_ticker").ToLowerInvariant(),
                    Outcomes = outcomes.OrderByDescending(o => o.Prob).ToList()
                });
            }

            cursor = Util.Str(doc.RootElement, "cursor");
            // An empty cursor means there is no further page.
            if (cursor.Length == 0) break;
        }
        return events;
    }

    public static async Task<List<PredictionEvent>> GetPolymarketAsync(CancellationToken ct = default)
    {
        // One request of up to 200 events, asked for in order of 24h volume, largest first; there
        // is no paging here.
        using var doc = JsonDocument.Parse(await Http.GetStringAsync(
            "https://gamma-api.polymarket.com/events?active=true&closed=false&order=volume24hr&ascending=false&limit=200", ct));

        var events = new List<PredictionEvent>();
        foreach (var ev in doc.RootElement.EnumerateArray())
        {
            if (!ev.TryGetProperty("markets", out var marketsElement) || marketsElement.ValueKind != JsonValueKind.Array)
                continue;

            // A market is dropped only when "closed" is JSON true; a missing field keeps it.
            var markets = marketsElement.EnumerateArray()
                .Where(m => !m.TryGetProperty("closed", out var closed) || closed.ValueKind != JsonValueKind.True)
                .ToList();

            var outcomes = new List<Outcome>();
            // A lone market lists its outcomes and their prices as JSON-encoded strings paired by
            // index: ["Yes","No"] with ["0.62","0.38"] gives Yes 0.62 and No 0.38. Entries past
            // the shorter list are ignored.
            if (markets.Count == 1)
            {
                var names = ParseArray(Util.Str(markets[0], "outcomes"));
                var prices = ParseArray(Util.Str(markets[0], "outcomePrices"));
                for (int i = 0; i < Math.Min(names.Count, prices.Count); i++)
                {
                    if (double.TryParse(prices[i], NumberStyles.Any, CultureInfo.InvariantCulture, out var price))
                        outcomes.Add(new Outcome(names[i], price));
                }
            }
            else
            {
                // In a grouped event each market stands for one outcome, priced by its first entry
                // in outcomePrices and named by groupItemTitle, or by its question when that is
                // empty.
                foreach (var market in markets)
                {
                    var prices = ParseArray(Util.Str(market, "outcomePrices"));
                    if (prices.Count == 0 || !double.TryParse(prices[0], NumberStyles.Any, CultureInfo.InvariantCulture, out var yes))
                        continue;
                    var label = Util.Str(market, "groupItemTitle");
                    outcomes.Add(new Outcome(!string.IsNullOrEmpty(label) ? label : Util.Str(market, "question"), yes));
                }
            }

            if (outcomes.Count == 0) continue;

            // The tag labels are joined, then the title is appended before Normalize, so a title
            // word can still pick the category when no tag matches.
            var tags = ev.TryGetProperty("tags", out var tagsElement) && tagsElement.ValueKind == JsonValueKind.Array
                ? string.Join(" ", tagsElement.EnumerateArray().Select(t => Util.Str(t, "label")))
                : "";
            double volume = D(ev, "volume24hr");

            events.Add(new PredictionEvent
            {
                Source = "Polymarket",
                Title = Util.Str(ev, "title"),
                Category = Normalize(tags + " " + Util.Str(ev, "title")),
                Volume24 = volume,
                VolumeLabel = "$" + LineChart.CompactNumber(volume) + " traded 24h",
                Closes = Date(ev, "endDate"),
                Url = "https://polymarket.com/event/" + Util.Str(ev, "slug"),
                Outcomes = outcomes.OrderByDescending(o => o.Prob).ToList()
            });
        }
        return events;
    }

    /// <summary>
    /// Null, blank or invalid JSON gives an empty list, which leaves the market without outcomes.
    /// </summary>
    private static List<string> ParseArray(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new List<string>();
        try
        {
            return JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>();
        }
        catch (JsonException)
        {
            return new List<string>();
        }
    }
}
