/*
 * Immutable display rows for currency pairs, trading sessions and positions, holding preformatted
 * text plus Avalonia brushes for per-row colors.
 */
using Avalonia.Media;

namespace TalnoVio.Desktop;

public sealed record FxPairRow(string Name, string BidAsk, string Mid, string Change, IBrush ChangeFg);
public sealed record FxSessionRow(string Flag, string Name, string Note, string State, IBrush Fg, IBrush Bg);

/// <summary>
/// As a record, two position rows with equal fields compare equal.
/// </summary>
public sealed record FxPosRow(
    string Id,
    string Pair,
    string Side,
    IBrush SideFg,
    string Line,
    string Pnl,
    IBrush PnlFg,
    bool CanClose);
