namespace TalnoVio;

/// <summary>One 13F-HR holdings report in a filer's EDGAR history: its accession, when it was filed and the quarter it covers.</summary>
public sealed record Filing13F(string Accession, DateTime Filed, DateTime Period);
