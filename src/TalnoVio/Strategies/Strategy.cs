using System.Text.Json.Serialization;

namespace TalnoVio.Strategies;

/// <summary>What a strategy does. Declarative only — no execution happens here.</summary>
public enum StrategyKind
{
    /// <summary>Trade on entry/exit conditions the user defines.</summary>
    Rules,
    /// <summary>Buy a fixed amount every N days, ignoring the market.</summary>
    Dca,
    /// <summary>Range-bound accumulation: buy on the way down, sell on the way up.</summary>
    Grid,
    /// <summary>Equal-weight several symbols, rebalanced on a schedule.</summary>
    Basket
}

/// <summary>A reference the comparison can point at: price, an indicator, or a constant.</summary>
public enum Series
{
    /// <summary>
    /// Number is a constant, not a series; its value is stored in Operand.Period.
    /// </summary>
    Price, Number,
    Sma, Ema, Rsi, Macd, MacdSignal,
    BollUpper, BollLower, PriorHigh, PriorLow,
    ChangePct, Volume, AvgVolume, StochK, AtrPct, PctFromSma
}

/// <summary>The comparison used between two references.</summary>
public enum Op { Below, Above, CrossesAbove, CrossesBelow }

/// <summary>
/// One side of a comparison — always carries its OWN period, so the Rules builder can
/// offer "EMA 12" and "EMA 50" at the same time instead of one shared "Period" box.
/// <paramref name="Period"/> doubles as the constant when <c>Kind == Series.Number</c>.
/// Evaluation lives in <see cref="RuleEngine"/>; this class stays declarative.
/// </summary>
public sealed class Operand
{
    public Series Kind { get; set; }
    /// <summary>
    /// Period is a double because it also holds the Number constant, e.g. an RSI threshold of 30.
    /// </summary>
    public double Period { get; set; }
    /// <summary>
    /// Scales this side before it's compared, so a SINGLE indicator serves BOTH brackets of
    /// a pair instead of being duplicated: "price > SMA50 × 1.0 AND price < SMA50 × 1.05"
    /// is the same SMA50 appearing twice with multipliers 1.0 and 1.05. Distinct from
    /// <see cref="Series.PctFromSma"/>, which is a single-condition single-sided %-distance (0–100
    /// scale); a Mult is a compare-time factor around a raw price-like value.
    /// </summary>
    public double Mult { get; set; } = 1.0;

    public Operand() { }
    /// <summary>
    /// Default period 0 suits Price, Volume and Macd, which ignore it.
    /// </summary>
    public Operand(Series kind, double period = 0) { Kind = kind; Period = period; }
    public static Operand Num(double v) => new(Series.Number, v);

    /// <summary>
    /// JsonIgnore: derived labels are rebuilt from Kind and Period, never stored.
    /// </summary>
    [JsonIgnore]
    public string Label => (Mult != 1.0 && Kind != Series.Number ? $"{Mult:0.##}× " : "") + BaseLabel;

    [JsonIgnore]
    private string BaseLabel => Kind switch
    {
        Series.Price => "Price",
        Series.Number => $"{Period:0.##}",
        Series.Sma => $"SMA {Period:0}",
        Series.Ema => $"EMA {Period:0}",
        Series.Rsi => $"RSI {Period:0}",
        Series.Macd => "MACD",
        Series.MacdSignal => "MACD signal",
        Series.BollUpper => $"Upper Bollinger {Period:0}",
        Series.BollLower => $"Lower Bollinger {Period:0}",
        Series.PriorHigh => $"{Period:0}-day high",
        Series.PriorLow => $"{Period:0}-day low",
        Series.ChangePct => $"{Period:0}-day % change",
        Series.Volume => "Volume",
        Series.AvgVolume => $"Avg volume {Period:0}",
        Series.StochK => $"Stochastic {Period:0}",
        Series.AtrPct => $"ATR% {Period:0}",
        Series.PctFromSma => $"% from SMA {Period:0}",
        _ => Kind.ToString()
    };
}

/// <summary>Left <see cref="Op"/> right, with each side's own <see cref="Operand.Period"/>.</summary>
public sealed class Condition
{
    /// <summary>
    /// The defaults give the parameterless constructor something to fill, so the JSON deserializer
    /// can populate the object through the setters.
    /// </summary>
    public Operand Left { get; set; } = new();
    public Op Op { get; set; } = Op.Above;
    public Operand Right { get; set; } = new();
    public Condition() { }
    public Condition(Operand left, Op op, Operand right) { Left = left; Op = op; Right = right; }

