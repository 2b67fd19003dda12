/*
 * Sealed records carry already-formatted strings, plus Avalonia brushes for coloring some fields,
 * with one record shape for each kind of row.
 */
namespace TalnoVio.Desktop;

public sealed record LobbyRow(
    string Client, string Firm, string Line, string Amount, string Url);

/// <summary>
/// M1 and Y1 each pair with their own brush, so the two figures can be colored independently of
/// each other.
/// </summary>
public sealed record PharmaViewRow(
    string Name, string Ticker, string Sub,
    string M1, Avalonia.Media.IBrush M1Fg,
    string Y1, Avalonia.Media.IBrush Y1Fg,
    string Lobby);

public sealed record RecallRow(
    string Class, Avalonia.Media.IBrush ClassFg,
    string Firm, Avalonia.Media.IBrush FirmFg,
    string Reason, string When, string Product);

public sealed record DarkMarketRow(
    string Symbol, string Name, string Why,
    string Price, string Change, Avalonia.Media.IBrush ChangeFg);

public sealed record DarkStatRow(
    string Figure, string What, string Source, string Url);
