namespace TalnoVio.Desktop;

public enum AlertKind
{
    Trade,        // a rule fired and bought
    Restock,      // an item came back in stock
    Drop,         // a new limited/restock drop just ran
    PriceDrop,    // a watched product's price fell
    Arena,        // a fight is happening (or its result)
    Autopilot,    // auto buy / sell / arena action
    Trader,       // a wallet you follow made a trade
    Hack,         // a computer hack ran
    Setup,        // app / Polytrader finished setting itself up
    PriceAlert,   // a manual price alert fired
    Signal,       // a trading signal started / flipped
    News,         // a real-world news item move
    Problem,      // a weekly character problem (kids are overcharged / robbed)
    Card,         // a weekly / monthly card ran (free sale or mystery box)
    Due,          // something the user set is due now (shown as a reminder toast)
    Fill,         // an order the user placed was filled (shown as a reminder toast)
}

/// <summary>
/// Values are powers of two so several needs can be combined into one value and tested bit by bit;
/// a new member needs the next unused bit.
/// </summary>
[Flags]
public enum CashNeeds
{
    /// <summary>
    /// None is zero so it means no flags set; testing it with HasFlag is always true.
    /// </summary>
    None        = 0,
    LeaveHome   = 1,
    Car         = 2,
    Computer    = 4,
    StuffToSell = 8,
    Skill       = 16,
    Healthy18   = 32,
    Pets        = 64,
    Money       = 128,
}

/// <summary>
/// The numbers rise with each tier, so a higher tier compares greater than a lower one.
/// </summary>
public enum LicenseTier
{
    Free = 0,
    Pro  = 1,
    God  = 2,
}
