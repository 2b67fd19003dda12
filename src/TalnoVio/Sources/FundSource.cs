namespace TalnoVio.Sources;

/// <summary>Followed funds' new positions and big adds (buys) and positions sold out (sells), from each new
/// 13F-HR report. Each report is read once (BotState.SeenFilings).</summary>
public sealed class FundSource : ISignalSource
{
    private readonly FundsConfig _cfg;
    private readonly BotState _state;
    private readonly Funds13F _funds;
    private readonly List<FundProfile> _follow;

    public FundSource(FundsConfig cfg, BotState state, Funds13F funds)
    {
        _cfg = cfg;
        _state = state;
        _funds = funds;
        // Follow holds SEC CIKs (the Smart money tab writes those) or a fund or manager name from FundDirectory.
        _follow = cfg.Follow.Select(f => f.Trim()).Where(f => f.Length > 0).Select(f => FundDirectory.All.FirstOrDefault(p => p.Cik == f.TrimStart('0')
                || p.Name.Contains(f, StringComparison.OrdinalIgnoreCase) || p.Manager.Contains(f, StringComparison.OrdinalIgnoreCase))
            ?? (f.All(char.IsAsciiDigit) ? new FundProfile(f.TrimStart('0'), "CIK " + f, "") : null)).OfType<FundProfile>().ToList();
    }

    public string Name => "Funds";
    public TimeSpan Interval => TimeSpan.FromSeconds(_cfg.ScanEverySeconds);

    public async Task<List<Signal>> FetchAsync(CancellationToken ct)
    {
        var signals = new List<Signal>();
        foreach (var fund in _follow)
        {
            ct.ThrowIfCancellationRequested();
            var latest = (await _funds.GetFilingsAsync(fund.Cik, 1)).FirstOrDefault();
            if (latest is null || _state.SeenFilings.Contains(latest.Accession)) continue;
            if (latest.Filed >= DateTime.Today.AddDays(-_cfg.MaxFilingAgeDays))
            {
                var r = await _funds.GetReportAsync(fund);
                signals.AddRange(r.Holdings.Where(h => h.Value >= _cfg.MinPositionUsd && (h.Status == "NEW" || h.Status == "ADD" && h.ChangePct >= _cfg.MinAddPct))
                    .Select(h => Make(r, h, Side.Buy, h.Value)).OfType<Signal>());
                signals.AddRange(r.SoldOut.Where(h => h.PrevValue >= _cfg.MinPositionUsd).Select(h => Make(r, h, Side.Sell, h.PrevValue)).OfType<Signal>());
            }
            _state.SeenFilings.Add(latest.Accession);
        }
        return signals;
    }

    /// <summary>Only holdings with a ticker can be traded. A whole new position or a sell-out weighs 2, an add 1.</summary>
    private Signal? Make(FundReport r, Holding h, Side side, decimal usd) => !Util.IsTicker(h.Ticker) ? null : new Signal
    {
        Id = $"{Name}:{r.Accession}:{h.Ticker}:{side}", Source = Name, Actor = r.Fund.Name, Symbol = h.Ticker!, Side = side,
        Asset = AssetClass.Stock, ValueUsd = usd, EventDate = r.Period, Score = _cfg.Weight * (h.Status == "ADD" ? 1 : 2),
    };
}
