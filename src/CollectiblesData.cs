// Public collectible price sources: TCGdex for Pokemon, Scryfall for Magic, YGOPRODeck for Yu-Gi-Oh, the
// official Steam Market for CS2 skins, Rolimons for Roblox limiteds and CoinGecko for NFT collections.
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Avalonia.Media;
using Avalonia.Threading;

namespace TalnoVio.Desktop;

public static partial class CollectiblesData
{
    /// <summary>
    /// One client is shared by every request in this class, image downloads included, so the
    /// decompression setting, the 40-second timeout and the default headers set in Create apply to
    /// all of them.
    /// </summary>
    private static readonly HttpClient Http = Create();
    /// <summary>
    /// Indexed by the Rolimons demand code. RobloxAsync clamps the code to 0..4 before indexing, so
    /// a larger code shows as the last entry, and it skips the lookup entirely when the code is -1.
    /// </summary>
    private static readonly string[] Demand = { "Terrible", "Low", "Normal", "High", "Amazing" };
    /// <summary>
    /// Indexed by the Rolimons trend code with the same 0..4 clamp as Demand. RobloxAsync also maps
    /// codes 0 and 3 to a signed TrendPct.
    /// </summary>
    private static readonly string[] TrendName = { "Lowering", "Unstable", "Stable", "Raising", "Fluctuating" };
    /// <summary>
    /// Sent whole, pipe separators included, as the name parameter when the Yu-Gi-Oh search box is
    /// empty, so an empty query still returns a fixed set of cards.
    /// </summary>
    private const string YgoClassics = "Blue-Eyes White Dragon|Dark Magician|Dark Magician Girl|Red-Eyes Black Dragon|Exodia the Forbidden One|Black Luster Soldier|Blue-Eyes Ultimate Dragon|Monster Reborn|Pot of Greed|Raigeki|Change of Heart|Jinzo|Summoned Skull|Slifer the Sky Dragon|Obelisk the Tormentor|The Winged Dragon of Ra|Ash Blossom & Joyous Spring|Accesscode Talker|Ghost Ogre & Snow Rabbit|Elemental HERO Neos";

