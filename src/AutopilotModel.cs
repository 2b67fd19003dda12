using System;
using System.Collections.Generic;

namespace TalnoVio.Desktop;

/// <summary>The user's autopilot-fund settings.</summary>
public sealed class AutopilotSettings
{
    public bool Enabled { get; set; }
    public bool AutoExecute { get; set; } = true;      // if false, the user must approve each day's plan
    public decimal Budget { get; set; } = 5000;        // total for the AI fund
    public decimal MaxPerTrade { get; set; } = 1000;
    public int MaxTradesPerDay { get; set; } = 4;
    /// <summary>
    /// Stored as text, so any reader must parse it as local HH:mm.
    /// </summary>
    public string RunAt { get; set; } = "10:00";       // local HH:mm
    public bool AllowStocks { get; set; } = true;
    public bool AllowCrypto { get; set; } = true;
    public bool AllowForex { get; set; } = true;
    /// <summary>
    /// With the default 1 and a 10,000 account, a forex trade may risk at most 100 at its stop.
    /// </summary>
    public double FxRiskPct { get; set; } = 1;         // % of the account a single forex trade may stand to lose at its stop
    public int MaxFxPositions { get; set; } = 3;
    public string Style { get; set; } = "Balanced";    // Conservative / Balanced / Aggressive
    public double StopLossPct { get; set; } = 10;
    public double KillSwitchPct { get; set; } = 15;
}

/// <summary>An open position in the autopilot fund (USD notional + entry price for P&amp;L).</summary>
public sealed class AiHolding
{
    public decimal Usd { get; set; }
    public decimal EntryPrice { get; set; }
    public DateTime Opened { get; set; }
    public string Symbol { get; set; } = "";
    public string Reason { get; set; } = "";
}

public sealed class AiAction
{
    public decimal Usd { get; set; }
    public int Confidence { get; set; }
    public double StopPips { get; set; }
    public double TakeProfitPips { get; set; }
    public string Action { get; set; } = ""; // BUY or SELL
    public string Symbol { get; set; } = "";
    public string Reason { get; set; } = "";
    public string Result { get; set; } = "";
}

public sealed class AutopilotRun
{
    public DateTime Time { get; set; }
    /// <summary>
    /// A run built when AutoExecute is false starts unapproved and waits here.
    /// </summary>
    public bool Approved { get; set; }      // false while awaiting the user's thumbs-up
    public string Engine { get; set; } = ""; // "ai" or "fallback"
    public string MarketView { get; set; } = "";
    public string Summary { get; set; } = "";
    public List<AiAction> Actions { get; set; } = new();
    public List<string> Watchlist { get; set; } = new();
    public List<string> Sources { get; set; } = new();
}

public sealed class AutopilotState
{
    /// <summary>
    /// Forex P&amp;L is a double while USD P&amp;L is decimal, so the two are never summed
    /// directly.
    /// </summary>
    public double FxRealizedPnl { get; set; }   // locked-in forex P&L, kept separate from the USD result
    public decimal RealizedPnl { get; set; }   // locked-in USD profit from sells
    public AutopilotSettings Settings { get; set; } = new();
    /// <summary>
    /// Keyed by symbol, so one symbol holds at most one open position in the fund.
    /// </summary>
    public Dictionary<string, AiHolding> Holdings { get; set; } = new();
    public Dictionary<string, AiFxHolding> FxHoldings { get; set; } = new(); // open forex positions
    public List<AutopilotRun> Runs { get; set; } = new();
    /// <summary>
    /// Holds the local day of the last run; a run with the same day string is treated as already
    /// done.
    /// </summary>
    public string LastRunDay { get; set; } = "";            // yyyy-MM-dd local — the daily guard
    public bool Paused { get; set; }
    public string PauseReason { get; set; } = "";
}
