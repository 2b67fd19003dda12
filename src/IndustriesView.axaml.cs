/*
 * Scores every industry basket in the background, stores the results in a shared dictionary, and
 * redraws a ranked, filterable list whenever a result arrives or the group filter changes.
 * LoadAsync runs at most four pulse requests at a time, writes each result under a lock, and after
 * each one updates progress and redraws on the UI thread. Show takes a locked snapshot, assigns
 * verdicts by rank, and builds the rows. Selecting a row fills the detail pane and enables the
 * buttons that act on that selection.
 */
using System.Net.Http;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;

namespace TalnoVio.Desktop;

/// <summary>
/// Industries & Trends: which sectors are heating up (money flowing in, rising
/// news buzz) and which are cooling off (rotation out, dropping coverage) — plus
/// the actual headlines so you can tell WHY.
/// </summary>
public partial class IndustriesView : UserControl
{
    /// <summary>
    /// Parses a hex colour string once into a shared brush for the static palette below.
    /// </summary>
    static IBrush B(string hex) => new SolidColorBrush(Color.Parse(hex));
    static readonly IBrush Green = B("#22C55E"), GreenBg = B("#14321F");
    static readonly IBrush Red = B("#F85149"), RedBg = B("#3A1517");
    static readonly IBrush Muted = B("#7D8590"), MutedBg = B("#1C2430");
    static readonly IBrush TextB = B("#E6EDF3");

    /// <summary>
    /// Set only after every industry has been scored; ActivateAsync compares it with the clock to
    /// decide whether to reload.
    /// </summary>
    DateTime _loadedAt;
    /// <summary>
    /// Keyed by industry name and written from concurrent load continuations, so every read and
    /// write goes through a lock on the dictionary itself.
    /// </summary>
    readonly Dictionary<string, IndustryPulse> _pulses = new();
    string _group = "All";
    /// <summary>
    /// Stays null until a row is picked; the Short and All News handlers return early while it is
    /// null.
    /// </summary>
    IndustryPulse? _selected;

    public Func<string, Task>? OpenSymbol { get; set; }
    public Action<string>? MakeShort { get; set; }

    public IndustriesView()
    {
        InitializeComponent();

        // "All" is put in front of the real groups, and the initially checked button matches
        // _group; unchecking a button also raises the event, but only the button that becomes
        // checked changes the filter.
        foreach (var g in new[] { "All" }.Concat(IndustriesData.Groups))
        {
            var btn = new RadioButton
            {
                Content = g, GroupName = "indgroup", FontSize = 12.5,
                IsChecked = g == _group, Classes = { "range" }
            };
            btn.IsCheckedChanged += (_, _) => { if (btn.IsChecked == true) { _group = g; Show(); } };
            GroupBar.Children.Add(btn);
        }
    }

    public async Task ActivateAsync()
    {
        // Reloads when nothing has loaded yet or the data is over 30 minutes old, e.g. loaded at
        // 09:00 and activated at 09:31.
        if (_pulses.Count == 0 || DateTime.Now - _loadedAt > TimeSpan.FromMinutes(30))
            await LoadAsync();
    }

    async void Refresh_Click(object? sender, RoutedEventArgs e) => await LoadAsync();

