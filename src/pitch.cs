/*
 * Records for one treasury transaction and its display-ready row, including brushes for the
 * action's colours.
 */
using Avalonia.Media;

namespace TalnoVio.Desktop;

public sealed record FirmTrade(
    string Company, DateTime Date, string Coin, string Type,
    double Amount, double ValueUsd, double BalanceAfter, string SourceUrl);

public sealed record FirmTradeRow(
    string Date, string Company, string Action,
    IBrush ActionFg, IBrush ActionBg,
    string Amount, string Value, string After, string SourceUrl);
