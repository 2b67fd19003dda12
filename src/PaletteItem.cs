namespace TalnoVio.Desktop;

using System;
using System.Threading.Tasks;

/// <summary>
/// Palette row record; Sub and Hint must be non-null, since HasSub and HasHint read their Length
/// directly.
/// </summary>
public sealed record PaletteItem(
    string Icon,
    string Title,
    string Sub,
    string Hint,
    Func<Task> Run,
    string Keywords = "")
{
    /// <summary>True if a subtitle should be rendered.</summary>
    public bool HasSub => Sub.Length > 0;
    /// <summary>True if a key hint chip should be rendered at row end.</summary>
    public bool HasHint => Hint.Length > 0;
}
