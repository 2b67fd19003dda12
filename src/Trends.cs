/*
 * Pulls trending items from public feeds (Google Trends RSS, ApeWisdom, StockTwits, the Wikimedia
 * featured feed) and Google News search results, and turns each item into a display row or a
 * headline tuple. All requests share one static HttpClient. Each fetch method downloads text,
 * parses it as XML or JSON, projects the items and returns a list. A non-success status or bad
 * markup surfaces to the caller as an exception. Tone gives a keyword score for a headline, and
 * Num reads counts that may arrive as JSON numbers or as strings.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Avalonia.Media;

namespace TalnoVio.Desktop;

/// <summary>
/// Topic holds the bare term or ticker apart from the decorated Title, and MetricFg is the brush
/// used for the Metric text.
/// </summary>
public sealed record TrendRow(string Title, string Detail, string Metric, string Url, string Topic, IBrush MetricFg);

public static class TrendsData
{
    private static readonly HttpClient Http = Create();
    private static HttpClient Create()
    {
        // Decompression is set for every supported encoding. A request running past 20 seconds is
        // cancelled and throws.
        var h = new HttpClient(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.All }) { Timeout = TimeSpan.FromSeconds(20) };
        h.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "TalnoVio/1.0 (desktop app)");
        return h;
    }
    /// <summary>
    /// The brushes below are parsed once, when the type is initialized.
    /// </summary>
    private static IBrush B(string hex) => new SolidColorBrush(Color.Parse(hex));
    private static readonly IBrush Green = B("#22C55E"), Red = B("#F85149"), Amber = B("#F5B83D"), Muted = B("#7D8590");
    // 1) Google Trends daily search trends (RSS, US)
    public static async Task<List<TrendRow>> GoogleTrendsAsync()
    {
        var xml = await Http.GetStringAsync("https://trends.google.com/trending/rss?geo=US");
        var doc = XDocument.Parse(xml);
        // The traffic and news elements are in this feed namespace, while title and item are read
        // without a namespace.
        XNamespace ht = "https://trends.google.com/trending/rss";
        return doc.Descendants("item").Select(i =>
        {
            var title = (string?)i.Element("title") ?? "";
            var traffic = (string?)i.Element(ht + "approx_traffic") ?? "";
            // Only the first news item per trend is used for the detail text and the link.
            var news = i.Elements(ht + "news_item").FirstOrDefault();
            var headline = WebUtility.HtmlDecode((string?)news?.Element(ht + "news_item_title") ?? "");
            // With no news link, the row points to a Google search for the trend title.
            var url = (string?)news?.Element(ht + "news_item_url") ?? ("https://www.google.com/search?q=" + Uri.EscapeDataString(title));
            return new TrendRow(title, headline, traffic.Length > 0 ? traffic + " searches" : "", url, title, Amber);
        }).Where(r => r.Title.Length > 0).ToList();
    }

    // 2/3) Trending tickers on Reddit (investor/dd communities) and StockTwits
    public static async Task<List<TrendRow>> RedditTickersAsync(bool crypto)
    {
        var json = await Http.GetStringAsync("https://apewisdom.io/api/v1.0/filter/" + (crypto ? "all-crypto" : "all-stocks") + "/page/1");
        using var doc = JsonDocument.Parse(json);
        var list = new List<TrendRow>();
        foreach (var r in doc.RootElement.GetProperty("results").EnumerateArray().Take(30))
        {
            // Every ".X" in the ticker is removed, so crypto symbols match the page URL built
            // below.
            var t   = Util.Str(r, "ticker").Replace(".X", "");
            var mentions = Num("mentions", r);
            var mentionsDayAgo = Num("mentions_24h_ago", r);
            var rank = Num("rank", r);
            var rankDayAgo = Num("rank_24h_ago", r);
            // Percentage change in mentions, e.g. 150 now against 100 a day ago gives +50. A zero
            // day-ago count yields 0 instead of dividing by zero. The "+0;-0" format rounds to
            // whole numbers and shows zero as "+0".
            var pct = mentionsDayAgo > 0 ? (mentions - mentionsDayAgo) * 100.0 / mentionsDayAgo : 0;
            // Rank 3 now against rank 10 yesterday gives a climb of 7.
            var climb = rankDayAgo > 0 ? rankDayAgo - rank : 0; // positive = climbed
            // A row is colored Green when mentions rose over 25% or it climbed at least 5 places,
            // Red when mentions fell over 25%, and Muted otherwise.
            list.Add(new TrendRow($"#{rank} {t}", WebUtility.HtmlDecode(Util.Str(r, "name")),
                $"{mentions} mentions ({pct:+0;-0}%)" + (climb > 0 ? $" ▲{climb}" : ""),
                "https://apewisdom.io/stocks/" + t + "/", t,
                pct > 25 || climb >= 5 ? Green : pct < -25 ? Red : Muted));
        }
        return list;
    }
    public static async Task<List<TrendRow>> StockTwitsAsync()
    {
        var json = await Http.GetStringAsync("https://api.stocktwits.com/api/2/trending/symbols.json");
        using var doc = JsonDocument.Parse(json);
        return doc.RootElement.GetProperty("symbols").EnumerateArray().Take(30).Select(s =>
        {
            var sym = Util.Str(s, "symbol");
            // The trend summary is used only when "trends" is an object. Otherwise the symbol's
            // title is used as the detail.
            var trend = s.TryGetProperty("trends", out var tr) && tr.ValueKind == JsonValueKind.Object ? Util.Str(tr, "summary") : "";
            return new TrendRow(sym, trend.Length > 0 ? trend : Util.Str(s, "title"), "trending",
                "https://stocktwits.com/symbol/" + sym, sym, Amber);
        }).ToList();
    }

    // 4) Wikipedia Most-Read (yesterday) — what the world is reading about
    public static async Task<List<TrendRow>> WikipediaAsync()
    {
        var day = DateTime.UtcNow.AddDays(-1);
        // Invariant culture keeps "/" as the path separator, because in a custom date format "/"
        // is otherwise replaced by the culture's date separator.
        var json = await Http.GetStringAsync("https://api.wikimedia.org/feed/v1/wikipedia/en/featured/" + day.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture));
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("mostread", out var mr)) return new();
        // Filtering runs before Take, so up to 30 real articles remain after the main page and
        // special pages are dropped.
        return mr.GetProperty("articles").EnumerateArray()
            .Where(a => { var t = Util.Str(a.GetProperty("titles"), "normalized"); return t != "Main Page" && !t.StartsWith("Special:"); })
            .Take(30).Select(a =>
            {
                var title = Util.Str(a.GetProperty("titles"), "normalized");
                // A missing or non-numeric view count shows as 0 views.
                var views = a.TryGetProperty("views", out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : 0;
                return new TrendRow(title, Util.Str(a, "description"), $"{views:N0} views",
                    "https://en.wikipedia.org/wiki/" + Uri.EscapeDataString(title.Replace(' ', '_')), title, Muted);
            }).ToList();
    }

    // 5) Google News headlines for the selected asset
    public static async Task<List<(DateTime t, string headline, string source, string url)>> NewsAsync(string query)
    {
        var xml = await Http.GetStringAsync("https://news.google.com/rss/search?q=" + Uri.EscapeDataString(query) + "&hl=en-US&gl=US&ceid=US:en");
        var doc = XDocument.Parse(xml);
        return doc.Descendants("item").Select(i =>
        {
            // A pubDate that cannot be parsed becomes DateTime.MinValue, which sorts such items
            // last.
            var t = DateTime.TryParse((string?)i.Element("pubDate") ?? "", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var d) ? d.ToLocalTime() : DateTime.MinValue;
            var title = WebUtility.HtmlDecode((string?)i.Element("title") ?? "");
            var src = (string?)i.Element("source") ?? "";
            // Removes a trailing " - Source" suffix: with source "Src", "Stocks rise - Src" loses
            // 6 characters and becomes "Stocks rise".
            if (src.Length > 0 && title.EndsWith(" - " + src)) title = title[..^(src.Length + 3)];
            return (t, title, src, (string?)i.Element("link") ?? "");
        }).Where(x => x.Item2.Length > 0).OrderByDescending(x => x.Item1).ToList();
    }

    // simple lexicon sentiment (positive − negative)
    private static readonly string[] Pos = ["surge","soar","record","boom","growth","grows","jump","rally","beat","rise","rises","gain","profit","expand","wins","approval","legaliz","billion","hot","popular","booming","strong","upgrade","raises","investment","deal"];
    private static readonly string[] Neg = ["plunge","slump","ban","bans","crackdown","lawsuit","sued","fine","probe","decline","falls","drop","loss","layoff","cuts","bankrupt","fraud","struggle","warning","downgrade","collapse","restrict","outage","scandal","investigation","tax"];
    /// <summary>
    /// Each lexicon word counts at most once per headline, and the pattern anchors only its start,
    /// so words act as prefixes. "Stock rises" scores +2 because both "rise" and "rises" match.
    /// </summary>
    public static int Tone(string headline)
    {
        var h = headline.ToLowerInvariant();
        return Pos.Count(w => Regex.IsMatch(h, @"\b" + w)) - Neg.Count(w => Regex.IsMatch(h, @"\b" + w));
    }
    /// <summary>
    /// Takes a JSON number directly. Otherwise it tries to parse the string form, and falls back to
    /// 0.
    /// </summary>
    private static int Num(string k, JsonElement e)
        => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32()
           : (int.TryParse(Util.Str(e, k), out var n) ? n : 0);
}
