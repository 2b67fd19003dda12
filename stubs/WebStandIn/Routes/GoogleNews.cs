// Stands in for Google News search RSS, https://news.google.com/rss/search?q=...: headlines about the
// query's topics (each OR alternative, quotes and operators stripped), made from the templates in
// stubs/data/news/templates.txt and dated back from now; "when:7d" narrows them to the last 7 days.
using System.Globalization;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace WebStandIn.Routes;

public static class GoogleNews
{
    static readonly string[] Outlets = ["Reuters", "Bloomberg", "CNBC", "AP News", "The Wall Street Journal", "MarketWatch", "Financial Times", "Barron's", "Forbes", "Business Insider"];

    public static void Register(Router r) => r.Add("news.google.com", "GET", "/rss/search", (q, _) => Search(q));

    /// <summary>Headlines about <paramref name="topics"/> (taken in turn), the same for the same seed, dated within
    /// <paramref name="maxDays"/> before now.</summary>
    internal static IEnumerable<(string Title, string Source, DateTime Utc, string Id)> Items(string[] topics, string seed, int count, double maxDays)
    {
        var templates = Data.Text("news", "templates.txt").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        for (int n = 0; n < count && topics.Length > 0; n++)
        {
            string k = seed + "|" + n, t = topics[n % topics.Length];
            var title = templates[(int)(Prices.U(k + "t") * templates.Length)].Replace("{t}", t);
            string id = "CBMi" + Convert.ToHexStringLower(BitConverter.GetBytes(Prices.U(k + "id")));
            yield return (char.ToUpperInvariant(title[0]) + title[1..], Outlets[(int)(Prices.U(k + "s") * Outlets.Length)],
                DateTime.UtcNow.AddMinutes(-Math.Floor(Prices.U(k + "a") * maxDays * 1440)), id);
        }
    }

    static Response Search(Request q)
    {
        string query = q.Q("q");
        var when = Regex.Match(query, @"\bwhen:(\d+)([hd])\b");
        double days = when.Success ? int.Parse(when.Groups[1].Value) / (when.Groups[2].Value == "h" ? 24.0 : 1) : 20;
        // site:, after: and before: terms and -excluded words are stripped and not applied, so
        // results ignore them, whereas Google News limits results to that site or date range and
        // leaves out those words.
        string plain = Regex.Replace(query, @"\b(when|site|after|before):\S+|(^|\s)-\S+", " ");
        var topics = Regex.Split(plain, @"\s+OR\s+").Select(t => Regex.Replace(t, "[\"()]", "").Trim()).Where(t => t.Length > 0).ToArray();
        int count = topics.Length == 0 ? 0 : 20 + (int)(Prices.U(query) * 10);
        var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><rss version=\"2.0\" xmlns:media=\"http://search.yahoo.com/mrss/\"><channel><generator>NFE/5.0</generator><title>\"")
            .Append(SecurityElement.Escape(query)).Append("\" - Google News</title><link>https://news.google.com/search?q=").Append(Uri.EscapeDataString(query))
            .Append("</link><language>en-US</language><description>Google News</description>");
        foreach (var (title, source, utc, id) in Items(topics, query.ToLowerInvariant(), count, days))
        {
            string site = "https://www." + Regex.Replace(source.ToLowerInvariant(), "[^a-z]", "") + ".com";
            sb.Append("<item><title>").Append(SecurityElement.Escape(title + " - " + source)).Append("</title><link>https://news.google.com/rss/articles/")
              .Append(id).Append("?oc=5</link><guid isPermaLink=\"false\">").Append(id).Append("</guid><pubDate>")
              .Append(utc.ToString("ddd, dd MMM yyyy HH:mm:ss 'GMT'", CultureInfo.InvariantCulture)).Append("</pubDate><description>")
              .Append(SecurityElement.Escape(title)).Append("</description><source url=\"").Append(site).Append("\">")
              .Append(SecurityElement.Escape(source)).Append("</source></item>");
        }
        return Response.Xml(sb.Append("</channel></rss>").ToString());
    }
}
