namespace TalnoVio.Desktop;

/// <summary>One look at a product page: in stock (null when the page could not tell or blocked the check),
/// its price when the page gives one, and a short line saying what was seen.</summary>
public sealed record StockCheck(bool? InStock, decimal? Price, string Detail);
