// Stands in for the House Clerk's financial disclosures, https://disclosures-clerk.house.gov: the yearly
// index /public_disc/financial-pdfs/{year}FD.zip ({year}FD.xml and .txt, the filings of that year) and the
// e-filed periodic transaction reports /public_disc/ptr-pdfs/{year}/{DocID}.pdf, from stubs/data/house.
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace WebStandIn.Routes;

public static class HouseClerk
{
    const string Host = "disclosures-clerk.house.gov";

    /// <summary>Each filing with its date, counted back from today.</summary>
    public static IEnumerable<(JsonNode F, DateTime Filed)> Filings() => Data.Json("house", "filings.json")["filings"]!.AsArray()
        .Select(f => (f!, DateTime.Today.AddDays(-(double)f!["filed_days_ago"]!)));

    public static void Register(Router r)
    {
        r.Add(Host, "GET", @"/public_disc/financial-pdfs/(\d{4})FD\.zip", (_, m) => Index(int.Parse(m.Groups[1].Value)));
        r.Add(Host, "GET", @"/public_disc/ptr-pdfs/(\d{4})/(\d+)\.pdf", (_, m) =>
            Filings().Any(x => (string?)x.F["doc"] == m.Groups[2].Value && x.Filed.Year.ToString() == m.Groups[1].Value) && Data.Exists("house", m.Groups[2].Value + ".pdf")
                ? Response.Bytes(File.ReadAllBytes(Data.Path("house", m.Groups[2].Value + ".pdf")), "application/pdf")
                : Response.Text("<html><body>The requested URL was not found on this server.</body></html>", "text/html", 404));
    }

    /// <summary>The year's filings as the Clerk's zip: one Member per filing, in filing-date order.</summary>
    static Response Index(int year)
    {
        var rows = Filings().Where(x => x.Filed.Year == year).OrderBy(x => x.Filed).Select(x => new[]
        {
            "Hon.", (string)x.F["last"]!, (string)x.F["first"]!, "", (string)x.F["type"]!, (string)x.F["state_dst"]!,
            year.ToString(), x.Filed.ToString("M/d/yyyy", CultureInfo.InvariantCulture), (string)x.F["doc"]!,
        }).ToList();
        string[] cols = ["Prefix", "Last", "First", "Suffix", "FilingType", "StateDst", "Year", "FilingDate", "DocID"];
        var xml = new XDocument(new XDeclaration("1.0", "utf-8", null), new XElement("FinancialDisclosure",
            rows.Select(v => new XElement("Member", cols.Select((c, i) => new XElement(c, v[i]))))));
        var zip = new MemoryStream();
        using (var a = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            using (var w = new StreamWriter(a.CreateEntry($"{year}FD.xml").Open(), new UTF8Encoding(true))) xml.Save(w);
            using (var w = new StreamWriter(a.CreateEntry($"{year}FD.txt").Open()))
                w.Write(string.Join("\r\n", rows.Prepend(cols).Select(v => string.Join("\t", v))) + "\r\n");
        }
        return Response.Bytes(zip.ToArray(), "application/zip");
    }
}
