using Avalonia.Media;

namespace TalnoVio.Desktop;

/// <summary>One row in the score table.</summary>
public sealed record ScoreRow(
    string Source,
    int Trades,
    string WinRate,
    string AvgPl,
    IBrush AvgFg);
