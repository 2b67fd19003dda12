using System.Text.Json.Serialization;

namespace TalnoVio;

/// <summary>A single executed (or intended, in DryRun) trade, for the journal / journal.csv.</summary>
public sealed class JournalEntry
{
    public DateTime Time { get; set; }
    public string Symbol { get; set; } = "";
    public string Side { get; set; } = "";
    public decimal Usd { get; set; }
    public decimal Price { get; set; }
    public string Reason { get; set; } = "";
    /// <summary>What triggered the trade, e.g. "CongressPurchase:Jane Doe".</summary>
    public string Sources { get; set; } = "";
    /// <summary>Filled on SELL rows: return since entry, in percent.</summary>
    public decimal? PnlPct { get; set; }
}

/// <summary>Where a strategy-initiated position stands — distinct from congress-follow entries, which
/// have no natural close of their own and are left for the operator to manage.</summary>
public sealed class StrategyPosition
{
    public string Symbol { get; set; } = "";
    public decimal EntryPrice { get; set; }
    public DateTime EntryTime { get; set; }
    public decimal Usd { get; set; }
}

/// <summary>What the bot remembers between runs: which signals it acted on, which filings it has already
/// looked at, today's trade count, and its own trailing-stop entry/peak prices.</summary>
public sealed class BotState
{
    /// <summary>Every signal we've already trade-evaluated, keyed by its stable Id.</summary>
    // Defaulted so state files written by older builds deserialize cleanly — newer fields would
    // otherwise come back null and throw on first use.
    public List<Signal> Signals { get; set; } = new();
    /// <summary>Accession numbers of SEC filings we've already fetched.</summary>
    public List<string> SeenFilings { get; set; } = new();
    /// <summary>symbol → time the bot entered (used for max-hold and trailing-high logic).</summary>
    public Dictionary<string, DateTime> Entries { get; set; } = new();
    /// <summary>symbol → highest price observed since entry.</summary>
    public Dictionary<string, decimal> Peaks { get; set; } = new();
    /// <summary>
    /// Day key paired with TradesToday, which counts trades for that day only.
    /// </summary>
    public string TradeDay { get; set; } = "";
    public int TradesToday { get; set; }
    /// <summary>symbol → which source opened the bot's position, so its SELL can be tied back with the
    /// same source key (congress:Name / funds:fund) even days later.</summary>
    public Dictionary<string, string> EntrySources { get; set; } = new();
    /// <summary>Executed trades, newest last — the feed for journal.csv on the app's Journal tab.</summary>
    public List<JournalEntry> Journal { get; set; } = new();
    /// <summary>symbol → strategy-initiated position (entry price + when), persisted so Watch can report
    /// live P&L against actual entries across restarts.  Congress-follow entries are NOT here on purpose:
    /// they're managed by hand, and mixing their risk into this would skew the strategy numbers a human
    /// is trying to judge.</summary>
    public Dictionary<string, StrategyPosition> StrategyPositions { get; set; } = new();
    /// <summary>strategyId:symbol → last bar time that CAUSED an entry, to make the bot act once per setup
    /// instead of re-entering the same signal each bar it's still firing.</summary>
    public Dictionary<string, DateTime> StrategyLastEntryBar { get; set; } = new();
    /// <summary>strategyId:symbol → last buy, for recurring (DCA) strategies' own schedule.</summary>
    public Dictionary<string, DateTime> DcaLastBuy { get; set; } = new();
    /// <summary>strategyId:symbol → grid level prices currently held by OUR OWN buys.  Each level is its own
    /// position; without this, the first dip that fills a level would sell the whole holding.</summary>
    public Dictionary<string, Dictionary<int, decimal>> GridHeld { get; set; } = new();
    /// <summary>strategyId:symbol → last price the grid examined, to spot downward CROSSINGS rather than
    /// levels re-firing every tick while price sits below them.</summary>
    public Dictionary<string, decimal> GridLastPrice { get; set; } = new();
    /// <summary>Setups already acted on, keyed strategy:SYMBOL:kind:bar-time.  Not cleared on whipsaw — a
    /// flipping level has done its damage and stays done.</summary>
    public List<string> SeenSetups { get; set; } = new();
    /// <summary>strategyId → the basket the portfolio rule is currently holding, so it can exit exactly
    /// those names when they stop ranking in the top N (rank-based, not a stop-loss).</summary>
    public Dictionary<string, List<string>> BasketHeld { get; set; } = new();
    /// <summary>strategyId → last rebalance, so a basket is re-picked on its own cadence, independent of
    /// the per-minute tick.</summary>
    public Dictionary<string, DateTime> BasketLastRebalance { get; set; } = new();
    /// <summary>
    /// Day key paired with KalshiSpentToday, the amount spent on bets that day.
    /// </summary>
    public string KalshiDay { get; set; } = "";
    public decimal KalshiSpentToday { get; set; }
    public DateTime LastAutoScan { get; set; }

