namespace TalnoVio.Sources;

/// <summary>Senators' disclosed stock trades, from the eFD's e-filed periodic transaction reports.
/// Each report is read once (BotState.SeenFilings); the rules are CongressSource's.</summary>
public sealed class SenateSource(CongressConfig cfg, BotState state, SenateDisclosures senate) : ISignalSource
{
    public string Name => "Senate";
    public TimeSpan Interval => TimeSpan.FromSeconds(cfg.ScanEverySeconds);

    public async Task<List<Signal>> FetchAsync(CancellationToken ct)
    {
        var signals = new List<Signal>();
        foreach (var f in await senate.GetFilingsAsync(cfg.MaxReportAgeDays))
        {
            ct.ThrowIfCancellationRequested();
            if (!f.IsElectronic || state.SeenFilings.Contains("senate:" + f.Url)) continue;
            signals.AddRange((await senate.GetTradesAsync(f)).Select(t => CongressSource.ToSignal(Name, f.Url.TrimEnd('/').Split('/')[^1], t, cfg)).OfType<Signal>());
            state.SeenFilings.Add("senate:" + f.Url);
        }
        return signals;
    }
}
