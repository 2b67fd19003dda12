using Avalonia.Media;

namespace TalnoVio.Desktop;

/// <summary>Mix-row projection: a playlist rendered as a small tile.</summary>
/// <param name="Emoji">Mix tile glyph.</param>
/// <param name="Name">Mix name.</param>
/// <param name="Line">Preview line.</param>
/// <param name="Pct">Coverage label.</param>
public sealed record MixRow(string Emoji, string Name, string Line, string Pct);
