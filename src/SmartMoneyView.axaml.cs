/*
 * Runs the Smart Money tab, where each section (politicians, funds, whales, White House, firms,
 * Bitcoin, board, insiders) keeps its own rows and load state in fields here. The constructor
 * binds the observable collections to their lists and gives every list a code-built item template.
 * ActivateAsync runs when the tab opens and loads, one after another, each visible section that
 * has not loaded yet. The shell supplies the host and both callbacks after construction.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;

namespace TalnoVio.Desktop;

/// <summary>
/// "Smart Money": politicians, board trades, insiders, funds, firms, whales, Bitcoin
/// and the White House.
/// </summary>
public partial class SmartMoneyView : UserControl
{
    // ---- action hooks, provided by the shell ------------------------------------
    private BotHost? _host;
    /// <summary>
    /// RefreshCopyFlags runs only after the field is stored, so it sees the new host, null
    /// included.
    /// </summary>
    public void SetHost(BotHost? host) { _host = host; RefreshCopyFlags(); }
    /// <summary>
    /// Both this and ConfigChanged stay null until the shell assigns them, so callers must allow
    /// for null.
    /// </summary>
    public Func<string, Task>? OpenSymbol { get; set; }

    public Func<Task>? ConfigChanged { get; set; }

    /// <summary>
    /// Bound to PolList in the constructor, while _politicians below is a plain list bound to no
    /// control.
    /// </summary>
    private readonly ObservableCollection<PoliticianRow> _polVisible = new();
    private readonly ObservableCollection<TradeRow> _trades = new();
    private readonly ObservableCollection<FundRow> _funds = new();
    private readonly ObservableCollection<HoldingRow> _holdings = new();
    private readonly ObservableCollection<WhaleRow> _whales = new();
    private readonly ObservableCollection<TransferRow> _transfers = new();
    private readonly List<PoliticianRow> _politicians = new();
    private string _partyFilter = "";
    /// <summary>
    /// ActivateAsync skips a section whose Loaded flag is already true.
    /// </summary>
    private bool _polLoaded, _polLoading, _fundsLoaded, _whalesLoaded;
    private int _fundRequest;

    private string _fundView = "NEW";

    private List<TokenTransfer> _currentTransfers = new();

    // ---- insider feed (Form 4) ---------------------------------------------------
    private List<InsiderFiling> _insiderBuys = new();
    private List<InsiderFeed.ClusterBuy> _clusters = new();
    private List<string> _topCopy = new();
    private decimal _insiderMin = 100_000m;
    private bool _insidersLoaded, _insidersLoading;
    /// <summary>Kept on disk across restarts — the network read is slow, so the desk shows this first.</summary>
    private string InsiderStorePath => Path.Combine(CacheDir, "insider-buys-v2.json");

    // ---- board trades ------------------------------------------------------------
    private bool _boardLoaded;

    // ---- Bitcoin inflows ---------------------------------------------------------
    private readonly ObservableCollection<WhaleRow> _btc = new();
    private bool _btcLoaded, _btcScanning;
    private decimal _btcPrice;
    private string _coin = "bitcoin";

    // ---- the White House -----------------------------------------------------------
    private readonly ObservableCollection<LeaderRow> _leaders = new();
    private List<FirmTradeRow>? _latestFirmTrades;   // last loaded firm trades, for the chart
    private List<ReportedTradeRow>? _presidentTrades;
    private int _whaleRequest;

    public SmartMoneyView()
    {
        // Must come first, because the named controls used below are only assigned inside
        // InitializeComponent.
        InitializeComponent();
        // Bound once; since these are ObservableCollections, later adds and removes appear without
        // rebinding.
        PolList.ItemsSource = _polVisible;
        PolTrades.ItemsSource = _trades;
        FundList.ItemsSource = _funds;
        FundHoldings.ItemsSource = _holdings;
        WhaleList.ItemsSource = _whales;
        WhaleTransfers.ItemsSource = _transfers;
        // Lists whose rows are built in code take their builder as the template.
        PolList.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildTraderRow());
        PolTrades.ItemTemplate = TradeRowTemplate;
        // These lambdas ignore both the item and the scope and only call a row builder, so each
        // container gets a fresh control.
        TopPicks.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildTradeRow());
        InsiderList.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildEventRow());
        ClusterList.ItemTemplate = CompactRowTemplate;
        FundList.ItemTemplate = ManagerRowTemplate;
        FirmList.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)RowTemplates.BuildHolderRow(null!));
        FirmTrades.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildInsiderTradeRow());
        BtcList.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildWalletRow());
        LeaderList.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildLeaderRow());
        LeaderLinks.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildLinkLabel());
        ReportedList.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildActivityRow());
    }

    /// <summary>Called by the shell when the tab is opened.</summary>
    public async Task ActivateAsync()
    {
        // Only visible sections load, so a hidden one waits for a later activation, and each load
        // is awaited in turn, so a slow section delays every section after it.
        if (PolSection.IsVisible && !_polLoaded) await LoadPoliticiansAsync();
        if (FundSection.IsVisible && !_fundsLoaded) await LoadFundsAsync();
        if (WhaleSection.IsVisible && !_whalesLoaded) await LoadWhalesAsync();
        // An empty _leaders is the unloaded marker here instead of a flag, and LoadLeaders is
        // synchronous, so there is nothing to await.
        if (WhiteHouseSection.IsVisible && _leaders.Count == 0) LoadLeaders();
        // The constructor never sets FirmList.ItemsSource, so null means the firm list has not
        // been filled yet.
        if (FirmSection.IsVisible && FirmList.ItemsSource == null) await LoadFirmsAsync();
        if (BtcSection.IsVisible && !_btcLoaded) await LoadBtcAsync();
        if (BoardSection.IsVisible && !_boardLoaded) await RefreshLeaderboardAsync();
        if (InsiderSection.IsVisible && !_insidersLoaded) await LoadInsidersAsync();
    }
}
