namespace TalnoVio.Sources;

/// <summary>Insiders' open-market buys (and, when asked, sells) from the newest SEC Form 4 filings.
/// Each filing is read once (BotState.SeenFilings), at most MaxFilingsPerScan a scan; the rest wait for the next.</summary>
public sealed class InsiderSource : ISignalSource
{
    private readonly InsiderConfig _cfg;
    private readonly BotState _state;
    private readonly Form4Reader _sec;

    /// <summary>Throws InvalidOperationException without a SEC contact (Form4Reader's check), so BotHost reports it.</summary>
    public InsiderSource(InsiderConfig cfg, BotState state, string secAgent, string cacheDir)
    {
        _cfg = cfg;
        _state = state;
        _sec = new Form4Reader(secAgent, cacheDir);
    }

    public string Name => "Insider";
    public TimeSpan Interval => TimeSpan.FromSeconds(_cfg.ScanEverySeconds);

    public async Task<List<Signal>> FetchAsync(CancellationToken ct)
    {
        static string Accession(string folder) => folder.TrimEnd('/').Split('/')[^1];
        var signals = new List<Signal>();
        foreach (var folder in (await _sec.LatestFoldersAsync(1, ct)).Where(f => !_state.SeenFilings.Contains(Accession(f))).Take(_cfg.MaxFilingsPerScan))
        {
            var f = await _sec.ReadAsync(folder, ct);
            _state.SeenFilings.Add(Accession(folder));
            if (f is null || (_cfg.OnlyOfficersAndDirectors && !f.IsDirector && !f.IsOfficer)) continue;
            if (f.Bought > 0 && f.Bought >= _cfg.MinPurchaseUsd) signals.Add(Make(f, Side.Buy, f.Bought, _cfg.MinPurchaseUsd));
            if (_cfg.FollowSells && f.Sold > 0 && f.Sold >= _cfg.MinSaleUsd) signals.Add(Make(f, Side.Sell, f.Sold, _cfg.MinSaleUsd));
        }
        return signals;
    }

    private Signal Make(InsiderFiling f, Side side, decimal usd, decimal min) => new()
    {
        Id = $"{Name}:{f.Accession}:{f.Ticker}:{side}", Source = Name, Actor = $"{f.Owner} ({f.Role})", Symbol = f.Ticker, Side = side,
        Asset = AssetClass.Stock, ValueUsd = usd, EventDate = f.TradeDate ?? f.Seen,
        // The minimum counts 1, ten times it 2.
        Score = _cfg.Weight * (1 + Math.Log10(Math.Max(1, (double)usd / (double)Math.Max(min, 1)))),
    };
}
