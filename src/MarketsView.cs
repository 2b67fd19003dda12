/*
 * This code drives a market screen's chart controls and terminal-style key strip. The constructor
 * restores zoom, volume and chart style, then keeps the zoom slider and BigChart in step in both
 * directions; _syncingZoom stops each side from reacting to updates it caused. InitOverlays
 * restores overlay toggles and a compare ticker from a comma-separated file, applies them once,
 * builds the clickable key buttons and starts a clock. Verdict and research clicks pass the
 * current symbol to callbacks the host assigns.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;

namespace TalnoVio.Desktop;

public partial class MarketsView : UserControl
{
    private BotHost _host = null!;
    private Quote _current;                  // last quote for the BigChart header
    private Position _holding;
    private int _chartRequest;               // newest request wins
    private bool _loadingWatch;              // suppress save while seeding the default list
    private bool _suppress;
    private bool _executing;
    private int _ticks;
    private (Side Side, decimal? Notional, decimal? Qty, bool SellAll)? _pending;
    private bool _loadingOverlays;
    private bool _syncingZoom;
    private OrderRequest _advanced;

    /// <summary>
    /// Builds a fully opaque solid brush from a colour string that Color.Parse accepts.
    /// </summary>
    private static IBrush B(string hex) => new SolidColorBrush(Color.Parse(hex), 1);

    public Func<Task>? AfterTrade { get; set; }
    public Func<string, Task>? OpenResearch { get; set; }
    public Func<string, Task>? OpenVerdict { get; set; }

    private async void Verdict_Click(object? sender, RoutedEventArgs e)
    {
        // If no callback has been assigned, the click does nothing.
        if (OpenVerdict != null) await OpenVerdict(_symbol);
    }

    private async void Research_Click(object? sender, RoutedEventArgs e)
    {
        if (OpenResearch != null) await OpenResearch(_symbol);
    }

    private readonly ObservableCollection<WatchRow> _watch = new();
    private readonly ObservableCollection<WatchRow> _movers = new();
    private readonly Dictionary<string, Quote> _dayQuotes = new();
    private readonly List<WatchRow> _allRows = new();
    private string _filter = "All";
    /// <summary>
    /// Starts as "SPY", so the verdict and research callbacks receive that ticker until it changes.
    /// </summary>
    private string _symbol = "SPY";
    private string _range = "1D";
    private string _compareSymbol = "";

    public MarketsView()
    {
        InitializeComponent();
        WatchList.ItemsSource = _watch;
        MoversList.ItemsSource = _movers;
        (double slot, bool vol) cs = LoadChartPrefs();
        _syncingZoom = true;
        ZoomSlider.Value = cs.slot;
        BigChart.SlotPx = cs.slot;
        ZoomText.Text = cs.slot <= 0 ? "Fit" : $"{cs.slot:0}px";
        VolumeToggle.IsChecked = BigChart.ShowVolume = cs.vol;
        _syncingZoom = false;
        ZoomSlider.PropertyChanged += (_, e) =>
        {
            if (e.Property != RangeBase.ValueProperty || _syncingZoom) return;
            // Slider values below 2 mean Fit (0); anything else is rounded to whole pixels, so 1.4
            // shows "Fit" and 23.6 becomes 24 and shows "24px".
            double slot = ZoomSlider.Value < 2 ? 0 : Math.Round(ZoomSlider.Value);
            BigChart.SlotPx = slot;
            // Fit shows the whole series, so any pan offset is cleared.
            if (slot == 0) BigChart.Pan = 0;
            ZoomText.Text = slot <= 0 ? "Fit" : $"{slot:0}px";
            SaveChartPrefs();
        };
        InitOverlays();
        try
        {
            // A missing file or any unrecognised text selects candles; if reading throws
            // IOException, no style mode is checked here.
            string style = File.Exists(Path.Combine(BotHost.UserDataDir, "chart-style.txt"))
                ? File.ReadAllText(Path.Combine(BotHost.UserDataDir, "chart-style.txt")).Trim() : "candles";
            (style == "line" ? LineMode : style == "mountain" ? MountainMode
                : style == "bars" ? BarsMode : CandleMode).IsChecked = true;
        }
        catch (IOException) { }
        // Zoom changes made on the chart are pushed back to the slider, clamped to its maximum,
        // while the label shows the unclamped value.
        BigChart.ZoomChanged += z =>
        {
            // The flag stops the slider handler from applying and saving this value a second time.
            _syncingZoom = true;
            ZoomSlider.Value = Math.Min(z, ZoomSlider.Maximum);
            ZoomText.Text = z <= 0 ? "Fit" : $"{z:0}px";
            _syncingZoom = false;
            SaveChartPrefs();
        };
    }

    // ---- Pro capabilities: clickable key-hint chips, zoom, and overlays ----
    private static string OverlayPrefPath => Path.Combine(BotHost.UserDataDir, "chart-overlays.txt");

    private void InitOverlays()
    {
        // The flag is raised while the saved toggles are restored and cleared before the single
        // ApplyOverlays call.
        _loadingOverlays = true;
        string[] saved;
        try
        {
            // Tokens are comma-separated and trimmed, so "ma, fib, vs:QQQ" checks MA and Fib and
            // restores QQQ; a missing file gives an empty list, which leaves every toggle off.
            saved = File.Exists(OverlayPrefPath)
                ? File.ReadAllText(OverlayPrefPath).Split(',', StringSplitOptions.TrimEntries) : [];
            MaToggle.IsChecked = saved.Contains("ma");
            FibToggle.IsChecked = saved.Contains("fib");
            ChanToggle.IsChecked = saved.Contains("chan");
            TermToggle.IsChecked = saved.Contains("term");
            // Only the first "vs:" token counts; Substring(3) strips the prefix.
            _compareSymbol = saved.FirstOrDefault(f => f.StartsWith("vs:"))?.Substring(3) ?? ""; // "vs:XYZ"
            CompareBox.Text = _compareSymbol; // restore the comparison ticker
        }
        catch (IOException) { }
        _loadingOverlays = false;
        // Runs even when reading the file failed, so the current toggle states are still applied.
        ApplyOverlays();
        // The bottom key strip mirrors the terminal's function-key actions, clickable.
        (string key, string label, string tip, Action act)[] keys =
        [
            ("1", "GP", "Price chart (candles)", () => CandleMode.IsChecked = true),
            ("2", "GIP", "Intraday", () => R1D.IsChecked = true),
            ("3", "HP", "1-year history", () => R1Y.IsChecked = true),
            ("4", "COMP", "Compare with another ticker", () => CompareBox.Focus()),
            ("5", "FIB", "Fibonacci levels", () => FibToggle.IsChecked = !(FibToggle.IsChecked ?? false)),
            ("6", "TCH", "Trend channel", () => ChanToggle.IsChecked = !(ChanToggle.IsChecked ?? false)),
            ("7", "MA", "Moving averages", () => MaToggle.IsChecked = !(MaToggle.IsChecked ?? false)),
            ("8", "DES", "Company research", () => Research_Click(null, new RoutedEventArgs()))
        ];
        // Each entry becomes a transparent button showing a white "key)" and a bold amber label in
        // monospace, with a tooltip; clicking it runs the action, and toggle actions treat an
        // unset IsChecked as off.
        foreach ((string key, string label, string tip, Action act) in keys)
        {
            var b = new Button { Background = Brushes.Transparent, Padding = new Thickness(6, 1), Margin = new Thickness(0, 0, 4, 0) };
            var st = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3 };
            st.Children.Add(new TextBlock { Text = key + ")", Foreground = Brushes.White, FontSize = 11.5, FontFamily = new FontFamily("Consolas,Menlo,monospace") });
            st.Children.Add(new TextBlock { Text = label, Foreground = TermAmber, FontSize = 11.5, FontWeight = FontWeight.Bold, FontFamily = new FontFamily("Consolas,Menlo,monospace") });
            b.Content = st;
            ToolTip.SetTip(b, tip);
            b.Click += (_, _) => act();
            TermKeys.Children.Add(b);
        }
        var term = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Updates every second but writes the clock only while TermBar is visible, giving text
        // like "Mon 05-Feb-24 14:03:09".
        term.Tick += (_, _) => { if (TermBar.IsVisible) TermClock.Text = DateTime.Now.ToString("ddd dd-MMM-yy HH:mm:ss"); };
        term.Start();
    }
}
