using Avalonia.Media;

namespace TalnoVio.Desktop;

/// <summary>One drop in the drop calendar: what drops and its countdown, coloured by how near it is.</summary>
public sealed record DropEventRow(string Id, string Name, string When, IBrush WhenFg);
