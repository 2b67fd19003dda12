using Avalonia.Media.Imaging;

namespace TalnoVio.Desktop;

/// <summary>A podcast on the Terminal's Watch &amp; listen tab: its artwork and latest episodes.</summary>
public sealed class PodcastShow
{
    public string Name { get; init; } = "";
    public string Blurb { get; init; } = "";
    /// <summary>Null leaves the 56x56 tile showing only its dark background.</summary>
    public Bitmap? Art { get; init; }
    public IReadOnlyList<PodcastEpisode> Episodes { get; init; } = [];
}

public sealed class PodcastEpisode
{
    public string Title { get; init; } = "";
    /// <summary>Pre-formatted: date · 42:10.</summary>
    public string When { get; init; } = "";
    public string Url { get; init; } = "";
}
