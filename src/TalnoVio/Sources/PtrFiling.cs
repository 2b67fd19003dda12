namespace TalnoVio.Sources;

/// <summary>A House periodic transaction report from the Clerk's yearly index.</summary>
public sealed record PtrFiling(string DocId, string First, string Last, string StateDst, DateTime FilingDate, string PdfUrl)
{
    public string Name => $"{First} {Last}".Trim();
    /// <summary>E-filed reports have DocIDs starting with 2; paper ones (8…, 9…) are scanned images with no text.</summary>
    public bool IsElectronic => DocId.StartsWith('2');
}