    /// <summary>
    /// Renders with each side's own period, e.g. "EMA 12 crosses above EMA 50".
    /// </summary>
    [JsonIgnore]
    public string Text =>
        $"{Left.Label} {Op switch { Op.Below => "<", Op.Above => ">", Op.CrossesAbove => "crosses above", _ => "crosses below" }} {Right.Label}";
}

/// <summary>
/// A complete automated-investing plan. This is the unit the user creates, backtests,
/// scans with, lists, exports, and executes. Everything a strategy *does* is expressed
/// as data here so it can be serialized, compared, and replayed without custom code.
/// </summary>
public sealed class Strategy
{
    /// <summary>
    /// An 8-hex-character id taken from a new GUID is short enough to show the user. Because it is
    /// truncated, collisions are possible.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string Name { get; set; } = "New strategy";
    public string Description { get; set; } = "";
    public string Category { get; set; } = "";
    public StrategyKind Kind { get; set; } = StrategyKind.Rules;
    /// <summary>
    /// New strategies start disabled.
    /// </summary>
    public bool Enabled { get; set; }

    // --- Rules -------------------------------------------------------------
    public string Symbol { get; set; } = "SPY";
    /// <summary>
    /// This amount means different things by kind: per trade for Rules, per buy for DCA, per
    /// level for Grid, and the total for a Basket.
    /// </summary>
    public decimal UsdPerTrade { get; set; } = 500m;
    /// <summary>Entry rules all must hold.</summary>
    public List<Condition> Entry { get; set; } = new();
    /// <summary>
    /// Exit conditions are joined with OR in Summary, together with the stop, target and hold
    /// limit.
    /// </summary>
    public List<Condition> Exit { get; set; } = new();
    /// <summary>
    /// Zero turns off each of these risk limits; only positive values appear in Summary.
    /// </summary>
    public double StopLossPct { get; set; } = 8;
    public double TakeProfitPct { get; set; }
    public int MaxHoldBars { get; set; }

    // --- DCA ---------------------------------------------------------------
    public int DcaEveryDays { get; set; } = 7;
    /// <summary>Optional: buy MORE (a second tranche) on a dip.</summary>
    public double DcaDipBoostPct { get; set; } = 10;

    // --- Grid --------------------------------------------------------------
    public double GridLow { get; set; }
    /// <summary>
    /// GridLow and GridHigh have no defaults, so a new Grid strategy starts with a zero range.
    /// </summary>
    public double GridHigh { get; set; }
    public int GridLevels { get; set; } = 10;

    // --- Basket ------------------------------------------------------------
    public List<string> Basket { get; set; } = new();
    /// <summary>
    /// A Basket does not use Symbol; it uses the Basket list instead.
    /// </summary>
    public int RebalanceDays { get; set; } = 30;
    /// <summary>0 = hold all basket symbols equally; >0 = hold only the top N by momentum.</summary>
    public int TopN { get; set; }
    /// <summary>Momentum lookback (trading days) used to rank basket symbols.</summary>
    public int LookbackDays { get; set; } = 63;

    /// <summary>Human-readable one-liner for the strategy card.</summary>
    [JsonIgnore]
    public string Summary => Kind switch
    {
        StrategyKind.Dca => $"Buy ${UsdPerTrade:N0} of {Symbol} every {DcaEveryDays} days" +
                            (DcaDipBoostPct > 0 ? $", double when {DcaDipBoostPct:0}%+ under the 50-day avg" : ""),
        StrategyKind.Grid => $"Grid {Symbol} {GridLow:0.##}–{GridHigh:0.##}, {GridLevels} levels, ${UsdPerTrade:N0} per level",
        StrategyKind.Basket => (TopN > 0 ? $"Hold the {TopN} strongest (last {LookbackDays} days) of " : "Hold equal weights of ")
                               + string.Join(", ", Basket) + $" · rebalance every {RebalanceDays} days · ${UsdPerTrade:N0} total",
        _ => "BUY when " + string.Join(" AND ", Entry.Select(c => c.Text)) +
             " · SELL when " + string.Join(" OR ", Exit.Select(c => c.Text).Concat(Risk()))
    };

    /// <summary>
    /// This yields only the active limits, so unset ones add nothing to the SELL text.
    /// </summary>
    private IEnumerable<string> Risk()
    {
        if (StopLossPct > 0) yield return $"-{StopLossPct:0.#}% stop";
        if (TakeProfitPct > 0) yield return $"+{TakeProfitPct:0.#}% target";
        // The label says days because one bar is one day in the daily data used here.
        if (MaxHoldBars > 0) yield return $"{MaxHoldBars} days held";
    }

    /// <summary>Deep copy, so editing a duplicate can never mutate the original.</summary>
    public Strategy Clone() =>
        System.Text.Json.JsonSerializer.Deserialize<Strategy>(System.Text.Json.JsonSerializer.Serialize(this))!;
}
