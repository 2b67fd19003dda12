using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Xml.Linq;

namespace TalnoVio.Desktop;

/// <summary>
/// What the watchdog screens (Dirty money, Hacks, Pharma, BTC) share: one HTTP client, RSS/Atom
/// feed reading, the remembered "already seen" ids, and money and age formatting.
/// </summary>
public static class Watchdog
{
    /// <summary>One client for the public sources; SEC, OFAC and the Senate LDA want a named User-Agent.</summary>
    public static readonly HttpClient Http = Create();

    static HttpClient Create()
    {
        var h = new HttpClient(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.All }) { Timeout = TimeSpan.FromSeconds(30) };
        h.DefaultRequestHeaders.UserAgent.ParseAdd("THRONE/1.0 (desktop app; contact@throne.app)");
        return h;
    }

    /// <summary>
    /// The items of one RSS or Atom feed, tagged. A feed that fails (network, bad XML) gives an empty
    /// list, so one broken feed never sinks the others read beside it.
    /// </summary>
    public static async Task<List<FeedItem>> RssAsync(string source, string url, Func<string, bool>? filter, string tag)
    {
        try
        {
            var doc = XDocument.Parse(await Http.GetStringAsync(url));
            XNamespace atom = "http://www.w3.org/2005/Atom";
            var items = doc.Descendants("item").Select(i => (
                    Title: (string?)i.Element("title") ?? "",
                    Url: (string?)i.Element("link") ?? "",
                    When: (string?)i.Element("pubDate") ?? ""))
                .Concat(doc.Descendants(atom + "entry").Select(e => (
                    Title: (string?)e.Element(atom + "title") ?? "",
                    Url: (string?)e.Element(atom + "link")?.Attribute("href") ?? "",
                    When: (string?)e.Element(atom + "updated") ?? (string?)e.Element(atom + "published") ?? "")));
            return items
                .Select(x => (x.Title, x.Url, Time: ParseDate(x.When), Text: WebUtility.HtmlDecode(x.Title).Trim()))
                .Where(x => x.Text.Length > 0 && (filter == null || filter(x.Text)))
                .Select(x => new FeedItem(source, x.Text, x.Url.Trim(), x.Time, tag))
                .ToList();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Xml.XmlException)
        {
            Log.Note(ex);
            return [];
        }
    }

    /// <summary>RFC 822 (RSS) or ISO 8601 (Atom) dates, as local time; DateTime.MinValue when unreadable.</summary>
    static DateTime ParseDate(string s)
    {
        s = s.Trim();
        // RFC 822 zone names such as "GMT" or "EST" are not understood by DateTimeOffset; numeric offsets are.
        foreach (var (name, offset) in new[] { ("GMT", "+0000"), ("UTC", "+0000"), ("EST", "-0500"), ("EDT", "-0400"), ("PST", "-0800"), ("PDT", "-0700") })
            if (s.EndsWith(" " + name)) s = s[..^name.Length] + offset;
        return DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var d)
            ? d.LocalDateTime : DateTime.MinValue;
    }

    static string SeenPath(string file) => Path.Combine(BotHost.UserDataDir, file);

    /// <summary>The ids remembered in <paramref name="file"/> (in the user data folder); empty when there is none yet.</summary>
    public static HashSet<string> LoadSeen(string file)
    {
        try
        {
            return File.Exists(SeenPath(file))
                ? JsonSerializer.Deserialize<HashSet<string>>(File.ReadAllText(SeenPath(file))) ?? []
                : [];
        }
        catch (Exception e) when (e is IOException or JsonException) { return []; }
    }

    public static void SaveSeen(string file, HashSet<string> seen)
    {
        try
        {
            Directory.CreateDirectory(BotHost.UserDataDir);
            File.WriteAllText(SeenPath(file), JsonSerializer.Serialize(seen));
        }
        catch (IOException e) { Log.Note(e); }
    }

    /// <summary>Short dollars: "$850", "$12K", "$3.4M", "$1.25B".</summary>
    public static string Money(double v)
    {
        string sign = v < 0 ? "-" : "";
        v = Math.Abs(v);
        return sign + (v >= 1e9 ? $"${v / 1e9:0.##}B"
            : v >= 1e6 ? $"${v / 1e6:0.#}M"
            : v >= 1e3 ? $"${v / 1e3:0}K"
            : $"${v:0}");
    }

    /// <summary>How long ago: "just now", "12m ago", "5h ago", "3d ago", then the date.</summary>
    public static string Ago(DateTime t)
    {
        var d = DateTime.Now - t;
        return d.TotalMinutes < 1 ? "just now"
             : d.TotalHours < 1 ? $"{d.TotalMinutes:0}m ago"
             : d.TotalDays < 1 ? $"{d.TotalHours:0}h ago"
             : d.TotalDays < 30 ? $"{d.TotalDays:0}d ago"
             : t.ToString("MMM d, yyyy", CultureInfo.InvariantCulture);
    }
}
