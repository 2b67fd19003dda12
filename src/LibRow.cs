using Avalonia.Media;

namespace TalnoVio.Desktop;

/// <summary>Library row.</summary>
public sealed record LibRow(
    int Index,
    string Name,
    string Category,
    string Description,
    string Rules,
    string Result,
    IBrush ResultFg);
