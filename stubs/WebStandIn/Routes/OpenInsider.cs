// Stands in for OpenInsider, http://openinsider.com: the screener (/screener: filing and trade age, trade
// type, value and ticker filters, paged) and the latest cluster buys (/latest-cluster-buys: stocks two or
// more insiders bought in the last 30 days), as HTML tables, from stubs/data/openinsider/trades.json.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace WebStandIn.Routes;

public static class OpenInsider
{
    record Trade(JsonNode J, DateTime Filed, DateTime Traded)
    {
        public decimal Value => (decimal)J["price"]! * (decimal)J["qty"]!;
        public bool Buy => ((string)J["type"]!).StartsWith('P');
        public string Link => $"http://www.sec.gov/Archives/edgar/data/{J["cik"]}/{((string)J["acc"]!).Replace("-", "")}/xslF345X05/form4.xml";
    }

    static List<Trade> Trades() => Data.Json("openinsider", "trades.json")["trades"]!.AsArray()
        .Select((t, i) => new Trade(t!, DateTime.Today.AddDays(-(double)t!["filed"]!).AddHours(16).AddMinutes(-7 * i), DateTime.Today.AddDays(-(double)t!["traded"]!))).ToList();

    public static void Register(Router r)
    {
        r.Add("openinsider.com", "GET", "/screener", (q, _) => Screener(q));
        r.Add("openinsider.com", "GET", "/latest-cluster-buys", (_, _) => Clusters());
    }

    static CultureInfo Inv => CultureInfo.InvariantCulture;
    static string Money(decimal v, bool sign = false) => (sign ? (v < 0 ? "-" : "+") : "") + "$" + Math.Abs(v).ToString(v % 1 == 0 ? "N0" : "N2", Inv);

    /// <summary>fd/td = filed/traded within that many days (0 = any), xp/xs = purchases/sales, vl/vh = value bounds in $k, s = ticker; cnt and page.</summary>
    static Response Screener(Request q)
    {
        int fd = q.QInt("fd", 730), td = q.QInt("td", 0), cnt = Math.Clamp(q.QInt("cnt", 100), 1, 1000), page = Math.Max(1, q.QInt("page", 1));
        bool xp = q.Q("xp") == "1", xs = q.Q("xs") == "1";
        decimal vl = q.QInt("vl", 0) * 1000m, vh = q.QInt("vh", 0) * 1000m;
        var rows = Trades().Where(t => (fd <= 0 || t.Filed >= DateTime.Today.AddDays(-fd)) && (td <= 0 || t.Traded >= DateTime.Today.AddDays(-td))
                && (!(xp || xs) || (xp && t.Buy) || (xs && !t.Buy)) && t.Value >= vl && (vh == 0 || t.Value <= vh)
                && (q.Q("s").Length == 0 || q.Q("s").Equals((string)t.J["ticker"]!, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(t => t.Filed).Skip((page - 1) * cnt).Take(cnt)
            .Select(t => new[] { "", $"<a href=\"{t.Link}\" target=\"_blank\">{t.Filed:yyyy-MM-dd HH:mm:ss}</a>", t.Traded.ToString("yyyy-MM-dd", Inv), Tick(t),
                $"<a href=\"/{t.J["ticker"]}\">{Enc(t.J["company"])}</a>", $"<a href=\"/insider/{Uri.EscapeDataString((string)t.J["insider"]!)}\">{Enc(t.J["insider"])}</a>",
                Enc(t.J["title"]), Enc(t.J["type"]), Money((decimal)t.J["price"]!), ((decimal)t.J["qty"]! * (t.Buy ? 1 : -1)).ToString("+#,0;-#,0", Inv),
                ((decimal)t.J["owned"]!).ToString("N0", Inv), Delta(t), Money(t.Value * (t.Buy ? 1 : -1), true), "", "", "", "" });
        // The 1d, 1w, 1m and 6m cells are always empty here and in the cluster table, while
        // OpenInsider fills them with the stock's price change since the trade.
        return Table(["X", "Filing Date", "Trade Date", "Ticker", "Company Name", "Insider Name", "Title", "Trade Type", "Price", "Qty", "Owned", "ΔOwn", "Value", "1d", "1w", "1m", "6m"], rows);
    }

    /// <summary>Purchases filed in the last 30 days, grouped by stock where two or more insiders bought; newest first.</summary>
    static Response Clusters()
    {
        var rows = Trades().Where(t => t.Buy && t.Filed >= DateTime.Today.AddDays(-30)).GroupBy(t => (string)t.J["ticker"]!)
            .Where(g => g.Select(t => (string)t.J["insider"]!).Distinct().Count() >= 2).OrderByDescending(g => g.Max(t => t.Filed))
            .Select(g =>
            {
                var f = g.OrderByDescending(t => t.Filed).First();
                decimal qty = g.Sum(t => (decimal)t.J["qty"]!), value = g.Sum(t => t.Value);
                return new[] { "", $"<a href=\"{f.Link}\" target=\"_blank\">{f.Filed:yyyy-MM-dd HH:mm:ss}</a>", g.Max(t => t.Traded).ToString("yyyy-MM-dd", Inv), Tick(f),
                    $"<a href=\"/{g.Key}\">{Enc(f.J["company"])}</a>", Enc(f.J["industry"]), g.Select(t => (string)t.J["insider"]!).Distinct().Count().ToString(), "P - Purchase",
                    Money(Math.Round(value / qty, 2)), qty.ToString("+#,0", Inv), g.Sum(t => (decimal)t.J["owned"]!).ToString("N0", Inv), Delta(f), Money(value, true), "", "", "", "" };
            });
        return Table(["X", "Filing Date", "Trade Date", "Ticker", "Company Name", "Industry", "Ins", "Trade Type", "Price", "Qty", "Owned", "ΔOwn", "Value", "1d", "1w", "1m", "6m"], rows);
    }

    static string Enc(JsonNode? n) => WebUtility.HtmlEncode((string?)n ?? "");
    static string Tick(Trade t) => $"<b><a href=\"/{t.J["ticker"]}\" onmouseover=\"Tip('<img src=\\'https://www.finviz.com/chart.ashx?t={t.J["ticker"]}\\'>')\">{t.J["ticker"]}</a></b>";
    static string Delta(Trade t)
    {
        decimal owned = (decimal)t.J["owned"]!, qty = (decimal)t.J["qty"]!, before = t.Buy ? owned - qty : owned + qty;
        return before <= 0 ? "New" : ((t.Buy ? qty : -qty) / before * 100).ToString("+0;-0", Inv) + "%";
    }

    static Response Table(string[] head, IEnumerable<string[]> rows)
    {
        var sb = new StringBuilder("<html><head><title>OpenInsider</title></head><body><div id=\"results\">");
        sb.Append("<table width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\" class=\"tinytable\"><thead><tr>");
        foreach (var h in head) sb.Append("<th><h3>").Append(WebUtility.HtmlEncode(h).Replace(" ", "&nbsp;")).Append("</h3></th>");
        sb.Append("</tr></thead><tbody>");
        foreach (var row in rows) sb.Append("<tr style=\"background:#ffffff\">").Append(string.Concat(row.Select(c => $"<td align=\"right\"><div>{c}</div></td>"))).Append("</tr>");
        return Response.Text(sb.Append("</tbody></table></div></body></html>").ToString(), "text/html; charset=utf-8");
    }
}
