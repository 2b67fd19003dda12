using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace TalnoVio.Desktop;

// Display rows for the live strategy panel: strategy bots, followed wallets,
// open positions and fill history.
public sealed record BotRow(string Name, string Line, string Badge, IBrush BadgeBg, IBrush BadgeFg, TalnoVio.Strategies.Strategy S);
/// <summary>
/// Copy and Alerts are separate flags, so a wallet can be followed without copying its trades.
/// </summary>
public sealed record FollowedRow(string Name, string Address, string Short, bool Copy, bool Alerts);
/// <summary>
/// Side and PnL each carry their own text brush.
/// </summary>
public sealed record HlPosRow(string Coin, string Side, IBrush SideFg, string Line, string Pnl, IBrush PnlFg);
/// <summary>
/// Fill rows hold preformatted strings, so sorting by When compares text rather than time.
/// </summary>
public sealed record HlFillRow(string When, string Dir, IBrush DirFg, string Coin, string Line, string Pnl, IBrush PnlFg);
