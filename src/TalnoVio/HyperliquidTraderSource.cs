namespace TalnoVio;

/// <summary>
/// The followed Hyperliquid traders (CopyTradersConfig) as a signal source: each new order of theirs is
/// logged as a "👤 TRADER:" alert when Alerts is on, and, when Copy is on, a long entry or exit worth at
/// least MinTradeUsd becomes a BUY or SELL signal on the coin's USD pair (shorts are alert-only). An
/// order counts once; orders placed before the source started are not new.
/// </summary>
public sealed class HyperliquidTraderSource(CopyTradersConfig cfg) : ISignalSource
{
    readonly Dictionary<string, DateTime> _seenUntil = new(StringComparer.OrdinalIgnoreCase);
    readonly DateTime _start = DateTime.UtcNow - TimeSpan.FromSeconds(Math.Max(1, cfg.ScanEverySeconds));

    public string Name => "CopyTraders";
    public TimeSpan Interval => TimeSpan.FromSeconds(Math.Max(1, cfg.ScanEverySeconds));

    public async Task<List<Signal>> FetchAsync(CancellationToken ct)
    {
        var signals = new List<Signal>();
        foreach (var t in cfg.Traders.Where(t => (t.Copy || t.Alerts) && Hyperliquid.IsAddress(t.Address)))
        {
            var since = _seenUntil.GetValueOrDefault(t.Address, _start);
            var fresh = Hyperliquid.Orders((await Hyperliquid.FillsAsync(t.Address, ct)).Where(f => f.Time > since));
            if (fresh.Count == 0) continue;
            _seenUntil[t.Address] = fresh.Max(f => f.Time);
            var name = t.Name.Length > 0 ? t.Name : t.Address[..8];
            foreach (var o in fresh.OrderBy(o => o.Time))
            {
                if (t.Alerts)
                    Log.Info($"👤 TRADER: {name} {o.Direction} {o.Size:0.####} {o.Coin} (${o.ValueUsd:N0}) @ {o.Price:0.####}"
                        + (o.ClosedPnl != 0 ? $", realized {(o.ClosedPnl >= 0 ? "+" : "-")}${Math.Abs(o.ClosedPnl):N0}" : ""));
                Side? side = o.Direction switch { "Open Long" or "Buy" => Side.Buy, "Close Long" or "Sell" => Side.Sell, _ => null };
                if (!t.Copy || side is null || o.ValueUsd < cfg.MinTradeUsd) continue;
                signals.Add(new Signal
                {
                    Id = $"hl:{t.Address.ToLowerInvariant()}:{o.OrderId}:{side}", Source = Name, Actor = name,
                    Symbol = Util.ToPair(o.Coin), Side = side.Value, Asset = AssetClass.Crypto, Score = cfg.Weight,
                    ValueUsd = o.ValueUsd, EventDate = o.Time,
                });
            }
        }
        return signals;
    }
}
