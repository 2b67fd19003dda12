/*
 * Runs the drop calendar, tech stock, rare game price, sneaker and card search panels of the
 * collectibles view. Drops live in _drops and a JSON file under the user data folder. CheckDrops
 * compares them with the clock, logs a heads-up and a go-time alert, opens the page and puts
 * matching watch items into two-hour drop mode. That mode goes through the same _watch list and
 * RestockMonitor.Save as the drop-mode and tech watch buttons. Stock checks fill _techStatus for
 * ShowTech, and price lookups fill _gamePrices for ShowGames. Card searches publish only the
 * newest request's results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace TalnoVio.Desktop;

public partial class CollectiblesView
{
    // ===== Drop calendar: turns a release schedule into the exact moment to be watching =====

    // Open a recently-live drop straight from its feed
    private void Drop_Selected(object sender, Avalonia.Controls.SelectionChangedEventArgs e)
    {
        // Clearing the selection after opening lets the same row be clicked again, because
        // re-selecting an already selected item would raise no SelectionChanged.
        if (sender is Avalonia.Controls.ListBox list && list.SelectedItem is DropRow d) { Shell.Open(d.Url); list.SelectedItem = null; }
    }

    // One-click drop mode: jump everything at this site to 1-minute checks for two hours,
    // exactly when a release is most likely - the human copy of a null-call bot.
    private void DropMode_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The button's Tag carries the watch item's Id; an unknown Id does nothing.
        if (sender is Avalonia.Controls.Button btn && btn.Tag is string id &&
            _watch.FirstOrDefault(w => w.Id == id) is { } item)
        {
            // Acts as a toggle: an active window (until later than now) is switched off by setting
            // null, otherwise a new window ends two hours from now. A null DropModeUntil compares
            // as not greater, so an item never in drop mode is switched on.
            item.DropModeUntil = (item.DropModeUntil > DateTime.Now ? null : DateTime.Now.AddHours(2));
            item.Enabled = true;
            // Clearing LastChecked makes the item due for a check straight away instead of waiting
            // out its previous interval.
            item.LastChecked = null;
            RestockMonitor.Save(_watch);
            ShowWatch();
        }
    }

    static string DropsPath => System.IO.Path.Combine(BotHost.UserDataDir, "drop-calendar.json");

    /// <summary>
    /// A missing file, a file holding JSON null, or malformed JSON all yield an empty list, so the
    /// calendar starts empty rather than failing.
    /// </summary>
    static List<DropEvent> LoadDrops()
    {
        try
        {
            return System.IO.File.Exists(DropsPath)
                ? System.Text.Json.JsonSerializer.Deserialize<List<DropEvent>>(System.IO.File.ReadAllText(DropsPath)) ?? []
                : [];
        }
        catch (System.Text.Json.JsonException) { return []; }
    }

    /// <summary>
    /// The directory is created first so the write also works on first run; the whole list is
    /// rewritten each time.
    /// </summary>
    void SaveDrops()
    {
        System.IO.Directory.CreateDirectory(BotHost.UserDataDir);
        System.IO.File.WriteAllText(DropsPath, System.Text.Json.JsonSerializer.Serialize(_drops, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
    }

    void ShowDrops()
    {
        // Drops more than six hours past are hidden but stay in _drops and the file. Example: a
        // 10:00 drop seen at 13:00 gives t of minus three hours, shows "LIVE since 10:00" and is
        // green. At 08:30 it shows "in 1h 30m" and stays muted, turning amber only under one hour.
        DropEvents.ItemsSource = _drops
            .Where(d => d.When > DateTime.Now.AddHours(-6))
            .OrderBy(d => d.When)
            .Select(d =>
            {
                var t = d.When - DateTime.Now;
                var when = t.TotalSeconds <= 0 ? $"LIVE since {d.When:HH:mm}"
                         : t.TotalHours < 24 ? $"{d.When:ddd HH:mm} · in {(int)t.TotalHours}h {t.Minutes}m"
                         : $"{d.When:ddd MMM d, HH:mm}";
                return new DropEventRow(d.Id, d.Name, when, t.TotalSeconds <= 0 ? Green : t.TotalHours < 1 ? Amber : Muted);
            }).ToList();
    }

    void AddDrop_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var name = (DropName.Text ?? "").Trim();
        var url = (DropUrl.Text ?? "").Trim();
        // Name, date and a parseable time are required; the URL may be empty, which only skips the
        // automatic watch below.
        if (name.Length == 0 || DropDate.SelectedDate is not { } date ||
            !TimeSpan.TryParse((DropTime.Text ?? "").Trim(), out var time))
        { DropMsg.Text = "Enter a name, a date and a time like 10:00."; DropMsg.Foreground = Red; return; }

        // The picked date's midnight plus the typed time span, so "10:00" on a chosen day becomes
        // 10:00 that day in local time.
        var when = date.Date + time;
        _drops.Add(new DropEvent { Name = name, Url = url, When = when });
        SaveDrops();
        // Also watch that page so it's covered automatically, not just on time.
        if (Uri.TryCreate(url, UriKind.Absolute, out _) && _watch.All(w => w.Url != url))
        {
            // Added only for an absolute URL not already watched, so the same page is never
            // watched twice.
            _watch.Add(new WatchItem { Name = name, Url = url, Category = "Drop" });
            RestockMonitor.Save(_watch); ShowWatch();
        }
        // Date and time are left in place so several drops at similar times can be entered
        // quickly.
        DropName.Text = DropUrl.Text = "";
        // The heads-up time shown matches the 15-minute window used in CheckDrops.
        DropMsg.Text = $"Added - you'll be alerted at {when.AddMinutes(-15):HH:mm} and {when:HH:mm} on {when:MMM d}.";
        DropMsg.Foreground = Green;
        ShowDrops();
    }

    void RemoveDrop_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The button's Tag holds the drop's Id; every drop with that Id is removed, then saved and
        // redrawn.
        if (sender is Avalonia.Controls.Button btn && btn.Tag is string id)
        { _drops.RemoveAll(d => d.Id == id); SaveDrops(); ShowDrops(); }
    }

    // Runs every minute: heads-up 15 minutes early, alert at go time.
    // Opens the page, turns on drop mode to catch restocks, and pops it on screen.
    void CheckDrops()
    {
        var changed = false;
        foreach (var d in _drops)
        {
            // Heads-up window is from 15 minutes before to go time. For a 10:00 drop that is 09:45
            // up to 09:59:59; Warned makes it log once.
            if (!d.Warned && DateTime.Now >= d.When.AddMinutes(-15) && DateTime.Now < d.When)
            {
                d.Warned = changed = true;
                Log.Info($"⏰ DROP SOON: {d.Name} drops at {d.When:HH:mm} - get logged in and have payment saved. {d.Url}");
            }

            // Go window is the first hour after release, so a drop first noticed more than an hour
            // late is never fired. Setting Warned too stops a late heads-up from logging after the
            // live alert.
            if (!d.Fired && DateTime.Now >= d.When && DateTime.Now < d.When.AddHours(1))
            {
                d.Fired = d.Warned = changed = true;
                Log.Info($"🚀 DROP LIVE: {d.Name} - opening the page now. {d.Url}");
                if (d.Url.Length > 0) Shell.Open(d.Url);
                // Every watch item with the drop's exact URL gets two hours of drop mode and an
                // immediate check, as with the drop-mode button.
                foreach (var w in _watch.Where(w => w.Url == d.Url))
                { w.DropModeUntil = DateTime.Now.AddHours(2); w.Enabled = true; w.LastChecked = null; }
                RestockMonitor.Save(_watch);
            }
        }
        // The calendar file is written only when a flag changed, but the list is redrawn every
        // pass so countdowns stay current.
        if (changed) SaveDrops();
        ShowDrops();
    }

    // One click: sneaker-news story -> drop calendar, with date/time fields ready to fill in.
    private void NewsToDrop_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The story is found by matching the button's Tag against the rows currently bound to the
        // news list; a story no longer listed does nothing.
        if (sender is not Avalonia.Controls.Button btn || btn.Tag is not string url ||
            (SneakerNews.ItemsSource as IEnumerable<SneakerNewsRow>)?.FirstOrDefault(n => n.Url == url) is not { } story)
            return;
        // Titles are cut to their first 60 characters to fit the name box.
        DropName.Text = story.Title.Length > 60 ? story.Title[..60] : story.Title;
        DropUrl.Text = url;
        DropDate.SelectedDate = DateTime.Today.AddDays(1);   // tomorrow as a starting point
        // Switches to the monitor tab, where the drop form lives, so the user can finish date and
        // time.
        MonitorTab.IsChecked = true;
        DropMsg.Text = $"Set the release date & time, then + Add drop.";
        DropMsg.Foreground = Amber;
    }

    private async Task LoadTechAsync()
    {
        // The first call draws every product as "CHECKING…" (or "CHECK STORES") before any status
        // arrives.
        ShowTech();
        // The rare console links are static, so they are built only the first time the tab loads.
        if (RareConsoleList.ItemsSource == null)
        {
            // Rare console rows (links only, no scraping)
            RareConsoleList.ItemTemplate = (Avalonia.Controls.Templates.IDataTemplate)Resources["RareRow"];
            RareConsoleList.ItemsSource = TechCatalog.RareConsoles.Select(r => new RareRow(r.Name, $"{r.Platform} · {r.Year} · {r.Why}", "", "Sold", TechCatalog.EbaySold(r.Search), "For sale", TechCatalog.EbayLive(r.Search), "PriceCharting", TechCatalog.PriceCharting(r.Search))).ToList();
        }
        StatusText.Text = "Checking live stock…";
        // One stock check per auto-checkable store of every hot product, all run at once. Results
        // are stored by product name under a lock because several checks can finish together.
        await Task.WhenAll(TechCatalog.Hot.SelectMany(p => p.Stores.Where(s => s.AutoCheck).Select(s => (p, s)))
            .Select(async x => { var st = await RestockMonitor.CheckAsync(x.s.Url); lock (_techStatus) _techStatus[x.p.Name] = st; }));
        ShowTech();
        StatusText.Text = $"Stock checked {DateTime.Now:HH:mm}";
    }

    void ShowTech()
    {
        TechList.ItemsSource = TechCatalog.Hot.Select(p =>
        {
            // The first auto-checkable store is the one shown as "live at", and it decides the
            // badge.
            var primary = p.Stores.FirstOrDefault(s => s.AutoCheck);
            _techStatus.TryGetValue(p.Name, out var st);
            // Badge order: no checkable store, no result yet, in stock, sold out, then unknown
            // when the check could not tell.
            var (label, bg, fg) = primary == null ? ("CHECK STORES", MutedBg, Muted)
                : st == null ? ("CHECKING…", MutedBg, Muted)
                : st.InStock == true ? ("IN STOCK", GreenBg, Green)
                : st.InStock == false ? ("SOLD OUT", RedBg, Red)
                : ("UNKNOWN", AmberBg, Amber);
            // A known price prints with two decimals, e.g. 499 becomes "$499.00"; no price leaves
            // the column blank.
            var price = st?.Price is decimal v ? $"${v:N2}" : "";
            return new TechRow(p.Name,
                $"{p.Category} · MSRP {p.Msrp}" + (primary != null ? $" · live at {primary.Store}" : " · stores block automated checks"),
                label, bg, fg, price, p.Stores);
        }).ToList();
    }

    void WatchTech_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is not Avalonia.Controls.Button btn || btn.Tag is not string name ||
            TechCatalog.Hot.FirstOrDefault(p => p.Name == name) is not { } product) return;
        var store = product.Stores.FirstOrDefault(s => s.AutoCheck);
        if (store == null)
        {
            StatusText.Text = $"{product.Name}: those stores block automated checks - use their own app alerts, or add a drop date.";
            return;
        }
        // An existing watch on the same store URL is reused, so repeated clicks only restart drop
        // mode instead of adding duplicates.
        var watch = _watch.FirstOrDefault(w => w.Url == store.Url) ?? new WatchItem
        {
            Name = $"{product.Name} ({store.Store})", Url = store.Url, Category = "Consoles",
        };
        if (!_watch.Contains(watch)) _watch.Add(watch);
        watch.DropModeUntil = DateTime.Now.AddHours(2);
        watch.Enabled = true;
        watch.LastChecked = null;
        RestockMonitor.Save(_watch);
        ShowWatch();
        StatusText.Text = $"⚡ Watching {product.Name} at {store.Store} in drop mode (every minute for 2 hours).";
    }

    void ShowGames()
    {
        // The template is assigned only if none is set yet, so repeated redraws keep it.
        RareGameList.ItemTemplate ??= (Avalonia.Controls.Templates.IDataTemplate)Resources["RareRow"];
        // Games and consoles are listed together. "All" shows every platform, and otherwise
        // Platform must equal the filter text exactly.
        RareGameList.ItemsSource = TechCatalog.RareGames.Concat(TechCatalog.RareConsoles)
            .Where(g => _gamePlat == "All" || g.Platform == _gamePlat)
            .Select(g => new RareRow(g.Name, $"{g.Platform} · {g.Year} · {g.Why}", _gamePrices.GetValueOrDefault(g.Name) ?? "",
                "Sold", TechCatalog.EbaySold(g.Search), "For sale", TechCatalog.EbayLive(g.Search),
                "PriceCharting", TechCatalog.PriceCharting(g.Search))).ToList();
    }

    // Real loose / CIB / sealed prices from PriceCharting, cached per session
    private async Task LoadGamePricesAsync()
    {
        // Without a token no lookups run; the rows keep their empty price text and their link
        // buttons.
        if (GamePrices.Token == null) return;          // no token yet - per-row links still work
        StatusText.Text = "Loading live game prices…";
        // Lookups run one at a time. A failed or unmatched item keeps any price cached earlier
        // this session, and the rest still load.
        foreach (var g in TechCatalog.RareGames.Concat(TechCatalog.RareConsoles))
        {
            try
            {
                if (await GamePrices.LookupAsync(g.Search) is { } p)
                    _gamePrices[g.Name] = $"loose {Fmt(p.Loose)} · CIB {Fmt(p.Complete)} · new {Fmt(p.New)}";
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException) { }
        }
        // The list is redrawn once, after every lookup has finished.
        ShowGames();
        StatusText.Text = $"Live prices from PriceCharting · {DateTime.Now:HH:mm}";
    }

    /// <summary>
    /// Whole-dollar format with thousands separators, e.g. 1234.4 gives "$1,234"; a missing price
    /// prints a dash.
    /// </summary>
    static string Fmt(double? v) => v is { } d ? $"${d:N0}" : "—";

    // Platform filter - RadioButtons, filtered by the checked button's label
    private void GamesFilter_Changed(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The null check on RareGameList skips redrawing when the list control is not available
        // yet; only the button being checked acts, not the one being unchecked.
        if (sender is Avalonia.Controls.RadioButton rb &&
            rb.IsChecked == true && rb.Content is string plat && RareGameList != null)
        {
            _gamePlat = plat;
            ShowGames();
        }
    }

    // Price check: look a game up, or fall back to its eBay sold listings
    private async void GameSearch_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e) => await PriceCheckAsync();

    private async void GameSearch_KeyDown(object sender, Avalonia.Input.KeyEventArgs e)
    {
        // Other keys are ignored; Enter runs the same check as the button.
        if (e.Key == Avalonia.Input.Key.Enter) await PriceCheckAsync();
    }

    private async Task PriceCheckAsync()
    {
        var q = (GameSearch.Text ?? "").Trim();
        // An empty box does nothing.
        if (q.Length == 0) return;
        GameResult.Text = $"Opening sold listings for \"{q}\"…";
        try
        {
            // A PriceCharting match shows its three prices in the app and stops there.
            if (await GamePrices.LookupAsync(q) is { } p)
            {
                GameResult.Text = $"{p.Name} ({p.Console}): loose {Fmt(p.Loose)} · complete {Fmt(p.Complete)} · new/sealed {Fmt(p.New)}  (PriceCharting)";
                GameResult.Foreground = Green;
                return;
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException) { }
        // No exact PriceCharting listing (or no token yet) -> go straight to real recent sale prices
        Shell.Open(TechCatalog.EbaySold(q));
        GameResult.Text = $"Opened eBay SOLD listings for \"{q}\" (real recent sale prices). Add a PriceCharting token for in-app prices.";
        GameResult.Foreground = Muted;
    }

    private async void SaveToken_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        System.IO.Directory.CreateDirectory(BotHost.UserDataDir);
        // The trimmed token overwrites the token file, and an empty box writes an empty file.
        // Prices are then reloaded for every rare game and console.
        System.IO.File.WriteAllText(GamePrices.TokenPath, (PcTokenBox.Text ?? "").Trim());
        PcTokenBox.Text = "";
        await LoadGamePricesAsync();
    }

    private void RareToCollection_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is not Avalonia.Controls.Button btn || btn.Tag is not string name) return;
        // Category is chosen by where the name appears: rare games give "Games", the sneaker list
        // gives "Sneakers", and anything else, such as a rare console, gives "Consoles".
        var cat = TechCatalog.RareGames.Any(g => g.Name == name) ? "Games"
                : _sneakers.Contains(name) ? "Sneakers" : "Consoles";
        // Each click adds a new entry with quantity 1, even if the name is already in the
        // collection.
        _coll.Add(new CollectionItem { Name = name, Category = cat, Qty = 1 });
        SaveCollection();
        StatusText.Text = $"Added {name} to My collection - set what you paid and what it's worth there.";
    }

    /// <summary>Client for the sneaker news feeds.</summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20), DefaultRequestHeaders = { { "User-Agent", "TalnoVio/1.0 (personal desktop app)" } } };

    private async Task LoadSneakersAsync()
    {
        // The site link list is built only once.
        if (SneakerSites.ItemsSource == null)
            SneakerSites.ItemsSource = SneakerSitesList.Select(s => new DropRow(s.Title, s.Group, s.Url)).ToList();
        ShowSneakers(_sneakers);   // grid is up immediately, news loads behind it

        // News is fetched only the first time; later visits keep the stories already loaded.
        if (SneakerNews.ItemsSource != null) return;
        StatusText.Text = "Loading sneaker drops…";
        (string Name, string Url)[] feeds =
        [
            ("Sneaker News", "https://sneakernews.com/feed/"),
            ("Hypebeast", "https://hypebeast.com/footwear/feed"),
            ("Nice Kicks", "https://www.nicekicks.com/feed/"),
            ("Highsnobiety", "https://www.highsnobiety.com/feed/"),
        ];
        var all = new List<SneakerNewsRow>();
        // All four feeds are fetched at once, and a feed that fails to download or parse adds
        // nothing.
        await Task.WhenAll(feeds.Select(async f =>
        {
            try
            {
                var xml = await Http.GetStringAsync(f.Url);
                var doc = System.Xml.Linq.XDocument.Parse(xml);
                // Elements are matched by local name, so namespaced feeds still match, and at most
                // eight items are taken per feed.
                all.AddRange(doc.Descendants().Where(e => e.Name.LocalName == "item").Take(8).Select(el =>
                {
                    string Child(string n) => el.Elements().FirstOrDefault(e => e.Name.LocalName == n)?.Value?.Trim() ?? "";
                    var date = Child("pubDate");
                    // An unparseable date leaves DateTime.MinValue, which sorts such stories to
                    // the end of the newest-first list.
                    DateTime.TryParse(date, out var when);
                    return new SneakerNewsRow(Child("title"), f.Name, date, Child("link"), when);
                }).Where(s => s.Title.Length > 0));
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Xml.XmlException) { }
        }));
        // Stories without a link are dropped because the row opens that URL.
        SneakerNews.ItemsSource = all.Where(n => n.Url.Length > 0).OrderByDescending(n => n.Time).ToList();
        StatusText.Text = $"{all.Count} sneaker stories · {DateTime.Now:HH:mm}";
    }

    void ShowSneakers(IEnumerable<string> names)
    {
        SneakerList.ItemTemplate ??= (Avalonia.Controls.Templates.IDataTemplate)Resources["RareRow"];
        // Each name gets three resale links, with the name escaped into the GOAT query string.
        SneakerList.ItemsSource = names.Select(n => new RareRow(n,
            "Resale: compare StockX asks with eBay SOLD prices before you buy or sell",
            "",
            "StockX", CollectiblesData.StockXSearch(n),
            "GOAT", $"https://www.goat.com/search?query={Uri.EscapeDataString(n)}",
            "eBay sold", CollectiblesData.EbaySold(n))).ToList();
    }

    // Type a shoe name and it lists StockX/GOAT/eBay-sold resale links for it.
    private void ShoeSearch_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e) => RunShoeSearch();

    private void ShoeSearch_KeyDown(object sender, Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key == Avalonia.Input.Key.Enter) RunShoeSearch();
    }

    void RunShoeSearch()
    {
        var q = (ShoeSearch.Text ?? "").Trim();
        // clearing the box restores the full sneaker list
        ShowSneakers(q.Length == 0 ? _sneakers
            : new[] { q }.Concat(_sneakers.Where(s => s.Contains(q, StringComparison.OrdinalIgnoreCase))).Distinct());
    }

    private void OpenUrl_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Buttons with no URL in their Tag do nothing.
        if (sender is Avalonia.Controls.Button b && b.Tag is string url && url.Length > 0) Shell.Open(url);
    }

    // ===== Collectibles: multi-game card prices =====
    private async void CardSearch_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e) => await SearchCardsAsync();
    private async void CardSearch_KeyDown(object sender, Avalonia.Input.KeyEventArgs e)
    {
        // Enter runs the same search as the button.
        if (e.Key == Avalonia.Input.Key.Enter) await SearchCardsAsync();
    }
    private string CurrentGame => _cardGame;

    private async Task SearchCardsAsync()
    {
        // Each search takes a new number, and only the search still holding the latest number may
        // publish.
        var request = ++_cardRequest;          // so a slow earlier search can't overwrite a newer one
        var game = CurrentGame;
        var q = CardSearch.Text ?? "";
        // Old results are cleared before the await, so the grid is empty while loading.
        _cards = [];
        _allCards = [];
        CardGrid.ItemsSource = null;
        CardCount.Text = "";
        // An empty query loads the chosen game's default list of valuable items, and any unknown
        // game name falls through to Pokémon.
        StatusText.Text = q.Length == 0
            ? game switch
            {
                "Magic"    => "Loading the most valuable Magic Reserved List cards…",
                "Yu-Gi-Oh!" => "Loading Yu-Gi-Oh! classics…",
                "CS2"      => "Loading the most expensive CS2 items on Steam…",
                "Roblox"   => "Loading the most valuable Roblox limiteds…",
                "NFT"      => "Loading top NFT collections (a few seconds)…",
                _          => "Loading the most valuable Pokémon cards…",
            }
            : $"Searching {game} for {q}…";

        try
        {
            var cards = game switch
            {
                "Magic"     => await CollectiblesData.MagicAsync(q),
                "Yu-Gi-Oh!" => await CollectiblesData.YugiohAsync(q),
                "CS2"       => await CollectiblesData.Cs2Async(q),
                "Roblox"    => await CollectiblesData.RobloxAsync(q),
                "NFT"       => await CollectiblesData.NftsAsync(q),
                _           => await CollectiblesData.PokemonAsync(q, Green, Red, Muted),
            };
            // Conditions can change while this awaits - only the live game's results may land.
            if (request != _cardRequest || game != CurrentGame) return;
            _allCards = cards;
            ApplyCardView();
            StatusText.Text = $"{cards.Count} {game} cards";
            // Images load after the grid is shown, without being awaited, caching into CacheDir.
            CollectiblesData.LoadImagesAsync(cards, CacheDir);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            // A failure of a superseded search is ignored so it cannot overwrite the status of a
            // newer one.
            if (request != _cardRequest) return;
            StatusText.Text = $"Couldn't reach the {game} card price service (it can be slow - press Search to try again): {ex.Message}";
        }
    }
}
