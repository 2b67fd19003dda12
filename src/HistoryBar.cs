namespace TalnoVio.Desktop;

/// <summary>One day of a what-if curve: the value on that day of one dollar put in at the start.</summary>
public sealed record HistoryBar(DateTimeOffset Time, decimal Equity);
