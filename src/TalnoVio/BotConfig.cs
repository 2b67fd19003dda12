using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalnoVio;

/// <summary>
/// All bot settings, loaded from appsettings.json (and overridable with environment variables for
/// secrets, since you should never commit API keys to a repo).
/// </summary>
public sealed class BotConfig
{
    /// <summary>
    /// Off by default: opening the window shouldn't silently start trading without you asking.
    /// Flip to true once you're done tuning and want "set it and forget it". Overridable at runtime
    /// with --autostart, which is what the tray's "Auto-start at login" entry uses.
    /// </summary>
    public bool AutoStart { get; set; } = false;

    /// <summary>Must be set exactly to this string for Mode = "Live" to be accepted.</summary>
    public const string LiveConfirmationPhrase = "I accept that I can lose real money";

    /// <summary>Paper (fake money) · DryRun (nothing is sent, trades are only recorded) · Live (real money).</summary>
    public string Mode { get; set; } = "Paper";
    /// <summary>Required only when Mode = "Live".</summary>
    public string LiveConfirmation { get; set; } = "";
    /// <summary>
    /// Interval between polling-loop passes, in seconds.
    /// </summary>
    public int LoopSeconds { get; set; } = 60;
    /// <summary>SEC EDGAR's fair-use policy requires a User-Agent identifying who's calling ("App contact@example.com"). Typed in the Settings tab.</summary>
    public string SecUserAgent { get; set; } = "";
    /// <summary>Symbols to watch / screen candidates from. Include qualifying symbols for any Scan strategies.</summary>
    public List<string> Watchlist { get; set; } = new()
    {
        // Broad market benchmarks (what the strategies compare themselves against)
        "SPY", "QQQ", "DIA", "IWM",
        // Large-cap tech, plus COIN/MSTR for equity exposure to crypto moves
        "NVDA", "AAPL", "MSFT", "AMZN", "GOOGL", "META", "TSLA", "AMD", "AVGO", "NFLX", "PLTR",
        "COIN", "MSTR",
        // Financials / energy / health (diversification beyond tech)
        "JPM", "XOM", "LLY",
        // Crypto — tradable 24/7 through Alpaca exactly like stocks ("BTC/USD" format).
        "BTC/USD", "ETH/USD", "SOL/USD", "XRP/USD", "DOGE/USD", "LINK/USD", "AVAX/USD", "LTC/USD",
        "SHIB/USD", "PEPE/USD",
    };
    /// <summary>Desktop notifications for every new congressional/insider signal, independent of trading mode.</summary>
    public bool DesktopNotifications { get; set; } = true;
    /// <summary>Price-level alerts (e.g. "tell me if BTC/USD drops to 10"). Work the same in every mode.</summary>
    public List<PriceAlert> Alerts { get; set; } = new();
    /// <summary>
    /// Empty keys leave the Alpaca client without keys, which BotHost treats as simulation or an
    /// error depending on fallbackToDryRun.
    /// </summary>
    public AlpacaConfig Alpaca { get; set; } = new();
    public RiskConfig Risk { get; set; } = new();
    public CongressConfig Congress { get; set; } = new();
    public InsiderConfig Insiders { get; set; } = new();
    public CryptoConfig Crypto { get; set; } = new();
    public FundsConfig Funds { get; set; } = new();
    public KalshiConfig Kalshi { get; set; } = new();
    /// <summary>Claude-written opinions on Kalshi contracts.  Advisory only — it never places a bet.</summary>
    public AiConfig Ai { get; set; } = new();
    /// <summary>Every backtested strategy. Each runs on its own paper ledger with no account sizing — only
    /// its Enabled flag decides which one a live mode may trade, and enabling one cancels its rivals' open
    /// orders on the same symbol (see StrategyBook).</summary>
    public List<Strategies.Strategy> Strategies { get; set; } = new();
    /// <summary>The passive market scanner — scores the whole Robinhood tradable universe in the same
    /// indicator-shaped language the signal strategies score on ChartView.  Advisory by default;
    /// AutoTrade opts into opening rule-bet paper/live entries on the top hits.</summary>
    public ScannerConfig Scanner { get; set; } = new();
    /// <summary>Hyperliquid perp traders to follow — each can be copied or only alerted on.</summary>
    public CopyTradersConfig CopyTraders { get; set; } = new();

