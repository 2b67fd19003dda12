namespace TalnoVio;

/// <summary>"Tell me when SYMBOL rises (Above) or falls to Price." Triggered is set once it fires.</summary>
public sealed class PriceAlert
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Symbol { get; set; } = "";
    public decimal Price { get; set; }
    public bool Above { get; set; }
    public DateTime Created { get; set; } = DateTime.Now;
    public DateTime? Triggered { get; set; }
}
