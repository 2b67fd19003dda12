using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace TalnoVio.Desktop;

/// <summary>
/// Trending tab: what's viral now (searches, Reddit, Hacker News), memes, hot posts, meme stocks, meme coins and
/// meme templates. "Post about it" hands the item's topic to the post composer.
/// </summary>
public partial class TrendingView : UserControl
{
    private static readonly IBrush Green = SolidColorBrush.Parse("#22C55E");
    private static readonly IBrush Red   = SolidColorBrush.Parse("#F85149");
    private static readonly IBrush Muted = SolidColorBrush.Parse("#7D8590");

    /// <summary>Set by the window: open a market on its Copy Trade terminal for this symbol.</summary>
    public Func<string, Task>? OpenSymbol { get; set; }
    /// <summary>Set by the window: open the post composer prefilled with this topic.</summary>
    public Action<string>? MakePost { get; set; }
    private readonly Dictionary<string, DateTime> _loadedAt = new();

    public TrendingView() => InitializeComponent();

    /// <summary>Switch to this tab: load on first activation, then reload when >10 minutes stale.</summary>
    public async Task ActivateAsync() => await LoadVisibleAsync(false);

    private async void Section_Changed(object? sender, RoutedEventArgs e)
    {
        // IsCheckedChanged fires for both the button being unchecked and the one being checked, so
        // only the checked one acts. The null check covers events raised during
        // InitializeComponent, before the sections exist.
        if (sender is not RadioButton { IsChecked: true } || ViralSection == null) return;
        ViralSection.IsVisible   = sender == ViralTab;
        MemesSection.IsVisible   = sender == MemesTab;
        PostsSection.IsVisible   = sender == PostsTab;
        StocksSection.IsVisible  = sender == StocksTab;
        CoinsSection.IsVisible   = sender == CoinsTab;
        TemplatesSection.IsVisible = sender == TemplatesTab;
        await LoadVisibleAsync(false);
    }

