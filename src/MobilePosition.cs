using Avalonia.Media;

namespace TalnoVio.Desktop;

/// <summary>
/// Descriptor for the mobile grid's compact position rows.
/// </summary>
public sealed record MobilePosition(
    string Symbol,
    string Value,
    string Pl,
    IBrush PlFg);
