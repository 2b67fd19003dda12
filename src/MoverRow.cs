using Avalonia.Media;

namespace TalnoVio.Desktop;

/// <summary>
/// One row of the ranked mover lists, pre-formatted for display on the home
/// dashboard. ChangeFg and RelVolFg colour the change and relative-volume
/// columns; Smart and SmartTip carry a flag and its tooltip.
/// </summary>
public sealed record MoverRow(string Symbol, string Name, string Price, string Change,
                              IBrush ChangeFg, string Volume, string RelVol, IBrush RelVolFg,
                              bool Smart, string SmartTip);