    private async void Refresh_Click(object? sender, RoutedEventArgs e) => await LoadVisibleAsync(true);
    private async void MemeSource_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (MemeGrid == null) return; // event fires during InitializeComponent, before the grid exists
        // Dropping the stamp makes the new subreddit choice load even though force is already
        // true, and keeps a stale timestamp from outliving the old source.
        _loadedAt.Remove("memes");
        await LoadVisibleAsync(true);
    }

    private async Task LoadVisibleAsync(bool force)
    {
        // Exactly one section is visible at a time; when none of the first five is, the templates
        // section is assumed.
        var section = ViralSection.IsVisible ? "viral"
                    : MemesSection.IsVisible ? "memes"
                    : PostsSection.IsVisible ? "posts"
                    : StocksSection.IsVisible ? "stocks"
                    : CoinsSection.IsVisible ? "coins"
                    : "templates";
        // Per-section cache: a section is fetched again only when forced or when its last success
        // is ten minutes old or more.
        if (!force && _loadedAt.TryGetValue(section, out var at) && DateTime.Now - at < TimeSpan.FromMinutes(10))
            return;
        StatusText.Text = "Loading what's trending…";

        try
        {
            switch (section)
            {
                case "memes":
                    // Falls back to "memes" when no item or tag is selected.
                    var src = (MemeSource.SelectedItem as ComboBoxItem)?.Tag as string ?? "memes";
                    var memes = await TrendingData.RedditAsync(src, 60, true);
                    MemeGrid.ItemsSource = memes;
                    // Not awaited: the grid shows immediately and images fill in as they arrive.
                    TrendingData.LoadImagesAsync(memes);
                    break;
                case "posts":
                    var posts = await TrendingData.HotPostsAsync();
                    PostsList.ItemsSource = posts;
                    TrendingData.LoadImagesAsync(posts);
                    break;
                case "stocks":
                    // Started before the WSB request and awaited without Safe(): a failure here
                    // propagates to the outer catch, skipping the WSB panel and leaving the cache
                    // stamp unset, so the next activation retries.
                    var tickers = TrendsData.RedditTickersAsync(false);
                    var wsbTask = TrendingData.WsbAsync();
                    TickerList.ItemsSource = await tickers;
                    var wsb = await Safe(wsbTask);
                    WsbList.ItemsSource = wsb;
                    TrendingData.LoadImagesAsync(wsb);
                    break;
                case "coins":
                    // CoinGecko also tends to rate-limit on a burst of other requests, so don't let a failure there
                    // blank the crypto Reddit panel (or vice versa).
                    var coins = Safe(TrendingData.TrendingCoinsAsync());
                    var symbols = TrendsData.RedditTickersAsync(true);
                    var cryptoTask = Safe(TrendingData.CryptoPostsAsync());
                    // Coins are awaited first so their rows lead the list; Reddit symbols (at most
                    // 15) are appended after them, relabelled with the source "Reddit mentions".
                    var coinRows = (await coins).ToList();
                    try { coinRows.AddRange((await symbols).Take(15).Select(t => new ViralRow { Title = t.Title, Source = "Reddit mentions", Metric = t.Metric, MetricFg = t.MetricFg, Detail = t.Detail, Url = t.Url, Topic = t.Topic })); }
                    catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException) { }
                    CoinList.ItemsSource = coinRows;
                    var cryptoPosts = await cryptoTask;
                    CryptoPostList.ItemsSource = cryptoPosts;
                    TrendingData.LoadImagesAsync(coinRows.Concat(cryptoPosts));
                    break;
                case "templates":
                    var templates = await TrendingData.MemeTemplatesAsync();
                    TemplateGrid.ItemsSource = templates;
                    TrendingData.LoadImagesAsync(templates);
                    break;
                default: // viral
                    // Start all three sources at once, then fill each panel as it lands; Safe() keeps one failing
                    // source from blanking the rest of the page.
                    var search   = TrendingData.SearchesAsync();
                    var reddit   = TrendingData.HotPostsAsync();
                    var tech     = TrendingData.HackerNewsAsync(15);
                    SearchList.ItemsSource = await Safe(search);
                    // Capped at 25 rows; images are loaded only for these.
                    var redditRows = (await Safe(reddit)).Take(25).ToList();
                    RedditTopList.ItemsSource = redditRows;
                    HnList.ItemsSource = await Safe(tech);
                    TrendingData.LoadImagesAsync(redditRows);
                    break;
            }
            // Stamped only after every await in the section succeeded; a failure leaves the
            // previous stamp (or none), so the section reloads on the next visit.
            _loadedAt[section] = DateTime.Now;
            StatusText.Text = $"Updated {DateTime.Now:HH:mm} · sources: Reddit, Google Trends, Wikipedia, Hacker News, CoinGecko, ApeWisdom, Imgflip";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or InvalidOperationException)
        {
            StatusText.Text = "Couldn't load right now (the source may be rate-limiting) - press ↻ Refresh in a minute. " + ex.Message;
        }
    }

    /// <summary>
    /// Turns the listed fetch and parse errors into an empty list; any other exception still
    /// propagates.
    /// </summary>
    private static async Task<List<ViralRow>> Safe(Task<List<ViralRow>> t)
    {
        try { return await t; }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or InvalidOperationException)
        {
            // Leave this source's panel empty; the rest still render.
            return new List<ViralRow>();
        }
    }

    private void Open_Click(object? sender, RoutedEventArgs e)
    {
        // Empty tags are ignored, so rows without a link or topic do nothing when clicked.
        if (sender is Button { Tag: string url } && url.Length > 0) Shell.Open(url);
    }

    private void Post_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string topic } && topic.Length > 0) MakePost?.Invoke(topic);
    }

    /// <summary>
    /// Clearing the selection afterwards lets the same ticker be picked again; that clear re-enters
    /// this handler with no selected item, which does nothing.
    /// </summary>
    private async void Ticker_Selected(object? sender, SelectionChangedEventArgs e)
    {
        if (TickerList.SelectedItem is TrendRow row && OpenSymbol != null)
            await OpenSymbol(row.Topic);
        TickerList.SelectedItem = null;
    }
}
