using Avalonia.Media;

namespace TalnoVio.Desktop;

/// <summary>
/// One row of the Treasury table, projected into display-ready strings.
/// </summary>
public sealed record TreasuryRow(
    int Rank,
    string Name,
    string Ticker,
    string Country,
    string Holdings,
    string Value,
    string PctSupply,
    string Gain,
    IBrush GainFg,
    string Initials,
    IBrush AvatarBrush,
    string? ChartSymbol,
    string RawSymbol);
