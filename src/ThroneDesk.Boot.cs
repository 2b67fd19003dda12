/*
 * Immutable records that carry display-ready text and Avalonia brushes for quote boards, sector
 * tiles, news rows and economic calendar rows.
 */
using Avalonia.Media;

namespace TalnoVio.Desktop;

/// <summary>
/// Points and Baseline have defaults, so a quote row can be built without any chart data.
/// </summary>
public sealed record BoardQuoteRow(
    string Symbol, string Name, string Price, string Change,
    IBrush ChangeFg, IBrush ChangeBg,
    IReadOnlyList<ChartPoint>? Points = null, double Baseline = 0);

public sealed record BoardGroup(string Title, List<BoardQuoteRow> Rows);

public sealed record SectorTile(string Symbol, string Name, string Change, IBrush Background);
public sealed record NewsRow(DateTime Time, string When, string Source, string Title, string Url, string Desk = "");
public sealed record EconRow(
    DateTime Time, string Day, string When, string Country, string Impact, IBrush ImpactBg,
    string Title, string Actual, string Forecast, string Previous);