    /// <summary>symbol → the strategy whose entry channel bought it.  Kept apart from StrategyPositions on
    /// purpose: that map means "the bot opened this position itself", and scan-trade entries must not show
    /// up there.  Its own map keeps the attribution clean while still letting closes here close THAT
    /// strategy's ledger entry.</summary>
    public Dictionary<string, TalnoVio.Strategies.Strategy> ScanTrades { get; set; } = new();

    public static BotState Load(string path)
    {
        BotState? loaded = null;
        if (File.Exists(path))
        {
            // A missing file or a JSON null gives a fresh state; only a JsonException triggers the
            // move-aside below.
            try { loaded = System.Text.Json.JsonSerializer.Deserialize<BotState>(File.ReadAllText(path), Opts); }
            catch (System.Text.Json.JsonException e)
            {
                // A truncated or corrupt file shouldn't keep the bot from starting: start fresh (losing only
                // the record of today's trade count) rather than refuse to boot — and keep the broken file
                // as evidence.
                string aside = path + $".corrupt-{DateTime.Now:yyyyMMddHHmmss}";
                // Moving the file away means the next Save doesn't overwrite the evidence, and the
                // next start doesn't hit the same error again.
                File.Move(path, aside);
                Log.Warn($"State file was unreadable ({e.Message}); moved to {aside} and starting fresh.");
            }
        }
        var s = loaded ?? new BotState();
        // FilePath is JsonIgnore'd, so it has to be set after every load, or Save would have no
        // target.
        s.FilePath = path;
        return s;
    }

    /// <summary>Atomic write: serialize to a sibling, then replace — so a crash mid-save (power loss, kill)
    /// can't leave a corrupt state file that would wedge every future start.</summary>
    public void Save()
    {
        string tmp = FilePath + ".tmp";
        // The write goes to the .tmp sibling first; the live file is replaced only by the move
        // that follows.
        File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(this, Opts));
        // overwrite: true replaces the existing state file in one step.
        File.Move(tmp, FilePath, overwrite: true);
    }
    private static readonly System.Text.Json.JsonSerializerOptions Opts =
        new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    /// <summary>
    /// Records new signals, dropping any we've already seen. Returns only the genuinely new ones.
    /// </summary>
    public List<Signal> AddSignals(IEnumerable<Signal> signals)
    {
        // Duplicates are found by Id, both against stored signals and within the incoming batch,
        // because Add on the set returns false for a repeat.
        var known = Signals.Select(s => s.Id).ToHashSet();
        var added = new List<Signal>();
        foreach (var s in signals)
        {
            if (known.Add(s.Id))
            {
                // SeenAt is the local receive time, not the filing time, so Prune ages signals
                // from when the bot first saw them.
                s.SeenAt = DateTime.UtcNow;
                Signals.Add(s);
                added.Add(s);
            }
        }
        return added;
    }

    /// <summary>Drops signals older than the scoring window so old trades don't keep accumulating weight forever.</summary>
    public void Prune(int windowDays)
    {
        var cutoff = DateTime.UtcNow.AddDays(-windowDays);
        // With windowDays 14, a signal first seen 15 days ago is dropped.
        Signals.RemoveAll(s => s.SeenAt < cutoff);
        // Keeps only the newest 5000 accession numbers; the oldest entries are removed from the
        // front.
        if (SeenFilings.Count > 5000) SeenFilings.RemoveRange(0, SeenFilings.Count - 5000);
    }

    [JsonIgnore]
    public string FilePath { get; private set; } = "";
}
