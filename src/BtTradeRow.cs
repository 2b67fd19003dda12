using Avalonia.Media;

namespace TalnoVio.Desktop;

/// <summary>One row in the backtest tape view.</summary>
public sealed record BtTradeRow(string When, string Why, string Pnl, IBrush PnlFg);