    public static BotConfig Load(string path)
    {
        var opts = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        };
        // Comments and trailing commas are accepted on load, but Save writes plain JSON, so
        // hand-written comments are lost after a save.
        return JsonSerializer.Deserialize<BotConfig>(File.ReadAllText(path), opts) ?? new BotConfig();
    }

    public void Save(string path) =>
        File.WriteAllText(path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));

    /// <summary>An environment variable, when set, wins over the value from appsettings.json.</summary>
    public static string Secret(string envName, string fallback)
    {
        string? value = Environment.GetEnvironmentVariable(envName);
        // An unset or blank variable falls back to the file value; a set value is trimmed.
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    }
}

public sealed class ScannerConfig
{
    /// <summary>On by default: the full universe is re-scored every EveryHours.  When off, the scan only
    /// runs on demand (the Scan tab's "Scan now" button).</summary>
    public bool AutoScan { get; set; } = true;
    /// <summary>
    /// Interval between automatic scans when AutoScan is on.
    /// </summary>
    public int EveryHours { get; set; } = 4;
    /// <summary>Per-symbol score a symbol must reach to be kept as a hit; the rest are dropped.</summary>
    public double MinScore { get; set; } = 5;
    /// <summary>
    /// Dollar size of each trade opened on a scan hit when AutoTrade is on.
    /// </summary>
    public decimal UsdPerTrade { get; set; } = 300;
    /// <summary>
    /// Upper limit on scan-opened trades held at the same time.
    /// </summary>
    public int MaxOpenScanTrades { get; set; } = 5;
    /// <summary>Off by default: opening trades on the top scan hits is opt-in.</summary>
    public bool AutoTrade { get; set; } = false;
}

public sealed class AiConfig
{
    /// <summary>An API key, from console.anthropic.com → Settings → API keys.  An environment variable,
    /// when set, takes precedence (see BotConfig.Secret).</summary>
    public string AnthropicApiKey { get; set; } = "";
    /// <summary>Any model id from console.anthropic.com → Settings → Models.</summary>
    public string Model { get; set; } = "claude-sonnet-5-5";
}

public sealed class AlpacaConfig
{
    /// <summary>
    /// An environment variable overrides this value (ALPACA_KEY_ID, with ALPACA_SECRET_KEY for the
    /// secret key).
    /// </summary>
    public string KeyId { get; set; } = "";
    public string SecretKey { get; set; } = "";
}

public sealed class RiskConfig
{
    /// <summary>
    /// Each trade's size as % of total account equity (cash + positions) — the scaled-in
    /// tier, before conviction weighting. So a $10,000 account with 2% = $200/trade.
    /// </summary>
    public decimal TradeSizePctOfEquity { get; set; } = 2m;
    /// <summary>
    /// Conviction weighting: a trade's size is scaled by how strong its signal is, up to this
    /// multiple of the base size — scaled down proportionally below it. 2 = max size is
    /// 2x the base (still subject to every cap below). 1 = every trade the same size.
    /// </summary>
    public double MaxConvictionMultiplier { get; set; } = 2.0;
    /// <summary>Hard cap on a single position as a share of total equity, counting what's
    /// already held — so repeat signals on one name can't stack into an outsized bet.</summary>
    public decimal MaxPositionPctOfEquity { get; set; } = 8m;
    /// <summary>Hard cap on one trade's dollar size.</summary>
    public decimal MaxTradeUsd { get; set; } = 500m;
    /// <summary>Smallest order worth placing (skips dust).</summary>
    public decimal MinTradeUsd { get; set; } = 10m;
    /// <summary>No penny stocks — skip anything trading below this per share.</summary>
    public decimal MinStockPrice { get; set; } = 5m;
    /// <summary>
    /// No new positions are opened while this many are already held.
    /// </summary>
    public int MaxOpenPositions { get; set; } = 15;
    public int MaxNewTradesPerDay { get; set; } = 5;
    /// <summary>
    /// A signal's combined score must reach this before it's traded.
    /// </summary>
    public double MinScoreToTrade { get; set; } = 1.5;
    /// <summary>
    /// Positive = a signal's influence fades linearly over the window (weight×(1−age/window)).
    /// 0 = positive signals work on their FULL weight until they age out, then vanish — a constant
    /// anchor, so a same-day signal and one that's days old are weighted identically until expiry.
    /// </summary>
    public int SignalWindowDays { get; set; } = 14;
    public bool FollowSellSignals { get; set; } = true;
    /// <summary>
    /// Percent loss from entry that closes the position; TakeProfitPct works the same way for
    /// gains.
    /// </summary>
    public decimal StopLossPct { get; set; } = 8m;
    public decimal TakeProfitPct { get; set; } = 30m;
    /// <summary>Once up this much, arm a trailing stop from the running high.</summary>
    public decimal TrailingActivatePct { get; set; } = 10m;
    /// <summary>
    /// Once the trailing stop is armed, the position closes after a fall of this many percent from
    /// the running peak, e.g. a peak of 120 gives an exit at 112.80.
    /// </summary>
    public decimal TrailingStopPct { get; set; } = 6m;
    public int MaxHoldDays { get; set; } = 60;
    /// <summary>
    /// Percent of equity lost in one day after which the bot stops opening trades.
    /// </summary>
    public decimal DailyLossLimitPct { get; set; } = 3m;
    /// <summary>
    /// Skip buys in a clear downtrend: price below its 50-day SMA by more than
    /// MaxBelowSma50Pct is a falling knife (momentum suggests you buy strength).
    /// </summary>
    public bool TrendFilter { get; set; } = true;
    public decimal MaxBelowSma50Pct { get; set; } = 10m;
    /// <summary>Also skip a buy after a parabolic 10-day run — buying the top.</summary>
    public decimal MaxRunup10dPct { get; set; } = 30m;
}

