namespace TalnoVio;

public enum Side { Buy, Sell }
/// <summary>
/// Only Market ignores price; the other types carry a trigger or limit.
/// </summary>
public enum OrderType { Market, Limit, Stop, StopLimit, TrailingStop }
public enum AssetClass { Stock, Crypto }

/// A signal source: fetches once per interval and yields the current signals.
/// (Sources are polled - sec-api.io has no websocket - unlike Bluesky's firehose.)
public interface ISignalSource
{
    /// <summary>
    /// Name identifies the source in logs and alerts.
    /// </summary>
    string Name { get; }
    /// <summary>
    /// The poll period; FetchAsync runs once per interval.
    /// </summary>
    TimeSpan Interval { get; }
    Task<List<Signal>> FetchAsync(CancellationToken ct);
}
