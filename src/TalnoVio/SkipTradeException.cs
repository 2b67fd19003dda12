namespace TalnoVio;

/// <summary>A trade that is deliberately not made (not tradable, too small, a penny stock); the reason is the message.</summary>
public sealed class SkipTradeException(string message) : Exception(message);
