namespace TalnoVio;

/// <summary>"Buy Side on Ticker when it costs at most MaxPrice (a fraction of $1), for StakeUsd." Done once filled.</summary>
public sealed class BetRule
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..10];
    public string Ticker { get; set; } = "";
    public string Title { get; set; } = "";
    public string Outcome { get; set; } = "";
    /// <summary>"yes" or "no".</summary>
    public string Side { get; set; } = "yes";
    public decimal MaxPrice { get; set; }
    public decimal StakeUsd { get; set; }
    public bool Done { get; set; }
    public string Status { get; set; } = "";
}
