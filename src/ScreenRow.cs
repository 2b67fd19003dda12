using Avalonia.Media;

namespace TalnoVio.Desktop;

/// <summary>
/// One row of the screener dashboard's ranked table, pre-formatted for display:
/// price and change, cap, P/E, the yearly range and relative volume, each
/// coloured column with its own brush.
/// </summary>
public sealed record ScreenRow(string Symbol, string Name, string Price, string Change,
                               IBrush ChangeFg, string Cap, string Pe, string Year,
                               IBrush YearFg, string RelVol, IBrush RelVolFg,
                               bool Smart, string SmartTip);
