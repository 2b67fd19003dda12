namespace TalnoVio.Desktop;

/// <summary>One HyperLiquid leader row for the Osiris view.</summary>
public sealed record HlLeaderRow(string Name, string Address, string Line);
