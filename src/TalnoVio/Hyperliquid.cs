using System;
using System.Collections.Generic;

namespace TalnoVio
{
    /// <summary>An open perp position.</summary>
    public sealed record HlPosition(string Coin, bool Long, decimal Size, decimal Entry,
        decimal ValueUsd, decimal UnrealizedPnl, decimal Leverage, decimal? Liquidation);

    /// <summary>One trade from a wallet's recent history.</summary>
    public sealed record HlFill(DateTime Time, string Coin, string Direction,
        decimal Price, decimal Size, decimal ValueUsd, decimal ClosedPnl,
        long OrderId, string Hash);

    /// <summary>A wallet's current perp account + open positions.</summary>
    public sealed record HlAccount(decimal AccountValue, List<HlPosition> Positions);

    /// <summary>
    /// One leaderboard row, giving a wallet's account value, profit over day, week, month and all
    /// time, and the month's return.
    /// </summary>
    public sealed record HlLeader(string Address, string Name,
        decimal AccountValue, decimal PnlDay, decimal PnlWeek, decimal PnlMonth,
        decimal RoiMonth, decimal PnlAllTime);
}
