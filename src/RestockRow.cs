using Avalonia.Media;

namespace TalnoVio.Desktop;

/// <summary>One watched product page in the restock monitor: its stock badge (coloured), summary line, last price,
/// link and the drop-mode button's label.</summary>
public sealed record RestockRow(string Id, string Name, string Line, string Badge, IBrush BadgeBg, IBrush BadgeFg,
    string Price, string Url, string DropLabel);
