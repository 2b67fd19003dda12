/*
 * Holds the settings and last-seen state for each watched item and each scheduled drop event. Both
 * are plain classes with settable properties and defaults, so a bare new instance is already
 * usable.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TalnoVio.Desktop;

public sealed class WatchItem
{
    /// <summary>
    /// Takes the first 8 of the 32 hex digits that the "N" format gives, so each new item gets a
    /// short random id such as 3f2a9c1b.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    public string Category { get; set; } = "Other";
    public int EveryMinutes { get; set; } = 5;
    public bool Enabled { get; set; } = true;
    public string Status { get; set; } = "Not checked yet";
    public decimal TargetPrice { get; set; }
    public bool AutoOpen { get; set; } = true;
    public bool? InStock { get; set; }
    public decimal? Price { get; set; }
    public DateTime? LastChecked { get; set; }
    public DateTime? LastInStock { get; set; }
    public DateTime? DropModeUntil { get; set; }
}

public sealed class DropEvent
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    public DateTime When { get; set; }
    public bool Warned { get; set; }
    public bool Fired { get; set; }
}
