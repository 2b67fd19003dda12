/*
 * Defines the people shown on the Leaders tab and the fixed list of them. Each LeaderRow carries
 * descriptive text and links set once when it is built, plus display values (initials, party
 * colour, status text and colours) that are worked out from those fields on every read. Photo is
 * the one property that can change after construction, and it goes through the base class's Set so
 * it can be filled in after the row is already shown. Leaders.All assembles the built-in rows,
 * reusing shared link constants where several rows point at the same listing.
 */
using System.Collections.Generic;
using Avalonia.Media;

namespace TalnoVio.Desktop;

// The Leaders tab's people - government officials, plus historical presidents for
// contrast.
public sealed class LeaderRow : Observable
{
    public required string Name { get; init; }
    public required string Role { get; init; }
    public string Party { get; init; } = "";       // "R" / "D" / "" - drives the color chip
    public bool Current { get; init; }
    public string? Bioguide { get; init; }
    public string? Wiki { get; init; }
    public List<LinkRow> Links { get; init; } = [];
    public required string Disclosure { get; init; }
    public required string Copyable { get; init; }
    public string? Badge { get; init; }

    /// <summary>
    /// Recomputed from Name on every read rather than stored, so it always matches the name.
    /// </summary>
    public string Initials => Palette.Initials(Name);
    /// <summary>
    /// Only the exact strings "D" and "R" match. Any other value, including the empty default or
    /// lowercase letters, falls through to the muted brush.
    /// </summary>
    public IBrush PartyBrush => Party switch { "D" => Palette.Dem, "R" => Palette.Rep, _ => Palette.Muted };
    /// <summary>
    /// A Badge overrides the in-office text. For example, the family row has Current false and
    /// Badge "NOT OFFICIALS", so it shows that badge, while a former president with no Badge shows
    /// "FORMER".
    /// </summary>
    public string Status => Badge ?? (Current ? "IN OFFICE" : "FORMER");
    /// <summary>
    /// The colours follow Current only, never Badge, so badge rows such as "STATE" get the muted
    /// pair.
    /// </summary>
    public IBrush StatusFg => Current ? Palette.Green : Palette.Muted;
    public IBrush StatusBg => Current ? Palette.GreenBg : Palette.MutedBg;

    /// <summary>
    /// Every other member is init-only or derived from init-only values, so Photo is the only thing
    /// on a row that can change once the row exists.
    /// </summary>
    private Avalonia.Media.Imaging.Bitmap? _photo;
    public Avalonia.Media.Imaging.Bitmap? Photo { get => _photo; set => Set(ref _photo, value); }
}

// The built-ins, as observable rows.
public static class Leaders
{
    /// <summary>
    /// Shared by several rows so that entries pointing at the same listing keep identical URLs.
    /// </summary>
    private const string OgeOfficials = "https://extapps2.oge.gov/201/Presiden.nsf/PAS+Index?OpenView";
    private const string OgePresidents = "https://extapps2.oge.gov/201/Presiden.nsf/President%20and%20Vice%20President%20Index?OpenView";
    private const string OgeSearch = "https://www.oge.gov/web/OGE.nsf/Officials%20Individual%20Disclosures%20Search%20Collection";

