using Avalonia.Media;

namespace TalnoVio.Desktop;

/// <summary>One fetched source: host + URL.</summary>
public sealed record PilotSourceRow(string Host, string Url);

/// <summary>One auto-run result.</summary>
public sealed record PilotRunRow(int Index, string When, string Line);

/// <summary>Per-candidate decision line.</summary>
public sealed record PilotActionRow(
    string Action, IBrush ActionFg,
    string Symbol, string Usd,
    string Reason, string Confidence,
    string Result, IBrush ResultFg);

/// <summary>P&amp;L-style line for an owned symbol.</summary>
public sealed record PilotHoldRow(string Symbol, string Line, string Pnl, IBrush PnlFg);
