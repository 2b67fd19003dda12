/*
 * Drives the Collectibles view in Avalonia's headless mode through its watch list, drop calendar,
 * tech, rare games, sneakers, card and collection tabs. Open clears the view's files under
 * BotHost.UserDataDir, can seed a watch list, shows the view in a window and activates it; every
 * test starts this way because those files are shared by all tests. The helpers find controls by
 * name, read a list's rows from its ItemsSource and raise Click directly, and TestEnv.Until waits
 * for background loads and timed checks. Results are read from text blocks, rows, saved JSON
 * files, captured Log.Written lines and the addresses TestEnv.Launched reports as opened.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace TalnoVio.Desktop.Tests;

/// <summary>The Collectibles screen, a PRO screen, created directly as the main window does behind the licence gate:
/// shown, then ActivateAsync. Its files (watch list, drop calendar, card alerts, collection, PriceCharting token) start empty
/// or as a test seeds them; product pages, card prices, feeds and PriceCharting come from the web stand-in.</summary>
public class CollectiblesViewTests
{
    const string Labubu = "https://www.popmart.com/us/products/1872/labubu-big-into-energy";
    const string IPhone = "https://www.apple.com/shop/buy-iphone/iphone-17-pro";
    const string Ps5Pro = "https://www.playstation.com/en-us/ps5/ps5-pro/";
    const string Rtx5080 = "https://www.nvidia.com/en-us/geforce/graphics-cards/50-series/rtx-5080/";

    /// <summary>
    /// Every file the view reads or writes lives under the user data directory.
    /// </summary>
    static string UserFile(string name) => Path.Combine(BotHost.UserDataDir, name);

    /// <summary>
    /// Deleting the five files first means each test sees an empty watch list, calendar, alert
    /// list, collection and no saved token, whatever an earlier test left behind.
    /// </summary>
    static async Task<CollectiblesView> Open(List<WatchItem>? watch = null)
    {
        Directory.CreateDirectory(BotHost.UserDataDir);
        foreach (var f in new[] { "restock-watch.json", "drop-calendar.json", "card-alerts.json", "collection.json", "pricecharting-token.txt" })
            File.Delete(UserFile(f));
        // The seeded list is saved before the view is built, so the view loads it when it is
        // activated.
        if (watch != null) RestockMonitor.Save(watch);
        var view = new CollectiblesView();
        new Window { Width = 1500, Height = 950, Content = view }.Show();
        await view.ActivateAsync();
        return view;
    }

    /// <summary>
    /// The null-forgiving operator makes a missing control fail at its first use rather than here.
    /// </summary>
    static T Get<T>(Control view, string name) where T : Control => view.FindControl<T>(name)!;
    static string Text(Control view, string name) => Get<TextBlock>(view, name).Text ?? "";
    /// <summary>
    /// Gives an empty list when the items source is null or holds another row type, so waits can
    /// poll before rows arrive.
    /// </summary>
    static List<T> Rows<T>(Control view, string list) => (Get<ItemsControl>(view, list).ItemsSource as IEnumerable<T>)?.ToList() ?? [];
    /// <summary>
    /// Raises the routed Click event straight on the button, with no pointer input and no layout
    /// needed.
    /// </summary>
    static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>The button showing <paramref name="content"/> inside <paramref name="root"/>.</summary>
    static Button Btn(Control root, string content)
    {
        // A layout pass first creates the templated children and list items, since buttons inside
        // them aren't in the visual tree until then.
        root.UpdateLayout();
        // First throws when no button shows that text, failing the test at the lookup.
        return root.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == content);
    }

    /// <summary>The button showing <paramref name="content"/> in row <paramref name="index"/> of a list.</summary>
    static Button RowBtn(Control view, string list, int index, string content)
    {
        // Layout is updated so the item container at that index exists before it is fetched.
        view.UpdateLayout();
        return Btn((Control)Get<ItemsControl>(view, list).ContainerFromIndex(index)!, content);
    }

    static async Task Tab(Control view, string tab, string list)
    {
        Get<RadioButton>(view, tab).IsChecked = true;
        // Checking the tab's radio button starts its load; the wait ends once the tab's list has
        // any rows.
        await TestEnv.Until(() => Rows<object>(view, list).Count > 0, seen: () => Text(view, "StatusText"));
    }

    [AvaloniaFact]
    public async Task WatchAUrl_CheckNowRaisesRestockAndPriceDropAlerts_OpenDropModeRemove()
    {
        var view = await Open([
            new WatchItem { Name = "iPhone 17 Pro", Url = IPhone, Category = "Electronics", InStock = false, Price = 1199m, LastChecked = DateTime.Now.AddMinutes(-3) },
            new WatchItem { Name = "Labubu", Url = Labubu, Category = "Other", InStock = true, Price = 35m, LastChecked = DateTime.Now.AddMinutes(-3) },
        ]);
        // Badges follow each seeded item's InStock flag, in the seeded order.
        Assert.Equal(["SOLD OUT", "IN STOCK"], Rows<RestockRow>(view, "WatchList").Select(r => r.Badge));

        Get<TextBox>(view, "WatchUrl").Text = "www.playstation.com/en-us/ps5/ps5-pro/";
        Click(Btn(view, "+ Watch"));
        Assert.Equal("Paste a full product link starting with https://", Text(view, "WatchMsg"));
        Get<TextBox>(view, "WatchName").Text = "PS5 Pro";
        Get<TextBox>(view, "WatchUrl").Text = Ps5Pro;
        Click(Btn(view, "+ Watch"));
        // The new watch is checked once right after it is added, so the message appears only after
        // that check.
        await TestEnv.Until(() => Text(view, "WatchMsg").StartsWith("Added. "), seen: () => Text(view, "WatchMsg"));
        Assert.Equal("Added. Right now: sold out.", Text(view, "WatchMsg"));
        // The new item is appended after the two seeded ones, at index 2.
        var ps5 = Rows<RestockRow>(view, "WatchList")[2];
        Assert.Equal(("PS5 Pro", "SOLD OUT", "$749.99"), (ps5.Name, ps5.Badge, ps5.Price));
        // The test set no category, yet the row shows Consoles.
        Assert.StartsWith("Consoles · sold out · checked ", ps5.Line);

        var logged = new List<string>();
        void Seen(string level, DateTime _, string msg) { lock (logged) logged.Add(msg); }
        Log.Written += Seen;
        try
        {
            // Each check is waited on before the next, as the second row's index must still point
            // at the item whose price drops.
            Click(RowBtn(view, "WatchList", 0, "Check now"));
            await TestEnv.Until(() => Rows<RestockRow>(view, "WatchList")[0].Badge == "IN STOCK");
            Click(RowBtn(view, "WatchList", 1, "Check now"));
            await TestEnv.Until(() => Rows<RestockRow>(view, "WatchList")[1].Price == "$27.99");
        }
        finally { Log.Written -= Seen; }
        string restock, drop;
        lock (logged)
        {
            // Views of other tests stay open and check their own watches meanwhile: only this view's lines count.
            restock = logged.Single(m => m.StartsWith("🛒 RESTOCK: iPhone 17 Pro is "));
            drop = logged.Single(m => m.StartsWith("💲 PRICE DROP: Labubu $"));
        }
        // A restock line carries the new price and the item's address.
        Assert.Equal($"🛒 RESTOCK: iPhone 17 Pro is IN STOCK at $1,099.00 - {IPhone}", restock);
        // A price-drop line shows the old and new price, here $35.00 falling to $27.99.
        Assert.Equal($"💲 PRICE DROP: Labubu $35.00 → $27.99 - {Labubu}", drop);
        Assert.Equal(AlertKind.Restock, Alerts.Classify("INFO", restock, false)!.Value.Kind);
        Assert.Equal(AlertKind.PriceDrop, Alerts.Classify("INFO", drop, false)!.Value.Kind);

        // Launched waits for that address to be opened and returns a line ending in it.
        Click(RowBtn(view, "WatchList", 0, "Open / buy"));
        Assert.EndsWith(" " + IPhone, await TestEnv.Launched(IPhone));
        Click(RowBtn(view, "WatchList", 0, "⚡ Drop mode"));
        var dropped = Rows<RestockRow>(view, "WatchList")[0];
        Assert.Equal("⚡ Stop", dropped.DropLabel);
        Assert.StartsWith("⚡ DROP MODE until ", dropped.Line);
        // Removing row 1 drops the second seeded item from the list and from the saved file,
        // leaving the other two in order.
        Click(RowBtn(view, "WatchList", 1, "✕"));
        Assert.Equal(["iPhone 17 Pro", "PS5 Pro"], Rows<RestockRow>(view, "WatchList").Select(r => r.Name));
        Assert.Equal(["iPhone 17 Pro", "PS5 Pro"], RestockMonitor.Load().Select(w => w.Name));
    }

    [AvaloniaFact]
    public async Task AddADrop_AlsoWatched_Countdowns_AndAtDropTimeItOpensThePageInDropMode()
    {
        var view = await Open();
        // With the calendar file deleted, the drop list still has its eight built-in rows.
        Assert.Equal(8, Rows<DropRow>(view, "DropList").Count);
        // Selecting a row in that list opens that row's site.
        Get<ListBox>(view, "DropList").SelectedIndex = 4;
        Assert.EndsWith(" https://www.pokemoncenter.com/", await TestEnv.Launched("https://www.pokemoncenter.com/"));

        void Add(string name, string url, DateTime when)
        {
            Get<TextBox>(view, "DropName").Text = name;
            Get<TextBox>(view, "DropUrl").Text = url;
            Get<CalendarDatePicker>(view, "DropDate").SelectedDate = when.Date;
            Get<TextBox>(view, "DropTime").Text = when.ToString("HH:mm");
            Click(Btn(view, "+ Add drop"));
        }
        // A time that isn't in hours and minutes is refused, and the message asks for all three
        // fields.
        Get<TextBox>(view, "DropTime").Text = "ten";
        Click(Btn(view, "+ Add drop"));
        Assert.Equal("Enter a name, a date and a time like 10:00.", Text(view, "DropMsg"));

        var later = DateTime.Today.AddDays(3).AddHours(10);
        Add("Switch 2 restock", "https://www.nintendo.com/us/store/products/nintendo-switch-2-system-123669/", later);
        // For a drop at 10:00 the message promises an alert 15 minutes before, at 09:45, and one
        // at the time itself.
        Assert.Equal($"Added - you'll be alerted at 09:45 and 10:00 on {later:MMM d}.", Text(view, "DropMsg"));
        // 90 minutes ahead reads "in 1h 30m", or "1h 29m" if a minute passes before the row is
        // shown.
        var soon = DateTime.Now.AddMinutes(90);
        Add("Labubu drop", Labubu, soon);
        var live = DateTime.Now.AddMinutes(-1);
        // A drop whose time has already passed is shown as live.
        Add("RTX 5080 launch", Rtx5080, live);

        var drops = Rows<DropEventRow>(view, "DropEvents");
        // Drop events are listed by time, soonest first, whatever the order they were added in.
        Assert.Equal(["RTX 5080 launch", "Labubu drop", "Switch 2 restock"], drops.Select(d => d.Name));
        Assert.Equal($"LIVE since {live:HH:mm}", drops[0].When);
        Assert.Matches($@"^{soon:ddd HH:mm} · in 1h (29|30)m$", drops[1].When);
        Assert.Equal($"{later:ddd MMM d, HH:mm}", drops[2].When);
        // Adding a drop also adds a watch for its page, and each such watch's line begins with
        // "Drop".
        Assert.Equal(["Drop", "Drop", "Drop"], Rows<RestockRow>(view, "WatchList").Select(r => r.Line.Split(" · ")[0]));

        // The 30-second check fires the live drop: the page opens and its watch goes into drop mode.
        await TestEnv.Until(() => Rows<RestockRow>(view, "WatchList").Any(r => r.Name == "RTX 5080 launch" && r.DropLabel == "⚡ Stop"), 45);
        Assert.EndsWith(" " + Rtx5080, await TestEnv.Launched(Rtx5080));
        // The saved calendar marks the drop as fired.
        Assert.True(JsonSerializer.Deserialize<List<DropEvent>>(File.ReadAllText(UserFile("drop-calendar.json")))!.Single(d => d.Name == "RTX 5080 launch").Fired);

        // Row 2 is the drop three days off; the other two are kept in the same order.
        Click(RowBtn(view, "DropEvents", 2, "✕"));
        Assert.Equal(["RTX 5080 launch", "Labubu drop"], Rows<DropEventRow>(view, "DropEvents").Select(d => d.Name));
    }

    [AvaloniaFact]
    public async Task TechAndConsoles_LiveStockFromTheStorePages_StoreButtons_WatchInDropMode()
    {
        var view = await Open();
        Get<RadioButton>(view, "TechTab").IsChecked = true;
        // The tech tab checks stock from the store pages and reports in the status line when done.
        await TestEnv.Until(() => Text(view, "StatusText").StartsWith("Stock checked"), seen: () => Text(view, "StatusText"));
        var tech = Rows<TechRow>(view, "TechList");
        Assert.Equal(10, tech.Count);
        var iphone = tech.Single(t => t.Name == "iPhone 17 Pro");
        Assert.Equal(("IN STOCK", "$1,099.00", "Phone · MSRP $1,099 · live at Apple"), (iphone.Badge, iphone.Price, iphone.Line));
        Assert.Equal(("SOLD OUT", "$1,999.00"), (tech.Single(t => t.Name == "NVIDIA RTX 5090").Badge, tech.Single(t => t.Name == "NVIDIA RTX 5090").Price));
        // An item whose stores can't be read gets CHECK STORES and no price.
        Assert.Equal(("CHECK STORES", ""), (tech.Single(t => t.Name == "Steam Deck OLED").Badge, tech.Single(t => t.Name == "Steam Deck OLED").Price));
        // For these items only a definite in-stock or sold-out state is checked, since their pages
        // may report either.
        foreach (var t in tech.Where(t => t.Name.StartsWith("Xbox") || t.Name == "Nintendo Switch 2" || t.Name == "NVIDIA RTX 5080"))
            Assert.True(t.Badge is "IN STOCK" or "SOLD OUT", t.Name + ": " + t.Badge + " " + t.Line);
        Assert.Equal(16, Rows<RareRow>(view, "RareConsoleList").Count);

        int i = tech.IndexOf(iphone);
        Click(RowBtn(view, "TechList", i, "Best Buy"));
        // The store button opens a search for the item's name, with spaces escaped as %20.
        Assert.EndsWith(" https://www.bestbuy.com/site/searchpage.jsp?st=iPhone%2017%20Pro", await TestEnv.Launched("bestbuy.com/site/searchpage.jsp?st=iPhone%2017%20Pro"));
        Click(RowBtn(view, "RareConsoleList", 0, "PriceCharting"));
        await TestEnv.Launched("https://www.pricecharting.com/search-products?q=Nintendo%2064%20Funtastic%20console&type=prices");

        // Watching from the tech list adds a watch named with the store, already in drop mode.
        Click(RowBtn(view, "TechList", i, "⚡ Watch"));
        Assert.Equal("⚡ Watching iPhone 17 Pro at Apple in drop mode (every minute for 2 hours).", Text(view, "StatusText"));
        var w = Assert.Single(Rows<RestockRow>(view, "WatchList"));
        Assert.Equal(("iPhone 17 Pro (Apple)", "⚡ Stop"), (w.Name, w.DropLabel));
        Click(RowBtn(view, "TechList", tech.FindIndex(t => t.Name == "Steam Deck OLED"), "⚡ Watch"));
        // For an item whose stores can't be checked, the watch button only explains why, and the
        // saved list keeps its single watch.
        Assert.StartsWith("Steam Deck OLED: those stores block automated checks", Text(view, "StatusText"));
        Assert.Single(RestockMonitor.Load());
    }

    [AvaloniaFact]
    public async Task RareGames_PlatformFilter_PriceCheckFallsBackToEbay_ThenPriceChartingWithASavedToken_AddToCollection()
    {
        var view = await Open();
        await Tab(view, "GamesTab", "RareGameList");
        var all = Rows<RareRow>(view, "RareGameList");
        // With no token saved, none of the 34 rows has a price.
        Assert.Equal(34, all.Count);
        Assert.All(all, r => Assert.Equal("", r.Price));
        ((RadioButton)Btn(view, "PlayStation")).IsChecked = true;
        Assert.All(Rows<RareRow>(view, "RareGameList"), r => Assert.StartsWith("PlayStation · ", r.Line));

        Get<TextBox>(view, "GameSearch").Text = "Pokemon Crystal";
        // Without a token, the price check opens a search of sold listings and reports that it
        // opened it.
        Click(Btn(view, "Price check"));
        await TestEnv.Until(() => Text(view, "GameResult").StartsWith("Opened"));
        await TestEnv.Launched("https://www.ebay.com/sch/i.html?_nkw=Pokemon%20Crystal&LH_Sold=1&LH_Complete=1");

        // A 40-character token is saved to the token file.
        Get<TextBox>(view, "PcTokenBox").Text = "c0ffee0b5e4a1d2f3e4d5c6b7a8091a2b3c4d5e6";
        Click(Btn(view, "Save token"));
        // Saving a token starts a fetch of live prices for the whole list, given up to 60 seconds.
        await TestEnv.Until(() => Text(view, "StatusText").StartsWith("Live prices from PriceCharting"), 60, () => Text(view, "StatusText"));
        // Each row now shows loose, complete and new prices, with a dash where there is no new
        // price.
        Assert.All(Rows<RareRow>(view, "RareGameList"), r => Assert.Matches(@"^loose \$[\d,]+ · CIB \$[\d,]+ · new (\$[\d,]+|—)$", r.Price));
        // With the token saved, the same price check returns prices in the result text and opens
        // nothing.
        Click(Btn(view, "Price check"));
        await TestEnv.Until(() => Text(view, "GameResult").StartsWith("Pokemon Crystal"));
        Assert.Matches(@"^Pokemon Crystal \(GameBoy Color\): loose \$\d+ · complete \$\d+ · new/sealed \$[\d,]+  \(PriceCharting\)$", Text(view, "GameResult"));

        var first = Rows<RareRow>(view, "RareGameList")[0];
        // The "+" button adds a game to the collection file under the Games category.
        Click(RowBtn(view, "RareGameList", 0, "+"));
        Assert.Equal($"Added {first.Name} to My collection - set what you paid and what it's worth there.", Text(view, "StatusText"));
        var item = Assert.Single(JsonSerializer.Deserialize<List<CollectionItem>>(File.ReadAllText(UserFile("collection.json")))!);
        Assert.Equal((first.Name, "Games"), (item.Name, item.Category));
    }

    [AvaloniaFact]
    public async Task Sneakers_NewsFromFourFeedsNewestFirst_ToTheDropCalendar_HeatListAndShoeSearch()
    {
        var view = await Open();
        Get<RadioButton>(view, "SneakersTab").IsChecked = true;
        await TestEnv.Until(() => Rows<object>(view, "SneakerNews").Count > 0, seen: () => Text(view, "StatusText"));
        var news = Rows<SneakerNewsRow>(view, "SneakerNews");
        // Thirty items from four feeds, merged and sorted newest first.
        Assert.Equal(30, news.Count);
        Assert.Equal(["Highsnobiety", "Hypebeast", "Nice Kicks", "Sneaker News"], news.Select(n => n.Source).Distinct().Order());
        Assert.Equal(news.Select(n => n.Time).OrderDescending(), news.Select(n => n.Time));
        Assert.Equal(("A Ma Maniere x Air Jordan 3 Gets an Official Release Date", "https://hypebeast.com/2026/a-ma-maniere-air-jordan-3-release"), (news[0].Title, news[0].Url));
        Assert.Equal(20, Rows<RareRow>(view, "SneakerList").Count);
        Assert.Equal(9, Rows<DropRow>(view, "SneakerSites").Count);

        // The alarm button switches to the monitor tab and fills the drop form from the article's
        // title and link, dated tomorrow.
        Click(RowBtn(view, "SneakerNews", 0, "⏰"));
        Assert.True(Get<RadioButton>(view, "MonitorTab").IsChecked);
        Assert.Equal(("A Ma Maniere x Air Jordan 3 Gets an Official Release Date", news[0].Url), (Get<TextBox>(view, "DropName").Text, Get<TextBox>(view, "DropUrl").Text));
        Assert.Equal(DateTime.Today.AddDays(1), Get<CalendarDatePicker>(view, "DropDate").SelectedDate);

        Get<RadioButton>(view, "SneakersTab").IsChecked = true;
        Get<TextBox>(view, "ShoeSearch").Text = "Jordan 4";
        Click(Btn(view, "Resale check"));
        // The query itself becomes the first row, followed by the sneakers whose names match it.
        Assert.Equal(["Jordan 4", "Air Jordan 4 Black Cat", "Air Jordan 4 Bred Reimagined"], Rows<RareRow>(view, "SneakerList").Select(r => r.Name));
        Click(RowBtn(view, "SneakerList", 0, "StockX"));
        await TestEnv.Launched("https://stockx.com/search?s=Jordan%204");
        Click(RowBtn(view, "SneakerList", 1, "GOAT"));
        await TestEnv.Launched("https://www.goat.com/search?query=Air%20Jordan%204%20Black%20Cat");
        // Selecting a row in the site list opens that site.
        Get<ListBox>(view, "SneakerSites").SelectedIndex = 5;
        await TestEnv.Launched("https://stockx.com/sneakers");
    }

    [AvaloniaFact]
    public async Task CardSearch_PokemonAndMagic_SortAndMinPrice_Tiles_PricesAndAddToCollection()
    {
        var view = await Open();
        await Tab(view, "PokemonTab", "CardGrid");
        var cards = Rows<CardRow>(view, "CardGrid");
        Assert.Equal(9, cards.Count);
        // The default search returns nine cards, sorted by price, highest first.
        Assert.All(cards, c => Assert.Contains("Charizard", c.Name));
        Assert.Equal(cards.Select(c => c.PriceValue).OrderDescending(), cards.Select(c => c.PriceValue));
        Assert.Matches(@"^\$[\d,]+\.\d\d$", cards[0].Price);
        Assert.Matches(@"^[+-]\d+% \(7d vs 30d\)$", cards[0].Trend);
        Assert.Equal("9 Pokémon cards", Text(view, "StatusText"));
        // Images load after the rows do, so this waits until every tile has one.
        await TestEnv.Until(() => Rows<CardRow>(view, "CardGrid").All(c => c.Image != null));

        // A minimum price of 100 keeps the matching cards in the same order, and the count text
        // shows how many of the nine are left.
        Get<NumericUpDown>(view, "CardMin").Value = 100;
        var pricey = Rows<CardRow>(view, "CardGrid");
        Assert.Equal(cards.Where(c => c.PriceValue >= 100).Select(c => c.Name), pricey.Select(c => c.Name));
        Assert.InRange(pricey.Count, 1, 8);
        Assert.Equal($"{pricey.Count} shown of 9", Text(view, "CardCount"));
        // Sort choice 3 orders the same cards by price, lowest first.
        Get<ComboBox>(view, "CardSort").SelectedIndex = 3;
        Assert.Equal(pricey.Select(c => c.PriceValue).Order(), Rows<CardRow>(view, "CardGrid").Select(c => c.PriceValue));

        Get<RadioButton>(view, "MagicTab").IsChecked = true;
        // Switching game starts a new search, so this waits for rows of the new game.
        await TestEnv.Until(() => Rows<CardRow>(view, "CardGrid").FirstOrDefault()?.Game == "Magic", seen: () => Text(view, "StatusText"));
        Get<ComboBox>(view, "CardSort").SelectedIndex = 0;
        var magic = Rows<CardRow>(view, "CardGrid");
        Assert.Equal(("Black Lotus", "Limited Edition Alpha · 1993"), (magic[0].Name, magic[0].Set));
        Assert.Equal("12 Magic cards", Text(view, "StatusText"));
        Get<TextBox>(view, "CardSearch").Text = "t:dragon";
        Click(Btn(view, "Search"));
        // The status counts three results while the grid holds one card, with the minimum price of
        // 100 still set.
        await TestEnv.Until(() => Text(view, "StatusText") == "3 Magic cards", seen: () => Text(view, "StatusText"));
        var dragon = Assert.Single(Rows<CardRow>(view, "CardGrid"));
        Assert.Equal(("Shivan Dragon", "Limited Edition Alpha · 1993"), (dragon.Name, dragon.Set));

        Click(RowBtn(view, "CardGrid", 0, "Prices"));
        await TestEnv.Launched("https://www.tcgplayer.com/search/magic/product?q=Shivan%20Dragon");
        // Adding from a tile puts the card's current price into the status message.
        Click(RowBtn(view, "CardGrid", 0, "+ Collection"));
        Assert.Equal($"Added Shivan Dragon to your collection at ${dragon.PriceValue:N2} (edit what you paid there).", Text(view, "StatusText"));
    }

    [AvaloniaFact]
    public async Task CardDetail_PriceLinesAndLinks_APriceAlertSaved_AndFiredWhenRepriced()
    {
        var view = await Open();
        await Tab(view, "PokemonTab", "CardGrid");
        var top = Rows<CardRow>(view, "CardGrid")[0];
        view.UpdateLayout();
        var tile = (Control)Get<ItemsControl>(view, "CardGrid").ContainerFromIndex(0)!;
        var window = (Window)TopLevel.GetTopLevel(view)!;
        // The tile is clicked with a pointer press and release at a point inside it, because the
        // detail opens from the tile, not from a button.
        window.MouseDown(tile.TranslatePoint(new Point(60, 60), window)!.Value, MouseButton.Left);
        window.MouseUp(tile.TranslatePoint(new Point(60, 60), window)!.Value, MouseButton.Left);
        Assert.True(Get<Border>(view, "CardDetail").IsVisible);
        Assert.Equal((top.Name, top.Price), (Text(view, "DetailName"), Text(view, "DetailPrice")));
        var lines = Rows<string>(view, "DetailLines");
        Assert.StartsWith("TCGplayer Holofoil: $", lines[0]);
        Assert.StartsWith("Cardmarket average: €", lines[1]);
        // The alert price starts at 10% above the card's price.
        Assert.Equal((decimal)Math.Round(top.PriceValue * 1.1, 2), Get<NumericUpDown>(view, "AlertPriceBox").Value);

        Click(Btn(view, "TCGplayer"));
        Assert.Matches(@"https://www\.tcgplayer\.com/product/\d+$", await TestEnv.Launched("https://www.tcgplayer.com/product/"));
        Click(Btn(view, "eBay sold"));
        await TestEnv.Launched("https://www.ebay.com/sch/i.html?_nkw=" + Uri.EscapeDataString(top.Name + " " + top.Set) + "&LH_Sold=1");

        // Direction choice 1 sets a falls-below alert, saved with Above false.
        Get<ComboBox>(view, "AlertDir").SelectedIndex = 1;
        // A target of twice the current price is already met, so the next re-pricing fires it.
        Get<NumericUpDown>(view, "AlertPriceBox").Value = (decimal)Math.Round(top.PriceValue * 2, 2);
        Click(Btn(view, "🔔 Set"));
        Assert.StartsWith($"🔔 You'll get a notification when {top.Name} falls below $", Text(view, "DetailMsg"));
        var saved = JsonDocument.Parse(File.ReadAllText(UserFile("card-alerts.json"))).RootElement[0];
        Assert.Equal((top.Id, "Pokémon", false), (saved.GetProperty("CardId").GetString(), saved.GetProperty("Game").GetString(), saved.GetProperty("Above").GetBoolean()));
        var alert = Assert.Single(Rows<CollectiblesView.CardAlertRow>(view, "CardAlertList"));
        Assert.Equal($"🔔 {top.Name} (Pokémon) below ${top.PriceValue * 2:N2}", alert.Line);

        // The 30-second check re-prices it: its price is under the target, so the alert fires once and goes.
        var logged = new List<string>();
        void Seen(string level, DateTime _, string msg) { lock (logged) logged.Add(msg); }
        Log.Written += Seen;
        // Waits up to 45 seconds for the timed check to log the card alert.
        try { await TestEnv.Until(() => { lock (logged) return logged.Any(m => m.StartsWith("🃏 CARD:")); }, 45); }
        finally { Log.Written -= Seen; }
        lock (logged) Assert.StartsWith($"🃏 CARD: {top.Name} (Pokémon) is now $", logged.Single(m => m.StartsWith("🃏 CARD:")));
        // A fired alert is removed, leaving an empty array in the saved file.
        Assert.Equal("[]", File.ReadAllText(UserFile("card-alerts.json")));

        Click(Btn(view, "+ Add to my collection"));
        Assert.Equal($"Added to My collection at {top.Price} (edit what you paid there).", Text(view, "DetailMsg"));
    }

    [AvaloniaFact]
    public async Task MyCollection_AddValueAndProfit_CardItemsRepriced_LinksAndRemove()
    {
        var view = await Open();
        await Tab(view, "PokemonTab", "CardGrid");
        var card = Rows<CardRow>(view, "CardGrid")[0];
        // The card goes into the collection first, so the collection tab has a card item to
        // re-price when opened.
        Click(RowBtn(view, "CardGrid", 0, "+ Collection"));

        Get<RadioButton>(view, "CollectionTab").IsChecked = true;
        // Opening the collection tab re-prices card items and reports it in the status line.
        await TestEnv.Until(() => Text(view, "StatusText").StartsWith("Card values updated"), seen: () => Text(view, "StatusText"));
        Get<TextBox>(view, "CollName").Text = "Jordan 1 Chicago size 10";
        Get<ComboBox>(view, "CollCat").SelectedIndex = 1;
        Get<NumericUpDown>(view, "CollQty").Value = 2;
        Get<NumericUpDown>(view, "CollCost").Value = 180;
        Get<NumericUpDown>(view, "CollValue").Value = 320;
        Click(Btn(view, "+ Add"));

        var rows = Rows<CollRow>(view, "CollList");
        Assert.Equal(2, rows.Count);
        var shoe = rows.Single(r => r.Name == "Jordan 1 Chicago size 10");
        // Two pairs at $320 are worth $640 against $360 paid, a profit of $280, and 280 / 360 ≈
        // 77.8% rounds to +78%.
        Assert.Equal(("Sneakers · qty 2 · paid $180.00 each", "$640.00", "+$280.00 (+78%)"), (shoe.Line, shoe.Value, shoe.Pl));
        var cardRow = rows.Single(r => r.Name == $"{card.Name} ({card.Set})");
        Assert.EndsWith(" · auto-priced", cardRow.Line);
        // The value text is parsed with invariant currency rules so that "$1,234.56" reads the
        // same on any machine culture.
        decimal cardValue = decimal.Parse(cardRow.Value.TrimStart('$'), System.Globalization.NumberStyles.Currency, System.Globalization.CultureInfo.InvariantCulture);

        string Stat(string label)
        {
            // Each stat is a panel holding a label block and a value block; the panel is picked by
            // its label.
            var panel = Get<WrapPanel>(view, "CollStats").Children.OfType<StackPanel>().Single(p => ((TextBlock)p.Children[0]).Text == label);
            return ((TextBlock)panel.Children[1]).Text!;
        }
        Assert.Equal($"${640 + cardValue:N2}", Stat("COLLECTION VALUE"));
        // The card's price when added is counted as what was paid for it.
        Assert.Equal($"${360 + (decimal)card.PriceValue:N2}", Stat("PAID"));
        // Items adds up quantities: 2 pairs plus 1 card.
        Assert.Equal("3", Stat("ITEMS"));

        int i = rows.IndexOf(shoe);
        Click(RowBtn(view, "CollList", i, "StockX"));
        await TestEnv.Launched("https://stockx.com/search?s=Jordan%201%20Chicago%20size%2010");
        // After removing the shoes only the card is left, in the list, the item count and the
        // saved file.
        Click(RowBtn(view, "CollList", i, "✕"));
        Assert.Equal([cardRow.Name], Rows<CollRow>(view, "CollList").Select(r => r.Name));
        Assert.Equal("1", Stat("ITEMS"));
        Assert.Single(JsonSerializer.Deserialize<List<CollectionItem>>(File.ReadAllText(UserFile("collection.json")))!);
    }
}
