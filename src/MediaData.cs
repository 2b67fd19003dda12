using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Avalonia.Media.Imaging;

namespace TalnoVio.Desktop;

/// <summary>The Terminal's Watch &amp; listen tab: free official live streams (is each on air now?) and the
/// latest episodes of money podcasts from their RSS feeds, kept in the cache for when a feed can't be reached.</summary>
public static class MediaData
{
    static readonly (string Name, string Blurb, string Url)[] Channels =
    [
        ("Bloomberg Television", "Global business and markets news", "https://www.youtube.com/@markets/live"),
        ("Yahoo Finance", "Market coverage through the US session", "https://www.youtube.com/@YahooFinance/live"),
        ("CNBC Television", "US business news", "https://www.youtube.com/@CNBCtelevision/live"),
        ("Sky News", "UK and world news, around the clock", "https://www.youtube.com/@SkyNews/live"),
        ("NPR News", "US public radio news stream", "https://npr-ice.streamguys1.com/live.mp3"),
    ];

    static readonly (string Name, string Blurb, string Feed)[] Podcasts =
    [
        ("Planet Money", "NPR · the economy, explained", "https://feeds.npr.org/510289/podcast.xml"),
        ("The Indicator", "NPR · one number, ten minutes", "https://feeds.npr.org/510325/podcast.xml"),
        ("Marketplace", "APM · the day in business", "https://www.marketplace.org/feed/podcast/marketplace/"),
    ];

    /// <summary>Each channel and whether it is on air: a YouTube live page says so in its player data; a radio
    /// stream is on air when it answers.</summary>
    public static async Task<List<LiveChannel>> LiveTvAsync() => (await Task.WhenAll(Channels.Select(async c =>
    {
        try
        {
            using var res = await Watchdog.Http.GetAsync(c.Url, HttpCompletionOption.ResponseHeadersRead);
            if (!c.Url.Contains("youtube.com")) return new LiveChannel(c.Name, c.Blurb, c.Url, res.IsSuccessStatusCode, res.IsSuccessStatusCode ? "Streaming now" : "Stream unavailable");
            var page = res.IsSuccessStatusCode ? await res.Content.ReadAsStringAsync() : "";
            bool live = page.Contains("\"isLiveNow\":true");
            var title = Regex.Match(page, "<meta name=\"title\" content=\"([^\"]*)\"");
            return new LiveChannel(c.Name, c.Blurb, c.Url, live, live && title.Success ? WebUtility.HtmlDecode(title.Groups[1].Value) : "Not live right now · opens the channel");
        }
        catch (Exception ex) when (HttpGuard.Recoverable(ex)) { return new LiveChannel(c.Name, c.Blurb, c.Url, false, "Couldn't check"); }
    }))).ToList();

    /// <summary>The podcasts with their five latest episodes (newest first). Feeds and artwork are saved under
    /// <paramref name="dir"/>/podcasts; a feed that can't be fetched is read from there.</summary>
    public static async Task<List<PodcastShow>> PodcastsAsync(string dir)
    {
        dir = Path.Combine(dir, "podcasts");
        Directory.CreateDirectory(dir);
        var shows = await Task.WhenAll(Podcasts.Select(async p =>
        {
            string key = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(p.Feed)))[..12], feedFile = Path.Combine(dir, key + ".xml");
            string xml;
            try { xml = await Watchdog.Http.GetStringAsync(p.Feed); await File.WriteAllTextAsync(feedFile, xml); }
            catch (Exception ex) when (HttpGuard.Recoverable(ex)) { if (!File.Exists(feedFile)) return null; xml = await File.ReadAllTextAsync(feedFile); }
            try
            {
                var channel = XDocument.Parse(xml).Root?.Element("channel");
                if (channel == null) return null;
                XNamespace itunes = "http://www.itunes.com/dtds/podcast-1.0.dtd";
                var episodes = channel.Elements("item").Select(i => (Item: i, Time: DateTimeOffset.TryParse((string?)i.Element("pubDate"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) ? t.LocalDateTime : DateTime.MinValue))
                    .Where(x => x.Item.Element("enclosure")?.Attribute("url") != null).OrderByDescending(x => x.Time).Take(5)
                    .Select(x => new PodcastEpisode
                    {
                        Title = ((string?)x.Item.Element("title") ?? "").Trim(),
                        When = x.Time.ToString("MMM d", CultureInfo.InvariantCulture) + (Duration((string?)x.Item.Element(itunes + "duration")) is { Length: > 0 } d ? " · " + d : ""),
                        Url = (string)x.Item.Element("enclosure")!.Attribute("url")!,
                    }).ToList();
                string? art = (string?)channel.Element(itunes + "image")?.Attribute("href") ?? (string?)channel.Element("image")?.Element("url");
                return new PodcastShow { Name = p.Name, Blurb = p.Blurb, Art = art == null ? null : await ArtAsync(art, Path.Combine(dir, key + ".img")), Episodes = episodes };
            }
            catch (System.Xml.XmlException) { return null; }
        }));
        return shows.OfType<PodcastShow>().ToList();
    }

    /// <summary>"42:10" or "1:02:05" from seconds ("2530") or a clock ("00:42:10").</summary>
    static string Duration(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        var t = int.TryParse(s, out var sec) ? TimeSpan.FromSeconds(sec)
            : TimeSpan.TryParse(s.Count(c => c == ':') == 1 ? "00:" + s : s, CultureInfo.InvariantCulture, out var ts) ? ts : TimeSpan.Zero;
        return t == TimeSpan.Zero ? "" : t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"m\:ss");
    }

    /// <summary>The show's artwork, downloaded once into the cache; null when it can't be had or read.</summary>
    static async Task<Bitmap?> ArtAsync(string url, string file)
    {
        try
        {
            if (!File.Exists(file)) await File.WriteAllBytesAsync(file, await Watchdog.Http.GetByteArrayAsync(url));
            return new Bitmap(file);
        }
        catch (Exception ex) when (HttpGuard.Recoverable(ex) || ex is ArgumentException or InvalidOperationException or NotSupportedException) { return null; }
    }
}
