using Avalonia.Media;

namespace TalnoVio.Desktop;

// What one grid row displays. The Action colours ride along on the row so the
// action cell can't contradict the text.
public sealed record TradeRow(
    string Date, string Ticker, string Action,
    IBrush ActionFg, IBrush ActionBg,
    string Amount, string Owner, string Asset, string Filed, string? Symbol);

// A labelled source link.
public sealed record LinkRow(string Label, string Url);
