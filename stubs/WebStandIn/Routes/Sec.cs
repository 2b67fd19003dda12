// Stands in for SEC EDGAR, https://www.sec.gov: the current-filings Atom feed
// (/cgi-bin/browse-edgar?action=getcurrent), filing folders under /Archives/edgar/data/{cik}/{acc}/
// (index.json, -index.htm, the full .txt, each document) and the Form 4 ownership XML, built from
// stubs/data/sec/form4/{accession}.json. Dates there are "days ago", counted back from today.
// To add other filings (13F, 8-K, ...): add a source to Sec.Sources in your own Register; the feed
// and folder routes then serve them. Other browse-edgar actions: register the path again and
// return null from the handler when the action is not yours.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace WebStandIn.Routes;

/// <summary>One EDGAR filing: its documents by file name, each made when asked for.</summary>
public sealed record Filing(string Form, string Cik, string Company, string Accession, DateTime Filed,
                            IReadOnlyDictionary<string, Func<string>> Docs)
{
    public string AccNoDashes => Accession.Replace("-", "");
    public string Folder => $"https://www.sec.gov/Archives/edgar/data/{long.Parse(Cik)}/{AccNoDashes}/";
    public string IndexPage => Folder + Accession + "-index.htm";
}

public static class Sec
{
    public const string Host = "www.sec.gov";
    /// <summary>Every source of filings; the feed and the folders serve all of them.</summary>
    public static readonly List<Func<IEnumerable<Filing>>> Sources = [Form4Filings];
    public static IEnumerable<Filing> Filings() => Sources.SelectMany(s => s()).OrderByDescending(f => f.Filed);
    public static Filing? Find(string accNoDashes) => Filings().FirstOrDefault(f => f.AccNoDashes == accNoDashes);
    public static DateTime DaysAgo(double days) => DateTime.Today.AddDays(-days);
    static string Day(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>EDGAR refuses requests without a User-Agent (it asks for a contact); null when one is given.</summary>
    public static Response? Guard(Request q) => string.IsNullOrWhiteSpace(q.Header("User-Agent"))
        ? Response.Text("<html><body>Your Request Originates from an Undeclared Automated Tool</body></html>", "text/html", 403) : null;

    public static void Register(Router r)
    {
        r.Add(Host, "GET", "/cgi-bin/browse-edgar", (q, _) => q.Q("action") == "getcurrent" ? Guard(q) ?? Feed(q) : null);
        r.Add(Host, "GET", @"/Archives/edgar/data/\d+/(\d{18})/?(.*)", (q, m) => Guard(q) ?? Folder(m.Groups[1].Value, m.Groups[2].Value));
    }

    /// <summary>Latest filings, newest first; type = form prefix, start/count page it (count 1-100, default 40).</summary>
    static Response Feed(Request q)
    {
        XNamespace a = "http://www.w3.org/2005/Atom";
        string type = q.Q("type").Trim();
        int start = Math.Max(0, q.QInt("start", 0)), count = Math.Clamp(q.QInt("count", 40), 1, 100);
        var entries = Filings().Where(f => f.Form.StartsWith(type, StringComparison.OrdinalIgnoreCase)).Skip(start).Take(count)
            .Select(f => new XElement(a + "entry",
                new XElement(a + "title", $"{f.Form} - {f.Company} ({f.Cik}) (Issuer)"),
                new XElement(a + "link", new XAttribute("rel", "alternate"), new XAttribute("type", "text/html"), new XAttribute("href", f.IndexPage)),
                new XElement(a + "summary", new XAttribute("type", "html"),
                    $" <b>Filed:</b> {Day(f.Filed)} <b>AccNo:</b> {f.Accession} <b>Size:</b> {f.Docs.Values.Sum(d => d().Length) / 1024 + 1} KB"),
                new XElement(a + "updated", f.Filed.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture) + "-04:00"),
                new XElement(a + "category", new XAttribute("scheme", "https://www.sec.gov/"), new XAttribute("label", "form type"), new XAttribute("term", f.Form)),
                new XElement(a + "id", "urn:tag:sec.gov,2008:accession-number=" + f.Accession)));
        // Both clocks in the feed are the local machine's DateTime.Now, labelled EDT and -04:00
        // whatever its zone or season, whereas EDGAR reports Eastern time, which is EST (-05:00)
        // in winter.
        var feed = new XElement(a + "feed",
            new XElement(a + "title", "Latest Filings - " + DateTime.Now.ToString("ddd, dd MMM yyyy HH:mm:ss", CultureInfo.InvariantCulture) + " EDT"),
            new XElement(a + "link", new XAttribute("rel", "self"), new XAttribute("href", "/cgi-bin/browse-edgar?action=getcurrent")),
            new XElement(a + "id", "https://www.sec.gov/cgi-bin/browse-edgar?action=getcurrent"),
            new XElement(a + "author", new XElement(a + "name", "Webmaster"), new XElement(a + "email", "webmaster@sec.gov")),
            new XElement(a + "updated", DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture) + "-04:00"),
            entries);
        return Response.Text("<?xml version=\"1.0\" encoding=\"ISO-8859-1\" ?>\n" + feed, "application/atom+xml");
    }

    /// <summary>A filing folder: "" or -index.htm (HTML list), index.json, {acc}.txt, or one document.</summary>
    static Response Folder(string accNoDashes, string name)
    {
        if (Find(accNoDashes) is not { } f) return Response.NotFound();
        var files = new List<(string Name, string Type, int Size)>
            { (f.Accession + "-index-headers.html", "text.gif", 0), (f.Accession + "-index.htm", "text.gif", 0), (f.Accession + ".txt", "text.gif", 0) };
        files.AddRange(f.Docs.Select(d => (d.Key, "text.gif", Encoding.UTF8.GetByteCount(d.Value()))));
        if (name is "" or "index.html" || name.StartsWith(f.Accession + "-index"))
            return Response.Text($"<html><head><title>EDGAR Filing Index {f.Accession}</title></head><body><h2>Form {f.Form} - {WebUtility.HtmlEncode(f.Company)}</h2>"
                + $"<div>Filing Date: {Day(f.Filed)}</div><table>" + string.Concat(files.Select(x => $"<tr><td><a href=\"{f.Folder}{x.Name}\">{x.Name}</a></td></tr>"))
                + "</table></body></html>", "text/html; charset=utf-8");
        if (name == "index.json")
            return Response.Json(new JsonObject { ["directory"] = new JsonObject {
                ["item"] = new JsonArray(files.Select(x => (JsonNode)new JsonObject { ["last-modified"] = f.Filed.ToString("yyyy-MM-dd HH:mm:ss"),
                    ["name"] = x.Name, ["type"] = x.Type, ["size"] = x.Size > 0 ? x.Size.ToString() : "" }).ToArray()),
                ["name"] = new Uri(f.Folder).AbsolutePath.TrimEnd('/'), ["parent-dir"] = "/Archives/edgar/data/" + long.Parse(f.Cik) + "/" } });
        // This header holds only the accession number, form type and filing date; a real EDGAR
        // full submission text also lists the filer and issuer details before the documents.
        if (name == f.Accession + ".txt")
            return Response.Text($"<SEC-DOCUMENT>{f.Accession}.txt : {f.Filed:yyyyMMdd}\n<SEC-HEADER>\nACCESSION NUMBER:\t\t{f.Accession}\nCONFORMED SUBMISSION TYPE:\t{f.Form}\nFILED AS OF DATE:\t\t{f.Filed:yyyyMMdd}\n</SEC-HEADER>\n"
                + string.Concat(f.Docs.Select(d => $"<DOCUMENT>\n<TYPE>{f.Form}\n<FILENAME>{d.Key}\n<TEXT>\n{d.Value()}\n</TEXT>\n</DOCUMENT>\n")) + "</SEC-DOCUMENT>\n");
        if (!f.Docs.TryGetValue(name, out var doc)) return Response.NotFound();
        string ext = Path.GetExtension(name).ToLowerInvariant();
        return Response.Text(doc(), ext == ".xml" ? "application/xml" : ext == ".json" ? "application/json" : ext is ".htm" or ".html" ? "text/html" : "text/plain");
    }

    // ---- Form 4: stubs/data/sec/form4/{accession}.json -> ownership XML ----

    static IEnumerable<Filing> Form4Filings() => Data.Files("sec", "form4").Where(p => p.EndsWith(".json")).Select((p, i) =>
    {
        var j = JsonNode.Parse(File.ReadAllText(p))!;
        // Filed that many days back, a few minutes apart so the order is stable.
        var filed = DateTime.Now.AddDays(-(double)j["filed_days_ago"]!).AddMinutes(-5 - i);
        string doc = (string?)j["doc"] ?? "form4.xml";
        return new Filing("4", (string)j["issuer"]!["cik"]!, (string)j["issuer"]!["name"]!, Path.GetFileNameWithoutExtension(p), filed,
                          new Dictionary<string, Func<string>> { [doc] = () => Form4Xml(j) });
    });

    static string Form4Xml(JsonNode j)
    {
        var iss = j["issuer"]!; var own = j["owner"]!;
        string Flag(string k) => (bool?)own[k] == true ? "1" : "0";
        static XElement V(string name, object? v) => new(name, new XElement("value", v));
        var txs = j["transactions"]!.AsArray().Select(t => t!).ToList();
        var dates = txs.Select(t => DaysAgo((double)t["days_ago"]!)).ToList();
        // Every transaction goes into the non-derivative table, titled Common Stock, with no
        // derivative table at all, while real Form 4 filings carry each security's own title and a
        // separate table for derivative holdings.
        return "<?xml version=\"1.0\"?>\n" + new XElement("ownershipDocument",
            new XElement("schemaVersion", "X0508"), new XElement("documentType", "4"),
            new XElement("periodOfReport", Day(dates.Count > 0 ? dates.Max() : DaysAgo((double)j["filed_days_ago"]!))),
            new XElement("notSubjectToSection16", "0"),
            new XElement("issuer", new XElement("issuerCik", (string?)iss["cik"]), new XElement("issuerName", (string?)iss["name"]),
                new XElement("issuerTradingSymbol", (string?)iss["ticker"])),
            new XElement("reportingOwner",
                new XElement("reportingOwnerId", new XElement("rptOwnerCik", (string?)own["cik"]), new XElement("rptOwnerName", (string?)own["name"])),
                new XElement("reportingOwnerRelationship", new XElement("isDirector", Flag("director")), new XElement("isOfficer", Flag("officer")),
                    new XElement("isTenPercentOwner", Flag("ten_percent")), new XElement("isOther", "0"),
                    string.IsNullOrEmpty((string?)own["title"]) ? null : new XElement("officerTitle", (string?)own["title"]))),
            new XElement("aff10b5One", "0"),
            new XElement("nonDerivativeTable", txs.Select((t, i) => new XElement("nonDerivativeTransaction",
                V("securityTitle", "Common Stock"), V("transactionDate", Day(dates[i])),
                new XElement("transactionCoding", new XElement("transactionFormType", "4"), new XElement("transactionCode", (string?)t["code"]),
                    new XElement("equitySwapInvolved", "0")),
                new XElement("transactionAmounts", V("transactionShares", (decimal)t["shares"]!), V("transactionPricePerShare", (decimal?)t["price"] ?? 0),
                    V("transactionAcquiredDisposedCode", (string?)t["code"] is "S" or "F" or "D" ? "D" : "A")),
                new XElement("postTransactionAmounts", V("sharesOwnedFollowingTransaction", (decimal?)t["owned_after"] ?? 0)),
                new XElement("ownershipNature", V("directOrIndirectOwnership", (string?)t["direct"] ?? "D"))))),
            new XElement("ownerSignature", new XElement("signatureName", "/s/ " + (string?)own["name"]),
                new XElement("signatureDate", Day(DaysAgo((double)j["filed_days_ago"]!)))));
    }
}
