/*
 * Holds the state of the main Avalonia window: observable collections for log lines, positions,
 * signals and source chips, two dispatcher timers, cancellation sources, flags and string lookup
 * tables. It also defines a small mutable record for a watched symbol's latest headline and a
 * helper that turns a hex colour string into a brush.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.Json;
using Avalonia.Controls.ApplicationLifetimes;
using System.Threading;

namespace TalnoVio.Desktop;

public partial class MainWindow : Window
{
    private readonly ObservableCollection<LogLine> _log = [];
    private readonly ObservableCollection<PositionRow> _positions = [];
    private readonly ObservableCollection<SignalRow> _signals = [];
    private readonly ObservableCollection<SourceChip> _chips = [];
    /// <summary>
    /// DispatcherTimer ticks run on the UI thread; this one fires every second.
    /// </summary>
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Fires every fifteen seconds on the UI thread.
    /// </summary>
    private readonly DispatcherTimer _live = new() { Interval = TimeSpan.FromSeconds(15) };
    private BotHost _host;
    private WindowNotificationManager _toasts;
    private CancellationTokenSource _loop;
    private DateTime? _nextScan;
    private bool _busy;
    private bool _refreshing;
    private bool _suppressSelection;
    private int _liveTicks;
    private int _chartRequest;
    private string _range = "1D";
    private (string, bool)? _chartSymbol;
    private readonly Dictionary<string, string> _lastPage = [];
    private readonly Dictionary<string, string> _tabLabels = [];
    private readonly List<RadioButton> _sectionButtons = [];
    private string _section;
    private bool _syncingSection;
    private double _tabBarWidth;
    private readonly HashSet<string> _seenNews = [];
    private bool _newsSeeded;
    private bool _bellLoading;
    private bool _loadingTape;
    private bool _privacy;
    private bool _checkingAlerts;
    private bool _alertsArmed;
    /// <summary>The watched symbols with their latest headline (the live timer's news check).</summary>
    private List<WatchNews> _watchlist = [];
    /// <summary>
    /// Starts as an already-completed task, so awaiting it before any assignment returns at once.
    /// </summary>
    private Task _cycle = Task.CompletedTask;
    private CancellationTokenSource _busyGate = new();

    /// <summary>
    /// Symbol is fixed at construction, while Headline and Time start empty and can be replaced.
    /// </summary>
    private sealed class WatchNews(string symbol)
    {
        public string Symbol { get; } = symbol;
        public string Headline { get; set; } = "";
        public string Time { get; set; } = "";
    }

    private static Action<object> _handler;

    /// <summary>
    /// Color.Parse throws on an unparseable string; opacity 1 makes the brush fully opaque, so
    /// "#FF0000" gives solid red.
    /// </summary>
    static Avalonia.Media.IBrush B(string hex) => new SolidColorBrush(Color.Parse(hex), 1d);
}
