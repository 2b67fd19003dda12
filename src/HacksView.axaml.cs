/*
 * Builds a security-incident dashboard from four sources: SEC cyber filings, crypto exploits,
 * actively exploited vulnerabilities and breach news. It also logs new alerts on a schedule.
 * LoadAsync starts all four fetches at once, each wrapped in Safe so a listed failure yields an
 * empty list, then fills the lists, vendor chips and status line. ActivateAsync reloads only when
 * the data is missing or older than 15 minutes. Separately, the timer and a one-shot call run
 * CheckForAlertsAsync, which deduplicates events through the persisted _seen set. SetHost should
 * run before loading; until then the SEC fetch receives a null user agent.
 */
using System.Net.Http;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace TalnoVio.Desktop;

public partial class HacksView : UserControl
{
    private static IBrush B(string hex) => new SolidColorBrush(Color.Parse(hex));
    private static readonly IBrush Green = B("#22C55E"), Red = B("#F85149"), Muted = B("#7D8590");
    private BotHost _host = null!;
    private List<NewsItemRow> _news = new();
    private DateTime _loadedAt;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMinutes(30) };
    /// <summary>
    /// Loaded from disk once at construction and saved after every alert check, so keys survive
    /// restarts.
    /// </summary>
    private readonly HashSet<string> _seen = Watchdog.LoadSeen("hacks-seen.json");
    /// <summary>
    /// Stays false until the first alert check finishes, which only learns the baseline if it finds
    /// many events.
    /// </summary>
    private bool _primed;

    /// <summary>Invoked with a ticker when a company's chart button is clicked.</summary>
    public Func<string, Task>? OpenSymbol { get; set; }

    public HacksView()
    {
        InitializeComponent();
        // The timer's first tick comes 30 minutes after construction, so the one-shot below gives
        // an earlier first check after one minute.
        _timer.Tick += async (_, _) => await CheckForAlertsAsync();
        _timer.Start();
        DispatcherTimer.RunOnce(async () => await CheckForAlertsAsync(), TimeSpan.FromMinutes(1));
    }

    public void SetHost(BotHost host) => _host = host;

    public async Task ActivateAsync()
    {
        // A default _loadedAt means nothing has loaded yet. Example: a load at 10:00 followed by
        // activation at 10:20 is 20 minutes old, which exceeds 15, so it reloads.
        if (_loadedAt == default || DateTime.Now - _loadedAt > TimeSpan.FromMinutes(15))
            await LoadAsync();
    }

    private async void Refresh_Click(object? sender, RoutedEventArgs e) => await LoadAsync();

    private void OpenUrl_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string url } && url.Length > 0) Shell.Open(url);
    }

    private async void Chart_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string sym } && sym.Length > 0 && OpenSymbol != null)
            await OpenSymbol(sym);
    }

    private static async Task<T> Safe<T>(Func<Task<T>> f, T fallback)
    {
        // Only these exception types become the fallback; any other exception still propagates to
        // the caller.
        try { return await f(); } catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or KeyNotFoundException or InvalidOperationException) { return fallback; }
    }

    private async Task LoadAsync()
    {
        // All four tasks start before any await, so the requests run concurrently rather than one
        // after another.
        var secTask = Safe(() => HacksData.SecCyberFilingsAsync(_host?.Config.SecUserAgent), []);
        var cryptoTask = Safe(HacksData.CryptoHacksAsync, []);
        var vulnsTask = Safe(HacksData.ExploitedVulnsAsync, []);
        var newsTask = Safe(HacksData.BreachNewsAsync, []);

        SecList.ItemsSource = (await secTask).Select(f => new SecHackRow(
            f.Company, $"filed {f.Filed:MMM d, yyyy}", f.Ticker, f.Ticker.Length > 0,
            f.MoveSincePct is { } m ? $"{m:+0;-0}%" : "",
            f.MoveSincePct > 0 ? Green : f.MoveSincePct < 0 ? Red : Muted,
            f.Url)).ToList();

        var crypto = await cryptoTask;
        // The title total covers only the last 365 days, while the list below shows the first 120
        // entries regardless of date.
        var recentCrypto = crypto.Where(h => h.Date > DateTime.Now.AddDays(-365)).ToList();
        CryptoTitle.Text = $"🪙 CRYPTO EXPLOITS · {Watchdog.Money(recentCrypto.Sum(h => h.Amount))} STOLEN IN 12 MONTHS (DEFILLAMA)";
        CryptoList.ItemsSource = crypto.Take(120).Select(h => new CryptoHackRow(
            h.Name,
            $"{h.Date:MMM d, yyyy} · {h.Technique} · {h.Chain}" + (h.Returned is > 0 ? " · " + Watchdog.Money(h.Returned.Value) + " returned" : ""),
            Watchdog.Money(h.Amount))).ToList();

        var vulns = await vulnsTask;
        var recentVulns = vulns.Where(x => x.Added > DateTime.Now.AddDays(-60)).ToList();
        VulnList.ItemsSource = recentVulns.Select(x => new VulnRow(
            x.Vendor, x.Ticker.Length > 0 ? "$" + x.Ticker : "", x.Name,
            $"added {x.Added:MMM d}", x.Cve, x.Ransomware ? " · used by ransomware" : "",
            "https://nvd.nist.gov/vuln/detail/" + x.Cve)).ToList();

        VendorChips.Children.Clear();
        // Picks the eight vendors with the most recent exploited vulnerabilities; each chip shows
        // the ticker of the group's first entry.
        foreach (var g in recentVulns.GroupBy(x => x.Vendor).OrderByDescending(g => g.Count()).Take(8))
        {
            var ticker = g.First().Ticker;
            var chip = new Button
            {
                Content = $"{g.Key} ×{g.Count()}" + (ticker.Length > 0 ? " $" + ticker : ""),
                Padding = new Avalonia.Thickness(8, 2), FontSize = 11,
                Margin = new Avalonia.Thickness(0, 0, 4, 4)
            };
            chip.Classes.Add("btn");
            // The click handler is attached only when a ticker exists, and OpenSymbol is checked
            // at click time.
            if (ticker.Length > 0) chip.Click += async (_, _) => { if (OpenSymbol != null) await OpenSymbol(ticker); };
            ToolTip.SetTip(chip, "Exploited holes added in the last 60 days. Lots of them can mean reputational/contract risk for the vendor.");
            VendorChips.Children.Add(chip);
        }

        // The unfiltered rows are kept in _news so every filter change can re-filter from the full
        // set.
        _news = (await newsTask).Select(n => new NewsItemRow(n.Tag, n.Title, n.Source, Watchdog.Ago(n.Time), n.Url)).ToList();
        ApplyNewsFilter();
        _loadedAt = DateTime.Now;
        // The count is every filing returned by the fetch, with no date filtering here.
        StatusText.Text = $"Updated {DateTime.Now:HH:mm} · {SecList.ItemCount} companies reported cyber incidents in the last year · {recentVulns.Count} newly exploited holes (60 days) · checks every 30 min for alerts";
    }

    private void NewsFilter_Changed(object? sender, TextChangedEventArgs e) => ApplyNewsFilter();

    private void ApplyNewsFilter()
    {
        // Returns early when the filter fires before the named list exists.
        if (NewsList == null) return;
        var q = (NewsFilter.Text ?? "").Trim();
        NewsList.ItemsSource = _news.Where(n => q.Length == 0
            || n.Title.Contains(q, StringComparison.OrdinalIgnoreCase)
            || n.Tag.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>Logs brand-new attacks since the last look. On the first run a large batch is skipped so existing history doesn't spam you.</summary>
    private async Task CheckForAlertsAsync()
    {
        var sec = await Safe(() => HacksData.SecCyberFilingsAsync(_host?.Config.SecUserAgent), []);
        var crypto = await Safe(HacksData.CryptoHacksAsync, []);
        var vulns = await Safe(HacksData.ExploitedVulnsAsync, []);
        var fresh = new List<string>();

        foreach (var f in sec.Where(f => f.Filed > DateTime.Now.AddDays(-7)))
        {
            // HashSet.Add returns false for a key already present, so each filing is reported once
            // across runs.
            if (_seen.Add($"sec|{f.Company}|{f.Filed:yyyyMMdd}"))
                fresh.Add(f.Company + (f.Ticker.Length > 0 ? $" (${f.Ticker})" : "") + " reported a material cyberattack to the SEC");
        }
        foreach (var h in crypto.Where(h => h.Date > DateTime.Now.AddDays(-7) && h.Amount >= 5_000_000))
        {
            if (_seen.Add($"crypto|{h.Name}|{h.Date:yyyyMMdd}"))
                fresh.Add($"{h.Name} exploited for {Watchdog.Money(h.Amount)} ({h.Technique})");
        }
        foreach (var x in vulns.Where(x => x.Added > DateTime.Now.AddDays(-3) && x.Ticker.Length > 0))
        {
            // Only vulnerabilities added within three days that carry a ticker qualify, and they
            // are keyed by CVE alone.
            if (_seen.Add("kev|" + x.Cve))
                fresh.Add($"Attackers are exploiting {x.Vendor} {x.Product} (${x.Ticker}) - {x.Cve}");
        }
        // Saved before the priming check, so a skipped first batch still counts as seen.
        Watchdog.SaveSeen("hacks-seen.json", _seen);

        // Example: 12 fresh events on the first run log nothing. On a later run, 8 fresh events
        // log the first 5, and the other 3 are already marked seen, so they are never logged.
        if (!_primed) { _primed = true; if (fresh.Count > 5) return; }   // first run: just learn the baseline
        foreach (var line in fresh.Take(5))
            Log.Info("🛡 HACK: " + line);
    }
}
