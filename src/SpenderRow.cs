namespace TalnoVio.Desktop;

/// <summary>One of the biggest outside spenders, with its summed amount.</summary>
public sealed record SpenderRow(string Name, string Total);
