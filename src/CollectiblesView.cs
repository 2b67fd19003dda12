/*
 * Hosts the collectibles tabs (stock monitor, card and item price search, collection, tech, games,
 * sneakers) and runs a 30-second timer that polls watched product pages for restocks and price
 * changes. The constructor loads the persisted watch list, collection, drops and card alerts,
 * builds the row templates and starts the timer. Section_Changed shows one section and loads data
 * for it. Each tick goes through CheckDueAsync, which runs drop and card-alert checks and then
 * CheckOneAsync for every enabled item that is due. CheckOneAsync updates the item in place, logs
 * alerts, saves the whole list and redraws it through ShowWatch.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace TalnoVio.Desktop;

public partial class CollectiblesView : UserControl
{
    /// <summary>
    /// Set for the whole of CheckDueAsync so that a tick arriving while an earlier pass is still
    /// awaiting network calls returns at once instead of checking the same items twice.
    /// </summary>
    private bool _checking;
    private int _cardRequest;
    private CardRow? _detail;

    private static IBrush B(string hex) => new SolidColorBrush(Color.Parse(hex));
    private string CacheDir => Path.Combine(BotHost.UserDataDir, "cache");
    private static string CollPath => Path.Combine(BotHost.UserDataDir, "collection.json");

    /// <summary>
    /// Mutated in place and written back with RestockMonitor.Save after every removal and every
    /// check, so the file always mirrors this list.
    /// </summary>
    private readonly List<WatchItem> _watch = RestockMonitor.Load();
    /// <summary>
    /// The tick is the finest granularity: an item due every minute is picked up on the first tick
    /// after its minute has passed.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(30) };
    private List<CardRow> _cards = [];
    private List<CollectionItem> _coll = new();
    private List<DropEvent> _drops = LoadDrops();
    private readonly Dictionary<string, StockCheck> _techStatus = new();
    private string _gamePlat = "All";
    private readonly Dictionary<string, string> _gamePrices = new();
    private List<CardRow> _allCards = [];
    private string _cardGame = "Pokémon";
    private List<CardAlert> _cardAlerts = LoadCardAlerts();

    public CollectiblesView()
    {
        InitializeComponent();
        Resources["RareRow"] = BuildRareRowTemplate();
        WatchList.ItemTemplate = new FuncDataTemplate<RestockRow>((_, _) => BuildWatchRow());
        TechList.ItemTemplate = new FuncDataTemplate<TechRow>((_, _) => BuildTechRow());
        CardGrid.ItemTemplate = new FuncDataTemplate<CardRow>((_, _) => BuildCardTile());
        CollList.ItemTemplate = new FuncDataTemplate<CollRow>((_, _) => BuildCollectionRow());
        DropList.ItemsSource = RestockMonitor.DropSites.Select(d => new DropRow(d.Name, d.Note, d.Url)).ToList();
        try
        {
            // A missing file or a JSON null both give an empty collection; malformed JSON is
            // caught below, but other IO errors still propagate out of the constructor.
            _coll = File.Exists(CollPath)
                ? JsonSerializer.Deserialize<List<CollectionItem>>(File.ReadAllText(CollPath)) ?? new()
                : new();
        }
        catch (JsonException)
        {
            _coll = new();
        }
        ShowWatch();
        ShowDrops();
        // The drop date picker starts on today.
        DropDate.SelectedDate = DateTime.Today;
        // DispatcherTimer raises Tick on the UI thread, so checks can touch _watch and the lists
        // without marshalling.
        _timer.Tick += async (_, _) => await CheckDueAsync();
        _timer.Start();
    }

    /// <summary>
    /// Cards are searched only while the list is still empty, so reactivating the view keeps
    /// earlier results; the collection is refreshed every time it is visible.
    /// </summary>
    public async Task ActivateAsync()
    {
        if (CardsSection.IsVisible && _cards.Count == 0)
            await SearchCardsAsync();
        if (CollectionSection.IsVisible)
            await RefreshCollectionAsync();
    }

    // ---- Stock Monitor ----
    private async void Section_Changed(object? sender, RoutedEventArgs e)
    {
        // Radio buttons also raise this event when they become unchecked, so only the newly
        // checked tab is handled; the null check skips events raised while InitializeComponent is
        // still creating the named controls.
        if (sender is not RadioButton { IsChecked: true } tab || MonitorSection is null) return;
        MonitorSection.IsVisible = tab == MonitorTab;
        // Six tabs share one card section, distinguished only by _cardGame.
        CardsSection.IsVisible = tab == PokemonTab || tab == MagicTab || tab == YugiohTab || tab == Cs2Tab || tab == RobloxTab || tab == NftTab;
        CollectionSection.IsVisible = tab == CollectionTab;
        TechSection.IsVisible = tab == TechTab;
        GamesSection.IsVisible = tab == GamesTab;
        SneakersSection.IsVisible = tab == SneakersTab;
        StatusText.Text = "";
        if (TechSection.IsVisible) await LoadTechAsync();
        if (GamesSection.IsVisible) { ShowGames(); await LoadGamePricesAsync(); }
        if (SneakersSection.IsVisible) await LoadSneakersAsync();
        if (CardsSection.IsVisible)
        {
            // Must be set before SearchCardsAsync runs, which reads it; any card tab not listed,
            // including PokemonTab, falls through to "Pokémon".
            _cardGame = tab == MagicTab ? "Magic" : tab == YugiohTab ? "Yu-Gi-Oh!" : tab == Cs2Tab ? "CS2" : tab == RobloxTab ? "Roblox" : tab == NftTab ? "NFT" : "Pokémon";
            CardSearch.Text = "";
            CardHint.Text = _cardGame switch
            {
                "Pokémon" => "Prices: TCGplayer market · trend: Cardmarket 7-day vs 30-day",
                "Yu-Gi-Oh!" => "Prices: YGOPRODeck (TCGplayer · Cardmarket · eBay · Amazon)",
                "CS2" => "Prices: Steam Community Market (lowest listing)",
                "Roblox" => "Values: Rolimons (R$) · pictures: Roblox",
                "NFT" => "Floors: CoinGecko (top collections + trending)",
                _ => "Prices: Scryfall (TCGplayer)"
            };
            CardSearch.Watermark = _cardGame switch
            {
                "Yu-Gi-Oh!" => "Search Yu-Gi-Oh!: Blue-Eyes, Dark Magician, Exodia…",
                "Magic" => "Search Magic: any Scryfall search (e.g. Black Lotus, t:dragon usd>50)",
                "CS2" => "Search CS2: AWP Dragon Lore, ★ Karambit, Butterfly Knife, Sport Gloves, AK-47 Fire Serpent…",
                "Roblox" => "Search Roblox limiteds: Dominus, Valkyrie, Sparkle Time Fedora, Clockwork…",
                "NFT" => "Search NFT collections: CryptoPunks, Bored Ape, Pudgy Penguins, Azuki…",
                _ => "Search Pokémon: Charizard, Pikachu, Umbreon…"
            };
            // Hides the detail pane left open from the previously selected game.
            CardDetail.IsVisible = false;
            await SearchCardsAsync();
        }
        if (CollectionSection.IsVisible) await RefreshCollectionAsync();
    }

    private void ShowWatch()
    {
        // The status switch tests Enabled first, so a paused item shows PAUSED whatever its stock;
        // then InStock false gives SOLD OUT and null gives UNKNOWN. True shows IN STOCK, plus
        // "(>$)" when a target is set but the price is above it or unknown.
        WatchList.ItemsSource = _watch.Select(w =>
        {
            // Example: target 100 and price 95 is a deal; a target of 0 means no price alert.
            bool deal = w.TargetPrice > 0 && w.Price is decimal p && p <= w.TargetPrice;
            (string label, IBrush bg, IBrush fg) = w.Enabled switch
            {
                false => ("PAUSED", MutedBg, Muted),
                _ when w.InStock is not true && w.InStock is false => ("SOLD OUT", RedBg, Red),
                _ when w.InStock is not true => ("UNKNOWN", AmberBg, Amber),
                _ => (deal || w.TargetPrice == 0 ? "IN STOCK" : "IN STOCK (>$)", GreenBg, Green)
            };
            string detail = $"{w.Category} · {w.Status}" +
                (w.LastChecked is { } lc ? $" · checked {lc:HH:mm}" : "") +
                (w.TargetPrice > 0 ? $" · alert under ${w.TargetPrice:N0}" : "") +
                (w.LastInStock is { } ls ? $" · last in stock {ls:MMM d HH:mm}" : "");
            // Drop mode is active only while DropModeUntil lies in the future; an expired value
            // stays on the item and simply stops counting.
            bool drop = w.DropModeUntil is { } du && du > DateTime.Now;
            if (drop)
                detail = $"⚡ DROP MODE until {w.DropModeUntil:HH:mm} (checks every minute, opens page when in stock) · " + detail;
            // The last argument labels the toggle button, so it reads "Stop" while drop mode is
            // active.
            return new RestockRow(w.Id, w.Name, detail, label, bg, fg,
                w.Price is { } pr ? $"${pr:N2}" : "", w.Url,
                drop ? "⚡ Stop" : "⚡ Drop mode");
        }).ToList();
    }

    private void RemoveWatch_Click(object? sender, RoutedEventArgs e)
    {
        // The button's Tag carries the watch item Id.
        if (sender is Button { Tag: string id })
        {
            _watch.RemoveAll(w => w.Id == id);
            RestockMonitor.Save(_watch);
            ShowWatch();
        }
    }

    private async void CheckNow_Click(object? sender, RoutedEventArgs e)
    {
        // A manual check also notifies, so it can log a restock just as a timed check does.
        if (sender is Button { Tag: string id } && _watch.FirstOrDefault(w => w.Id == id) is { } w)
            await CheckOneAsync(w, true);
    }

    private async Task CheckDueAsync()
    {
        if (_checking) return;
        _checking = true;
        try
        {
            CheckDrops();
            // Card alerts run inside the same guard, so they never overlap with a restock pass.
            if (_cardAlerts.Count > 0) await CheckCardAlertsAsync();
            // Drop mode checks every 60s; normal items use their own interval.
            foreach (var w in _watch.Where(w => w.Enabled &&
                     (w.LastChecked is null || DateTime.Now - w.LastChecked >= DueInterval(w)))
                     .ToList())
                await CheckOneAsync(w, true);
        }
        finally { _checking = false; }
        // An item in active drop mode is due every minute regardless of its own interval; once
        // DropModeUntil passes it falls back to its own poll interval without any reset.
        static TimeSpan DueInterval(WatchItem x) => x.DropModeUntil is { } d && d > DateTime.Now ? TimeSpan.FromMinutes(1) : PollInterval(x);
    }

    private async Task CheckOneAsync(WatchItem w, bool notify)
    {
        // Snapshot the previous stock and price so that only changes trigger alerts.
        var before = w.InStock;
        var beforePrice = w.Price;
        var res = await RestockMonitor.CheckAsync(w.Url);
        w.LastChecked = DateTime.Now;
        w.Status = res.Detail;
        // A null result leaves the last known stock and price in place instead of clearing them.
        if (res.InStock is not null) w.InStock = res.InStock;
        if (res.Price is not null) w.Price = res.Price;
        if (res.InStock == true) w.LastInStock = DateTime.Now;
        if (notify)
        {
            // Uses the updated price, which may be the old value when this check found none.
            bool targetOk = w.TargetPrice <= 0 || w.Price is decimal p && p <= w.TargetPrice;
            // Only a change from unknown or sold out to in stock alerts; an item that stays in
            // stock is not logged again.
            if (res.InStock == true && before != true && targetOk)
            {
                Log.Info($"🛒 RESTOCK: {w.Name} is IN STOCK{(w.Price is decimal np ? $" at ${np:N2}" : "")} - {w.Url}");
                // Drop-mode alert jumps straight to the product page.
                if (w.DropModeUntil is { } drop && drop > DateTime.Now && w.AutoOpen)
                    Shell.Open(w.Url);
            }
            else if (res.Price is decimal nowP && beforePrice is decimal was && nowP < was && w.InStock != false)
                Log.Info($"💲 PRICE DROP: {w.Name} ${was:N2} → ${nowP:N2}{(targetOk && w.TargetPrice > 0 ? " (under your target!)" : "")} - {w.Url}");
        }
        // Saved after every check, manual or timed, so LastChecked survives a restart and due
        // times resume from it.
        RestockMonitor.Save(_watch);
        ShowWatch();
    }
}
