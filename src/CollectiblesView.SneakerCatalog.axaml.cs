using System;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace TalnoVio.Desktop
{
    /// <summary>
    /// Collectibles: a Stock Monitor for drops and restocks, plus a Sneakers section (catalog,
    /// news, and release and resale sites) and a Cards section (Pokemon, Magic, Yu-Gi-Oh!, CS2,
    /// Roblox, and NFTs).
    /// </summary>
    public partial class CollectiblesView : UserControl
    {
        /// <summary>
        /// Shared brushes for status colours; each foreground has a darker matching background for
        /// badges, built once for all instances.
        /// </summary>
        private static readonly IBrush Green = B("#22C55E"), GreenBg = B("#14321F"), Red = B("#F85149"),
            RedBg = B("#3A1517"), Amber = B("#F5B83D"), AmberBg = B("#33280F"),
            Muted = B("#7D8590"), MutedBg = B("#1C2430"), TextBrush = B("#E6EDF3");

        /// <summary>
        /// Catalog names are plain display strings grouped by brand; the comment lines only order
        /// the list and carry no data.
        /// </summary>
        private static readonly string[] _sneakers =
        {
            // Jordan
            "Air Jordan 1 Retro High OG Chicago", "Air Jordan 4 Black Cat", "Air Jordan 11 Concord",
            "Air Jordan 4 Bred Reimagined", "Travis Scott x Air Jordan 1 Low Reverse Mocha",
            // Nike
            "Nike Dunk Low Panda", "Nike SB Dunk Low", "Off-White x Nike Dunk Low",
            "Nike Kobe 6 Protro Grinch", "Nike Air Max 1 '86 Big Bubble", "Supreme x Nike Air Force 1",
            // Collabs
            "A Ma Maniere x Air Jordan",
            // Adidas
            "Adidas Yeezy Boost 350 V2", "Adidas Samba OG", "Bad Bunny x Adidas",
            // New Balance
            "New Balance 990v6", "New Balance 550", "Salehe Bembury x New Balance",
            // Other
            "Asics Gel-Kayano 14", "Crocs x Salehe Bembury Pollex"
        };

        /// <summary>
        /// Sites where a customer would see sneaker drops, grouped by what they're best for.
        /// </summary>
        private static readonly (string Title, string Group, string Url)[] SneakerSitesList =
        {
            ("Nike SNKRS - upcoming", "Release calendar", "https://www.nike.com/launch?s=upcoming"),
            ("Sneaker News release dates", "Release calendar", "https://sneakernews.com/release-dates/"),
            ("adidas release dates", "Release calendar", "https://www.adidas.com/us/release-dates"),
            ("Foot Locker launch calendar", "Release calendar", "https://www.footlocker.com/release-dates"),
            ("New Balance new arrivals", "Release calendar", "https://www.newbalance.com/new-arrivals/"),
            ("StockX sneakers", "Resale market", "https://stockx.com/sneakers"),
            ("GOAT", "Resale market", "https://www.goat.com/sneakers"),
            ("Flight Club", "Resale market", "https://www.flightclub.com/"),
            ("eBay sneakers (authenticity guaranteed)", "Resale market", "https://www.ebay.com/b/Sneakers/15709/bn_57918"),
        };

        /// <summary>
        /// The polling interval for an item: every N minutes normally (at least two), but a minute
        /// during a drop window so a fresh release is caught while it is live.
        /// </summary>
        internal static TimeSpan PollInterval(WatchItem w)
        {
            // A drop window counts only while DropModeUntil is set and still in the future by
            // local time; once it passes, or when it is null, the item falls back to its normal
            // interval without anyone clearing the field.
            if (w.DropModeUntil is { } until && until > DateTime.Now)
                return TimeSpan.FromMinutes(1);
            // EveryMinutes below two, including zero or negative values, is raised to two, so only
            // a live drop window ever polls every minute. For example, 5 gives five minutes and 0
            // gives two.
            return TimeSpan.FromMinutes(Math.Max(2, w.EveryMinutes));
        }
    }
}
