// Stands in for the Office of Government Ethics' disclosure portal, https://extapps2.oge.gov/201/Presiden.nsf:
// the "President and Vice President Index" view (rows with each report's PDF link) and the reports'
// PDFs (/{view}/{UNID}/$FILE/{name}.pdf), from stubs/data/oge.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace WebStandIn.Routes;

public static class Oge
{
    const string Host = "extapps2.oge.gov", View = "President and Vice President Index";
    /// <summary>
    /// The UNID here is the MD5 of the file name, so a PDF URL with any other UNID gets 404; in
    /// Domino a UNID identifies a document and is not derived from its attachment's name.
    /// </summary>
    static string Unid(string file) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(file)));

    public static void Register(Router r)
    {
        r.Add(Host, "GET", "/201/Presiden.nsf/" + View, (q, _) => Index(q));
        r.Add(Host, "GET", "/201/Presiden.nsf/" + View + @"/([0-9A-F]{32})/\$FILE/(.+\.pdf)", (_, m) =>
            Unid(m.Groups[2].Value) == m.Groups[1].Value && Data.Exists("oge", m.Groups[2].Value)
                ? Response.Bytes(File.ReadAllBytes(Data.Path("oge", m.Groups[2].Value)), "application/pdf")
                : Response.Text("<html><body>Error 404: HTTP Web Server: Lotus Notes Exception - File does not exist</body></html>", "text/html", 404));
    }

    /// <summary>The view's rows, newest first: Start (from 1) and Count page it, as Domino views do.</summary>
    static Response Index(Request q)
    {
        int start = Math.Max(1, q.QInt("Start", 1)), count = Math.Clamp(q.QInt("Count", 30), 1, 1000);
        var rows = Data.Json("oge", "reports.json")["reports"]!.AsArray()
            .Select(x => (R: x!, Filed: DateTime.Today.AddDays(-(double)x!["filed_days_ago"]!))).OrderByDescending(x => x.Filed)
            .Skip(start - 1).Take(count).Select(x =>
            {
                string file = (string)x.R["file"]!, href = $"/201/Presiden.nsf/{Uri.EscapeDataString(View)}/{Unid(file)}/$FILE/{Uri.EscapeDataString(file)}";
                return $"<tr valign=\"top\"><td><font size=\"2\"><a href=\"{href}\">{WebUtility.HtmlEncode((string)x.R["name"]!)}</a></font></td>" +
                       $"<td><font size=\"2\">{x.R["position"]}</font></td><td><font size=\"2\">{x.R["type"]}</font></td>" +
                       $"<td><font size=\"2\">{x.Filed.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture)}</font></td></tr>";
            });
        return Response.Text("<html><head><title>President and Vice President Index</title></head><body><table border=\"0\" cellpadding=\"2\" cellspacing=\"0\">" +
            "<tr><th>Name</th><th>Position</th><th>Report Type</th><th>Date</th></tr>" + string.Concat(rows) + "</table></body></html>", "text/html; charset=US-ASCII");
    }
}
