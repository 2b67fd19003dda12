namespace TalnoVio.Desktop;

/// <summary>One class-action settlement row of the Fast Cash screen: amount, title, date and the page that tells who qualifies.</summary>
public sealed record SettleRow(string Amount, string Title, string When, string Url);
