/*
 * Describes forex and gold instruments by a "BASE/QUOTE" name, deriving symbols, pip size, price
 * formatting, lot size and leverage from it. The remaining classes are plain data holders for open
 * positions, closed trades, a simulator account and broker connection settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
namespace TalnoVio.Desktop;
public sealed record FxPair(string Name, string Group, double TypicalSpreadPips)
{
    /// <summary>
    /// Name must contain a slash, or Quote's index 1 throws; the name is split again on every
    /// access.
    /// </summary>
    public string Base => Name.Split('/')[0];
    public string Quote => Name.Split('/')[1];
    public bool IsGold => Base == "XAU";
    public string Yahoo => IsGold ? "GC=F" : Base + Quote + "=X"; // EURUSD=X; gold uses the GC=F future
    public string Oanda => Base + "_" + Quote;                    // EUR_USD, XAU_USD
    /// <summary>
    /// For example, USD/JPY gives 0.01, EUR/USD gives 0.0001 and XAU/USD gives 0.1.
    /// </summary>
    public double Pip => IsGold ? 0.1 : Quote == "JPY" ? 0.01 : 0.0001;
    public string Format(double p) => p.ToString(IsGold ? "0.00" : Quote == "JPY" ? "0.000" : "0.00000", CultureInfo.InvariantCulture);
    // Standard forex lot is 100,000 base units; gold 100 oz.
    public double LotSize => IsGold ? 100 : 100_000;
    /// <summary>
    /// Only the group "Majors" gets 50; every other group gets 20.
    /// </summary>
    public int Leverage => Group == "Majors" ? 50 : 20;
}

public sealed class FxPosition
{
    /// <summary>
    /// Takes the first 8 hex digits of a new GUID formatted without dashes.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string Pair { get; set; } = ""; public bool Long { get; set; }
    public double Units { get; set; }
    public double Entry { get; set; }
    public double? StopLoss { get; set; }
    public double? TakeProfit { get; set; }
    public DateTime Opened { get; set; }
}
public sealed class FxClosed
{
    public string Pair { get; set; } = ""; public bool Long { get; set; }
    public double Units { get; set; }
    public double Entry { get; set; }
    public double Exit { get; set; }
    public double PnlUsd { get; set; }
    public DateTime Closed { get; set; }
    public string Why { get; set; } = "";
}
// Simulator account.
public sealed class FxSimAccount
{
    /// <summary>
    /// A new account starts with a balance of 10,000.
    /// </summary>
    public double Balance { get; set; } = 10_000;
    public List<FxPosition> Positions { get; set; } = new();
    public List<FxClosed> History { get; set; } = new();
}

public sealed class OandaSettings
{
    public bool Live { get; set; }
    public string Token { get; set; } = "";
    public string AccountId { get; set; } = "";
    public string Mode { get; set; } = "sim";
}
