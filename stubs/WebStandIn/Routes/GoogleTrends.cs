// Stands in for Google Trends' trending-searches RSS, https://trends.google.com/trending/rss?geo=US: twenty of the
// searches in stubs/data/trends/searches.txt, picked and sized (ht:approx_traffic) by the country and the day, each
// with news items (ht:news_item) made like the Google News stand-in's headlines.
using System.Globalization;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace WebStandIn.Routes;

public static class GoogleTrends
{
    static readonly string[] Traffic = ["2M+", "1M+", "500K+", "200K+", "100K+", "50K+", "20K+", "10K+"];

    public static void Register(Router r) => r.Add("trends.google.com", "GET", "/trending/rss", (q, _) =>
    {
        string geo = q.Q("geo", "US").ToUpperInvariant(), day = DateTime.UtcNow.ToString("yyyyMMdd");
        var picks = Data.Text("trends", "searches.txt").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(t => (t, u: Prices.U(geo + "|" + day + "|" + t))).OrderBy(x => x.u).Take(20).ToList();
        var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?><rss xmlns:atom=\"http://www.w3.org/2005/Atom\" xmlns:ht=\"https://trends.google.com/trending/rss\" version=\"2.0\"><channel><title>Daily Search Trends</title><link>https://trends.google.com/trending/rss?geo=")
            .Append(geo).Append("</link>");
        for (int i = 0; i < picks.Count; i++)
        {
            var (topic, u) = picks[i];
            // Each item carries only a title, approx_traffic, link, pubDate and news items,
            // whereas Google's feed also gives pictures (ht:picture, ht:picture_source) and news
            // item pictures.
            sb.Append("<item><title>").Append(SecurityElement.Escape(topic)).Append("</title><ht:approx_traffic>")
              .Append(Traffic[Math.Min(Traffic.Length - 1, i / 3)]).Append("</ht:approx_traffic><link>https://trends.google.com/trending/rss?geo=").Append(geo)
              .Append("</link><pubDate>").Append(DateTime.UtcNow.AddMinutes(-u * 600).ToString("ddd, d MMM yyyy HH:mm:ss 'GMT'", CultureInfo.InvariantCulture)).Append("</pubDate>");
            foreach (var (title, source, _, _) in GoogleNews.Items([topic], geo + day + topic, 2, 1))
            {
                string site = Regex.Replace(source.ToLowerInvariant(), "[^a-z]", ""), slug = Regex.Replace(title.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
                sb.Append("<ht:news_item><ht:news_item_title>").Append(SecurityElement.Escape(title)).Append("</ht:news_item_title><ht:news_item_url>https://www.")
                  .Append(site).Append(".com/").Append(slug).Append("</ht:news_item_url><ht:news_item_source>").Append(SecurityElement.Escape(source)).Append("</ht:news_item_source></ht:news_item>");
            }
            sb.Append("</item>");
        }
        return Response.Text(sb.Append("</channel></rss>").ToString(), "application/rss+xml; charset=utf-8");
    });
}
