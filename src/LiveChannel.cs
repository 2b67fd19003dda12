using Avalonia.Media;

namespace TalnoVio.Desktop;

/// <summary>A live TV or radio stream on the Terminal's Watch &amp; listen tab; the badge says whether it is on air.</summary>
public sealed record LiveChannel(string Name, string Blurb, string Url, bool IsLive, string NowShowing)
{
    public string Badge => IsLive ? "● LIVE" : "OFF AIR";
    public IBrush BadgeFg => IsLive ? Palette.Red : Palette.Muted;
    public IBrush BadgeBg => IsLive ? Palette.RedBg : Palette.MutedBg;
}
