/*
 * Builds the labels for the side navigation, each one an optional vector icon followed by text.
 * Paths maps a key to Avalonia path markup. SectionColor maps section names to hex tints. Label
 * looks up the key, parses the geometry, paints it with whatever colour the caller passes and sets
 * it to the left of the text. Label never reads SectionColor itself, so any link between a section
 * and its tint is up to the caller.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace TalnoVio.Desktop;

/// <summary>Section glyphs for the side nav — line icons that keep their colour when the
/// nav item is hovered or selected (the default button foreground was turning them blue).</summary>
public static class NavIcons
{
    /// <summary>
    /// Keys are matched with the default case-sensitive comparer, so "Markets" and "MarketsTab" are
    /// separate entries. Strings that start with "F0" use the EvenOdd fill rule, so an inner
    /// subpath cuts a hole in the outer one; Portfolio's handle opening and Earn's ring work this
    /// way. Strings without that prefix fill with the default rule. The coordinates sit in roughly
    /// a 24-unit square, for example Earn's outer circle runs from 2 to 22 around a centre of 12.
    /// </summary>
    private static readonly Dictionary<string, string> Paths = new()
    {
        ["Portfolio"] = "F0 M9,4 H15 A2,2 0 0 1 17,6 V7 H20 A2,2 0 0 1 22,9 V19 A2,2 0 0 1 20,21 H4 A2,2 0 0 1 2,19 V9 A2,2 0 0 1 4,7 H7 V6 A2,2 0 0 1 9,4 Z M9,6 V7 H15 V6 Z",
        ["Markets"] = "M3,3 H5 V19 H21 V21 H3 Z M7,15 L11,10 L14,13 L19,7 L20.5,8.4 L14,15.5 L11,12.6 L8.6,16.2 Z",
        ["Research"] = "F0 M10,3 A7,7 0 1 1 10,17 A7,7 0 1 1 10,3 Z M10,5 A5,5 0 1 0 10,15 A5,5 0 1 0 10,5 Z M15.3,14 L21,19.7 L19.6,21.1 L13.9,15.4 Z",
        ["Automation"] = "F0 M11,2 H13 V5 H18 A2,2 0 0 1 20,7 V17 A2,2 0 0 1 18,19 H6 A2,2 0 0 1 4,17 V7 A2,2 0 0 1 6,5 H11 Z M9,9 A1.5,1.5 0 1 0 9,12 A1.5,1.5 0 1 0 9,9 Z M15,9 A1.5,1.5 0 1 0 15,12 A1.5,1.5 0 1 0 15,9 Z M8,14 H16 V15.5 H8 Z M1,10 H3 V14 H1 Z M21,10 H23 V14 H21 Z M7,20 H17 V22 H7 Z",
        ["Risk & Intelligence"] = "F0 M12,2 L20,5 V11 C20,16 16.5,20.5 12,22 C7.5,20.5 4,16 4,11 V5 Z M12,4.2 L6,6.4 V11 C6,14.9 8.6,18.5 12,19.9 C15.4,18.5 18,14.9 18,11 V6.4 Z",
        ["Alternatives"] = "M6,3 H18 L22,9 L12,21 L2,9 Z",
        ["Earn"] = "F0 M12,2 A10,10 0 1 1 12,22 A10,10 0 1 1 12,2 Z M12,4 A8,8 0 1 0 12,20 A8,8 0 1 0 12,4 Z M11,6 H13 V7.1 C14.7,7.4 15.8,8.5 15.9,10 H13.9 C13.8,9.4 13.2,9 12,9 C10.8,9 10.2,9.4 10.2,10 C10.2,10.7 10.9,10.9 12.3,11.2 C14.6,11.7 16,12.4 16,14.2 C16,15.7 14.8,16.7 13,16.9 V18 H11 V16.9 C9.2,16.6 8.1,15.5 8,14 H10 C10.1,14.6 10.8,15 12,15 C13.3,15 14,14.6 14,14 C14,13.3 13.3,13.1 11.8,12.8 C9.6,12.3 8.2,11.6 8.2,9.9 C8.2,8.5 9.3,7.4 11,7.1 Z",
        ["More"] = "M5,10 A2,2 0 1 1 5,14 A2,2 0 1 1 5,10 Z M12,10 A2,2 0 1 1 12,14 A2,2 0 1 1 12,10 Z M19,10 A2,2 0 1 1 19,14 A2,2 0 1 1 19,10 Z",
        ["DashboardTab"] = "M11,3 A9,9 0 1 0 21,13 H11 Z M13,1 A9,9 0 0 1 23,11 H13 Z",
        ["PlanTab"] = "F0 M12,2 A10,10 0 1 1 12,22 A10,10 0 1 1 12,2 Z M12,4 A8,8 0 1 0 12,20 A8,8 0 1 0 12,4 Z M12,6 A6,6 0 1 1 12,18 A6,6 0 1 1 12,6 Z M12,8 A4,4 0 1 0 12,16 A4,4 0 1 0 12,8 Z M12,10 A2,2 0 1 1 12,14 A2,2 0 1 1 12,10 Z",
        ["TerminalTab"] = "F0 M2,4 H22 V17 H14 V19 H17 V21 H7 V19 H10 V17 H2 Z M4,6 V15 H20 V6 Z",
        ["MarketsTab"] = "M5,3 H6 V6 H8 V15 H6 V20 H5 V15 H3 V6 H5 Z M11,6 H12 V9 H14 V17 H12 V21 H11 V17 H9 V9 H11 Z M17,2 H18 V5 H20 V12 H18 V16 H17 V12 H15 V5 H17 Z",
        ["ForexTab"] = "M4,7 H17 V4 L22,8.5 L17,13 V10 H4 Z M20,17 H7 V20 L2,15.5 L7,11 V14 H20 Z",
        ["IndustriesTab"] = "M3,3 H10 V10 H3 Z M14,3 H21 V10 H14 Z M3,14 H10 V21 H3 Z M14,14 H21 V21 H14 Z",
        ["PredictTab"] = "M18.5,3 L20.5,4.5 L5.5,21 L3.5,19.5 Z M7,3 A3.5,3.5 0 1 1 7,10 A3.5,3.5 0 1 1 7,3 Z M17,14 A3.5,3.5 0 1 1 17,21 A3.5,3.5 0 1 1 17,14 Z",
        ["ResearchTab"] = "F0 M5,2 H15 L20,7 V22 H5 Z M7,4 V20 H18 V8 H14 V4 Z M9,11 H16 V12.5 H9 Z M9,14.5 H16 V16 H9 Z M9,7.5 H12 V9 H9 Z",
        ["ProTab"] = "M3,20 H21 V22 H3 Z M5,11 H8 V18 H5 Z M10.5,6 H13.5 V18 H10.5 Z M16,2 H19 V18 H16 Z",
        ["SmartTab"] = "M12,2 L22,7 V9 H2 V7 Z M4,10 H7 V18 H4 Z M10.5,10 H13.5 V18 H10.5 Z M17,10 H20 V18 H17 Z M2,19 H22 V22 H2 Z",
        ["TrendTab"] = "F0 M3,3 H21 V16 H9 L4,21 V16 H3 Z M5,5 V14 H6 V16.2 L8.2,14 H19 V5 Z",
        ["BotsTab"] = "F0 M11,2 H13 V5 H18 A2,2 0 0 1 20,7 V17 A2,2 0 0 1 18,19 H6 A2,2 0 0 1 4,17 V7 A2,2 0 0 1 6,5 H11 Z M9,9 A1.5,1.5 0 1 0 9,12 A1.5,1.5 0 1 0 9,9 Z M15,9 A1.5,1.5 0 1 0 15,12 A1.5,1.5 0 1 0 15,9 Z M8,14 H16 V15.5 H8 Z",
        ["ArenaTab"] = "M9,2 H15 V4 H14 V9 L20,19.5 A1.8,1.8 0 0 1 18.4,22 H5.6 A1.8,1.8 0 0 1 4,19.5 L10,9 V4 H9 Z",
        ["PlaylistsTab"] = "M12,2 L22,7 L12,12 L2,7 Z M2,11.5 L4.2,10.4 L12,14.3 L19.8,10.4 L22,11.5 L12,16.5 Z M2,16 L4.2,14.9 L12,18.8 L19.8,14.9 L22,16 L12,21 Z",
        ["DirtyTab"] = "M3,5 H13 V2 L18,6 L13,10 V7 H3 Z M21,17 H11 V14 L6,18 L11,22 V19 H21 Z M3,11 H21 V13 H3 Z",
        ["HacksTab"] = "F0 M7,10 V7 A5,5 0 0 1 17,7 V10 H19 V22 H5 V10 Z M9,10 H15 V7 A3,3 0 0 0 9,7 Z M11,14 H13 V18 H11 Z",
        ["CollectTab"] = "M6,3 H18 L22,9 L12,21 L2,9 Z",
        ["CashTab"] = "M12,2 A7,7 0 0 1 16,14.7 V17 H8 V14.7 A7,7 0 0 1 12,2 Z M8,18.5 H16 V20 H8 Z M10,21 H14 V22.5 H10 Z",
        ["MoneyTab"] = "M2,6 H16 V18 H2 Z M17,10 L22,7 V17 L17,14 Z",
        ["TarotTab"] = "M14,2 A10,10 0 1 0 22,15 A8,8 0 0 1 14,2 Z",
    };

    /// <summary>Distinct per-section tint — the rail kept reading as one flat colour; now each section is recognisable at a glance.</summary>
    public static readonly Dictionary<string, string> SectionColor = new()
    {
        ["Portfolio"]          = "#58A6FF",   // home — electric blue
        ["Markets"]            = "#22C55E",   // live trading — vivid green
        ["Research"]           = "#A371F7",   // analysis — violet
        ["Automation"]         = "#3FB9C5",   // rules / automation — cyan
        ["Risk & Intelligence"]= "#F85149",   // caution — red
        ["Alternatives"]       = "#E3B341",   // collectables — amber
        ["Earn"]               = "#F5B83D",   // money
        ["More"]               = "#9DA7B3",   // extras
    };

    /// <summary>
    /// colorHex goes straight into Color.Parse, so it must be a valid colour string such as
    /// "#58A6FF", or the parse throws. size sets only the icon's width and height; the text keeps
    /// its inherited font size. Each call parses its own Geometry and brush, so labels share no
    /// icon objects.
    /// </summary>
    public static Control Label(string key, string text, string colorHex, double size = 14)
    {
        // A horizontal row with a 7-pixel gap between the icon and the text.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        // An unknown key is not an error. TryGetValue simply fails, no icon is added, and the row
        // holds only the text, so callers can pass any key.
        if (Paths.TryGetValue(key, out var d))
            row.Children.Add(new PathIcon
            {
                Data = Geometry.Parse(d),
                Width = size, Height = size,
                // Explicit foreground overrides the Button's :pointerover/:pressed/
                // :selected color rules, so the icon stays the section colour.
                Foreground = new SolidColorBrush(Color.Parse(colorHex)),
                VerticalAlignment = VerticalAlignment.Center,
            });
        // The text is added after the icon so it sits to the right. Both children are centred
        // vertically, so a 14-pixel icon and a taller line of text share a midline instead of
        // aligning at the top.
        row.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        // The StackPanel is returned typed as Control, so callers can only place it as content. To
        // restyle the text or icon afterwards they would have to search its children.
        return row;
    }
}
