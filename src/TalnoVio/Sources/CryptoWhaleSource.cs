namespace TalnoVio.Sources;

/// <summary>
/// Copied whale wallets' token moves (Blockscout ERC-20 transfers) in coins Alpaca trades: tokens the
/// wallet receives are its buys, tokens it sends its sells. Valued at Alpaca's latest price; moves
/// under MinUsd or older than LookbackHours are left out.
/// </summary>
public sealed class CryptoWhaleSource(CryptoConfig cfg, AlpacaClient alpaca) : ISignalSource
{
    private readonly Dictionary<string, string> _symbols = new(cfg.SymbolMap, StringComparer.OrdinalIgnoreCase);

    public string Name => "CryptoWhale";
    public TimeSpan Interval => TimeSpan.FromSeconds(cfg.ScanEverySeconds);

    public async Task<List<Signal>> FetchAsync(CancellationToken ct)
    {
        var signals = new List<Signal>();
        var prices = new Dictionary<string, decimal>();
        var since = DateTime.UtcNow.AddHours(-cfg.LookbackHours);
        foreach (var w in cfg.WhaleWallets.Where(w => w.Copy))
            foreach (var t in await Blockscout.GetTransfersAsync(w.Address, ct))
            {
                bool bought = t.To.Equals(w.Address, StringComparison.OrdinalIgnoreCase);
                if (t.Time < since || !_symbols.TryGetValue(t.Symbol, out var pair)
                    || !bought && !t.From.Equals(w.Address, StringComparison.OrdinalIgnoreCase)) continue;
                if (!prices.TryGetValue(pair, out var price)) prices[pair] = price = await alpaca.GetLatestCryptoPriceAsync(pair);
                var usd = t.Amount * price;
                if (usd < cfg.MinUsd || usd <= 0) continue;
                var side = bought ? Side.Buy : Side.Sell;
                signals.Add(new Signal
                {
                    Id = $"{Name}:{t.TxHash}:{pair}:{side}", Source = Name, Actor = w.Label, Symbol = pair, Side = side,
                    Asset = AssetClass.Crypto, ValueUsd = usd, EventDate = t.Time,
                    Score = cfg.Weight * (1 + Math.Log10(Math.Max(1, (double)(usd / Math.Max(cfg.MinUsd, 1))))),
                });
            }
        return signals;
    }
}
