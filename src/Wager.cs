namespace TalnoVio.Desktop;

/// <summary>One row on the card: an outcome with its probability and percent label.</summary>
public sealed record OutcomeRow(
    string Name,
    double Prob,
    string Percent,
    Avalonia.Media.IBrush Brush);

/// <summary>One card to render: the event, its source, and its ranked outcomes.</summary>
public sealed record MarketCard(
    PredictionEvent Event,
    string Source,
    Avalonia.Media.IBrush SourceFg,
    Avalonia.Media.IBrush SourceBg,
    string Category,
    string Title,
    string Footer,
    List<OutcomeRow> Outcomes);

/// <summary>
/// One outcome row in the ticket: a name and its live Kalshi prices. A new
/// quote raises the quote and the prices shown for it.
/// </summary>
public sealed class SlipOutcome : Observable
{
    KalshiQuote? _quote;

    public required string Name { get; init; }
    public required string Ticker { get; init; }

    /// <summary>
    /// Costs are fractions of a dollar: a YesCost of 0.37 shows as "37¢". A missing or zero cost
    /// shows "—", and no quote at all shows "…".
    /// </summary>
    public KalshiQuote? Quote
    {
        get => _quote;
        set
        {
            Set(ref _quote, value);
            // Prices is computed from Quote and has no setter of its own, so it is raised here, or
            // the displayed prices would stay stale after a new quote.
            Raise(nameof(Prices));
        }
    }

    /// <summary>The cost of each side.</summary>
    public string Prices => Quote is { } q
        ? $"Yes {(q.YesCost is > 0 ? $"{q.YesCost * 100m:0}¢" : "—")} · No {(q.NoCost is > 0 ? $"{q.NoCost * 100m:0}¢" : "—")}"
        : "…";
}

/// <summary>One grid row: the rule plus its display strings.</summary>
public sealed record RuleRow(
    BetRule Rule,
    string Headline,
    string Status);