    async Task LoadAsync()
    {
        int done = 0;
        StatusText.Text = $"Scoring {IndustriesData.All.Length} industries…";
        // Caps concurrent PulseAsync calls at four.
        var gate = new SemaphoreSlim(4);
        try
        {
            await Task.WhenAll(IndustriesData.All.Select(async ind =>
            {
                await gate.WaitAsync();
                try
                {
                    var p = await IndustriesData.PulseAsync(ind);
                    lock (_pulses) _pulses[ind.Name] = p;
                }
                finally
                {
                    // Runs in finally, so an industry whose scoring fails still frees its slot and
                    // advances the progress count.
                    gate.Release();
                    // Interlocked because continuations can finish together; n is captured so each
                    // UI update shows its own count.
                    int n = Interlocked.Increment(ref done);
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        StatusText.Text = $"Scoring industries… {n}/{IndustriesData.All.Length}";
                        Show();
                    });
                }
            }));
            _loadedAt = DateTime.Now;
            Show();
            // Hottest and coldest come from all industries, whatever group filter is active.
            var hot = _pulses.Values.OrderByDescending(p => p.Score).First();
            var cold = _pulses.Values.OrderBy(p => p.Score).First();
            StatusText.Text = $"Hottest: {hot.Industry.Name} · Coldest: {cold.Industry.Name} · updated {DateTime.Now:HH:mm}";
        }
        finally { gate.Dispose(); }
    }

    /// <summary>
    /// Always shows a sign and one decimal, e.g. 3.456 gives "+3.5%"; null gives a dash.
    /// </summary>
    static string Pct(double? v) => v is { } x ? $"{x:+0.0;-0.0}%" : "—";
    /// <summary>
    /// Null and zero both get the muted colour.
    /// </summary>
    static IBrush Fg(double? v) => v is > 0 ? Green : v is < 0 ? Red : Muted;

    void Show()
    {
        List<IndustryPulse> snap;
        lock (_pulses) snap = _pulses.Values.ToList();

        // Verdict: top third by score with a positive score and no sharp 1M drop = in favor;
        // bottom third with a negative score and no sharp 1M rise = out of favor.
        var ordered = snap.OrderByDescending(p => p.Score).ToList();
        for (int i = 0; i < ordered.Count; i++)
        {
            var p = ordered[i];
            // Thirds are taken by rank over all industries, before filtering; with 10 industries,
            // ranks 0–3 are top (i < 3.33) and ranks 7–9 are bottom (i >= 6.67).
            bool top = i < ordered.Count / 3.0, bot = i >= ordered.Count * 2.0 / 3.0;
            // "is not < -2" is true for a null return, so a missing 1M figure never blocks a
            // verdict. The verdict is written back onto the pulse itself, where the detail pane
            // reads it.
            p.Verdict = top && (p.Ret1M is not < -2) && p.Score > 0 ? "IN FAVOR 🔥"
                      : bot && (p.Ret1M is not > 2) && p.Score < 0 ? "OUT OF FAVOR ❄"
                      : "NEUTRAL";
        }

        IndustryList.ItemsSource = snap
            .Where(p => _group == "All" || p.Industry.Group == _group)
            .OrderByDescending(p => p.Score)
            .Select(p =>
            {
                var (vb, vf) = p.Verdict.StartsWith("IN") ? (GreenBg, Green)
                             : p.Verdict.StartsWith("OUT") ? (RedBg, Red)
                             : (MutedBg, Muted);
                // The week-over-week change appears only when BuzzComplete is true; a tone above
                // 0.15 reads as positive and one below -0.15 as negative.
                string buzz = $"{p.NewsThisWeek} stories/wk" +
                              (p.BuzzComplete ? $" ({p.BuzzChangePct:+0;-0}%)" : " (heavy coverage)") +
                              " · tone " + (p.Tone > 0.15 ? "positive" : p.Tone < -0.15 ? "negative" : "mixed");
                // The row keeps its pulse for the detail pane; a buzz change beyond ±20% is
                // coloured green or red.
                return new IndustryRow(p.Industry.Name, string.Join(" ", p.Industry.Tickers),
                    p.Verdict, vb, vf,
                    Pct(p.Ret1M), Fg(p.Ret1M), Pct(p.Ret3M), Fg(p.Ret3M), Pct(p.Ret1Y), Fg(p.Ret1Y),
                    buzz, p.BuzzChangePct > 20 ? Green : p.BuzzChangePct < -20 ? Red : Muted, p);
            }).ToList();
    }

    void Industry_Selected(object? sender, SelectionChangedEventArgs e)
    {
        // Replacing ItemsSource can leave no item selected; the detail pane then keeps its
        // previous content.
        if (IndustryList.SelectedItem is not IndustryRow row) return;
        var p = _selected = row.Pulse;

        DetailTitle.Text = $"{p.Industry.Name} · {p.Verdict}";
        DetailTitle.Foreground = p.Verdict.StartsWith("IN") ? Green : p.Verdict.StartsWith("OUT") ? Red : TextB;
        DetailNote.Text = (p.Industry.Note.Length > 0 ? p.Industry.Note + " " : "") +
            $"Basket: {Pct(p.Ret1M)} (1M), {Pct(p.Ret3M)} (3M), {Pct(p.Ret1Y)} (1Y). " +
            $"News: {p.NewsThisWeek} stories this week vs {p.NewsLastWeek} last week. Score {p.Score:+0;-0}.";

        TickerChips.Children.Clear();
        foreach (var (sym, r1) in p.TickerRet1M)
        {
            var b = new Button
            {
                Content = $"{sym} {Pct(r1)}", Padding = new(8, 2), FontSize = 11.5,
                Margin = new(0, 0, 4, 4), Foreground = Fg(r1), Classes = { "btn" }
            };
            // Each chip passes its own ticker to the host's OpenSymbol callback, if one is set.
            b.Click += async (_, _) => { if (OpenSymbol != null) await OpenSymbol(sym); };
            TickerChips.Children.Add(b);
        }

        HeadlineList.ItemsSource = p.Headlines.Select(h =>
        {
            int tone = TrendsData.Tone(h.Title);
            return new HeadlineRow(tone > 0 ? "🟢" : tone < 0 ? "🔴" : "⚪", h.Title, h.Source,
                h.When.Date == DateTime.Today ? h.When.ToString("HH:mm") : h.When.ToString("MMM d"), h.Url);
        }).ToList();

        ShortButton.IsEnabled = AllNewsButton.IsEnabled = true;
    }

    void OpenUrl_Click(object? sender, RoutedEventArgs e)
    {
        // The headline URL is carried in the button's Tag; empty URLs are ignored.
        if (sender is Button { Tag: string url } && url.Length > 0) Shell.Open(url);
    }

    void MakeShort_Click(object? sender, RoutedEventArgs e)
    {
        if (_selected == null) return;
        // Builds the phrase from the verdict prefix, so NEUTRAL becomes "at a turning point".
        MakeShort?.Invoke(_selected.Industry.Name + " is " +
                          (_selected.Verdict.StartsWith("IN") ? "heating up" : _selected.Verdict.StartsWith("OUT") ? "cooling off" : "at a turning point"));
    }

    void AllNews_Click(object? sender, RoutedEventArgs e)
    {
        if (_selected == null) return;
        // The query is escaped so spaces and symbols survive in the URL.
        Shell.Open("https://news.google.com/search?q=" + Uri.EscapeDataString(_selected.Industry.NewsQuery));
    }
}
