namespace TalnoVio.Desktop;

/// <summary>One disclosed trade in a ticker by a member of Congress or a company insider. What is BUY, SELL or EXCHANGE.</summary>
public sealed record WhoRow(string Date, string Who, string What, string Amount, string Detail);
