namespace TalnoVio.Sources;

/// <summary>Which way a disclosed congressional trade went.</summary>
public enum CongressSide { Buy, Sell, Exchange }
