namespace TalnoVio.Sources;

/// <summary>A Senate periodic transaction report from the eFD search.</summary>
public sealed record SenateFiling(string First, string Last, DateTime FilingDate, string Url)
{
    public string Name => $"{First} {Last}".Trim();
    /// <summary>E-filed reports open as /search/view/ptr/…; paper ones as /search/view/paper/… (scans).</summary>
    public bool IsElectronic => Url.Contains("/view/ptr/");
}
