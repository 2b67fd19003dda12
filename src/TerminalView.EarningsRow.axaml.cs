/*
 * Builds a seven-column grid row for earnings data whose text cells bind by property path to the
 * row's data context. It also defines a viral-item model in which only the image can change after
 * creation, and the image raises change notification.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System;
using System.ComponentModel;
using System.Net.Http;
using System.Text.Json;

namespace TalnoVio.Desktop;

public partial class TerminalView : UserControl
{
    /// <summary>One earnings row: symbol, name, report time, forecast EPS, last year's EPS,
    /// market cap and number of estimates.</summary>
    private static Control BuildEarningsRow()
    {
        // Widths: symbol 80, name takes the remaining space, four fixed columns of 110, estimates
        // 60. Only the star-sized name column shrinks, which is why it alone trims with an
        // ellipsis.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("80,*,110,110,110,110,60"),
            Margin = new Thickness(0, 5, 0, 5),
        };

        // Captures the row. Each call creates a bound cell, places it in the given column, adds it
        // to the grid and returns it for per-column styling.
        TextBlock Cell(int column, string path, bool muted = false)
        {
            var cell = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            // The binding has no explicit source, so it resolves against the data context the cell
            // inherits from the row.
            cell.Bind(TextBlock.TextProperty, new Binding(path));
            if (muted) cell.Classes.Add("muted");
            Grid.SetColumn(cell, column);
            row.Children.Add(cell);
            return cell;
        }

        Cell(0, "Symbol").FontWeight = FontWeight.Bold;
        var name = Cell(1, "Name");
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        name.Margin = new Thickness(0, 0, 8, 0);
        Cell(2, "When", muted: true);
        Cell(3, "EpsForecast").FontWeight = FontWeight.SemiBold;
        Cell(4, "LastYearEps", muted: true);
        Cell(5, "MarketCap");
        Cell(6, "Estimates", muted: true);
        return row;
    }
}

/// <summary>One viral item: title, source, metric and score, with an optional image.</summary>
public sealed class ViralRow : INotifyPropertyChanged
{
    private Bitmap? _image;
    public string Title { get; init; } = "";
    public string Source { get; init; } = "";
    public string Metric { get; init; } = "";
    public IBrush MetricFg { get; init; } = Brushes.Gray;
    public string Detail { get; init; } = "";
    public double Score { get; init; }
    public DateTime Time { get; init; }
    public string Url { get; init; } = "";
    public string ImageUrl { get; init; } = "";  // thumbnail/feature image; blank if none
    public string Topic { get; init; } = "";
    /// <summary>
    /// ImageUrl is init-only, so this value is fixed once the object is built and needs no
    /// notification.
    /// </summary>
    public bool HasImage => ImageUrl.Length > 0;
    /// <summary>
    /// The setter raises PropertyChanged on every assignment, even when the same bitmap is set
    /// again.
    /// </summary>
    public Bitmap? Image { get => _image; set { _image = value; PropertyChanged?.Invoke(this, new(nameof(Image))); } }
    public event PropertyChangedEventHandler? PropertyChanged;
}
