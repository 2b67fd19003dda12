/*
 * Holds immutable rows for the desktop views, each pairing ready-formatted text with the Avalonia
 * brushes that color it, so bindings show values as given and do no formatting.
 */
using Avalonia.Media;
using TalnoVio;
using TalnoVio.Desktop;

namespace TalnoVio.Desktop;

public sealed record LogLine(
    string Time,
    string Level,
    string Text,
    IBrush LevelFg,
    IBrush LevelBg);

public sealed record PositionRow(
    string Symbol,
    bool IsCrypto,
    string Value,
    string PL,
    IBrush PLBrush,
    string Owner,
    IBrush OwnerFg,
    IBrush OwnerBg);

/// <summary>
/// Fill is the only numeric field in these records; Score and all other values arrive as display
/// text.
/// </summary>
public sealed record SignalRow(
    string Symbol,
    bool IsCrypto,
    string Score,
    double Fill,
    string Who,
    string Status,
    IBrush BarBrush,
    IBrush StatusBg);

public sealed record SourceChip(string Name, IBrush Dot);

public sealed record JournalRow(
    string When,
    string Side,
    IBrush SideFg,
    IBrush SideBg,
    string Symbol,
    string Amount,
    string Result,
    IBrush ResultFg,
    string Reason);
