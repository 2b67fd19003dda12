using Avalonia.Media;

namespace TalnoVio.Desktop;

/// <summary>One Markets watchlist row: a board quote row plus the day's change in percent; null Points = not loaded.</summary>
public sealed record WatchRow(
    string Symbol, string Name, string Price, string Change,
    IBrush ChangeFg, IBrush ChangeBg,
    IReadOnlyList<ChartPoint>? Points, double Baseline, double Pct);
