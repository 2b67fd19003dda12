namespace TalnoVio.Desktop;

/// <summary>One headline from a news feed; Tag is the caller's category for it.</summary>
public sealed record FeedItem(string Source, string Title, string Url, DateTime Time, string Tag);
