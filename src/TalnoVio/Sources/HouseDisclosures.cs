using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using UglyToad.PdfPig;

namespace TalnoVio.Sources;

/// <summary>
/// The House Clerk's financial disclosures (disclosures-clerk.house.gov): the yearly FD index of
/// filings and the e-filed periodic transaction report PDFs. Parsed trades are cached per filing
/// as house/{DocID}.json, which SmartMoneyIndex also reads.
/// </summary>
public sealed partial class HouseDisclosures
{
    private const string Base = "https://disclosures-clerk.house.gov/public_disc/";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
    private readonly string _dir;

    public HouseDisclosures(string cacheDir)
    {
        _dir = Path.Combine(cacheDir, "house");
        Directory.CreateDirectory(_dir);
    }

    /// <summary>Periodic transaction reports filed in the last <paramref name="days"/> days, newest first.</summary>
    public async Task<List<PtrFiling>> GetFilingsAsync(int days)
    {
        var since = DateTime.Today.AddDays(-days);
        var list = new List<PtrFiling>();
        for (int year = since.Year; year <= DateTime.Today.Year; year++)
            foreach (var m in (await IndexAsync(year)).Descendants("Member"))
            {
                string V(string name) => ((string?)m.Element(name) ?? "").Trim();
                var filed = CongressTrade.Date(V("FilingDate"));
                if (V("FilingType") != "P" || filed < since) continue;
                list.Add(new PtrFiling(V("DocID"), V("First"), V("Last"), V("StateDst"), filed,
                    $"{Base}ptr-pdfs/{(V("Year") is { Length: 4 } y ? y : year.ToString())}/{V("DocID")}.pdf"));
            }
        return list.OrderByDescending(f => f.FilingDate).ToList();
    }

    /// <summary>The year's index (a zip holding {year}FD.xml), kept for six hours.</summary>
    private async Task<XDocument> IndexAsync(int year)
    {
        var path = Path.Combine(_dir, $"{year}FD.zip");
        if (!File.Exists(path) || DateTime.Now - File.GetLastWriteTime(path) > TimeSpan.FromHours(6))
            await File.WriteAllBytesAsync(path, await Http.GetByteArrayAsync($"{Base}financial-pdfs/{year}FD.zip"));
        using var zip = ZipFile.OpenRead(path);
        using var xml = zip.Entries.First(e => e.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)).Open();
        return XDocument.Load(xml);
    }

    /// <summary>The transactions of one e-filed report, read from its PDF (cached after the first read).</summary>
    public async Task<List<CongressTrade>> GetTradesAsync(PtrFiling f)
    {
        var path = Path.Combine(_dir, f.DocId + ".json");
        if (File.Exists(path)) return JsonSerializer.Deserialize<List<CongressTrade>>(await File.ReadAllTextAsync(path)) ?? [];
        var trades = Parse(PdfLines(await Http.GetByteArrayAsync(f.PdfUrl)), f);
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(trades));
        return trades;
    }

    // A row: owner (SP spouse, JT joint, DC child; none = the member), asset "Name (TICKER) [ST]",
    // transaction type, date, notification date, amount range (its upper half may wrap to the next line).
    [GeneratedRegex(@"^(?:(SP|JT|DC)\s+)?(.+?)\s+(P|S \(partial\)|S|E)\s+(\d{2}/\d{2}/\d{4})\s+\d{2}/\d{2}/\d{4}\s+(Over \$[\d,]+|\$[\d,]+(?:\s*-(?:\s*\$[\d,]+)?)?)")]
    private static partial Regex Row();
    [GeneratedRegex(@"\(([A-Z]{1,5}(?:[.\-][A-Z]{1,2})?)\)")]
    private static partial Regex TickerIn();

    internal static List<CongressTrade> Parse(List<string> lines, PtrFiling f)
    {
        var trades = new List<CongressTrade>();
        for (int i = 0; i < lines.Count; i++)
        {
            if (Row().Match(lines[i]) is not { Success: true } m) continue;
            string asset = m.Groups[2].Value, amount = m.Groups[5].Value;
            if (amount.EndsWith('-') && i + 1 < lines.Count && Regex.Match(lines[i + 1], @"^\$[\d,]+") is { Success: true } rest)
                amount += " " + rest.Value;
            var ticker = TickerIn().Matches(asset).LastOrDefault()?.Groups[1].Value ?? "";
            var type = Regex.Match(asset, @"\[([A-Z]{2})\]").Groups[1].Value;
            var (tx, side) = CongressTrade.Kind(m.Groups[3].Value);
            var (low, high) = CongressTrade.Range(amount);
            trades.Add(new CongressTrade(f.Name, f.StateDst,
                m.Groups[1].Value switch { "SP" => "Spouse", "JT" => "Joint", "DC" => "Child", _ => "Self" },
                asset, ticker, ticker.Length > 0 && type is "ST" or "", tx, side,
                CongressTrade.Date(m.Groups[4].Value), f.FilingDate, low, high, amount));
        }
        return trades;
    }

    /// <summary>A PDF's text, one string per printed line (words joined left to right), top to bottom.</summary>
    internal static List<string> PdfLines(byte[] pdf)
    {
        using var doc = PdfDocument.Open(pdf);
        return doc.GetPages().SelectMany(p => p.GetWords()
                .GroupBy(w => Math.Round(w.Letters[0].StartBaseLine.Y))
                .OrderByDescending(g => g.Key)
                .Select(g => string.Join(" ", g.OrderBy(w => w.BoundingBox.Left).Select(w => w.Text))))
            .ToList();
    }
}