    /// <summary>
    /// Builds the shared client once. TryAddWithoutValidation adds the headers without the strict
    /// format checks that Add applies.
    /// </summary>
    private static HttpClient Create()
    {
        var h = new HttpClient(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.All });
        h.Timeout = TimeSpan.FromSeconds(40);
        h.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "TalnoVio/1.0 (personal desktop app)");
        h.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "application/json");
        return h;
    }

    // One tcgdex card by ID, retried twice on network errors.
    internal static async Task<string> TcgdexCardAsync(string id)
    {
        // The loop has no exit condition. It ends either by returning the response body or by an
        // exception. Attempts 0 and 1 catch HttpRequestException and wait 400 ms and then 800 ms.
        // On attempt 2 the filter is false, so a third failure propagates. Other exceptions, such
        // as a timeout, are not retried.
        for (var attempt = 0; ; attempt++)
        {
            try { return await Http.GetStringAsync($"https://api.tcgdex.net/v2/en/cards/{Uri.EscapeDataString(id)}"); }
            catch (HttpRequestException) when (attempt < 2) { await Task.Delay(400 * (attempt + 1)); }
        }
    }

    /// <summary>
    /// Reads a JSON value as a double. A missing node, an object, an array, or any value that does
    /// not convert to double gives null, so callers can chain fallbacks with ??.
    /// </summary>
    private static double? D(JsonNode? n) => n is JsonValue v && v.TryGetValue<double>(out var x) ? x : null;
    // Rolimons publishes value, RAP (recent average price), demand and trend per limited; the list is
    // cached for 15 minutes.
    private const double DevexUsdPerRobux = 0.0035; // Roblox's DevEx cash-out rate per Robux
    /// <summary>
    /// Null until the first RobloxAsync call. Afterwards it holds the fetch time (local
    /// DateTime.Now) and the parsed items object that searches reuse.
    /// </summary>
    private static (DateTime At, JsonObject Items)? _rolimons;

    /// <summary>
    /// Returns element i as a long, or -1 when it is null or not an integer. Callers read -1 as
    /// "unknown". The index must exist; RobloxAsync only reads indices up to 9 from arrays it has
    /// checked hold at least 10 entries.
    /// </summary>
    private static long LongAt(JsonArray a, int i) => a[i] is JsonValue v && v.TryGetValue<long>(out var n) ? n : -1;

    /// <summary>
    /// Resolves the query to card IDs, then fetches each card's detail with at most four requests
    /// in flight and turns its prices into a CardRow. Cards that fail to load or parse come back as
    /// null and are dropped. The three brushes only choose the trend colour.
    /// </summary>
    public static async Task<List<CardRow>> PokemonAsync(string query, IBrush up, IBrush down, IBrush flat)
    {
        string q = query.Trim();
        // name:"..." search syntax carries over; otherwise the whole query is the name.
        string named = Regex.Match(q, "name:\"?([^\"*]+)").Groups[1].Value;
        // "id:sv1-1" yields the single ID "sv1-1" with no list request. Otherwise it runs a name
        // search, using "charizard" when the query is empty. Reverse followed by Take(60) keeps
        // the last 60 IDs of the listing, last first.
        var ids = q.StartsWith("id:", StringComparison.OrdinalIgnoreCase)
            ? new List<string> { q[3..].Trim() }
            : (JsonNode.Parse(await Http.GetStringAsync(
                $"https://api.tcgdex.net/v2/en/cards?name={Uri.EscapeDataString((named.Length > 0 ? named : q.Length > 0 ? q : "charizard").Trim())}&pagination:itemsPerPage=250"))?
                .AsArray() ?? new JsonArray())
                .Select(c => c?["id"]?.ToString() ?? "")
                .Where(s => s.Length > 0).Reverse().Take(60).ToList();
        // Limits the concurrent detail fetches to four. The semaphore is disposed only after
        // WhenAll has finished, because the using ends with the method.
        using var gate = new SemaphoreSlim(4);
        var tasks = ids.Select(async id =>
        {
            await gate.WaitAsync();
            try
            {
                // A null parse result becomes a null row, which is filtered out at the end.
                var n = JsonNode.Parse(await TcgdexCardAsync(id));
                if (n is null) return null;

                // TCGplayer shape: {"<printing>": {"marketPrice": ..., "midPrice": ...}, ...}
                var tcg = n["pricing"]?["tcgplayer"] as JsonObject;
                // Takes the highest positive market price across printings, using midPrice when
                // marketPrice is missing. For example, normal 2.10 and holofoil 5.40 give 5.40.
                // Max over an empty sequence of nullables returns null, so a card with no usable
                // printing has no USD price.
                var usd = tcg is null ? (double?)null : tcg
                    .Where(kv => kv.Value is JsonObject)
                    .Select(kv => D(kv.Value!["marketPrice"]) ?? D(kv.Value!["midPrice"]))
                    .Where(p => p is > 0.0).Max();

                // Cardmarket shape: {"avg7": €, "avg30": €, "trend": €} - the card's active printing.
                var cm = n["pricing"]?["cardmarket"];
                // Each Cardmarket figure falls back to its holo variant. The trend also tries
                // "avg" before "trend-holo".
                double? a7 = D(cm?["avg7"]) ?? D(cm?["avg7-holo"]);
                double? a30 = D(cm?["avg30"]) ?? D(cm?["avg30-holo"]);
                double? trend = D(cm?["trend"]) ?? D(cm?["avg"]) ?? D(cm?["trend-holo"]);
                // Percent change of the 7-day average against the 30-day average. For example, a7
                // 12 and a30 10 give (1.2 - 1) × 100 = 20. Both must be positive, which also rules
                // out dividing by zero.
                double? change = a7 is > 0 && a30 is > 0 ? (a7.Value / a30.Value - 1) * 100 : null;

                // TCGplayer's productId links straight to that exact product, which beats a name-only search.
                string? tcgId = tcg?.Where(kv => kv.Value is JsonObject).Select(kv => kv.Value?["productId"]?.ToString())
                    .FirstOrDefault(s => !string.IsNullOrEmpty(s));
                // This is a base image URL; the size suffixes /low.png and /high.png are appended
                // when the row is built.
                string img = n["image"]?.ToString() ?? "";
                var parts = new List<string>();
                // Printings without a numeric marketPrice are skipped. A missing low or high price
                // prints as 0.00.
                if (tcg is not null) foreach (var kv in tcg)
                {
                    if (kv.Value is not JsonObject o || D(o["marketPrice"]) is not double market) continue;
                    parts.Add($"TCGplayer {Pretty(kv.Key)}: ${market:N2} market " +
                              $"(low ${(D(o["lowPrice"]) ?? 0):N2} · high ${(D(o["highPrice"]) ?? 0):N2})");
                }
                // The line is added when today's or the 7-day average exists. Any missing average
                // in it prints as €0.00.
                if (D(cm?["avg1"]) is not null || a7 is not null)
                    parts.Add($"Cardmarket average: €{(D(cm?["avg1"]) ?? 0):N2} today · €{(a7 ?? 0):N2} 7-day · €{(a30 ?? 0):N2} 30-day");
                if (trend is not null) parts.Add($"Cardmarket trend price: €{trend.Value:N2}");

                // Price shows USD when present, otherwise the euro trend, otherwise a dash.
                // PriceValue, used only for sorting, is usd, else trend × 1.08, else 0. The trend
                // text rounds to whole percent, so 20.4 shows as "+20%". The colour is up above
                // +3, down below -3, and flat otherwise or when change is null.
                return new CardRow
                {
                    Id = n["id"]?.ToString() ?? id, Name = n["name"]?.ToString() ?? "", Game = "Pokémon",
                    Set = n["set"]?["name"]?.ToString() ?? "", Rarity = n["rarity"]?.ToString() ?? "",
                    Price = usd is not null ? $"${usd.Value:N2}" : trend is not null ? $"€{trend.Value:N2}" : "—",
                    PriceValue = usd ?? trend * 1.08 ?? 0,
                    Trend = change is not null ? $"{change.Value:+0;-0}% (7d vs 30d)" : "",
                    TrendFg = change is > 3 ? up : change is < -3 ? down : flat,
                    TrendPct = change,
                    Url = tcgId != null ? $"https://www.tcgplayer.com/product/{tcgId}" : $"https://www.tcgplayer.com/search/pokemon/product?q={Uri.EscapeDataString(n["name"]?.ToString() ?? "")}",
                    ImageUrl = string.IsNullOrEmpty(img) ? "" : img + "/low.png",
                    LargeImageUrl = string.IsNullOrEmpty(img) ? "" : img + "/high.png",
                    PriceLines = parts,
                };
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException) { return null; }
            finally { gate.Release(); }
        });
        // WhenAll keeps the input order. Null rows are removed, and the rest are sorted by
        // PriceValue with the highest first.
        return (await Task.WhenAll(tasks)).Where(r => r is not null).OrderByDescending(r => r!.PriceValue).ToList()!;
    }

    // "reverseHolofoil" -> "Reverse Holofoil" for display; leaves already-readable keys alone otherwise.
    private static string Pretty(string key) =>
        Regex.Replace(key, "([a-z])([A-Z0-9])", "$1 $2").Replace("1st", "1st").Replace("-", " ") is { Length: > 0 } s
            ? char.ToUpperInvariant(s[0]) + s[1..] : key;


    /// <summary>
    /// Runs one Scryfall search already ordered by USD price, highest first, and builds a row from
    /// each of the first 80 cards on the returned page.
    /// </summary>
    public static async Task<List<CardRow>> MagicAsync(string query)
    {
        // Empty or whitespace-only input uses a default query. Any other query is sent untrimmed.
        var q = query.Trim().Length == 0 ? "is:reserved usd>100" : query;
        using var resp = await Http.GetAsync($"https://api.scryfall.com/cards/search?q={Uri.EscapeDataString(q)}&order=usd&dir=desc");
        // This service answers 404 when a search matches nothing, so that case is returned as an
        // empty list rather than an error.
        if (resp.StatusCode == HttpStatusCode.NotFound) return new List<CardRow>(); // Scryfall: "no results"
        resp.EnsureSuccessStatusCode();
        var json = JsonNode.Parse(await resp.Content.ReadAsStringAsync());
        var list = new List<CardRow>();
        foreach (var card in (json?["data"]?.AsArray() ?? new JsonArray()).Take(80))
        {
            if (card is null) continue;
            var usd = CardPrice("usd");
            // The headline price is the regular price, falling back to foil and then etched foil.
            var regular = usd ?? CardPrice("usd_foil") ?? CardPrice("usd_etched");
            // Double-faced cards carry no top-level image_uris, so the first face's image is used
            // instead.
            var img = card["image_uris"]?["small"]?.ToString()
                      ?? card["card_faces"]?[0]?["image_uris"]?["small"]?.ToString() ?? "";
            // The large image falls back to the small one.
            var large = card["image_uris"]?["normal"]?.ToString()
                        ?? card["card_faces"]?[0]?["image_uris"]?["normal"]?.ToString() ?? img;
            var parts = new List<string>();
            // Each price that parses adds one line. MTGO prices are shown with a "tix " prefix
            // instead of a currency sign.
            foreach (var (k, label, cur) in new[]
            {
                ("usd", "Regular", "$"), ("usd_foil", "Foil", "$"), ("usd_etched", "Etched foil", "$"),
                ("eur", "Cardmarket", "€"), ("eur_foil", "Cardmarket foil", "€"), ("tix", "MTGO", "tix "),
            })
                if (CardPrice(k) is double p) parts.Add($"{label}: {cur}{p:N2}");
            // Set shows the first four characters of released_at; when that field is missing,
            // ?[..4] gives null and nothing is printed after the dot. Trend shows the foil price
            // only when it differs from the headline, so a card whose headline already is the foil
            // price shows none. The link prefers the TCGplayer purchase URL over the Scryfall
            // page.
            list.Add(new CardRow
            {
                Id = card["id"]?.ToString() ?? "", Name = card["name"]?.ToString() ?? "", Game = "Magic",
                Set = $"{card["set_name"]} · {card["released_at"]?.ToString()?[..4]}",
                Rarity = card["rarity"]?.ToString() ?? "",
                Price = regular is not null ? $"${regular.Value:N2}" : "—",
                PriceValue = regular ?? 0,
                Trend = CardPrice("usd_foil") is double f && f != regular ? $"foil ${f:N2}" : "",
                Url = card["purchase_uris"]?["tcgplayer"]?.ToString() ?? card["scryfall_uri"]?.ToString() ?? "",
                ImageUrl = img, LargeImageUrl = large, PriceLines = parts,
            });
            // A local function declared after its use that reads the current loop's card. Prices
            // arrive as strings and are parsed with the invariant culture, so "1.50" reads
            // correctly under any locale. Missing or unparsable prices give null.
            double? CardPrice(string k) =>
                double.TryParse(card["prices"]?[k]?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
        }
        return list;
    }

    /// <summary>
    /// Looks cards up by passcode, by a fuzzy name search (up to 80 results) or by the fixed
    /// classic names. It builds one row per card from its printings and shop prices, then sorts all
    /// rows by value.
    /// </summary>
    public static async Task<List<CardRow>> YugiohAsync(string query)
    {
        string q = query.Trim();
        // id: is an exact card lookup (set rows reuse the card's own passcode); anything else is a name search.
        var url = q.StartsWith("id:", StringComparison.OrdinalIgnoreCase)
            ? $"https://db.ygoprodeck.com/api/v7/cardinfo.php?id={Uri.EscapeDataString(q[3..].Trim())}"
            : q.Length == 0
                ? $"https://db.ygoprodeck.com/api/v7/cardinfo.php?name={Uri.EscapeDataString(YgoClassics)}"
                : $"https://db.ygoprodeck.com/api/v7/cardinfo.php?fname={Uri.EscapeDataString(q)}&num=80&offset=0";
        using var resp = await Http.GetAsync(url);
        // This API reports "no results" as 400 or 404, so both are returned as an empty list.
        if (resp.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.NotFound) return new List<CardRow>(); // "no results"
        resp.EnsureSuccessStatusCode();
        var json = JsonNode.Parse(await resp.Content.ReadAsStringAsync());
        var list = new List<CardRow>();
        foreach (var card in json?["data"]?.AsArray() ?? new JsonArray())
        {
            if (card is null) continue;
            var sets = card["card_sets"]?.AsArray() ?? new JsonArray();
            // A printing whose price is missing or unparsable counts as 0, so it never becomes
            // topPrint unless every price is 0.
            var printings = sets.Select(s => (
                Name: s?["set_name"]?.ToString() ?? "",
                Code: s?["set_code"]?.ToString() ?? "",
                Rarity: s?["set_rarity"]?.ToString() ?? "",
                Price: double.TryParse(s?["set_price"]?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0)).ToList();
            // This is the most expensive printing, since the order is descending;
            // with no printings it is the default tuple, whose Name is null.
            var topPrint = printings.OrderByDescending(s => s.Price).FirstOrDefault();
            // Unlike the printing prices, CardPrice turns zero into null, so a listed 0.00 shows
            // as no price.
            var tcg = CardPrice("tcgplayer_price");
            var parts = new List<string>();
            foreach (var (k, label, cur) in new[]
            {
                ("tcgplayer_price", "TCGplayer (cheapest print)", "$"), ("cardmarket_price", "Cardmarket", "€"),
                ("ebay_price", "eBay", "$"), ("amazon_price", "Amazon", "$"), ("coolstuffinc_price", "CoolStuffInc", "$"),
            })
                if (CardPrice(k) is double p) parts.Add($"{label}: {cur}{p:N2}");
            // Adds up to six priced printings, highest first, after the shop lines.
            parts.AddRange(printings.Where(s => s.Price > 0).OrderByDescending(s => s.Price).Take(6)
                .Select(s => $"{s.Code} {s.Rarity}: ${s.Price:N2} ({s.Name})"));
            // Only the first image entry is used.
            var img = card["card_images"]?[0];
            var name = card["name"]?.ToString() ?? "";
            // Price shows the top printing when it beats the TCGplayer price, with null counted as
            // 0. For example, top 45.00 and tcg 0.30 give "$45.00" plus the trend "cheapest print
            // $0.30". With a top price of 0 and tcg null, both the price and the trend are empty
            // ("—" and "").
            list.Add(new CardRow
            {
                Id = card["id"]?.ToString() ?? "", Name = name, Game = "Yu-Gi-Oh!",
                Set = !string.IsNullOrEmpty(topPrint.Name) ? $"{topPrint.Name} · {printings.Count} prints" : card["type"]?.ToString() ?? "",
                Rarity = !string.IsNullOrEmpty(topPrint.Rarity) ? $"Top print: {topPrint.Rarity}" : card["type"]?.ToString() ?? "",
                Price = topPrint.Price > tcg.GetValueOrDefault() ? $"${topPrint.Price:N2}" : tcg is not null ? $"${tcg:N2}" : "—",
                PriceValue = Math.Max(tcg.GetValueOrDefault(), topPrint.Price),
                Trend = topPrint.Price > tcg && tcg is not null ? $"cheapest print ${tcg:N2}" : "",
                Url = $"https://www.tcgplayer.com/search/yugioh/product?q={Uri.EscapeDataString(name)}",
                ImageUrl = img?["image_url_small"]?.ToString() ?? "",
                LargeImageUrl = img?["image_url"]?.ToString() ?? "",
                PriceLines = parts,
            });
            // Reads the first card_prices entry. Values that are zero, negative or unparsable give
            // null.
            double? CardPrice(string k) =>
                double.TryParse(card["card_prices"]?[0]?[k]?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && d > 0 ? d : null;
        }
        // Sorting happens after all rows are built, so the API's own order is discarded.
        return list.OrderByDescending(r => r.PriceValue).ToList();
    }

    /// <summary>
    /// Splits a trailing wear grade in parentheses off a market hash name. For example, "AK-47 |
    /// Redline (Field-Tested)" gives ("Field-Tested", "AK-47 | Redline"). Names without a known
    /// grade come back as ("", hash). The tuple's Rarity field holds the wear grade.
    /// </summary>
    internal static (string Rarity, string HashName) Cs2Wear(string hash)
    {
        var m = Regex.Match(hash, @"^(.*) \((Factory New|Minimal Wear|Field-Tested|Well-Worn|Battle-Scarred)\)$");
        return m.Success ? (m.Groups[2].Value, m.Groups[1].Value) : ("", hash);
    }

    /// <summary>
    /// Pages through Steam Market search results for the query, highest price first, then builds
    /// one row per distinct hash name with prices converted from cents.
    /// </summary>
    public static async Task<List<CardRow>> Cs2Async(string query)
    {
        var q = query.Trim();
        // Steam's listings endpoint is one page per call; fetch up to four pages of ten for the top listings
        // by price. A rate limit (about 20/minute) keeps whatever pages already came in.
        var found = new List<JsonNode>();
        // Start offsets are 0, 10, 20 and 30, so at most 40 results are read.
        for (var start = 0; start < 40; start += 10)
        {
            var url = $"https://steamcommunity.com/market/search/render/?appid=730&norender=1&start={start}&count=10&sort_column=price&sort_dir=desc&query={Uri.EscapeDataString(q)}";
            using var resp = await Http.GetAsync(url);
            // A 429 on the first page throws with a readable message. On a later page the loop
            // stops and keeps the earlier pages.
            if (resp.StatusCode == HttpStatusCode.TooManyRequests)
            {
                if (found.Count > 0) break; // keep what we already have
                throw new HttpRequestException("Steam is rate-limiting (about 20 searches a minute) - wait a moment and search again.");
            }
            resp.EnsureSuccessStatusCode();
            var json = JsonNode.Parse(await resp.Content.ReadAsStringAsync());
            // Null entries are dropped here, so every node in found is non-null.
            var batch = (json?["results"]?.AsArray() ?? new JsonArray()).Where(x => x is not null).Select(x => x!).ToList();
            found.AddRange(batch);
            // The loop stops on a short page or once total_count is reached. If total_count is
            // missing it reads as 0, so the loop stops after the first page.
            if (batch.Count < 10 || found.Count >= (D(json?["total_count"]) ?? 0)) break;
            // Pauses between page requests.
            await Task.Delay(350);
        }
        var list = new List<CardRow>();
        // The same item can come back on two pages; keep it once.
        foreach (var it in found.DistinctBy(x => x["hash_name"]?.ToString()))
        {
            if (it is null) continue;
            // Falls back to the display name when hash_name is absent.
            var hash = it["hash_name"]?.ToString() ?? it["name"]?.ToString() ?? "";
            var (rarity, itemName) = Cs2Wear(hash);
            // sell_price is in cents, so 12345 shows as $123.45. The seller line divides by 1.15,
            // so a $115.00 listing shows about $100.00.
            var cents = D(it["sell_price"]) ?? 0;
            var count = D(it["sell_listings"]) ?? 0;
            var icon = it["asset_description"]?["icon_url"]?.ToString() ?? "";
            var type = it["asset_description"]?["type"]?.ToString() ?? "";
            // The icon value is a path fragment appended to the Steam image host with a 256 or 512
            // size suffix. Items without an icon get no image.
            list.Add(new CardRow
            {
                Id = hash, Name = itemName, Game = "CS2", Set = type,
                Rarity = rarity.Length > 0 ? rarity : "",
                Price = cents > 0 ? $"${cents / 100:N2}" : "—", PriceValue = cents / 100,
                Trend = $"{count:N0} listed",
                Url = $"https://steamcommunity.com/market/listings/730/{Uri.EscapeDataString(hash)}",
                ImageUrl = icon.Length > 0 ? $"https://community.cloudflare.steamstatic.com/economy/image/{icon}/256fx256f" : "",
                LargeImageUrl = icon.Length > 0 ? $"https://community.cloudflare.steamstatic.com/economy/image/{icon}/512fx512f" : "",
                PriceLines = new List<string>
                {
                    $"Steam Market lowest listing: ${cents / 100:N2} ({count:N0} for sale)",
                    $"You'd receive about ${cents / 100 / 1.15:N2} selling on Steam (after the ~15% fee), and it's Steam Wallet money, not cash.",
                    "Third-party markets (Buff163, CSFloat, Skinport) often trade 10–30% under Steam and pay out real money.",
                },
            });
        }
        return list;
    }

    /// <summary>
    /// Filters the cached Rolimons item list by name or acronym, keeps the 80 highest-valued
    /// matches, adds thumbnails from one batched Roblox request, and converts each match into a
    /// row.
    /// </summary>
    public static async Task<List<CardRow>> RobloxAsync(string query)
    {
        // Refetches when nothing is cached or the cache is older than 15 minutes.
        if (_rolimons is null || DateTime.Now - _rolimons.Value.At > TimeSpan.FromMinutes(15))
        {
            // A failed fetch throws before the assignment, so the previous cache, if any, stays as
            // it was.
            var json = JsonNode.Parse(await Http.GetStringAsync("https://www.rolimons.com/itemapi/itemdetails"));
            // A response without an items object caches an empty object for the full 15 minutes,
            // so searches find nothing until the cache expires.
            _rolimons = (DateTime.Now, json?["items"] as JsonObject ?? new JsonObject());
        }
        var items = _rolimons.Value.Items;
        var q = query.Trim();
        // Each item is an array of at least 10 entries: 0 name, 1 acronym, 2 RAP, 3 value, 5
        // demand, 6 trend, and 7 to 9 are the projected, hyped and rare flags. A value of 0 or -1
        // falls back to RAP. The name matches by substring, but the acronym must match exactly,
        // ignoring case.
        var picked = items.Select(kv => (kv.Key, a: kv.Value as JsonArray)).Where(x => x.a is not null && x.a.Count >= 10)
            .Select(x =>
            {
                var a = x.a!;
                string nm = a[0]?.ToString() ?? "", acr = a[1]?.ToString() ?? "";
                long rap = LongAt(a, 2), rawValue = LongAt(a, 3), demand = LongAt(a, 5), trend = LongAt(a, 6);
                return (id: x.Key, nm, acr, rap, value: rawValue > 0 ? rawValue : rap, demand, trend,
                    state: (projected: LongAt(a, 7) == 1, hyped: LongAt(a, 8) == 1, rare: LongAt(a, 9) == 1));
            })
            .Where(x => q.Length == 0 || x.nm.Contains(q, StringComparison.OrdinalIgnoreCase) || x.acr.Equals(q, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(x => x.value).Take(80).ToList();
        // Maps asset ID to thumbnail URL. If the batch request fails, the map stays empty and the
        // rows simply have no images.
        Dictionary<string, string> thumbs = new();
        try
        {
            // Thumbnail batch: one request for all 80 instead of 80 separate lookups.
            var thumbsJson = await Http.GetStringAsync($"https://thumbnails.roblox.com/v1/assets?assetIds={string.Join(",", picked.Select(p => p.id))}&size=420x420&format=Png");
            foreach (var t in (JsonNode.Parse(thumbsJson)?["data"]?.AsArray() ?? new JsonArray()))
            {
                var url = t?["imageUrl"]?.ToString();
                // targetId is used as a string key so it matches the Rolimons item IDs used in the
                // lookup below.
                if (!string.IsNullOrEmpty(url)) thumbs[t!["targetId"]?.ToString() ?? ""] = url;
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException) { }
        return picked.Select(x =>
        {
            var flags = new List<string>();
            // The flags appear in this order: Rare, Projected, Hyped.
            if (x.state.rare) flags.Add("Rare");
            if (x.state.projected) flags.Add("⚠ Projected (RAP inflated)");
            if (x.state.hyped) flags.Add("Hyped");
            // PriceValue converts Robux at the DevEx rate; for example, R$ 10,000 × 0.0035 = 35.
            // Trend shows the trend name when the code is known, and otherwise a rounded dollar
            // estimate. TrendPct is -5 for code 0, +5 for code 3, and null for every other code.
            // Empty demand or flag parts are dropped before joining.
            return new CardRow
            {
                Id = x.id, Name = x.nm, Game = "Roblox",
                Set = $"Value R$ {x.value:N0} · RAP R$ {x.rap:N0}",
                Rarity = string.Join(" · ", new[] { x.demand >= 0 ? $"Demand: {Demand[Math.Clamp((int)x.demand, 0, 4)]}" : "", string.Join(" · ", flags) }.Where(s => s.Length > 0)),
                Price = $"R$ {x.value:N0}", PriceValue = x.value * DevexUsdPerRobux,
                Trend = x.trend >= 0 ? TrendName[Math.Clamp((int)x.trend, 0, 4)] : $"≈ ${x.value * DevexUsdPerRobux:N0}",
                TrendPct = x.trend == 0 ? -5 : x.trend == 3 ? 5 : null,
                Url = $"https://www.rolimons.com/item/{x.id}",
                ImageUrl = thumbs.GetValueOrDefault(x.id, ""), LargeImageUrl = thumbs.GetValueOrDefault(x.id, ""),
                PriceLines = new List<string>
                {
                    $"Rolimons value: R$ {x.value:N0}",
                    $"Recent average sale price (RAP): R$ {x.rap:N0}",
                    $"≈ ${x.value * DevexUsdPerRobux:N2} at the DevEx cash-out rate · ≈ ${x.value * 0.0125:N2} at the price of buying Robux",
                    x.demand >= 0 ? $"Demand: {Demand[Math.Clamp((int)x.demand, 0, 4)]} · Trend: {(x.trend >= 0 ? TrendName[Math.Clamp((int)x.trend, 0, 4)] : "n/a")}" : "",
                    "Roblox limiteds can only be traded on Roblox; selling for real money breaks Roblox's rules.",
                }.Where(s => s.Length > 0).ToList(),
            };
        }).ToList();
    }

    /// <summary>
    /// Both helpers only build search links with an escaped query; no request is made.
    /// </summary>
    public static string StockXSearch(string q) => $"https://stockx.com/search?s={Uri.EscapeDataString(q)}";
    public static string EbaySold(string q) => $"https://www.ebay.com/sch/i.html?_nkw={Uri.EscapeDataString(q)}&LH_Sold=1&LH_Complete=1";

    // Re-prices one held item for the portfolio by re-running its game's search.
    public static async Task<CardRow?> PriceOfAsync(string game, string id, string name,
        IBrush up, IBrush down, IBrush flat)
    {
        // NFT rows are re-priced through the per-collection detail and its 30-minute cache.
        if (game == "NFT")
        {
            return await NftDetailAsync(id);
        }
        // Magic searches for the exact name using the ! syntax, after cutting everything from " ("
        // onward; for example, "Black Lotus (Alpha)" becomes Black Lotus. CS2 searches by the hash
        // name stored as the ID. Any game not listed here is treated as Pokémon.
        var found = game switch
        {
            "Magic" => await MagicAsync($"!\"{name.Split(" (")[0]}\""),
            "Yu-Gi-Oh!" => await YugiohAsync($"id:{id}"),
            "CS2" => await Cs2Async(id),
            "Roblox" => await RobloxAsync(name.Split(" (")[0]),
            _ => await PokemonAsync($"id:{id}", up, down, flat),
        };
        // Prefers the row whose ID matches exactly, then falls back to the first row. The result
        // is null when the search returned nothing.
        return found.FirstOrDefault(r => r.Id == id) ?? found.FirstOrDefault();
    }

    // Card thumbnails are cached to disk (keyed by a hash of the URL, subfolder collectibles) so you
    // see your portfolio as pictures, and a restart doesn't refetch them.
    public static async Task<Avalonia.Media.Imaging.Bitmap?> ImageAsync(string url, string cacheDir)
    {
        // An empty URL means the row has no image, so there is nothing to load.
        if (url.Length == 0) return null;
        try
        {
            var dir = Path.Combine(cacheDir, "collectibles"); Directory.CreateDirectory(dir);
            // The file name is the first 16 hex characters of the URL's SHA-1 hash, so the same
            // URL always maps to the same file. LoadImagesAsync uses the same scheme and shares
            // these files.
            var file = Path.Combine(dir, Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(url)))[..16] + ".img");
            // Downloads only when the file is absent; an existing file is reused as it is.
            if (!File.Exists(file)) await File.WriteAllBytesAsync(file, await Http.GetByteArrayAsync(url));
            return new Avalonia.Media.Imaging.Bitmap(file);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or ArgumentException or InvalidOperationException) { return null; }
    }

    /// <summary>
    /// Fills in row images in bulk, with at most six downloads or decodes running at once. It uses
    /// the same cache files as ImageAsync.
    /// </summary>
    public static async Task LoadImagesAsync(IEnumerable<CardRow> rows, string cacheDir)
    {
        var dir = Path.Combine(cacheDir, "collectibles"); Directory.CreateDirectory(dir);
        using var gate = new SemaphoreSlim(6);
        await Task.WhenAll(rows.Where(r => r.ImageUrl.Length > 0).Select(async r =>
        {
            await gate.WaitAsync();
            try
            {
                var file = Path.Combine(dir, Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(r.ImageUrl)))[..16] + ".img");
                if (!File.Exists(file)) await File.WriteAllBytesAsync(file, await Http.GetByteArrayAsync(r.ImageUrl));
                var bmp = new Avalonia.Media.Imaging.Bitmap(file);
                // The bitmap is created on the worker, and the row's Image property is assigned on
                // the UI thread through Post.
                Dispatcher.UIThread.Post(() => r.Image = bmp);
            }
            catch { }
            finally { gate.Release(); }
        }));
    }

    // NFT market data has no per-item card IDs: it is collection-level from CoinGecko (a free key-free API),
    // so the numbers refresh at most every 30 minutes and every NFT shows its collection floor.
    private static readonly Dictionary<string, (DateTime At, CardRow Row)> NftCache = new();

    /// <summary>
    /// Returns one collection's row, served from NftCache when it is under 30 minutes old.
    /// Otherwise it fetches the CoinGecko detail, builds the row and caches it.
    /// </summary>
    private static async Task<CardRow?> NftDetailAsync(string id)
    {
        // The lock covers only this check, because an await cannot sit inside a lock.
        lock (NftCache) if (NftCache.TryGetValue(id, out var cached) && DateTime.Now - cached.At < TimeSpan.FromMinutes(30)) return cached.Row;
        string text = "";
        // Tries up to three times on 429, waiting 2.5 s, 5 s and then 7.5 s. After three 429s the
        // text stays empty and the method returns null. Any other error status throws from
        // EnsureSuccessStatusCode.
        for (var i = 0; i < 3; i++)
        {
            using var resp = await Http.GetAsync($"https://api.coingecko.com/api/v3/nfts/{Uri.EscapeDataString(id)}");
            if (resp.StatusCode == HttpStatusCode.TooManyRequests) { await Task.Delay(2500 * (i + 1)); continue; }
            resp.EnsureSuccessStatusCode();
            text = await resp.Content.ReadAsStringAsync();
            break;
        }
        if (text.Length == 0) return null;
        var n = JsonNode.Parse(text);
        if (n is null) return null;
        double? floor = D(n["floor_price"]?["usd"]);
        double? floorNative = D(n["floor_price"]?["native_currency"]);
        string sym = n["native_currency_symbol"]?.ToString()?.ToUpperInvariant() ?? "";
        double? change24 = D(n["floor_price_in_usd_24h_percentage_change"]);
        double? vol24 = D(n["volume_24h"]?["usd"]);
        double? cap = D(n["market_cap"]?["usd"]);
        // Price is rounded to whole dollars, so 41234.5 shows as "$41,235", while the native floor
        // keeps up to three decimals. The link prefers the collection's homepage and falls back to
        // its CoinGecko page.
        CardRow result = new()
        {
            Id = id,
            Name = n["name"]?.ToString() ?? id,
            Game = "NFT",
            Set = $"{n["asset_platform_id"]} · {(D(n["total_supply"]) ?? 0):N0} items · {(D(n["number_of_unique_addresses"]) ?? 0):N0} owners",
            Rarity = floorNative is not null ? $"Floor {floorNative:0.###} {sym}" : "",
            Price = floor is not null ? $"${floor:N0}" : "—",
            PriceValue = floor ?? 0,
            Trend = change24 is not null ? $"{change24:+0.0;-0.0}% 24h" : "",
            TrendPct = change24,
            Url = n["links"]?["homepage"]?.ToString() is { Length: > 0 } h ? h : $"https://www.coingecko.com/en/nft/{id}",
            ImageUrl = n["image"]?["small"]?.ToString() ?? "",
            LargeImageUrl = n["image"]?["small_2x"]?.ToString() ?? n["image"]?["small"]?.ToString() ?? "",
            PriceLines = new[]
            {
                floor is not null ? $"Floor (cheapest listing): ${floor:N2}{(floorNative is not null ? $" = {floorNative:0.####} {sym}" : "")}" : "",
                change24 is not null ? $"Floor change: {change24:+0.0;-0.0}% in 24h" : "",
                vol24 is not null ? $"Traded in 24h: ${vol24:N0}" : "",
                cap is not null ? $"Collection value (floor × supply): ${cap:N0}" : "",
                "NFT floors swing wildly and can go to zero; most collections are hard to sell quickly.",
            }.Where(s => s.Length > 0).ToList(),
        };
        // Only successfully built rows are cached; a null result is never stored.
        lock (NftCache) NftCache[id] = (DateTime.Now, result);
        return result;
    }

    /// <summary>
    /// Collection IDs to browse when the market-cap list fails or comes back empty.
    /// </summary>
    private static readonly string[] TopNftIds =
    {
        "cryptopunks", "autoglyphs", "bored-ape-yacht-club", "pudgy-penguins", "chromie-squiggle-by-snowfro",
        "fidenza-by-tyler-hobbs", "mutant-ape-yacht-club", "azuki", "milady-maker", "doodles-official",
    };
    /// <summary>
    /// Cache for the empty-query browse result, which NftsAsync reuses for 30 minutes.
    /// </summary>
    private static (DateTime At, List<CardRow> Rows)? _nftTop;

    /// <summary>
    /// With a query, it searches CoinGecko for up to six matching collections. With an empty query,
    /// it browses the top collections by market cap plus trending ones, or returns the cached
    /// browse. The collections' detail rows come first, sorted by floor price, followed by the
    /// trending rows.
    /// </summary>
    public static async Task<List<CardRow>> NftsAsync(string query)
    {
        var q = query.Trim();
        var ids = new List<string>();
        if (q.Length > 0)
        {
            // A failure in this search request propagates to the caller.
            var s = JsonNode.Parse(await Http.GetStringAsync($"https://api.coingecko.com/api/v3/search?query={Uri.EscapeDataString(q)}"));
            ids.AddRange((s?["nfts"]?.AsArray() ?? new JsonArray()).Select(x => x?["id"]?.ToString() ?? "").Where(x => x.Length > 0).Take(6));
        }
        // Empty query = "browse the market": the big collections by market cap, plus what's trending on
        // CoinGecko right now, with floor/volume and 24h change from the per-collection detail endpoint.
        // The browse makes one CoinGecko call per collection; the result changes slowly, so it's cached.
        else if (_nftTop is { } t && DateTime.Now - t.At < TimeSpan.FromMinutes(30)) return t.Rows;
        else
        {
            try
            {
                // The top 10 collections by market cap. If this fails, ids stays empty and the
                // fallback list is used below.
                var top = JsonNode.Parse(await Http.GetStringAsync("https://api.coingecko.com/api/v3/nfts/list?order=market_cap_usd_desc&per_page=10&page=1"));
                ids.AddRange((top?.AsArray() ?? new JsonArray()).Select(x => x?["id"]?.ToString() ?? "").Where(x => x.Length > 0));
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException) { }
            if (ids.Count == 0) ids.AddRange(TopNftIds); // rate-limited or blocked: still browse something
        }
        var list = new List<CardRow>();
        // Trending is only appended for the empty-query browse.
        if (q.Length == 0)
        {
            try
            {
                // Trending rows are built directly from this response with PriceValue 0, because
                // it gives only a native-currency floor.
                foreach (var n in JsonNode.Parse(await Http.GetStringAsync("https://api.coingecko.com/api/v3/search/trending"))?["nfts"]?.AsArray() ?? new JsonArray())
                {
                    if (n is null) continue;
                    var native = D(n["floor_price_in_native_currency"]);
                    string sym = n["native_currency_symbol"]?.ToString()?.ToUpperInvariant() ?? "";
                    var change = D(n["floor_price_24h_percentage_change"]);
                    list.Add(new CardRow
                    {
                        Id = n["id"]?.ToString() ?? "",
                        Name = $"🔥 {n["name"]}", Game = "NFT",
                        Set = "Trending on CoinGecko",
                        Rarity = n["data"]?["h24_volume"]?.ToString() is { Length: > 0 } vol ? $"24h volume {vol}" : "",
                        Price = native is not null ? $"{native:0.####} {sym}" : "—",
                        PriceValue = 0,
                        Trend = change is not null ? $"{change:+0.0;-0.0}% 24h" : "",
                        TrendPct = change,
                        Url = $"https://www.coingecko.com/en/nft/{n["id"]}",
                        ImageUrl = n["thumb"]?.ToString() ?? "",
                        LargeImageUrl = n["thumb"]?.ToString() ?? "",
                        PriceLines = new[]
                        {
                            native is not null ? $"Floor: {native:0.####} {sym}" : "",
                            change is not null ? $"Floor change: {change:+0.0;-0.0}% in 24h" : "",
                            "Trending = most searched on CoinGecko right now, not a recommendation.",
                        }.Where(x => x.Length > 0).ToList(),
                    });
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException) { }
        }
        var details = new List<CardRow>();
        // Detail requests run one after another, each of them possibly retrying. A failing
        // collection is skipped rather than ending the browse.
        foreach (var id in ids.Distinct())
        {
            try { if (await NftDetailAsync(id) is { } row) details.Add(row); }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException) { }
        }
        var detailed = details.OrderByDescending(r => r.PriceValue).ToList();
        // Detail rows sorted by floor come first, and trending rows follow in the order the API
        // returned them.
        var sorted = detailed.Concat(list).ToList();
        // An empty result is reported as a rate limit, because failed detail fetches and the
        // trending request are swallowed on the way here.
        if (sorted.Count == 0) throw new HttpRequestException("CoinGecko is rate-limiting right now (free tier) - try again in a minute.");
        // Cache only the healthy path: a rate-limited run that salvaged a couple of rows would
        // otherwise stand in for the next 30 minutes.
        if (q.Length == 0 && details.Count >= 5) _nftTop = (DateTime.Now, sorted);
        // The browse result is cached only when the query is empty and at least five detail rows
        // loaded.
        return sorted;
    }
}
