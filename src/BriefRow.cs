using Avalonia.Media;

namespace TalnoVio.Desktop;

/// <summary>
/// One row on a market-brief pane. Only the amount is coloured; Symbol is the
/// row's quotable ticker where one applies.
/// </summary>
public sealed record BriefRow(string Ticker, string Line, string Amount, IBrush AmountFg,
                              string Symbol = "");
