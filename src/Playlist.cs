namespace TalnoVio.Desktop;

/// <summary>A stock playlist: a ready-made one (Curated), one built from recent market data (Live) or the
/// user's own (Mine, kept in playlists.json and in share codes).</summary>
public sealed class Playlist
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>"Live", "Mine" or "Curated".</summary>
    public string Kind { get; set; } = "Curated";
    public string Emoji { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Risk { get; set; } = "";
    public List<string> Tickers { get; set; } = new();
    public List<string> Why { get; set; } = new();
    public string TotalReturn { get; set; } = "";
    public double WinRate { get; set; }
    public double BestDay { get; set; }
    public double WorstDay { get; set; }
    public string Cagr { get; set; } = "";
}
