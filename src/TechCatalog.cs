/*
 * Holds a fixed catalog of hardware to watch for restocks, plus rare consoles and games to hunt,
 * and helpers that turn free text into store and marketplace search URLs. Each hot product lists
 * its own product pages first. With and Retail then add five general retailer searches built from
 * one short query string. Every query passes through Q, which percent-escapes it with
 * Uri.EscapeDataString before it goes into a URL. Rare items carry a plain Search string instead
 * of store listings.
 */
namespace TalnoVio.Desktop;

/// <summary>A store listing with an exact product page. AutoCheck=true means the watcher can read its stock.</summary>
public sealed record TechStore(string Store, string Url, bool AutoCheck);

/// <summary>
/// Msrp is display text such as "$1,999", not a number, so sorting or comparing prices needs
/// parsing first. Stores keeps its order: With puts the product's own listings ahead of the
/// retailer searches, so the PS5 Pro entry ends up with 2 + 5 = 7 stores. The handheld entry is
/// built without With, so it has one listing and no retailer searches.
/// </summary>
public sealed record TechProduct(string Name, string Category, string Msrp, TechStore[] Stores);

/// <summary>Rare/valuable game, console, or accessory to hunt.</summary>
public sealed record RareItem(string Name, string Platform, string Year, string Why, string Search);

/// <summary>
/// The three catalog arrays are static readonly, which only stops the fields from being reassigned.
/// Their elements, and each product's Stores array, can still be replaced in place, and every user
/// of the class would see that change. In Hot, only some manufacturer listings are marked AutoCheck
/// true; every retailer search is added with false. The link builders only return URLs and make no
/// network call. EbaySold hands the raw query on to CollectiblesData, while EbayLive and
/// PriceCharting escape it here. For rare items, Name is display text with the platform in
/// parentheses, while Search is a shorter query, for example "Stadium Events NES".
/// </summary>
public static class TechCatalog
{
    /// <summary>Broad retailer searches.</summary>
    static string Q(string s) => Uri.EscapeDataString(s);
    /// <summary>
    /// Builds a new array on each call, so no two products share one Stores array. The query is
    /// escaped once per retailer: "RTX 5090" becomes "RTX%205090" and fills the search parameter of
    /// each of the five URLs. These are search result pages, not exact product pages, and all five
    /// are marked AutoCheck false.
    /// </summary>
    static TechStore[] Retail(string q) => new[]
    {
        new TechStore("Best Buy",  $"https://www.bestbuy.com/site/searchpage.jsp?st={Q(q)}", false),
        new TechStore("Target",    $"https://www.target.com/s?searchTerm={Q(q)}", false),
        new TechStore("Walmart",   $"https://www.walmart.com/search?q={Q(q)}", false),
        new TechStore("GameStop",  $"https://www.gamestop.com/search/?q={Q(q)}", false),
        new TechStore("Amazon",    $"https://www.amazon.com/s?k={Q(q)}", false),
    };
    // Manufacturer-first list, then Best Buy/Target/Walmart/GameStop/Amazon.
    static TechStore[] With(TechStore[] first, string q) => [.. first, .. Retail(q)];

    /// <summary>eBay sold-listings search.</summary>
    public static string EbaySold(string q) => CollectiblesData.EbaySold(q);
    /// <summary>eBay active listings.</summary>
    public static string EbayLive(string q) => $"https://www.ebay.com/sch/i.html?_nkw={Q(q)}&_sop=10";   // _sop=10 = newly listed
    /// <summary>PriceCharting price search.</summary>
    public static string PriceCharting(string q) => $"https://www.pricecharting.com/search-products?q={Q(q)}&type=prices";

    /// <summary>Hot tech to watch.</summary>
    public static readonly TechProduct[] Hot =
    [
        new TechProduct("Xbox Series X",          "Console",  "$799.99", With([new("Microsoft Store", "https://www.microsoft.com/en-us/d/xbox-series-x/8wj714n3rbtl", true)], "Xbox Series X console")),
        new TechProduct("Xbox Series S",          "Console",  "$499.99", With([new("Microsoft Store", "https://www.microsoft.com/en-us/d/xbox-series-s/942j774tp9jn", true)], "Xbox Series S console")),
        new TechProduct("Nintendo Switch 2",      "Console",  "$499.99", With([new("Nintendo Store", "https://www.nintendo.com/us/store/products/nintendo-switch-2-system-123669/", true)], "Nintendo Switch 2 console")),
        new TechProduct("PlayStation 5 Pro",      "Console",  "$749.99", With([new("PlayStation.com", "https://www.playstation.com/en-us/ps5/ps5-pro/", true), new("PlayStation Direct", "https://direct.playstation.com/en-us", false)], "PS5 Pro console")),
        new TechProduct("PlayStation 5 (Slim)",   "Console",  "$549.99", With([new("PlayStation Direct", "https://direct.playstation.com/en-us", false)], "PS5 Slim console")),
        new TechProduct("Steam Deck OLED",        "Handheld", "$549",    [new("Steam", "https://store.steampowered.com/steamdeck", false)]),
        new TechProduct("Meta Quest 3",           "VR",       "$499",    With([new("Meta", "https://www.meta.com/quest/quest-3/", false)], "Meta Quest 3")),
        new TechProduct("NVIDIA RTX 5090",        "GPU",      "$1,999",  With([new("NVIDIA", "https://www.nvidia.com/en-us/geforce/graphics-cards/50-series/rtx-5090/", true)], "RTX 5090")),
        new TechProduct("NVIDIA RTX 5080",        "GPU",      "$999",    With([new("NVIDIA", "https://www.nvidia.com/en-us/geforce/graphics-cards/50-series/rtx-5080/", true)], "RTX 5080")),
        new TechProduct("iPhone 17 Pro",          "Phone",    "$1,099",  With([new("Apple", "https://www.apple.com/shop/buy-iphone/iphone-17-pro", true)], "iPhone 17 Pro")),
    ];