    /// <summary>
    /// Each call builds a new list with new row objects, so a photo set on a row from one call does
    /// not appear on rows from another call.
    /// </summary>
    public static List<LeaderRow> All() =>
    [
        new()
        {
            // Rows identify the person for lookups differently: some set Wiki (a title), some set
            // Bioguide (an id), and the family and governors rows set neither and leave both null.
            // Links = { ... } adds to the empty list created by the property's initializer rather
            // than replacing it.
            Name = "Donald J. Trump", Role = "45th & 47th President", Current = true, Party = "R",
            Wiki = "Donald Trump",
            Disclosure = "As president he files OGE Form 278-T transaction reports whenever he buys or sells a stock or bond worth over $1,000 (his 2025 reports showed large municipal and corporate bond purchases), plus a yearly 278e of everything he owns. OGE publishes them, usually weeks after the trades.",
            Copyable = "His reported trades are listed below (read from the scanned reports). Nearly all are municipal and corporate bonds, which Alpaca doesn't sell, so there's nothing for the bot to copy automatically.",
            Links = { new LinkRow("Executive-branch transaction reports (OGE)", OgeOfficials),
                      new LinkRow("President & VP reports (OGE)", OgePresidents) },
        },
        new()
        {
            Name = "JD Vance", Role = "Vice President", Current = true, Party = "R",
            Bioguide = "V000137",
            Disclosure = "Files the same OGE 278-T transaction reports and yearly 278e as the President. Before 2025 he was a Senator, so his older trades are also in Senate filings.",
            Copyable = "Same as the President: open the OGE reports below.",
            Links = { new LinkRow("Executive-branch transaction reports (OGE)", OgeOfficials),
                      new LinkRow("Senate disclosures (pre-2025)", "https://efdsearch.senate.gov/search/") },
        },
        new()
        {
            Name = "Trump family", Role = "Melania, Don Jr., Eric, Ivanka, Lara, Barron",
            Current = false, Badge = "NOT OFFICIALS",
            Disclosure = "They aren't government officials, so they don't have to disclose trades. Melania's holdings show up as spouse assets on the President's reports. Their public businesses include crypto ventures (World Liberty Financial and the $TRUMP coin).",
            Copyable = "Nothing to copy from official filings. If you find wallets that Etherscan publicly labels as theirs, add them on the Crypto whales tab and press Copy.",
            Links = { new LinkRow("President's reports incl. spouse assets (OGE)", OgePresidents),
                      new LinkRow("Search Etherscan labels", "https://etherscan.io/labelcloud") },
        },
        new() { Name = "Joe Biden", Role = "46th President", Current = false, Party = "D", Bioguide = "B000444",
            Disclosure = "Former presidents are private citizens and don't file trade reports. His yearly reports from his time as president and VP are on OGE.",
            Copyable = "No current trades are disclosed.",
            Links = { new LinkRow("Past reports (OGE)", OgePresidents) } },
        new() { Name = "Barack Obama", Role = "44th President", Current = false, Party = "D", Bioguide = "O000167",
            Disclosure = "No current disclosures. His 2009–2016 yearly reports are public through OGE.",
            Copyable = "No current trades are disclosed.",
            Links = { new LinkRow("Search OGE disclosures", OgeSearch) } },
        new() { Name = "George W. Bush", Role = "43rd President", Current = false, Party = "R",
            Wiki = "George W. Bush",
            Disclosure = "No current disclosures. Reports from 2001–2008 were filed with OGE.",
            Copyable = "No current trades are disclosed.",
            Links = { new LinkRow("Search OGE disclosures", OgeSearch) } },
        new() { Name = "Bill Clinton", Role = "42nd President", Current = false, Party = "D",
            Wiki = "Bill Clinton",
            Disclosure = "No current disclosures. Hillary Clinton's Senate-era reports (2001–2009) listed shared family assets.",
            Copyable = "No current trades are disclosed.",
            Links = { new LinkRow("Search OGE disclosures", OgeSearch),
                      new LinkRow("Senate disclosures", "https://efdsearch.senate.gov/search/") } },
        new() { Name = "State governors", Role = "All 50 states", Current = false, Badge = "STATE",
            Disclosure = "There's no national system. Each state sets its own rules, and most governors only file a yearly statement of what they own (not individual trades) with their state ethics commission.",
            Copyable = "No machine-readable trade data exists across states. Use the directory below to find your state's filings.",
            Links = { new LinkRow("State ethics commissions (NCSL directory)", "https://www.ncsl.org/ethics/state-ethics-commissions") } },
    ];
}
