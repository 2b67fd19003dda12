using Avalonia.Media;

namespace TalnoVio.Desktop;

/// <summary>One hot tech product: its live stock badge (coloured), summary line, price and store buttons.</summary>
public sealed record TechRow(string Name, string Line, string Badge, IBrush BadgeBg, IBrush BadgeFg, string Price, TechStore[] Stores);
