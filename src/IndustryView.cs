/*
 * Defines two immutable display records: an industry row pairing each text figure with brushes for
 * its colors, and a headline entry.
 */
using Avalonia;
using Avalonia.Layout;
using Avalonia.Media;
using System.Text.Json;

namespace TalnoVio.Desktop;

/// <summary>
/// Pulse carries the underlying IndustryPulse alongside the formatted columns.
/// </summary>
public sealed record IndustryRow(
    string Name,
    string Tickers,
    string Verdict,
    IBrush VerdictBg,
    IBrush VerdictFg,
    string M1,
    IBrush M1Fg,
    string M3,
    IBrush M3Fg,
    string Y1,
    IBrush Y1Fg,
    string Buzz,
    IBrush BuzzFg,
    IndustryPulse Pulse
);

public sealed record HeadlineRow(
    string ToneIcon,
    string Title,
    string Source,
    string When,
    string Url
);
