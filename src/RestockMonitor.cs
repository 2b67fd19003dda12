/*
 * Keeps the restock watch list as indented JSON in the user data folder, and checks one product
 * page at a time through a single shared HttpClient. CheckAsync fetches the page and first decides
 * whether it was blocked. If not, it checks the HTTP status, then reads a price and a stock
 * verdict from the raw HTML. The verdict falls through four signals in order: schema.org
 * availability, then a product or og availability meta tag, then sold-out wording, then buy-button
 * wording. A caller loads the whole list, changes it and saves it whole.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TalnoVio.Desktop;

/// <summary>The restock monitor's watch list (restock-watch.json) and its stock check: fetch a product page the
/// way a browser does and read whether it can be bought (schema.org availability, the shop's product meta tags,
/// else its buy / sold-out buttons) and its price. Stores that block automated checks come back as blocked.</summary>
public static class RestockMonitor
{
    static string FilePath => Path.Combine(BotHost.UserDataDir, "restock-watch.json");

    /// <summary>
    /// One client serves every check so connections are reused, and the default headers set in
    /// Create apply to every request.
    /// </summary>
    static readonly HttpClient Http = Create();

    static HttpClient Create()
    {
        // When the 20-second timeout runs out, it surfaces as a TaskCanceledException, which
        // CheckAsync catches and reports as an unreachable page.
        var h = new HttpClient(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.All }) { Timeout = TimeSpan.FromSeconds(20) };
        // Shops answer plain clients with a bot wall; a browser's headers get the real page.
        h.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "Mozilla/5.0 (X11; Linux x86_64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/126.0 Safari/537.36");
        h.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "text/html,application/xhtml+xml");
        h.DefaultRequestHeaders.TryAddWithoutValidation("Accept-Language", "en-US,en;q=0.9");
        return h;
    }

    /// <summary>Official stores and release calendars where drops happen.</summary>
    public static readonly (string Name, string Url, string Note)[] DropSites =
    {
        ("PlayStation Direct", "https://direct.playstation.com/en-us", "Consoles · queue on drop days"),
        ("Xbox consoles (Microsoft Store)", "https://www.xbox.com/en-US/consoles", "Consoles"),
        ("My Nintendo Store", "https://www.nintendo.com/us/store/", "Consoles · exclusives"),
        ("NVIDIA GeForce", "https://www.nvidia.com/en-us/geforce/", "Founders Edition GPUs"),
        ("Pokémon Center", "https://www.pokemoncenter.com/", "Cards · exclusives"),
        ("Pop Mart", "https://www.popmart.com/us", "Blind boxes · Labubu"),
        ("Nike SNKRS", "https://www.nike.com/launch", "Sneaker drops"),
        ("adidas release dates", "https://www.adidas.com/us/release-dates", "Sneaker drops"),
    };

    public static List<WatchItem> Load()
    {
        // A missing file, or a file holding JSON null, gives an empty list. Malformed JSON also
        // gives an empty list instead of throwing; other exceptions, such as IO errors, still
        // propagate.
        try { return File.Exists(FilePath) ? JsonSerializer.Deserialize<List<WatchItem>>(File.ReadAllText(FilePath)) ?? new() : new(); }
        catch (JsonException) { return new(); }
    }

    public static void Save(List<WatchItem> items)
    {
        // The folder is created first so the first save on a new machine does not fail.
        Directory.CreateDirectory(BotHost.UserDataDir);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(items, new JsonSerializerOptions { WriteIndented = true }));
    }

    static readonly Regex Wall = new(@"captcha|access denied|are you a (?:human|robot)|unusual traffic", RegexOptions.IgnoreCase);
    static readonly Regex Availability = new(@"availability[""']?\s*(?::|content=|href=)\s*[""']?https?://schema\.org/(\w+)", RegexOptions.IgnoreCase);
    static readonly Regex MetaStock = new(@"(?:product|og):availability[""']\s+content=[""']([^""']+)", RegexOptions.IgnoreCase);
    static readonly Regex SoldOut = new(@"sold out|out of stock|currently unavailable|notify me when available", RegexOptions.IgnoreCase);
    static readonly Regex Buy = new(@"add to (?:cart|bag|basket)|buy now", RegexOptions.IgnoreCase);
    /// <summary>
    /// Group 1 takes a JSON "price" value, quoted or not; group 2 takes the content of a price meta
    /// tag or itemprop price. Only the first match in the page is used.
    /// </summary>
    static readonly Regex PriceTag = new(@"""price""\s*:\s*""?(\d+(?:\.\d+)?)|(?:product:price:amount|og:price:amount|itemprop=[""']price)[""']?\s+content=[""'](\d+(?:\.\d+)?)", RegexOptions.IgnoreCase);

    public static async Task<StockCheck> CheckAsync(string url)
    {
        try
        {
            using var res = await Http.GetAsync(url);
            var html = await res.Content.ReadAsStringAsync();
            int code = (int)res.StatusCode;
            // The block test runs before the success test, so even a 200 page that contains
            // "captcha" anywhere in its HTML is reported as blocked.
            if (code is 403 or 429 or 503 || Wall.IsMatch(html))
                return new(null, null, $"blocked by the store (HTTP {code}) - use its own app alerts");
            if (!res.IsSuccessStatusCode) return new(null, null, $"page answered HTTP {code}");
            var m = PriceTag.Match(html);
            // Parsed with the invariant culture so "19.99" reads the same on every machine. A
            // price of 0 gives no price, the same as when no price is found.
            decimal? price = m.Success && decimal.TryParse(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value,
                NumberStyles.Number, CultureInfo.InvariantCulture, out var p) && p > 0 ? p : null;
            // When schema.org availability is present it decides alone. An unrecognised term, e.g.
            // schema.org/Reserved, gives null and does not fall through to the meta tag or the
            // button text.
            bool? inStock = Availability.Match(html) is { Success: true } a ? a.Groups[1].Value.ToLowerInvariant() switch
                {
                    "instock" or "limitedavailability" or "onlineonly" or "instoreonly" or "preorder" or "presale" => true,
                    "outofstock" or "soldout" or "discontinued" or "backorder" => false,
                    _ => null,
                }
                : MetaStock.Match(html) is { Success: true } mt ? mt.Groups[1].Value.Replace(" ", "").ToLowerInvariant() is "instock" or "available" or "preorder"
                : SoldOut.IsMatch(html) ? false : Buy.IsMatch(html) ? true : null;
            return new(inStock, price, inStock switch { true => "in stock", false => "sold out", _ => "stock not shown on the page" });
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            // These cover network failures, the timeout, and a URL that is not absolute; every
            // case comes back as an unknown stock state with the exception's message.
            return new(null, null, "couldn't reach the page: " + ex.Message);
        }
    }
}
