namespace TalnoVio.Desktop;

/// <summary>One ingredient behind the verdict.</summary>
public sealed record VerdictFactor(string Name, double Score, string Why);

/// <summary>
/// A buy/hold/sell recommendation for one asset with the factors, levels and headlines behind it.
/// </summary>
public sealed class Verdict
{
    /// <summary>
    /// Plain mutable fields that are filled step by step while the verdict is built.
    /// </summary>
    public string Symbol = "", Name = "";
    public double Price;
    public double Score;
    public string Call = "";
    public int Confidence;
    public string Stance = "";
    public List<VerdictFactor> Factors = new();
    public List<string> NewsSummary = new();
    /// <summary>
    /// Dir holds a per-headline tone: above 0 good news, below 0 bad, shown next to the headline.
    /// </summary>
    public List<(DateTime At, string Title, string Source, string Url, int Dir)> Headlines = new();
    /// <summary>
    /// Price levels in the same units as Price.
    /// </summary>
    public double Support, Resistance, Stop;
    public string Horizon = "Swing (2–8 weeks)";
    public string BullCase = "", BearCase = "", Watch = "";
    public string Engine = "Rules";
    public List<string> Sources = new();
}
