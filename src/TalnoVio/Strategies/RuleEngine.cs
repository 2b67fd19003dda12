using System.Runtime.CompilerServices;

namespace TalnoVio.Strategies;

/// <summary>Evaluates a rules bot's entry on one bar of a series (the scanner walks many bars of one series).</summary>
public static class RuleEngine
{
    static readonly ConditionalWeakTable<List<Candle>, StrategyContext> Contexts = new();

    /// <summary>True when every entry condition of <paramref name="s"/> holds on bar <paramref name="i"/>.</summary>
    public static bool EvalAt(Strategy s, List<Candle> candles, int i) =>
        Contexts.GetValue(candles, c => new StrategyContext(c)).EntrySignal(s, i);
}
