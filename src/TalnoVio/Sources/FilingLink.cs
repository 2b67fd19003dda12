namespace TalnoVio.Sources;

/// <summary>One report a member filed: when, where to read it, and whether it was e-filed (paper ones are scans).</summary>
public sealed record FilingLink(DateTime Date, string Url, bool IsElectronic);
