using Avalonia.Media;
using TalnoVio.Services;

namespace TalnoVio.Desktop;

/// <summary>Card row: a catalog playlist projected for the Library.</summary>
/// <param name="P">The source playlist.</param>
/// <param name="Emoji">Emoji for the tile.</param>
/// <param name="Name">Playlist name.</param>
/// <param name="Line">Summary line.</param>
/// <param name="Kind">Trailing right-side tag.</param>
/// <param name="KindFg">Kind tag foreground brush.</param>
/// <param name="CoverBg">Cover background brush.</param>
public sealed record PlaylistRow(
    Playlist P,
    string Emoji,
    string Name,
    string Line,
    string Kind,
    IBrush KindFg,
    IBrush CoverBg);

/// <summary>Mix-row projection: a playlist rendered as a small tile.</summary>
/// <param name="Emoji">Mix tile glyph.</param>
/// <param name="Name">Mix name.</param>
/// <param name="Line">Preview line.</param>
/// <param name="Pct">Coverage label.</param>
public sealed record MixRow(string Emoji, string Name, string Line, string Pct);
