using System.Globalization;
using System.Net;
using System.Text.Json;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace TalnoVio.Desktop;

/// <summary>The Trending tab's feeds as rows: Reddit's JSON listings, Google Trends, Hacker News, CoinGecko's
/// trending coins and Imgflip's meme templates.</summary>
public static class TrendingData
{
    private static readonly HttpClient Http = Create();
    private static HttpClient Create()
    {
        var h = new HttpClient(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.All }) { Timeout = TimeSpan.FromSeconds(20) };
        h.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "TalnoVio/1.0 (desktop app)");
        return h;
    }
    private static IBrush B(string hex) => new ImmutableSolidColorBrush(Color.Parse(hex));
    private static readonly IBrush Green = B("#22C55E"), Red = B("#F85149"), Amber = B("#F5B83D"), Muted = B("#7D8590");

    private static string Ago(DateTime utc) => (DateTime.UtcNow - utc) switch
    {
        var d when d.TotalHours < 1 => $"{Math.Max(0, d.TotalMinutes):0}m ago",
        var d when d.TotalDays < 1 => $"{d.TotalHours:0}h ago",
        var d => $"{d.TotalDays:0}d ago",
    };
    private static double Num(JsonElement e, params string[] path) =>
        double.TryParse(Util.Str(e, path), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;

    /// <summary>Hot posts of one or more subreddits ("memes+dankmemes"), pinned posts left out, and NSFW ones when asked.</summary>
    public static async Task<List<ViralRow>> RedditAsync(string subs, int limit = 50, bool hideNsfw = true)
    {
        using var doc = JsonDocument.Parse(await Http.GetStringAsync($"https://www.reddit.com/r/{subs}/hot.json?limit={limit}&raw_json=1"));
        return doc.RootElement.GetProperty("data").GetProperty("children").EnumerateArray().Select(c => c.GetProperty("data"))
            .Where(d => Util.Str(d, "stickied") != "true" && !(hideNsfw && Util.Str(d, "over_18") == "true"))
            .Select(d =>
            {
                double score = Num(d, "score");
                var time = DateTimeOffset.FromUnixTimeSeconds((long)Num(d, "created_utc")).UtcDateTime;
                // The full-size preview when Reddit made one, else a direct image link, else the thumbnail.
                string url = Util.Str(d, "url"), thumb = Util.Str(d, "thumbnail");
                string preview = d.TryGetProperty("preview", out var p) && p.TryGetProperty("images", out var im) && im.GetArrayLength() > 0
                    ? Util.Str(im[0], "source", "url") : "";
                string image = preview.Length > 0 ? preview
                    : url.EndsWith(".jpg") || url.EndsWith(".jpeg") || url.EndsWith(".png") || url.EndsWith(".gif") ? url
                    : thumb.StartsWith("http") ? thumb : "";
                string title = Util.Str(d, "title");
                return new ViralRow
                {
                    Title = title, Source = Util.Str(d, "subreddit_name_prefixed"), Score = score, Time = time,
                    Detail = $"{Num(d, "num_comments"):N0} comments · {Ago(time)}",
                    Metric = "▲ " + LineChart.CompactNumber(score), MetricFg = score >= 10_000 ? Green : Amber,
                    Url = "https://www.reddit.com" + Util.Str(d, "permalink"), ImageUrl = image, Topic = title,
                };
            }).ToList();
    }

    /// <summary>The most upvoted posts across Reddit right now (r/popular).</summary>
    public static Task<List<ViralRow>> HotPostsAsync() => RedditAsync("popular", 50);
    public static Task<List<ViralRow>> WsbAsync() => RedditAsync("wallstreetbets+stocks+pennystocks", 40);
    public static Task<List<ViralRow>> CryptoPostsAsync() => RedditAsync("CryptoCurrency+CryptoMoonShots+SatoshiStreetBets", 40);

    /// <summary>CoinGecko's most-searched coins of the last 24 hours, with price and day change.</summary>
    public static async Task<List<ViralRow>> TrendingCoinsAsync()
    {
        using var doc = JsonDocument.Parse(await Http.GetStringAsync("https://api.coingecko.com/api/v3/search/trending"));
        return doc.RootElement.GetProperty("coins").EnumerateArray().Select(c => c.GetProperty("item")).Select((c, i) =>
        {
            string sym = Util.Str(c, "symbol").ToUpperInvariant(), rank = Util.Str(c, "market_cap_rank");
            double chg = Num(c, "data", "price_change_percentage_24h", "usd"), price = Num(c, "data", "price");
            return new ViralRow
            {
                Title = $"{Util.Str(c, "name")} ({sym})", Source = "CoinGecko trending #" + (i + 1),
                Detail = (rank.Length > 0 ? "market-cap rank " + rank : "unranked") + " · $" + (price >= 1 ? price.ToString("N2") : price.ToString("0.########")),
                Metric = $"{chg:+0.0;-0.0}% 24h", MetricFg = chg >= 0 ? Green : Red,
                Url = "https://www.coingecko.com/en/coins/" + Util.Str(c, "id"), ImageUrl = Util.Str(c, "large"), Topic = sym,
            };
        }).ToList();
    }

    /// <summary>Imgflip's most-captioned meme templates, in its own order.</summary>
    public static async Task<List<ViralRow>> MemeTemplatesAsync()
    {
        using var doc = JsonDocument.Parse(await Http.GetStringAsync("https://api.imgflip.com/get_memes"));
        return doc.RootElement.GetProperty("data").GetProperty("memes").EnumerateArray().Select((m, i) => new ViralRow
        {
            Title = Util.Str(m, "name"), Source = "Imgflip", Detail = $"{Util.Str(m, "box_count")} text boxes",
            Metric = Num(m, "captions") > 0 ? LineChart.CompactNumber(Num(m, "captions")) + " captions" : "#" + (i + 1), MetricFg = Amber,
            Score = Num(m, "captions"), Url = "https://imgflip.com/memegenerator/" + Util.Str(m, "id"), ImageUrl = Util.Str(m, "url"),
            Topic = Util.Str(m, "name") + " meme",
        }).ToList();
    }

    /// <summary>What America is searching: Google Trends' daily trending searches.</summary>
    public static async Task<List<ViralRow>> SearchesAsync() =>
        (await TrendsData.GoogleTrendsAsync()).Select(t => new ViralRow
        {
            Title = t.Title, Source = "Google Trends", Detail = t.Detail, Metric = t.Metric, MetricFg = Amber, Url = t.Url, Topic = t.Topic,
        }).ToList();

    /// <summary>Hacker News' top <paramref name="count"/> stories, in front-page order.</summary>
    public static async Task<List<ViralRow>> HackerNewsAsync(int count)
    {
        using var ids = JsonDocument.Parse(await Http.GetStringAsync("https://hacker-news.firebaseio.com/v0/topstories.json"));
        var items = await Task.WhenAll(ids.RootElement.EnumerateArray().Take(count).Select(async id =>
        {
            using var doc = JsonDocument.Parse(await Http.GetStringAsync($"https://hacker-news.firebaseio.com/v0/item/{id.GetRawText()}.json"));
            var s = doc.RootElement;
            var time = DateTimeOffset.FromUnixTimeSeconds((long)Num(s, "time")).UtcDateTime;
            string link = Util.Str(s, "url"), page = "https://news.ycombinator.com/item?id=" + Util.Str(s, "id");
            return new ViralRow
            {
                Title = Util.Str(s, "title"), Source = link.Length > 0 ? new Uri(link).Host.Replace("www.", "") : "news.ycombinator.com",
                Detail = $"{Num(s, "descendants"):N0} comments · by {Util.Str(s, "by")} · {Ago(time)}", Score = Num(s, "score"), Time = time,
                Metric = $"▲ {Num(s, "score"):0}", MetricFg = Num(s, "score") >= 300 ? Green : Muted,
                Url = link.Length > 0 ? link : page, Topic = Util.Str(s, "title"),
            };
        }));
        return items.ToList();
    }

    /// <summary>Downloads the rows' pictures (six at a time) and sets each on the UI thread as it lands; a failed one stays blank.</summary>
    public static async Task LoadImagesAsync(IEnumerable<ViralRow> rows)
    {
        using var gate = new SemaphoreSlim(6);
        await Task.WhenAll(rows.Where(r => r.HasImage && r.Image is null).ToList().Select(async r =>
        {
            await gate.WaitAsync();
            try
            {
                var bytes = await Http.GetByteArrayAsync(r.ImageUrl);
                Dispatcher.UIThread.Post(() =>
                {
                    try { r.Image = Bitmap.DecodeToWidth(new MemoryStream(bytes), 520); }
                    catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or NotSupportedException) { }
                });
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { }
            finally { gate.Release(); }
        }));
    }
}
