namespace TalnoVio;

/// <summary>
/// One trade someone worth following made (a member of Congress, an insider, a fund, a whale), as a
/// source reports it. The engine sums Score per symbol and buys when it reaches the risk settings' bar.
/// </summary>
public sealed class Signal
{
    /// <summary>Stable across polls (source + filing + symbol + side), so the state drops repeats.</summary>
    public string Id { get; set; } = "";
    /// <summary>The source's name: Insider, Congress, House, Senate, Funds, CryptoWhale or a trader source.</summary>
    public string Source { get; set; } = "";
    /// <summary>Who traded: the member, the insider, the fund or the wallet label.</summary>
    public string Actor { get; set; } = "";
    public string Symbol { get; set; } = "";
    public Side Side { get; set; }
    public AssetClass Asset { get; set; }
    public double Score { get; set; }
    public decimal ValueUsd { get; set; }
    /// <summary>When the trade itself happened (not when it was filed).</summary>
    public DateTime EventDate { get; set; }
    /// <summary>When the bot first saw it (UTC); set by BotState.AddSignals.</summary>
    public DateTime SeenAt { get; set; }
    /// <summary>Set once the engine has acted on it (or decided not to).</summary>
    public bool Consumed { get; set; }

    /// <summary>The "New signal:" log text; the live log reads the "(score N)" part to decide on a strong-signal alert.</summary>
    public override string ToString() =>
        $"{Source} {Actor}: {Side.ToString().ToUpperInvariant()} {Symbol} ${ValueUsd:N0} on {EventDate:yyyy-MM-dd} (score {Score.ToString("0.0#", System.Globalization.CultureInfo.InvariantCulture)})";
}
