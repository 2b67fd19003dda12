// Stands in for the news sites' RSS feeds that the watchdog screens read (justice.gov press releases,
// OFAC recent actions, BleepingComputer, The Record, Krebs on Security, DataBreaches.net,
// SecurityWeek, The Hacker News on FeedBurner, rekt.news) and the Terminal's news desks (Bloomberg,
// CNBC, MarketWatch, Yahoo Finance, BBC, CoinDesk, the Federal Reserve, SEC press releases) and the
// Collectibles screen's sneaker news (Sneaker News, Hypebeast, Nice Kicks, Highsnobiety): one feed
// per host, from stubs/data/feeds/{host}.json ("path" it answers on; "items" as [hours ago, title,
// link, type]; a "type" query, or a (?<type>...) group of the path, keeps that type, so one host can
// serve several feeds, titled by "titles"[type]; "zone" is how its dates are written). A host whose
// json names a "raw" file is served that stored body as it is, with {ago:N} made the date N days ago
// (OFAC's, in its own layout).
using System.Globalization;
using System.Security;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace WebStandIn.Routes;

public static class Feeds
{
    public static void Register(Router r)
    {
        foreach (var file in Data.Files("feeds").Where(f => f.EndsWith(".json")))
        {
            string host = Path.GetFileNameWithoutExtension(file);
            r.Add(host, "GET", (string)Data.Json("feeds", host + ".json")["path"]!, (q, m) => Feed(host, q, m));
        }
    }

    static string Date(DateTime utc, string zone)
    {
        var off = zone is "GMT" or "UTC" ? TimeSpan.Zero : TimeSpan.ParseExact(zone.TrimStart('+', '-'), "hhmm", null) * (zone[0] == '-' ? -1 : 1);
        return utc.Add(off).ToString("ddd, dd MMM yyyy HH:mm:ss ", CultureInfo.InvariantCulture) + zone;
    }

    static Response Feed(string host, Request q, Match m)
    {
        var d = Data.Json("feeds", host + ".json");
        if ((string?)d["raw"] is { } raw)
            return Response.Xml(Regex.Replace(Data.Text("feeds", raw), @"\{ago:(\d+)\}", x => Date(DateTime.UtcNow.AddDays(-int.Parse(x.Groups[1].Value)), "+0000")));
        string zone = (string?)d["zone"] ?? "+0000", type = m.Groups["type"].Success ? m.Groups["type"].Value : q.Q("type");
        var sb = new StringBuilder($"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<rss version=\"2.0\">\n<channel>\n<title>{SecurityElement.Escape((string?)d["titles"]?[type] ?? (string?)d["title"])}</title>\n<link>https://{host}/</link>\n");
        foreach (var it in d["items"]!.AsArray().Select(i => i!.AsArray()).Where(i => type.Length == 0 || i.Count < 4 || (string?)i[3] == type).OrderBy(i => (double)i[0]!))
        {
            string link = (string)it[2]!, url = link.StartsWith("http") ? link : "https://" + host + link;
            sb.Append($"<item>\n<title>{SecurityElement.Escape((string?)it[1])}</title>\n<link>{url}</link>\n<guid>{url}</guid>\n")
              .Append($"<pubDate>{Date(DateTime.UtcNow.AddHours(-(double)it[0]!), zone)}</pubDate>\n</item>\n");
        }
        return Response.Xml(sb.Append("</channel>\n</rss>\n").ToString());
    }
}
