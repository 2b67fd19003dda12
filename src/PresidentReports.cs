using System.Net;
using System.Text.RegularExpressions;
using TalnoVio.Sources;

namespace TalnoVio.Desktop;

/// <summary>
/// The President's periodic transaction reports (OGE Form 278-T), as the Office of Government Ethics
/// publishes them: found on OGE's President and Vice President index, each PDF read with PdfPig
/// (kept in the cache folder, since a filed report never changes).
/// </summary>
public static partial class PresidentReports
{
    private const string Index = "https://extapps2.oge.gov/201/Presiden.nsf/President%20and%20Vice%20President%20Index?OpenView&Count=1000";
    private static readonly HttpClient Http = Create();

    private static HttpClient Create()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "Mozilla/5.0 (compatible; TalnoVio)");
        return http;
    }

    /// <summary>The report PDFs of the last load (Donald J. Trump's 278-T filings), newest first.</summary>
    public static string[] Trump { get; private set; } = [];

    public static async Task<List<ReportedTrade>> LoadAsync(string cacheDir, IProgress<string> progress)
    {
        progress.Report("Finding the President's transaction reports on OGE…");
        var html = await Http.GetStringAsync(Index);
        // One index row per report: the filer, the kind of report, the date and the PDF link.
        var reports = Regex.Matches(html, "<tr[^>]*>(.*?)</tr>", RegexOptions.Singleline | RegexOptions.IgnoreCase)
            .Select(m => m.Groups[1].Value)
            .Where(r => r.Contains("Trump", StringComparison.OrdinalIgnoreCase) && Regex.IsMatch(r, @"278[- ]?T|Transaction", RegexOptions.IgnoreCase))
            .Select(r => (Url: Regex.Match(r, "href=\"([^\"]+\\.pdf)\"", RegexOptions.IgnoreCase).Groups[1].Value,
                          Date: CongressTrade.Date(Regex.Match(r, @"\d{1,2}/\d{1,2}/\d{4}").Value)))
            .Where(r => r.Url.Length > 0)
            .Select(r => (Url: new Uri(new Uri(Index), WebUtility.HtmlDecode(r.Url)).AbsoluteUri, r.Date))
            .DistinctBy(r => r.Url).OrderByDescending(r => r.Date).ToList();
        Trump = reports.Select(r => r.Url).ToArray();

        var dir = Path.Combine(cacheDir, "oge");
        Directory.CreateDirectory(dir);
        var trades = new List<ReportedTrade>();
        for (int i = 0; i < reports.Count; i++)
        {
            progress.Report($"Reading report {i + 1}/{reports.Count}…");
            var path = Path.Combine(dir, string.Concat(Uri.UnescapeDataString(reports[i].Url.Split('/')[^1]).Split(Path.GetInvalidFileNameChars())));
            if (!File.Exists(path)) await File.WriteAllBytesAsync(path, await Http.GetByteArrayAsync(reports[i].Url));
            trades.AddRange(Parse(HouseDisclosures.PdfLines(await File.ReadAllBytesAsync(path)), reports[i].Date, reports[i].Url));
        }
        return trades;
    }

    // A 278-T row: #, description, EIF (Yes/No/N/A), type, date, notification over 30 days ago (Yes/No), amount.
    [GeneratedRegex(@"^(?:\d+\s+)?(.+?)\s+(?:(?:Yes|No|N/A)\s+)?(Purchase|Sale(?: \((?:partial|full)\))?|Exchange)\s+(\d{2}/\d{2}/\d{4})\s+(?:(?:Yes|No)\s+)?(Over \$[\d,]+|\$[\d,]+\s*-\s*\$[\d,]+)", RegexOptions.IgnoreCase)]
    private static partial Regex Row();

    internal static List<ReportedTrade> Parse(List<string> lines, DateTime reportDate, string url) =>
        lines.Select(l => Row().Match(l)).Where(m => m.Success).Select(m =>
        {
            var d = CongressTrade.Date(m.Groups[3].Value);
            var type = char.ToUpperInvariant(m.Groups[2].Value[0]) switch { 'P' => "Purchase", 'E' => "Exchange", _ => "Sale" };
            return new ReportedTrade(reportDate, d == DateTime.MinValue ? null : d, m.Groups[1].Value, type, m.Groups[4].Value, url);
        }).ToList();
}
