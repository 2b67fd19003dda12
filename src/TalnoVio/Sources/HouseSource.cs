namespace TalnoVio.Sources;

/// <summary>House members' disclosed stock trades, from the Clerk's e-filed periodic transaction reports.
/// Each report is read once (BotState.SeenFilings); the rules are CongressSource's.</summary>
public sealed class HouseSource(CongressConfig cfg, BotState state, HouseDisclosures house) : ISignalSource
{
    public string Name => "House";
    public TimeSpan Interval => TimeSpan.FromSeconds(cfg.ScanEverySeconds);

    public async Task<List<Signal>> FetchAsync(CancellationToken ct)
    {
        var signals = new List<Signal>();
        foreach (var f in await house.GetFilingsAsync(cfg.MaxReportAgeDays))
        {
            ct.ThrowIfCancellationRequested();
            if (!f.IsElectronic || state.SeenFilings.Contains("house:" + f.DocId)) continue;
            signals.AddRange((await house.GetTradesAsync(f)).Select(t => CongressSource.ToSignal(Name, f.DocId, t, cfg)).OfType<Signal>());
            state.SeenFilings.Add("house:" + f.DocId);
        }
        return signals;
    }
}
