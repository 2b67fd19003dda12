// Stands in for SEC EDGAR's 13F data: the filer submissions JSON, https://data.sec.gov/submissions/CIK{cik}.json,
// the 13F-HR filings themselves (added to Sec.Sources, so Sec's folder routes serve their index.json, cover page
// primary_doc.xml and information table infotable.xml) and https://www.sec.gov/files/company_tickers.json,
// from stubs/data/sec/13f/{cik}.json and stubs/data/sec/company_tickers.json.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace WebStandIn.Routes;

public static class Sec13F
{
    /// <summary>The calendar quarter's last day before the filing (13F reports come 45 days after it).</summary>
    static DateTime Period(DateTime filed) { var d = filed.AddDays(-1); var q = new DateTime(d.Year, (d.Month - 1) / 3 * 3 + 1, 1); return q.AddDays(-1); }

    static IEnumerable<(string Cik, JsonNode Filer)> Filers() => Data.Files("sec", "13f").Where(p => p.EndsWith(".json"))
        .Select(p => (Path.GetFileNameWithoutExtension(p), JsonNode.Parse(File.ReadAllText(p))!));

    static IEnumerable<Filing> Filings() => Filers().SelectMany(f => f.Filer["reports"]!.AsArray().Select(r =>
    {
        var filed = DateTime.Now.AddDays(-(double)r!["filed"]!);
        var rows = r["holdings"]!.AsArray().Select(h => h!.AsArray()).ToList();
        XNamespace ns = "http://www.sec.gov/edgar/document/thirteenf/informationtable";
        // Every row gets the fixed class "COM", the discretion "DFND" and all its shares as sole
        // voting authority, while real 13F information tables carry each holding's own values;
        // value is shares times price, rounded to a whole number.
        string Table() => "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + new XElement(ns + "informationTable", rows.Select(h => new XElement(ns + "infoTable",
            new XElement(ns + "nameOfIssuer", (string?)h[0]), new XElement(ns + "titleOfClass", "COM"), new XElement(ns + "cusip", (string?)h[1]),
            new XElement(ns + "value", ((decimal)h[2]! * (decimal)h[3]!).ToString("0", CultureInfo.InvariantCulture)),
            new XElement(ns + "shrsOrPrnAmt", new XElement(ns + "sshPrnamt", (long)h[2]!), new XElement(ns + "sshPrnamtType", "SH")),
            h.Count > 4 ? new XElement(ns + "putCall", (string?)h[4]) : null,
            new XElement(ns + "investmentDiscretion", "DFND"),
            new XElement(ns + "votingAuthority", new XElement(ns + "Sole", (long)h[2]!), new XElement(ns + "Shared", 0), new XElement(ns + "None", 0)))));
        string Cover() => "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<edgarSubmission xmlns=\"http://www.sec.gov/edgar/thirteenffiler\"><headerData><submissionType>13F-HR</submissionType>" +
            $"<filerInfo><periodOfReport>{Period(filed):MM-dd-yyyy}</periodOfReport></filerInfo></headerData><formData><coverPage><filingManager><name>{f.Filer["name"]}</name></filingManager></coverPage>" +
            $"<summaryPage><tableEntryTotal>{rows.Count}</tableEntryTotal><tableValueTotal>{rows.Sum(h => (decimal)h[2]! * (decimal)h[3]!):0}</tableValueTotal></summaryPage></formData></edgarSubmission>";
        return new Filing("13F-HR", f.Cik, (string)f.Filer["name"]!, (string)r["acc"]!, filed,
            new Dictionary<string, Func<string>> { ["primary_doc.xml"] = Cover, ["infotable.xml"] = Table });
    }));

    public static void Register(Router r)
    {
        Sec.Sources.Add(Filings);
        r.Add("data.sec.gov", "GET", @"/submissions/CIK(\d{10})\.json", (q, m) => Sec.Guard(q) ?? Submissions(m.Groups[1].Value.TrimStart('0')));
        r.Add(Sec.Host, "GET", "/files/company_tickers.json", (q, _) => Sec.Guard(q) ?? Response.Json(new JsonObject(
            Data.Json("sec", "company_tickers.json").AsArray().Select((c, i) => KeyValuePair.Create(i.ToString(), (JsonNode?)new JsonObject
                { ["cik_str"] = (long)c![0]!, ["ticker"] = (string?)c[1], ["title"] = (string?)c[2] })))));
    }

    /// <summary>The filer's recent filings, newest first, as parallel arrays (the shape EDGAR serves).</summary>
    static Response Submissions(string cik)
    {
        if (Filers().FirstOrDefault(f => f.Cik == cik).Filer is not { } filer) return Response.Text("<Error><Code>NoSuchKey</Code></Error>", "application/xml", 404);
        var list = Filings().Where(f => f.Cik == cik).Select(f => (f.Form, f.Accession, f.Filed, Period: Period(f.Filed).ToString("yyyy-MM-dd"), Doc: "primary_doc.xml"))
            .Concat((filer["other_forms"]?.AsArray() ?? []).Select((o, i) => (Form: (string)o![0]!, Accession: $"0000950170-25-{900 + i:D6}", Filed: DateTime.Now.AddDays(-(double)o[1]!), Period: "", Doc: "doc.htm")))
            .OrderByDescending(f => f.Filed).ToList();
        JsonArray Col<T>(Func<(string Form, string Acc, DateTime Filed, string Period, string Doc), T> pick) => new(list.Select(x => JsonValue.Create(pick(x))).ToArray<JsonNode?>());
        // The "files" list is always empty here, so every filing sits in "recent", whereas EDGAR
        // names further JSON files for filers with long histories.
        return Response.Json(new JsonObject
        {
            ["cik"] = cik, ["entityType"] = "other", ["name"] = (string?)filer["name"], ["tickers"] = new JsonArray(), ["exchanges"] = new JsonArray(),
            ["filings"] = new JsonObject
            {
                ["recent"] = new JsonObject
                {
                    ["accessionNumber"] = Col(x => x.Acc), ["filingDate"] = Col(x => x.Filed.ToString("yyyy-MM-dd")), ["reportDate"] = Col(x => x.Period),
                    ["acceptanceDateTime"] = Col(x => x.Filed.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'")), ["form"] = Col(x => x.Form), ["primaryDocument"] = Col(x => x.Doc),
                },
                ["files"] = new JsonArray(),
            },
        });
    }
}
