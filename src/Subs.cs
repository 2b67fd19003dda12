/*
 * Immutable records hold the text shown in each kind of row, and CollectionItem holds one editable
 * collection entry whose properties start with defaults.
 */
using System;

namespace TalnoVio.Desktop;

public sealed record RareRow(string Name, string Line, string Price,
    string Button1, string Url1, string Button2, string Url2, string Button3, string Url3);

public sealed record SneakerNewsRow(string Title, string Source, string When, string Url, DateTime Time);

public sealed record DropRow(string Name, string Category, string Url);

/// <summary>
/// Besides its strings, each row carries an Avalonia brush, PlFg, next to the Pl text.
/// </summary>
public sealed record CollRow(string Id, string Name, string Line, string Value, string Pl, Avalonia.Media.IBrush PlFg,
    string StockX, string Ebay);

public sealed class CollectionItem
{
    /// <summary>
    /// The default Id is the first 8 characters of a new GUID in hyphen-free "N" form, for example
    /// "3f2a9c1b".
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string Name { get; set; } = "";
    public string Category { get; set; } = "Other";
    public int Qty { get; set; } = 1;
    public decimal CostEach { get; set; }
    public decimal ValueEach { get; set; }
    public string Game { get; set; } = "";
    public string CardId { get; set; } = "";
    public DateTime Added { get; set; } = DateTime.Now;
}
