namespace TalnoVio;

/// <summary>The headless trading runtime shared by the desktop app (<c>--gui</c>, portable build) and the
/// macOS launcher, so the Mac build runs the exact same polling loop without the console UI.</summary>
public sealed class BotHost
{
    /// <summary>The launcher asks for a one-time reset of the simulated account by leaving this file in the
    /// app directory.  The marker is deleted together with the simulated account and its state, so the
    /// reset doesn't repeat.</summary>
    public const string SimResetMarker = "sim-reset.marker";

    /// <summary>
    /// Path of the config file the host was built from; Kalshi rule progress is written back to
    /// this same file.
    /// </summary>
    public required string ConfigPath { get; init; }
    public required string CacheDir { get; init; }
    public required BotConfig Config { get; init; }
    public required AlpacaClient Alpaca { get; init; }
    public required BotState State { get; init; }
    public required List<ISignalSource> Sources { get; init; }
    public required Engine Engine { get; init; }
    public required bool DryRun { get; init; }
    public required bool Live { get; init; }
    public required List<string> Problems { get; init; }
    /// <summary>Plain-language mode shown in the window header / logs.  A dry run reads "DRY RUN" no
    /// matter how Mode is set — that's the whole point of `--dry-run`, and it was getting drowned out
    /// next to the on-screen simulation warning.</summary>
    public string ModeLabel => DryRun ? "DRY RUN"
        : Alpaca.Sim is not null ? "SIMULATED"
        : Live ? "LIVE" : "PAPER";
    /// <summary>
    /// Null when constructing the Kalshi client threw InvalidOperationException; that message lands
    /// in Problems instead.
    /// </summary>
    public KalshiClient Kalshi { get; init; }
    /// <summary>
    /// A host with no signal sources can still run when a Kalshi bettor exists, which needs a
    /// connected client and at least one rule not yet done.
    /// </summary>
    public bool CanRun => Sources.Count > 0 || Engine.Kalshi != null;

    /// <summary>One bot cycle: Kalshi bets, signal sources, exits, signal buys and the user's own bots.</summary>
    public Task RunAsync(CancellationToken ct) => Engine.RunCycleAsync(ct);

