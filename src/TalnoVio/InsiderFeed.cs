using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;

namespace TalnoVio;

/// <summary>
/// OpenInsider's screeners (openinsider.com), which tabulate SEC Form 4 filings: the latest open-market
/// purchases and the latest cluster buys (several insiders buying the same stock). Each purchase keeps
/// its SEC filing link as Accession and Folder, so it opens the Form 4 itself.
/// </summary>
public static class InsiderFeed
{
    /// <summary>One cluster buy: the stock, how much its insiders bought together, how many of them, when.</summary>
    public sealed record ClusterBuy(string Ticker, string Company, decimal Value, int Insiders, DateTime TradeDate, string Industry);

    private const string Site = "http://openinsider.com";
    private static readonly HttpClient Http = Create();

    private static HttpClient Create()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "Mozilla/5.0 (compatible; TalnoVio)");
        return http;
    }

    /// <summary>Open-market purchases of $25k+ filed in the last 30 days, newest filing first.</summary>
    public static async Task<List<InsiderFiling>> PurchasesAsync()
    {
        var rows = await TableAsync($"{Site}/screener?s=&o=&fd=30&td=0&xp=1&vl=25&sortcol=0&cnt=500&page=1");
        return rows.Select(r =>
        {
            string title = r("Title");
            bool director = Regex.IsMatch(title, @"\bDir\b"), top = Regex.IsMatch(title, @"\b(CEO|CFO|COO|Pres|COB|Chairman)\b");
            bool officer = top || title.Split(',').Any(t => t.Trim() is { Length: > 0 } x && x != "Dir" && !x.StartsWith("10%"));
            var link = r("Filing Date:href");
            decimal qty = Num(r("Qty")), price = Num(r("Price"));
            return new InsiderFiling(link, link, r("Ticker"), r("Company Name"), r("Insider Name"), title, director, officer, top,
                Num(r("Value")), 0, qty, price, Date(r("Trade Date")), Date(r("Filing Date")) ?? DateTime.Now);
        }).Where(f => f.Bought > 0 && Util.IsTicker(f.Ticker)).ToList();
    }

    /// <summary>The latest cluster buys.</summary>
    public static async Task<List<ClusterBuy>> ClustersAsync() =>
        (await TableAsync($"{Site}/latest-cluster-buys"))
            .Select(r => new ClusterBuy(r("Ticker"), r("Company Name"), Num(r("Value")), (int)Num(r("Ins")), Date(r("Trade Date")) ?? DateTime.Today, r("Industry")))
            .Where(c => Util.IsTicker(c.Ticker)).ToList();

    private static decimal Num(string s) => Math.Abs(Util.Dec(s.Replace("+", "")));
    private static DateTime? Date(string s) =>
        DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    /// <summary>The page's results table (class "tinytable"): one lookup per row by column header; "Header:href" gives the cell's link.</summary>
    private static async Task<List<Func<string, string>>> TableAsync(string url)
    {
        var html = await Http.GetStringAsync(url);
        int at = html.IndexOf("class=\"tinytable\"", StringComparison.Ordinal);
        if (at < 0) return [];
        var table = html[at..(html.IndexOf("</table>", at, StringComparison.Ordinal) is var end and > 0 ? end : html.Length)];
        // Tags are skipped whole, quoted attributes included (the ticker links carry an <img> inside a tooltip attribute).
        static string Text(string s) => WebUtility.HtmlDecode(Regex.Replace(s, "<(?:[^>\"']|\"[^\"]*\"|'[^']*')*>", "")).Replace('\u00a0', ' ').Trim();
        var head = Regex.Matches(table, "<th[^>]*>(.*?)</th>", RegexOptions.Singleline).Select(m => Text(m.Groups[1].Value)).ToList();
        var rows = new List<Func<string, string>>();
        foreach (Match tr in Regex.Matches(table[(table.IndexOf("<tbody", StringComparison.Ordinal) is var b and >= 0 ? b : 0)..], "<tr[^>]*>(.*?)</tr>", RegexOptions.Singleline))
        {
            var td = Regex.Matches(tr.Groups[1].Value, "<td[^>]*>(.*?)</td>", RegexOptions.Singleline).Select(m => m.Groups[1].Value).ToList();
            if (td.Count < head.Count) continue;
            rows.Add(key =>
            {
                bool href = key.EndsWith(":href");
                int i = head.IndexOf(href ? key[..^5] : key);
                if (i < 0) return "";
                return href ? WebUtility.HtmlDecode(Regex.Match(td[i], "href=\"([^\"]+)\"").Groups[1].Value) : Text(td[i]);
            });
        }
        return rows;
    }
}
