namespace TalnoVio.Desktop;

using Avalonia.Media;

/// <summary>View-models for the board components. Each row is pre-rendered so
/// the component's DataTemplate can bind straight in: a trader BOARD row, an
/// open-position row, a trade ledger row and a live-inflow event row.</summary>

/// <summary>One trader on the board. Colours are brushes; these records only carry them.</summary>
public sealed record ArenaBoardRow(
    string Id,             // board row key — the stable anchor for the trader sheet
    string Rank, IBrush RankFg,
    string Emoji, string Name, string Bio,
    string Equity, string Ret, IBrush RetFg,
    string Vs, IBrush VsFg,
    string Sharpe, string Dd, string Win,
    string Points,                       // the score the row is ranked by
    bool CanCopy, bool Copy,             // whether the trader can be copied, and whether you copy them
    decimal CopyUsd);

/// <summary>One open-position row.</summary>
public sealed record ArenaPosRow(
    string Symbol,
    string Line,
    string Pnl, IBrush PnlFg);

/// <summary>Trade ledger row.</summary>
public sealed record ArenaTradeRow(
    string Side, IBrush SideFg,          // colour-led side
    string Symbol,
    string Line,
    string Why);

/// <summary>LIVE-INFLOW event row.</summary>
public sealed record ArenaFeedRow(
    string Emoji, string Name,
    string Kind, IBrush KindBg, IBrush KindFg,   // the pill keeps all three
    string When, string Text);
