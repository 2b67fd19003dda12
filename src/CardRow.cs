/*
 * Holds one card's display data for a results grid. All fields except the image are fixed at
 * creation through init. The thumbnail can be assigned later, and binding views are notified
 * through INotifyPropertyChanged.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace TalnoVio.Desktop;

/// <summary>One row in the scan-results grid (view-model friendly).</summary>
public sealed class CardRow : INotifyPropertyChanged
{
    private Avalonia.Media.Imaging.Bitmap? _image;

    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Set { get; init; } = "";
    public string Rarity { get; init; } = "";
    public string Game { get; init; } = "";
    /// <summary>
    /// PriceValue is the numeric form for sorting. Price is the display text, and the two are set
    /// independently.
    /// </summary>
    public double PriceValue { get; init; }
    public string Price { get; init; } = "";
    /// <summary>Sortable % move.</summary>
    public double? TrendPct { get; init; }
    public string Trend { get; init; } = "";
    public Avalonia.Media.IBrush TrendFg { get; init; } = Avalonia.Media.Brushes.Gray;
    public string Url { get; init; } = "";
    public string ImageUrl { get; init; } = "";
    public string LargeImageUrl { get; init; } = "";
    /// <summary>Price lines, one per entry.</summary>
    public List<string> PriceLines { get; init; } = new();

    /// <summary>Thumbnail once downloaded; raises change notification when set.</summary>
    public Avalonia.Media.Imaging.Bitmap? Image
    {
        get => _image;
        // The notification is raised on every assignment, even when the same bitmap is set again.
        set { _image = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Image))); }
    }

    /// <summary>
    /// Only the Image setter raises this event, because the other properties cannot change after
    /// construction.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;
}
