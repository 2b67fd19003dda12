using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace TalnoVio.Desktop;

public partial class TarotView : UserControl
{
    private static readonly IBrush Green    = B("#22C55E"), Red      = B("#F85149"),
                                   Amber    = B("#F5B83D"), Muted    = B("#7D8590"),
                                   TextFg   = B("#E6EDF3");

    /// <summary>Warm palettes layered over whichever theme is active:
    /// Throne gold (Amber), Midnight (Blue), Rose (Pink), Jade (Green).</summary>
    private static readonly (string Border, string Panel, string Accent)[] Themes =
    {
        ("#2E2108", "#0D0903", "#F5B83D"),   // Throne gold
        ("#13204A", "#05070F", "#8AB4F8"),   // Midnight
        ("#3F1226", "#12050A", "#FF7AB6"),   // Rose
        ("#0D3326", "#03100B", "#3FD49A"),   // Jade
    };

    /// <summary>
    /// Date and name edits both refresh the numbers and then save the profile, so every change is
    /// persisted at once.
    /// </summary>
    private void OnDobChanged(object? sender, SelectionChangedEventArgs e) { ShowNumbers(); SaveProfile(); }
    private void OnNameChanged(object? sender, RoutedEventArgs e) { ShowNumbers(); SaveProfile(); }

    /// <summary>The name assigned to a number, or an empty string when the
    /// number has no entry.</summary>
    internal static string NumberName(int n) => Tarot.Numbers.TryGetValue(n, out var c) ? c.name : "";

    /// <summary>
    /// Positions are looked up by draw index i, so i must be within the spread's position count;
    /// the card id indexes Tarot.Deck directly, and " (reversed)" is added only for reversed draws.
    /// </summary>
    private string DrawLine(TarotDraw d, int i) =>
        $"{_spread.Positions[i]}: {Tarot.Deck[d.CardId].Name}{(d.Reversed ? " (reversed)" : "")} - {Tarot.Deck[d.CardId].Keywords}";

    /// <summary>
    /// Readings are matched by timestamp alone, so two readings with the same Time count as the
    /// same one; _reading must be set before this is called.
    /// </summary>
    private bool IsCurrentReading(TarotReading r) => r.Time == _reading!.Time;
}
