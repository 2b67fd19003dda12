using Avalonia.Media;

namespace TalnoVio.Desktop;

/// <summary>Display row of a scan pick.</summary>
public sealed record ScanRow(
    int Index,
    string Symbol,
    string Price,
    string Setup,
    string When,
    string Rules,
    string Score,
    IBrush ScoreFg,
    string Win,
    string Avg,
    IBrush AvgFg,
    string Trades,
    string Dd);
