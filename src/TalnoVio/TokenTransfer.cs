namespace TalnoVio;

/// <summary>One ERC-20 transfer from or to a wallet; Amount is in whole tokens.</summary>
public sealed record TokenTransfer(DateTime Time, string From, string To, string Symbol, decimal Amount, string TxHash);