    /// <summary>The market brief for the AI agents: the market clock, the mode, and the smart-money
    /// buying the bot is tracking (scores summed per symbol, strongest first).</summary>
    public string EnrichedBrief(string clock)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("MARKET: " + clock);
        sb.AppendLine($"ACCOUNT MODE: {ModeLabel}.");
        var buys = State.Signals.Where(s => s.Side == Side.Buy && !s.Consumed)
            .GroupBy(s => Util.Norm(s.Symbol))
            .Select(g => (Symbol: g.First().Symbol, Score: g.Sum(s => s.Score), Who: string.Join(", ", g.Select(s => $"{s.Source} {s.Actor}").Distinct().Take(3))))
            .OrderByDescending(g => g.Score).Take(12).ToList();
        sb.AppendLine("SMART MONEY BUYING (Congress, insiders, funds, whales):");
        foreach (var b in buys) sb.AppendLine($"  {b.Symbol} score {b.Score:0.0} ({b.Who})");
        if (buys.Count == 0) sb.AppendLine("  (nothing fresh)");
        return sb.ToString();
    }

    /// <summary>Writes rule progress (done / status) straight back to appsettings.json, so bets that have
    /// already completed don't fire again on the next run.</summary>
    private static void SaveRuleStatus(string path, List<BetRule> rules)
    {
        // Only IO and JSON failures are swallowed; any other exception propagates to whoever
        // invoked the bettor's callback.
        try
        {
            // Reloads the file rather than saving the in-memory config, so edits made to the file
            // since startup are kept and only Done and Status are overwritten.
            var cfg = BotConfig.Load(path);
            foreach (var r in cfg.Kalshi.Rules)
            {
                var kept = rules.FirstOrDefault(x => x.Id == r.Id);
                // A rule present in the file but absent from the running list keeps its stored
                // status untouched.
                if (kept is null) continue;
                r.Done = kept.Done;
                r.Status = kept.Status;
            }
            cfg.Save(path);
        }
        catch (Exception e) when (e is IOException or System.Text.Json.JsonException)
        {
            Log.Warn($"Couldn't save bet status: {e.Message}");
        }
    }

    /// <summary>The current user's own data directory.  appsettings.json lives in the app bundle, but the
    /// bundle is the user's downloaded copy and should stay theirs to keep — their keys, rules and harvest
    /// would be lost on every re-download if that's what we wrote into.  Everything mutable goes here
    /// instead.</summary>
    public static string UserDataDir => Path.Combine(
        OperatingSystem.IsWindows()
            ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TalnoVio");

    /// <summary>Makes sure this user has a config to edit, and returns where it lives.</summary>
    public static string EnsureUserConfig()
    {
        string dir = UserDataDir;
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, "appsettings.json");
        if (!File.Exists(path))
        {
            // Migrate from a previous version that kept everything under LocalApplicationData on Windows.
            string old = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalnoVio");
            // Copying happens only on Windows and only when the old folder holds appsettings.json;
            // otherwise a default config is written.
            if (OperatingSystem.IsWindows() && File.Exists(Path.Combine(old, "appsettings.json")))
            {
                // Any file already present in the new folder is kept; files with the same name are
                // not copied over it.
                foreach (string f in Directory.GetFiles(old, "*.json"))
                    if (!File.Exists(Path.Combine(dir, Path.GetFileName(f))))
                        File.Copy(f, Path.Combine(dir, Path.GetFileName(f)), overwrite: false);
            }
            else new BotConfig().Save(path);                          // fresh users get the defaults
        }
        return path;
    }

    public static BotHost Create(string configPath, bool forceDryRun, bool fallbackToDryRun)
    {
        string full = Path.GetFullPath(configPath);
        string dir = Path.GetDirectoryName(full)!;
        // Logs, cache, state files and the reset marker all sit beside the config file, not in the
        // working directory.
        Log.Dir = Path.Combine(dir, "logs");
        var cfg = BotConfig.Load(configPath);

        var problems = new List<string>();
        string modeText = cfg.Mode.Trim().ToLowerInvariant();
        // forceDryRun wins over any Mode value, so a forced dry run can never end up live.
        bool dryRun = forceDryRun || modeText == "dryrun";
        bool live = modeText == "live" && !dryRun;
        // Live mode needs the exact confirmation phrase; a mismatch aborts creation rather than
        // falling back to paper.
        if (live && cfg.LiveConfirmation != BotConfig.LiveConfirmationPhrase)
            throw new InvalidOperationException(
                $"Mode is Live but LiveConfirmation is not \"{BotConfig.LiveConfirmationPhrase}\".");

        var alpaca = new AlpacaClient(cfg.Alpaca, live, dryRun);
        // A dry run never needs keys, because nothing is sent to the broker.
        if (!alpaca.HasKeys && !dryRun)
        {
            // Without the fallback, missing keys are fatal instead of silently switching to
            // simulation.
            if (!fallbackToDryRun)
                throw new InvalidOperationException(
                    "Alpaca keys missing. Set Alpaca.KeyId/SecretKey (or ALPACA_KEY_ID / ALPACA_SECRET_KEY), or use --dry-run.");
            // Default setup path: trade a simulated $100k account at live prices, so nobody has to create
            // an Alpaca account just to use the app.
            live = false;
            // A fresh package must not inherit an unrelated historical simulated account: reset it exactly
            // once when the launcher asks for it.
            string resetMarker = Path.Combine(dir, SimResetMarker);
            if (File.Exists(resetMarker))
            {
                // The marker is deleted in the same pass as the simulated account and its state,
                // so a later start finds nothing to reset; a delete failing with IOException is
                // ignored.
                foreach (string stale in new[] { "sim-account.json", "state.sim.json", resetMarker })
                    try { File.Delete(Path.Combine(dir, stale)); } catch (IOException) { }
            }
            // Passing a state file gives a simulated account persisted in sim-account.json, which
            // ModeLabel reports as SIMULATED through Alpaca.Sim.
            alpaca = new AlpacaClient(cfg.Alpaca, live: false, dryRun: false,
                stateFile: Path.Combine(dir, "sim-account.json"));
            problems.Add("No Alpaca keys yet: the bot trades a SIMULATED $100k account at live prices (no real money).");
        }

        // Each mode keeps its own state file, so dry-run, simulated, paper and live histories
        // never mix; dry run is checked first and wins over simulation.
        var state = BotState.Load(Path.Combine(dir, dryRun ? "state.dryrun.json"
            : (alpaca.Sim is not null ? "state.sim.json" : (live ? "state.live.json" : "state.paper.json"))));

        var sources = new List<ISignalSource>();
        string secAgent = BotConfig.Secret("SEC_USER_AGENT", cfg.SecUserAgent);
        string cacheDir = Path.Combine(dir, "cache");
        // A source whose constructor throws InvalidOperationException is skipped and its message
        // is reported in Problems; other exceptions abort Create.
        void Try(bool enabled, Func<ISignalSource> make)
        {
            if (!enabled) return;
            try { sources.Add(make()); }
            catch (InvalidOperationException e) { problems.Add(e.Message); }
        }
        // SEC Form 4 insiders — free, no key.
        Try(cfg.Insiders.Enabled, () => new TalnoVio.Sources.InsiderSource(cfg.Insiders, state, secAgent, cacheDir));

        // Congress — prefer Quiver (one call, structured names, includes spouses/dependents) but fall back to
        // the official House/Senate disclosures when no Quiver key is configured. Never both: every trade would come in twice.
        if (BotConfig.Secret("QUIVER_API_KEY", cfg.Congress.QuiverApiKey).Length > 0)
            Try(cfg.Congress.Enabled, () => new TalnoVio.Sources.CongressSource(cfg.Congress));
        else
        {
            // Free, no key, no third party.
            Try(cfg.Congress.Enabled, () => new TalnoVio.Sources.HouseSource(cfg.Congress, state, new TalnoVio.Sources.HouseDisclosures(cacheDir)));
            // House and Senate are two separate sources; one failing to construct doesn't stop the
            // other being added.
            Try(cfg.Congress.Enabled, () => new TalnoVio.Sources.SenateSource(cfg.Congress, state, new TalnoVio.Sources.SenateDisclosures(cacheDir)));
        }
        // 13F funds get their own source, and only when some fund is followed.
        Try(cfg.Funds.Enabled && cfg.Funds.Follow.Count > 0,
            () => new TalnoVio.Sources.FundSource(cfg.Funds, state, new Funds13F(cacheDir, secAgent)));
        // Whale wallets that are all alert-only create no source at all.
        Try(cfg.Crypto.Enabled && cfg.Crypto.WhaleWallets.Any(w => w.Copy),
            () => new TalnoVio.Sources.CryptoWhaleSource(cfg.Crypto, alpaca));
        // Perp traders — only when at least one is copied or alerted on.
        Try(cfg.CopyTraders.Enabled && cfg.CopyTraders.Traders.Any(t => t.Copy || t.Alerts),
            () => new HyperliquidTraderSource(cfg.CopyTraders));

        KalshiClient kalshi = null;
        KalshiAutoBettor kalshiBettor = null;
        try
        {
            kalshi = new KalshiClient(cfg.Kalshi);
            // The bettor is built only when the client is connected and some rule is still
            // unfinished; otherwise Engine.Kalshi stays null.
            if (kalshi.Connected && cfg.Kalshi.Rules.Any(r => !r.Done))
                kalshiBettor = new KalshiAutoBettor(cfg.Kalshi, kalshi, state,
                    // Persist rule status whenever the bettor reports a change, so the next launch doesn't
                    // see finished bets as unfired.
                    () => SaveRuleStatus(configPath, cfg.Kalshi.Rules));
        }
        catch (InvalidOperationException e) { problems.Add(e.Message); }

        return new BotHost
        {
            ConfigPath = configPath, CacheDir = cacheDir, Config = cfg,
            Alpaca = alpaca, State = state, Sources = sources, Kalshi = kalshi,
            Engine = new Engine(cfg, alpaca, state, sources, dryRun)
                { Kalshi = kalshiBettor, KalshiDryRun = forceDryRun || modeText == "dryrun" },
            DryRun = dryRun, Live = live, Problems = problems,
        };
    }
}
