/*
 * Downloads a JSON list of current members of Congress and caches it, refreshing it when it is
 * more than seven days old. It builds a House lookup keyed by state plus a two-digit district, and
 * a flat list of senators. LoadSenateAsync calls LoadHouseAsync first so that the shared cache
 * file exists before it reads the file again. MatchSenator narrows a senator list by last-name
 * words, then by first-name words. PhotoAsync caches portraits as .jpg files in a photos
 * subfolder, trying the bioguide image URL before a Wikipedia summary thumbnail. Every request
 * goes through the one static HttpClient.
 */
using System.Net.Http;
using System.Text.Json;
using Avalonia.Media.Imaging;

namespace TalnoVio.Desktop;

/// <summary>Current legislators from the "unitedstates/congress-legislators" dataset; the portraits are
/// cached next to it.</summary>
public static class Legislators
{
    // HttpClient is thread-safe when its handlers and configuration are not mutated after the first
    // request ("HttpClient is thread-safe but its state is not"): create it once and share it.
    private static readonly HttpClient Http = CreateHttp();

    private static HttpClient CreateHttp()
    {
        // This 30-second timeout covers every request made through the shared client, including
        // the photo downloads.
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "TalnoVio/1.0 (personal desktop app)");
        return http;
    }

    /// <summary>Photo and party by state+district (e.g. "AL01").</summary>
    public sealed record Member(string Bioguide, string Party, string? Wiki);

    public static async Task<Dictionary<string, Member>> LoadHouseAsync(string cacheDir)
    {
        var path = Path.Combine(cacheDir, "legislators-current.json");
        // The file is fetched again when it is missing or was last written more than seven days
        // ago by local time. A failed download is not caught here, so it propagates to the caller.
        if (!File.Exists(path) || DateTime.Now - File.GetLastWriteTime(path) > TimeSpan.FromDays(7))
        {
            Directory.CreateDirectory(cacheDir);
            var bytes = await Http.GetByteArrayAsync("https://unitedstates.github.io/congress-legislators/legislators-current.json");
            await File.WriteAllBytesAsync(path, bytes);
        }
        using var document = JsonDocument.Parse(await File.ReadAllTextAsync(path));
        var map = new Dictionary<string, Member>();
        foreach (var legislator in document.RootElement.EnumerateArray())
        {
            // Only the last entry of "terms" counts as the current term. An empty terms array
            // would make Last() throw.
            var currentTerm = legislator.GetProperty("terms").EnumerateArray().Last();
            if (Util.Str(currentTerm, "type") != "rep")
                continue;
            // A missing or non-integer district becomes 0, so at-large seats get keys like "AK00".
            // The D2 format pads single digits, so district 1 in "AL" gives "AL01".
            var district = currentTerm.TryGetProperty("district", out var districtValue) && districtValue.TryGetInt32(out var districtNumber) ? districtNumber : 0;
            // Any party other than Democrat or Republican, including a missing one, maps to "I".
            var party = Util.Str(currentTerm, "party") switch { "Democrat" => "D", "Republican" => "R", _ => "I" };
            // If two legislators produce the same key, the later one in file order overwrites the
            // earlier.
            map[$"{Util.Str(currentTerm, "state")}{district:D2}"] =
                new Member(Util.Str(legislator.GetProperty("id"), "bioguide")!, party, Util.Str(legislator.GetProperty("id"), "wikipedia"));
        }
        return map;
    }

    /// <summary>A senator in the current Congress. Senators match when the filing's name words appear
    /// in the dataset's last name, and (when ambiguous) the filing's first name is a prefix of the
    /// dataset's first or nickname.</summary>
    public sealed record Senator(string First, string Last, string? Nickname, string State, string Party, string? Bioguide, string? Wiki);

    public static async Task<List<Senator>> LoadSenateAsync(string cacheDir)
    {
        // The returned map is discarded; the call only makes sure the cache file is present and
        // fresh.
        await LoadHouseAsync(cacheDir);   // ensures the dataset file's there
        var path = Path.Combine(cacheDir, "legislators-current.json");
        using var document = JsonDocument.Parse(await File.ReadAllTextAsync(path));
        var result = new List<Senator>();
        foreach (var legislator in document.RootElement.EnumerateArray())
        {
            var currentTerm = legislator.GetProperty("terms").EnumerateArray().Last();
            if (Util.Str(currentTerm, "type") != "sen")
                continue;
            var name = legislator.GetProperty("name");
            result.Add(new Senator(Util.Str(name, "first")!, Util.Str(name, "last")!, Util.Str(name, "nickname"),
                                   Util.Str(currentTerm, "state")!,
                                   Util.Str(currentTerm, "party") switch { "Democrat" => "D", "Republican" => "R", _ => "I" },
                                   Util.Str(legislator.GetProperty("id"), "bioguide"), Util.Str(legislator.GetProperty("id"), "wikipedia")));
        }
        return result;
    }

    /// <summary>Best senator for the filing's first/last name inside one state's senators.</summary>
    public static Senator? MatchSenator(List<Senator> senators, string first, string last)
    {
        // Commas and periods become spaces, so "Smith, Jr." splits into "Smith" and "Jr".
        static string Clean(string s) => s.Replace(",", " ").Replace(".", " ").Trim();
        var lastWords = Clean(last).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Single-letter words are skipped. Matching is a case-insensitive substring test, so a
        // filing word "Lee" would also match a last name like "Leed".
        var byLast = senators.Where(s => lastWords.Any(w => w.Length > 1 && s.Last.Contains(w, StringComparison.OrdinalIgnoreCase))).ToList();
        // No hits returns null, and exactly one hit is returned without checking the first name.
        if (byLast.Count <= 1)
            return byLast.FirstOrDefault();
        var firstWords = Clean(first).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // With several last-name hits, this takes the first one whose first name or nickname
        // starts with a filing first-name word. Otherwise it falls back to the first last-name
        // hit, so the result is never null here.
        return byLast.FirstOrDefault(s =>
                   firstWords.Any(w => w.Length > 1 && (s.First.StartsWith(w, StringComparison.OrdinalIgnoreCase) ||
                                                        (s.Nickname?.StartsWith(w, StringComparison.OrdinalIgnoreCase) ?? false))))
               ?? byLast.First();
    }

    /// <summary>Portrait by bioguide id from the unitedstates images, falling back to the Wikipedia
    /// summary image.</summary>
    public static async Task<Bitmap?> PhotoAsync(string? bioguide, string cacheDir, string? wiki = null)
    {
        // The bioguide id takes priority over the wiki title as the cache key; spaces in the title
        // become underscores.
        var key = bioguide ?? wiki?.Replace(' ', '_');
        if (string.IsNullOrEmpty(key))
            return null;
        var photosDir = Path.Combine(cacheDir, "photos");
        // Invalid filename characters are dropped by splitting on them and joining the remaining
        // pieces.
        var path = Path.Combine(photosDir, string.Concat(key.Split(Path.GetInvalidFileNameChars())) + ".jpg");
        try
        {
            // A cached photo is reused with no age check.
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(photosDir);
                byte[]? bytes = null;
                if (bioguide != null)
                {
                    // Only HttpRequestException is caught here. A timeout surfaces as a different
                    // exception and reaches the outer catch, which returns null.
                    try { bytes = await Http.GetByteArrayAsync($"https://unitedstates.github.io/images/congress/225x275/{bioguide}.jpg"); }
                    catch (HttpRequestException) { /* no photo for this member – fall through */ }
                }
                // The Wikipedia summary is requested only when there is no bioguide or its image
                // download failed.
                if (bytes == null && !string.IsNullOrEmpty(wiki))
                    using (var request = new HttpRequestMessage(HttpMethod.Get, "https://en.wikipedia.org/api/rest_v1/page/summary/" + Uri.EscapeDataString(wiki.Replace(' ', '_'))))
                    {
                        request.Headers.TryAddWithoutValidation("User-Agent", "TalnoVio/1.0 (personal desktop app)");
                        using var response = await Http.SendAsync(request);   // disposed: don't leak the response
                        // A non-success status leaves bytes null, so the method returns null
                        // without caching anything.
                        if (response.IsSuccessStatusCode)
                        {
                            var summaryJson = await response.Content.ReadAsStringAsync();
                            using var summary = JsonDocument.Parse(summaryJson);
                            if (summary.RootElement.TryGetProperty("thumbnail", out var thumb) && Util.Str(thumb, "source") is { Length: > 0 } source)
                                bytes = await Http.GetByteArrayAsync(source);
                        }
                    }
                // Nothing is written to disk in this case, so a later call tries the downloads
                // again.
                if (bytes == null)
                    return null;
                await File.WriteAllBytesAsync(path, bytes);
            }
            // Any failure, including a file that cannot be decoded as an image, ends in the bare
            // catch and yields null.
            return new Bitmap(path);
        }
        catch { return null; }
    }
}