    /// <summary>Rare consoles - tracked for appreciation, not flips.</summary>
    public static readonly RareItem[] RareConsoles =
    [
        new("Nintendo 64 Funtastic colors", "Nintendo", "1999-2000", "limited color runs; boxed ones climbing", "Nintendo 64 Funtastic console"),
        new("Panasonic Q (GameCube + DVD)", "Nintendo", "2001", "Japan-only, tiny production", "Panasonic Q GameCube"),
        new("Nintendo 64DD", "Nintendo", "1999", "Japan-only disk add-on", "Nintendo 64DD"),
        new("Nintendo Virtual Boy", "Nintendo", "1995", "flop turned cult collectible", "Nintendo Virtual Boy complete"),
        new("Game Boy Micro", "Nintendo", "2005", "small run; faceplates add value", "Game Boy Micro"),
        new("Switch OLED Zelda / Pokémon editions", "Nintendo", "2022-2023", "special editions sold out fast", "Switch OLED Zelda Tears of the Kingdom edition"),
        new("SNES Jr (Mini model)", "Nintendo", "1997", "late redesign; boxed copies scarce", "SNES Jr console"),
        new("PS5 30th Anniversary", "PlayStation", "2024", "limited gray edition; sealed units rising", "PS5 30th Anniversary"),
        new("PS4 20th Anniversary Edition", "PlayStation", "2014", "12,300 made", "PS4 20th Anniversary Edition"),
        new("PS2 Midnight Blue / limited colors", "PlayStation", "2002-2004", "limited color runs", "PS2 Midnight Blue console"),
        new("Xbox 360 Simpsons / Star Wars editions", "Xbox", "2007-2012", "limited promo consoles", "Xbox 360 limited edition console"),
        new("Original Xbox Halo special edition", "Xbox", "2002-2004", "green Halo consoles", "Original Xbox Halo special edition console"),
        new("Neo Geo AES", "Other", "1990", "the luxury console of the 90s", "Neo Geo AES console"),
        new("Sega Nomad", "Other", "1995", "portable Genesis; working screens scarce", "Sega Nomad"),
        new("TurboExpress", "Other", "1990", "first handheld to play home-console games", "TurboExpress"),
        new("Atari Jaguar CD", "Other", "1995", "low sales = few survivors", "Atari Jaguar CD"),
    ];

    /// <summary>The deep end: cartridges/discs with tiny or recalled print runs.</summary>
    public static readonly RareItem[] RareGames =
    [
        new("Stadium Events (NES)", "Nintendo", "1987", "recalled, a few hundred US copies - holy grail", "Stadium Events NES"),
        new("Nintendo World Championships 1990 (NES)", "Nintendo", "1990", "competition cart, 116 gray / 26 gold", "Nintendo World Championships NES"),
        new("Little Samson (NES)", "Nintendo", "1992", "tiny print run", "Little Samson NES"),
        new("Earthbound (SNES)", "Nintendo", "1995", "cult classic, big box", "Earthbound SNES"),
        new("Chrono Trigger (SNES)", "Nintendo", "1995", "complete-in-box copies valuable", "Chrono Trigger SNES"),
        new("Pokémon Emerald (GBA)", "Nintendo", "2005", "fakes everywhere - check carefully", "Pokemon Emerald GBA"),
        new("Pokémon HeartGold / SoulSilver (DS)", "Nintendo", "2010", "complete with Pokéwalker", "Pokemon HeartGold Pokewalker"),
        new("Super Mario 64 (sealed/graded)", "Nintendo", "1996", "graded sealed copies set records", "Super Mario 64 sealed"),
        new("The Legend of Zelda (NES, sealed)", "Nintendo", "1987", "sealed graded copies sold for $800k+", "Legend of Zelda NES sealed"),
        new("Kuon (PS2)", "PlayStation", "2004", "small horror print run", "Kuon PS2"),
        new("Rule of Rose (PS2)", "PlayStation", "2006", "controversy pulled it from shelves", "Rule of Rose PS2"),
        new("Haunting Ground (PS2)", "PlayStation", "2005", "low print, high demand", "Haunting Ground PS2"),
        new("Suikoden II (PS1)", "PlayStation", "1999", "classic RPG, low print", "Suikoden II PS1"),
        new("Persona 2: Eternal Punishment (PS1)", "PlayStation", "2000", "low print RPG", "Persona 2 Eternal Punishment PS1"),
        new("Steel Battalion + controller (Xbox)", "Xbox", "2002", "huge custom controller bundle", "Steel Battalion Xbox controller"),
        new("Gamecube: Pokémon Colosseum bonus disc / Gladius", "Nintendo", "2004", "low-print GameCube titles", "Pokemon Colosseum bonus disc"),
        new("Panzer Dragoon Saga (Saturn)", "Other", "1998", "tiny US release", "Panzer Dragoon Saga Saturn"),
        new("Halo 2 Limited Collector's (Xbox)", "Xbox", "2004", "metal tin edition", "Halo 2 limited collector's edition"),
    ];
}