public sealed class CongressConfig
{
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Optional. With a Quiver Quantitative key the bot reads the whole Congress in one call
    /// (members, chambers, and spouse/dependent trades under multiple spellings), refreshing
    /// THROTTLED (default every 30 min) and never faster than the cache allows — Quiver sells
    /// near-real-time data, so hammering it buys nothing.
    ///
    /// API keys live in environment variables — never commit them to this file.
    /// </summary>
    public string QuiverApiKey { get; set; } = "";
    /// <summary>
    /// If non-empty, ONLY these members are followed (others ignored). Use member names from
    /// the House/Senate public disclosure feeds — names are matched case-insensitively with
    /// any "Rep./Sen./Hon." title and "(D-XX)" suffix stripped. Leave empty to follow everyone.
    /// </summary>
    public List<string> FollowPoliticians { get; set; } = new();
    /// <summary>
    /// Disclosed trades below this dollar amount are ignored.
    /// </summary>
    public decimal MinAmountUsd { get; set; } = 15000m;
    /// <summary>
    /// Reports older than this many days are treated as too stale to act on.
    /// </summary>
    public int MaxReportAgeDays { get; set; } = 3;
    /// <summary>Multiplier on this source's influence.</summary>
    public double Weight { get; set; } = 1.0;
    /// <summary>Floor between full re-pulls of the whole feed, in seconds.</summary>
    public int ScanEverySeconds { get; set; } = 1800;
}

public sealed class InsiderConfig
{
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Insider buys below this dollar amount are ignored.
    /// </summary>
    public decimal MinPurchaseUsd { get; set; } = 100000m;
    /// <summary>Only act on open-market BUYS by officers/directors/10%-owners — skips RSU vests/sales.</summary>
    public bool OnlyOfficersAndDirectors { get; set; } = true;
    /// <summary>Also follow open-market SELLS (off by default: insider selling is mostly noise — taxes, diversification).</summary>
    public bool FollowSells { get; set; } = false;
    /// <summary>When FollowSells is on, ignore sells smaller than this (noise filter).</summary>
    public decimal MinSaleUsd { get; set; } = 1000000m;
    public double Weight { get; set; } = 1.0;
    /// <summary>Hard cap on Form 4s fetched per scan, across all watchlist issuers — keeps a busy earnings
    /// day from hammering EDGAR.  The remainder carries to the next scan (capped by the same budget).</summary>
    public int MaxFilingsPerScan { get; set; } = 60;
    /// <summary>SEC filings can appear many minutes after an event and aren't real-time — weight them
    /// accordingly, and don't scan more often than this (the edge decays fast either way).</summary>
    public int ScanEverySeconds { get; set; } = 60;
}
