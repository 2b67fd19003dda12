namespace TalnoVio.Desktop;

/// <summary>
/// One row of the earnings overview pane, pre-formatted for display with
/// nothing colour-coded.
/// </summary>
public sealed record EarningsRow(string Symbol, string Name, string When,
                                 string EpsForecast, string LastYearEps,
                                 string MarketCap, string Estimates);
