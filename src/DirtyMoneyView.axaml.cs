/*
 * Shows public money records in six tab sections: outside political spending, lobbying, sanctioned
 * crypto wallets, pharma companies, market prices and enforcement news. Checking a tab's radio
 * button shows only that section. LoadVisibleAsync then works out which section is visible,
 * fetches its data once per section key, fills that section's lists and writes a summary to
 * StatusText. Pharma rows and wallet rows are kept in fields, so the price join, the lobbying
 * refresh and the wallet filter rebuild their lists from those fields without fetching again. A
 * saved FEC key clears the PAC section's loaded mark and forces a reload.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace TalnoVio.Desktop;

public partial class DirtyMoneyView : UserControl
{
    /// <summary>
    /// Section keys that finished loading. A key is added only after its branch completes, so a
    /// section whose load threw a caught exception is fetched again the next time it is shown.
    /// </summary>
    private readonly HashSet<string> _loaded = new();
    /// <summary>
    /// Current pharma rows. This list is always replaced with a new one, never edited in place, and
    /// RenderPharma and PharmaStatus both read from it.
    /// </summary>
    private List<PharmaRow> _pharmaRows = new();

    public DirtyMoneyView()
    {
        InitializeComponent();
        // Builds the layout with a provider whose root object is this view, so the static row
        // builders can find the view. It must run before the name lookups below, which find the
        // controls the layout registered.
        Populate(new LayoutServices(this), this);
        var n = NameScope.GetNameScope(this)!;
        PacTab = n.Get<RadioButton>(nameof(PacTab)); LobbyTab = n.Get<RadioButton>(nameof(LobbyTab)); WalletsTab = n.Get<RadioButton>(nameof(WalletsTab));
        PharmaTab = n.Get<RadioButton>(nameof(PharmaTab)); EconTab = n.Get<RadioButton>(nameof(EconTab)); EnforceTab = n.Get<RadioButton>(nameof(EnforceTab));
        StatusText = n.Get<TextBlock>(nameof(StatusText)); FecKeyStatus = n.Get<TextBlock>(nameof(FecKeyStatus)); FecKeyHelp = n.Get<TextBlock>(nameof(FecKeyHelp));
        GetFecKeyButton = n.Get<Button>(nameof(GetFecKeyButton)); FecKeyBox = n.Get<TextBox>(nameof(FecKeyBox)); WalletFilter = n.Get<TextBox>(nameof(WalletFilter));
        PacSection = n.Get<Grid>(nameof(PacSection)); PharmaSection = n.Get<Grid>(nameof(PharmaSection)); EconSection = n.Get<Grid>(nameof(EconSection));
        LobbySection = n.Get<Border>(nameof(LobbySection)); WalletsSection = n.Get<Border>(nameof(WalletsSection)); EnforceSection = n.Get<Border>(nameof(EnforceSection));
        PacList = n.Get<ListBox>(nameof(PacList)); LobbyList = n.Get<ListBox>(nameof(LobbyList)); WalletList = n.Get<ListBox>(nameof(WalletList));
        PharmaList = n.Get<ListBox>(nameof(PharmaList)); RecallList = n.Get<ListBox>(nameof(RecallList)); PharmaNews = n.Get<ListBox>(nameof(PharmaNews));
        DarkMarketList = n.Get<ListBox>(nameof(DarkMarketList)); DarkStatsList = n.Get<ListBox>(nameof(DarkStatsList)); EnforceList = n.Get<ListBox>(nameof(EnforceList));
        SpenderList = n.Get<ItemsControl>(nameof(SpenderList));
    }

    // The 28 controls the layout (DirtyMoneyView.Layout.cs) registers by name.
#nullable disable
    internal RadioButton PacTab, LobbyTab, WalletsTab, PharmaTab, EconTab, EnforceTab;
    internal TextBlock StatusText, FecKeyStatus, FecKeyHelp;
    internal Button GetFecKeyButton;
    internal TextBox FecKeyBox, WalletFilter;
    internal Grid PacSection, PharmaSection, EconSection;
    internal Border LobbySection, WalletsSection, EnforceSection;
    internal ListBox PacList, LobbyList, WalletList, PharmaList, RecallList, PharmaNews, DarkMarketList, DarkStatsList, EnforceList;
    internal ItemsControl SpenderList;
#nullable restore

    // What the layout's row templates ask the service provider for: the view, as the root object.
    private sealed class LayoutServices(DirtyMoneyView view) : IServiceProvider, IRootObjectProvider
    {
        /// <summary>
        /// Both root-object properties resolve to the view itself.
        /// </summary>
        public object RootObject => view;
        public object IntermediateRootObject => view;
        /// <summary>
        /// Only IRootObjectProvider is answered; a request for any other service type gets null.
        /// </summary>
        public object? GetService(Type type) => type == typeof(IRootObjectProvider) ? this : null;
    }

    // The layout's item templates, on the row builders of DirtyMoneyView.Helpers.cs, .PharmaRows.axaml.cs, .LinkRows.axaml.cs and DirtyMoneyView.axaml.
    private static DirtyMoneyView View(IServiceProvider sp) => (DirtyMoneyView)((IRootObjectProvider)sp.GetService(typeof(IRootObjectProvider))!).RootObject;
    /// <summary>
    /// Looks up the view resource under the given key, casts it to a data template and builds a new
    /// control with no data; the list supplies the item as the data later.
    /// </summary>
    private static object Resource(IServiceProvider sp, string key) => ((IDataTemplate)View(sp).Resources[key]!).Build(null)!;
    private static object BuildPacRow(IServiceProvider sp) => RowTemplates.BuildSpendRow(sp);
    private static object BuildSpenderRow(IServiceProvider sp) => RowTemplates.BuildTotalRow(sp);
    private static object BuildLobbyRow(IServiceProvider sp) => Resource(sp, "LeadTemplate");
    private static object BuildWalletRow(IServiceProvider sp) => Resource(sp, "EvidenceTemplate");
    private static object BuildPharmaRow(IServiceProvider sp) => BuildMoneyRow();
    private static object BuildRecallRow(IServiceProvider sp) => BuildFlagItem();
    private static object BuildPharmaNewsRow(IServiceProvider sp) => View(sp).BuildHeadlineItem();
    private static object BuildDarkMarketRow(IServiceProvider sp) => Resource(sp, "VenueTemplate");
    private static object BuildDarkStatRow(IServiceProvider sp) => View(sp).BuildFigureItem();
    private static object BuildEnforceRow(IServiceProvider sp) => View(sp).BuildHeadlineItem();

    /// <summary>
    /// Called without force, so activating the view again reuses any section that has already
    /// loaded.
    /// </summary>
    public async Task ActivateAsync() => await LoadVisibleAsync();

    private async void Section_Changed(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Unchecking a radio button also raises this event. Returning early here means only the
        // button that became checked sets which section is visible.
        if (sender is not RadioButton { IsChecked: true }) return;
        // Guards against the event firing while the layout is still being built, before the
        // constructor has assigned the section fields.
        if (PacSection == null) return;
        PacSection.IsVisible = sender == PacTab;
        LobbySection.IsVisible = sender == LobbyTab;
        WalletsSection.IsVisible = sender == WalletsTab;
        EnforceSection.IsVisible = sender == EnforceTab;
        EconSection.IsVisible = sender == EconTab;
        PharmaSection.IsVisible = sender == PharmaTab;
        await LoadVisibleAsync();
    }

    private async void Refresh_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => await LoadVisibleAsync(force: true);

    private void OpenUrl_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The URL travels in the button's Tag; a tag that is missing, empty or not a string is
        // ignored.
        if (sender is Button b && b.Tag is string s && s.Length > 0)
            Shell.Open(s);
    }

    private async Task LoadVisibleAsync(bool force = false)
    {
        // The first visible section in this fixed order decides the key. When none of these five
        // sections is visible, "news" is used, which leads to the enforcement branch.
        var key = PacSection.IsVisible ? "pac"
            : LobbySection.IsVisible ? "lobby"
            : WalletsSection.IsVisible ? "wallets"
            : EconSection.IsVisible ? "econ"
            : PharmaSection.IsVisible ? "pharma"
            : "news";
        // For example, opening the lobby tab twice fetches only once, while Refresh passes force:
        // true and fetches again.
        if (!force && _loaded.Contains(key)) return;
        StatusText.Text = "Loading public records…";
        try
        {
            switch (key)
            {
                case "pac":
                {
                    ShowFecKeyState();
                    // The force flag is handed on to the cached fetch, so pressing Refresh reaches
                    // this call with force set.
                    var result = await DirtyMoneyData.OutsideSpendingCachedAsync(force);
                    var items = result.Items;
                    PacList.ItemsSource = items.Select(s => new PacRow(
                        s.Spender, s.Support ? "FOR" : "AGAINST",
                        s.Support ? Green : Red,
                        s.Candidate, $"{s.Date:MMM d} · {s.Office} · {s.Purpose}",
                        Watchdog.Money(s.Amount), s.Url)).ToList();
                    // Groups reports by spender name, sums each group and keeps the 15 largest.
                    // For example, reports from one spender of 1,000 and 2,500 become a single row
                    // showing 3,500.
                    SpenderList.ItemsSource = items.GroupBy(s => s.Spender)
                        .Select(g => (Who: g.Key, Sum: g.Sum(x => x.Amount)))
                        .OrderByDescending(x => x.Sum).Take(15)
                        .Select(x => new SpenderRow(x.Who, Watchdog.Money(x.Sum))).ToList();
                    // When rate-limited, the saved copy's age is read through CachedAt!, so the
                    // result must carry a CachedAt in that case; otherwise the age is shown only
                    // if a saved copy exists.
                    StatusText.Text = $"{items.Count} recent outside-spending reports · total {Watchdog.Money(items.Sum(s => s.Amount))} · source: FEC"
                        + (result.RateLimited
                            ? $" · ⚠ FEC is rate-limiting the {(DirtyMoneyData.UsingDemoKey ? "shared demo key" : "key")}, showing the copy saved {Watchdog.Ago(result.CachedAt!.Value)}"
                            : result.CachedAt is { } c ? $" · saved {Watchdog.Ago(c)} (refreshes every 15 min)" : "");
                    break;
                }
                case "lobby":
                {
                    var items = await DirtyMoneyData.LobbyingAsync();
                    // Newest filings come first. A zero amount shows as "<$5K" and an empty issue
                    // string is replaced with a fixed phrase.
                    LobbyList.ItemsSource = items.OrderByDescending(f => f.Posted)
                        .Select(f => new LobbyRow(f.Client, f.Firm,
                            $"{f.Posted:MMM d} · {f.Period} · {(f.Issues.Length > 0 ? f.Issues : "issues in filing")}",
                            f.Amount > 0 ? Watchdog.Money(f.Amount) : "<$5K", f.Url)).ToList();
                    StatusText.Text = $"{items.Count} newest lobbying reports · {Watchdog.Money(items.Sum(f => f.Amount))} disclosed · source: Senate LDA";
                    break;
                }
                case "wallets":
                    StatusText.Text = "Downloading the Treasury sanctions list (first time ~6 MB)…";
                    // The wallet list is replaced first and the filter then reapplied, so any text
                    // already in the filter box applies to the new data.
                    _wallets = (await DirtyMoneyData.SanctionedWalletsAsync()).Select(w => new WalletRow { W = w }).ToList();
                    ApplyWalletFilter();
                    // The second count is the number of distinct entity names across all
                    // addresses, not just the filtered ones.
                    StatusText.Text = $"{_wallets.Count} sanctioned crypto addresses across {_wallets.Select(w => w.Entity).Distinct().Count()} people/groups · source: US Treasury OFAC";
                    break;
                case "pharma":
                    await LoadPharmaAsync();
                    break;
                case "econ":
                    DarkStatsList.ItemsSource = DarkStats;
                    // Requests every market's quote at the same time. WhenAll returns results in
                    // DarkMarkets order, so each quote stays paired with its market.
                    var quotes = await Task.WhenAll(DarkMarkets.Select(async m => (m, q: await TerminalData.QuoteAsync(m.Ticker))));
                    DarkMarketList.ItemsSource = quotes.Select(x => MarketRowMapper.ToDarkMarketRow(x)).ToList();
                    StatusText.Text = $"Live prices {DateTime.Now:HH:mm} · estimates from official reports";
                    break;
                default:
                {
                    var items = await DirtyMoneyData.EnforcementNewsAsync();
                    EnforceList.ItemsSource = items.Select(n => new NewsItemRow(n.Tag, n.Title, n.Source, Watchdog.Ago(n.Time), n.Url)).ToList();
                    StatusText.Text = $"{items.Count} stories · updated {DateTime.Now:HH:mm}";
                    break;
                }
            }
            _loaded.Add(key);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or KeyNotFoundException or IOException)
        {
            // The 429 check applies only to the PAC section, and the message depends on whether
            // the shared demo key is in use. Every other caught failure shows its raw message.
            StatusText.Text = key == "pac" && ex.Message.Contains("429")
                ? DirtyMoneyData.UsingDemoKey
                    ? "⚠ The FEC's shared demo key is used up for this hour. Press 🔑 Get a free key on the right (1 minute) for 1,000 lookups an hour."
                    : "⚠ Your FEC key hit its hourly limit. It resets within the hour; THRONE caches results so this is rare."
                : "Couldn't load: " + ex.Message;
        }
    }

    private void RenderPharma()
    {
        // Rows are sorted by lobbying total, largest first, each time the list is rendered.
        var formatter = new PharmaRowFormatter { muted = new SolidColorBrush(Color.Parse("#7D8590")) };
        PharmaList.ItemsSource = _pharmaRows.OrderByDescending(c => c.Lobbying)
            .Select(formatter.ToViewRow).ToList();
    }

    private void PharmaStatus(string extra = "")
    {
        // Only positive lobbying amounts are added; zero or negative values do not change the
        // total.
        var total = _pharmaRows.Where(c => c.Lobbying > 0).Sum(c => c.Lobbying);
        StatusText.Text = $"Big Pharma disclosed {Watchdog.Money(total)} in federal lobbying so far in {DateTime.Today.Year}"
            + " · sources: Senate LDA, openFDA, news" + extra;
    }

    /// <summary>Fills in the pharma cards from several sources in parallel.</summary>
    private async Task LoadPharmaAsync()
    {
        // Companies (returns and the saved lobbying totals, re-crawled in the background when stale),
        // FDA recalls and news load at the same time; then each company's price joins its row.
        var loader = new PharmaLoader
        {
            view = this,
            amber = new SolidColorBrush(Color.Parse("#F5B83D")),
            muted = new SolidColorBrush(Color.Parse("#7D8590")),
            text = new SolidColorBrush(Color.Parse("#E6EDF3")),
        };
        // All three loads must finish before the price step, because that step reads _pharmaRows.
        await Task.WhenAll(loader.LoadCompaniesAsync(), loader.LoadRecallsAsync(), loader.LoadNewsAsync());
        await PharmaStocksAsync();

        async Task PharmaStocksAsync()
        {
            var stocks = await Task.WhenAll(_pharmaRows.Select(async row =>
            {
                // Rows with an empty ticker skip the quote request and are paired with null.
                var quote = row.Ticker.Length > 0 ? await TerminalData.QuoteAsync(row.Ticker) : null;
                return (row, quote);
            }));
            var list = new List<PharmaRow>(stocks.Length);
            foreach (var (row, quote) in stocks)
            {
                // For example, a price of 12.5 for ticker ABC gives "ABC · 12.50 USD"; with no
                // quote or no price it gives "ABC · —".
                var ticker = quote is { Price: { } p }
                    ? $"{row.Ticker} · {p:N2} USD"
                    : row.Ticker + " · —";
                // Copies the record with only Ticker replaced, keeping the rows in their original
                // order.
                list.Add(row with { Ticker = ticker });
            }
            _pharmaRows = list;
            RenderPharma();
        }
    }

    /// <summary>
    /// Merges refreshed lobbying totals into the rows by exact company name, and rows with no match
    /// keep their values. Network and IO failures are swallowed, which leaves the rows unchanged.
    /// </summary>
    private async Task RefreshPharmaLobbyingAsync()
    {
        try
        {
            var totals = await PharmaData.RefreshLobbyingAsync();
            _pharmaRows = _pharmaRows
                .Select(r => totals.TryGetValue(r.Name, out var t) ? r with { Lobbying = t.USD, Filings = t.Filings } : r)
                .ToList();
            RenderPharma();
            // The status line is rewritten only when the pharma section is visible, so another
            // section's status is not overwritten.
            if (PharmaSection.IsVisible)
                PharmaStatus($" · lobbying updated {DateTime.Now:HH:mm}");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException) { }
    }

    /// <summary>
    /// A callback supplied by the host. While it is null, selecting a pharma row does nothing
    /// beyond clearing the selection.
    /// </summary>
    public Func<string, Task>? OpenSymbol { get; set; }

    private async void Pharma_Selected(object? sender, SelectionChangedEventArgs e)
    {
        if (PharmaList.SelectedItem is not PharmaViewRow row) return;
        // Clearing the selection lets the same row be picked again, because a repeat pick would
        // otherwise raise no selection change.
        PharmaList.SelectedItem = null;
        // The ticker carries the price after it ("LLY · 812.40 USD"); the chart wants the symbol.
        if (row.Ticker.Split(' ')[0] is { Length: > 0 } symbol && OpenSymbol != null)
            await OpenSymbol(symbol);
    }

    private async void DarkMarket_Selected(object? sender, SelectionChangedEventArgs e)
    {
        if (DarkMarketList.SelectedItem is not DarkMarketRow row) return;
        DarkMarketList.SelectedItem = null;
        // The symbol is escaped before it is added to the quote URL.
        Shell.Open("https://finance.yahoo.com/quote/" + Uri.EscapeDataString(row.Symbol));
        await Task.CompletedTask;
    }

    /// <summary>
    /// The full wallet list; the filter shows at most 500 rows taken from it.
    /// </summary>
    private List<WalletRow> _wallets = new();

    private void WalletFilter_Changed(object? sender, Avalonia.Controls.TextChangedEventArgs e)
        => ApplyWalletFilter();

    private void ApplyWalletFilter()
    {
        // TextChanged can fire before the constructor has resolved WalletList, so the filter waits
        // until the field is set.
        if (WalletList == null) return;
        var q = (WalletFilter.Text ?? "").Trim();
        // Entity, program and address match on a case-insensitive substring, while currency must
        // match exactly. For example, "btc" matches the currency BTC and any entity containing
        // "btc".
        WalletList.ItemsSource = _wallets
            .Where(w => q.Length == 0
                || w.Entity.Contains(q, StringComparison.OrdinalIgnoreCase)
                || w.Currency.Equals(q, StringComparison.OrdinalIgnoreCase)
                || w.Program.Contains(q, StringComparison.OrdinalIgnoreCase)
                || w.Address.Contains(q, StringComparison.OrdinalIgnoreCase))
            .Take(500).ToList();
    }

    private async void CheckWallet_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string addr }) return;
        // Takes the first row whose address is exactly equal to the tag; if none matches, nothing
        // happens.
        var row = _wallets.FirstOrDefault(w => w.Address == addr);
        if (row == null) return;
        // Shows an interim value while the status check is awaited, then replaces it with the
        // result.
        row.Status = "checking…";
        row.Status = await DirtyMoneyData.WalletStatusAsync(row.W);
    }

    private void ShowFecKeyState()
    {
        // UsingDemoKey sets the status text, its colour, the help row's visibility and the key
        // box's watermark.
        FecKeyStatus.Text = DirtyMoneyData.UsingDemoKey
            ? "Using the shared demo key (~30 lookups/hour)"
            : "✅ Using your own FEC key (1,000 lookups/hour)";
        FecKeyStatus.Foreground = DirtyMoneyData.UsingDemoKey
            ? new SolidColorBrush(Color.Parse("#F5B83D"))
            : Green;
        // A demo key is a rate shared by everyone with no key,
        // so once yours is saved the setup row can go away.
        FecKeyHelp.IsVisible = GetFecKeyButton.IsVisible = DirtyMoneyData.UsingDemoKey;
        FecKeyBox.Watermark = DirtyMoneyData.UsingDemoKey
            ? "Paste your api.data.gov key"
            : "Paste a new key to replace it";
    }

    /// <summary>Tests a pasted FEC key so a typo doesn't overwrite a working one, then saves it and reloads.</summary>
    private async void SaveFecKey_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var key = (FecKeyBox.Text ?? "").Trim();
        // Keys shorter than 20 characters are rejected at once, with no network call.
        if (key.Length < 20)
        {
            FecKeyStatus.Text = "That doesn't look like a full key (they're ~40 letters and numbers).";
            FecKeyStatus.Foreground = Red;
            return;
        }
        FecKeyStatus.Text = "Testing your key…";
        try
        {
            var err = await DirtyMoneyData.TestFecKeyAsync(key);
            // A non-null message means the FEC rejected the key. Returning here leaves any
            // previously saved key untouched.
            if (err != null)
            {
                FecKeyStatus.Text = "❌ " + err;
                FecKeyStatus.Foreground = Red;
                return;
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // An offline test isn't grounds to refuse; save it anyway.
            FecKeyStatus.Text = "Couldn't reach the FEC to test it; saved anyway.";
        }
        // Creates the data folder if needed, then overwrites any earlier key file with the trimmed
        // key.
        Directory.CreateDirectory(BotHost.UserDataDir);
        File.WriteAllText(Path.Combine(BotHost.UserDataDir, "fec-key.txt"), key);
        FecKeyBox.Text = "";
        // Clearing the PAC mark means the PAC section loads again the next time it is shown, even
        // if a different section is visible now.
        _loaded.Remove("pac");
        await LoadVisibleAsync(force: true);
    }

    /// <summary>Opens the api.data.gov page where a free key can be requested.</summary>
    private void GetFecKey_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => Shell.Open("https://api.data.gov/signup/");
}
