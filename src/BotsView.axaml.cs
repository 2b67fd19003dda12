/*
 * Code-behind for a bot management view. SetHost copies the host's scanner settings into the input
 * controls and clones its strategies into a local list, so edits act on copies. Checking a tab
 * radio button shows its section and starts loading that section's data (autopilot, traders, or
 * the library on first view). ShowPilotRun renders one stored autopilot run into the pilot
 * section's text and list controls.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using TalnoVio.Strategies;

namespace TalnoVio.Desktop;

public partial class BotsView : UserControl
{
    private BotHost? _host;
    private List<Strategy> _bots = [];
    private Strategy? _edit; // the bot being edited
    private bool _loading;
    private BacktestResult? _result;
    private Dictionary<int, BacktestResult>? _libResults;
    private string? _selectedTrader;
    private List<ScanHit> _hits = [];
    private List<Strategy> _presets = Presets.All();
    private string _libCat = "All";

    /// <summary>
    /// Parses a hex colour string and builds a new brush on every call.
    /// </summary>
    private static IBrush B(string hex) => new SolidColorBrush(Color.Parse(hex));

    public Func<Task>? ConfigChanged { get; set; }

    public Func<string, Task>? OpenSymbol { get; set; }

    public BotsView() { InitializeComponent(); JoinTemplates(); EquityCanvas.SizeChanged += (_, _) => DrawEquity(); }

    public void SetHost(BotHost? host)
    {
        _host = host;
        var sc = host?.Config.Scanner ?? new ScannerConfig();
        AutoScanBox.IsChecked = sc.AutoScan;
        ScanHoursBox.Value = (decimal)sc.EveryHours;
        ScanMinBox.Value = (decimal)sc.MinScore;
        AutoTradeBox.IsChecked = sc.AutoTrade;
        ScanUsdBox.Value = sc.UsdPerTrade;
        ScanMaxBox.Value = (decimal)sc.MaxOpenScanTrades;
        // Each strategy is cloned; a null host leaves an empty list.
        _bots = host?.Config.Strategies.Select(s => s.Clone()).ToList() ?? [];
        // Re-points the bot being edited at the fresh clone with the same Id; if none matches, the
        // old object is kept.
        if (_edit is not null) _edit = _bots.FirstOrDefault(b => b.Id == _edit.Id) ?? _edit;
        RefreshList();
    }

    /// <summary>
    /// The library is filled only once, while its ItemsSource is still null.
    /// </summary>
    public Task ActivateAsync() { RefreshList(); if (LibrarySection.IsVisible && LibList.ItemsSource is null) ShowLibrary(null); return Task.CompletedTask; }

    /// <summary>Switch the visible sub-section.</summary>
    public void SelectSection(string name)
    {
        // Any unrecognised name falls back to the Mine tab.
        var rb = name switch { "pilot" => PilotTab, "library" => LibraryTab, "trader" => TraderTab, "scan" => ScanTab, _ => MineTab };
        rb.IsChecked = true;
    }

    private void Section_Changed(object? sender, RoutedEventArgs e)
    {
        // Ignores uncheck events so each switch is handled once, and returns early while the named
        // sections are still null.
        if (sender is not RadioButton rb || rb.IsChecked != true || MineSection is null) return;
        MineSection.IsVisible = rb == MineTab;
        LibrarySection.IsVisible = rb == LibraryTab;
        ScanSection.IsVisible = rb == ScanTab;
        TraderSection.IsVisible = rb == TraderTab;
        PilotSection.IsVisible = rb == PilotTab;
        // Loads are started without awaiting; their tasks are discarded.
        if (PilotSection.IsVisible) _ = LoadPilotAsync();
        if (TraderSection.IsVisible) _ = LoadTradersAsync();
        if (LibrarySection.IsVisible && LibList.ItemsSource is null) ShowLibrary(null);
    }

    /// <summary>
    /// Minus one means no run is shown.
    /// </summary>
    private int _pilotRunIndex = -1;
    private void ShowPilotRun(AutopilotState s, int index)
    {
        _pilotRunIndex = index;
        // A negative index shows placeholder text, clears both lists and hides the approve button.
        if (index < 0) { PilotRunTitle.Text = "No reviews yet"; PilotView.Text = "Press ▶ Run today's review now to see what the autopilot would do today."; PilotSummary.Text = ""; PilotActions.ItemsSource = null; PilotSources.ItemsSource = null; PilotApproveButton.IsVisible = false; return; }
        var r = s.Runs[index];
        PilotRunTitle.Text = $"{(r.Time.Date == DateTime.Today ? "Today's plan" : "Plan")} · {r.Time:ddd MMM d, h:mm tt} · {r.Engine}";
        PilotView.Text = r.MarketView;
        PilotSummary.Text = r.Summary + (r.Watchlist.Count > 0 ? "\nWatching: " + string.Join(", ", r.Watchlist) : "");
        // An empty action list becomes one muted HOLD row. Otherwise, for example, "fx_long"
        // displays as "FX LONG" in green. An FX action with StopPips 0 shows "close", and a non-FX
        // action with Usd 0 shows "all". Results colour green for "done", amber when starting
        // "waiting", red when starting "failed", and muted otherwise.
        PilotActions.ItemsSource = r.Actions.Count == 0
            ? new[] { new PilotActionRow("HOLD", Muted, "-", "", "No trades today - nothing cleared the bar.", "", "", Muted) }
            : r.Actions.Select(a => new PilotActionRow(a.Action.Replace("fx_", "FX ").ToUpperInvariant(), a.Action is "buy" or "fx_long" ? Green : Red,
                a.Symbol, a.Action.StartsWith("fx_") ? (a.StopPips > 0 ? $"stop {a.StopPips:0} pips" : "close") : a.Usd > 0 ? $"${a.Usd:N0}" : "all",
                a.Reason, $"confidence {a.Confidence}/10", a.Result, a.Result == "done" ? Green : a.Result.StartsWith("waiting") ? Amber : a.Result.StartsWith("failed") ? Red : Muted)).ToArray();
        PilotSources.ItemsSource = r.Sources.Select(u => { return new PilotSourceRow(Uri.TryCreate(u, UriKind.Absolute, out var clean) ? clean.Host.Replace("www.", "") : u, u); }).ToList();
        // Approval is offered only for an unapproved run from today with at least one action
        // awaiting approval.
        PilotApproveButton.IsVisible = !r.Approved && r.Actions.Any(a => a.Result == "waiting for your approval")
            && r.Time.Date == DateTime.Today;
    }
}
