using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Media;

namespace TalnoVio.Desktop;

/// <summary>
/// Makes the app's three-panel rows user-resizable without touching any view.
///
/// We find every row-Grid that holds 2+ panels separated by spacer-columns, put a
/// <see cref="GridSplitter"/> into each spacer, and give the panels a minimum width so a drag
/// can't swallow a neighbour. Panels = star (*) columns or wide (&gt;=150px) absolute columns;
/// spacers = the narrow 12–24px ones. Every grid in the app with that pattern is laid out this way.
///
/// Widths persist per layout key (view + grid index), so the resize survives restarts.
/// Reset() puts every row back to its XAML defaults.
/// </summary>
public static class ResizablePanels
{
    /// <summary>
    /// Loaded once on first use of the class; later edits only change this in-memory copy until
    /// Save writes it back.
    /// </summary>
    private static Dictionary<string, string[]> _saved = Load();
    private static readonly List<(Grid g, bool cols, string[] xamlDefaults)> Managed = new();
    /// <summary>
    /// Alpha 0x55 over the given RGB gives a faint hover tint without hiding the panels behind the
    /// splitter.
    /// </summary>
    private static readonly IBrush Hover = new SolidColorBrush(Color.Parse("#55" + "2A3340"), 1);

    private static string FilePath => Path.Combine(BotHost.UserDataDir, "layout.json");

    private static Dictionary<string, string[]> Load()
    {
        try
        {
            // A missing file, a JSON null or an unreadable file all start with no saved widths
            // rather than failing startup.
            return File.Exists(FilePath)
                ? System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(FilePath)) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException) { return new(); }
    }

    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(BotHost.UserDataDir);
            // The whole dictionary is rewritten on every drag, so the file always holds every key
            // seen this session.
            File.WriteAllText(FilePath, System.Text.Json.JsonSerializer.Serialize(_saved));
        }
        catch (IOException) { }
    }

    /// <summary>
    /// Threshold of 150 separates real fixed-width panels from gutters; a 160 column counts as a
    /// panel, a 24 column does not.
    /// </summary>
    private static bool IsPanel(GridLength l) => l.IsStar || (l.IsAbsolute && l.Value >= 150);
    /// <summary>
    /// Both ends are inclusive, so 12 and 24 are spacers while 11 or 25 are left alone.
    /// </summary>
    private static bool IsSpacer(GridLength l) => l.IsAbsolute && l.Value is >= 12 and <= 24;

    /// <summary>Walk the logical tree under <paramref name="root"/> and wire up any panel rows.</summary>
    public static void Apply(Control root)
    {
        var perView = new Dictionary<string, int>();
        // ToList snapshots the tree first, because Add inserts splitters as new children while we
        // iterate.
        foreach (var g in root.GetLogicalDescendants().OfType<Grid>().ToList())
        {
            // Keys are scoped by the nearest UserControl type, so identical grids in different
            // views don't share widths.
            var owner = g.FindLogicalAncestorOfType<UserControl>()?.GetType().Name ?? root.GetType().Name;
            // Counter is per owner: the third unnamed grid in a view gets index 3 whatever other
            // views contain.
            int idx = perView[owner] = perView.GetValueOrDefault(owner) + 1;
            // A named grid keeps its key when grids are reordered; unnamed ones depend on tree
            // order, so adding a grid above shifts their saved widths.
            string baseKey = owner + "#" + (string.IsNullOrEmpty(g.Name) ? idx.ToString() : g.Name);
            // Columns and rows are tracked under separate keys so one grid can be resizable both
            // ways.
            Add(g, baseKey + "|c", cols: true);
            Add(g, baseKey + "|r", cols: false);
        }
    }

    private static void Add(Grid g, string key, bool cols)
    {
        int count = cols ? g.ColumnDefinitions.Count : g.RowDefinitions.Count;
        // Panel, spacer, panel is the minimum shape; fewer definitions can't hold a splitter.
        if (count < 3) return;

        // A spacer needs a real panel on both sides and must not already host a splitter's span.
        var spacers = new List<int>();
        // First and last definitions are skipped because a spacer needs a neighbour on each side.
        for (int i = 1; i < count - 1; i++)
        {
            if (!IsSpacer(cols ? g.ColumnDefinitions[i].Width : g.RowDefinitions[i].Height)) continue;
            if (!IsPanel(cols ? g.ColumnDefinitions[i - 1].Width : g.RowDefinitions[i - 1].Height)) continue;
            if (!IsPanel(cols ? g.ColumnDefinitions[i + 1].Width : g.RowDefinitions[i + 1].Height)) continue;
            // Any child whose span covers index i (start <= i <= start+span-1) means the gap is in
            // use, so no splitter is put there.
            if (g.Children.Any(c => (cols ? Grid.GetColumn(c) : Grid.GetRow(c)) <= i
                                 && (cols ? Grid.GetColumn(c) : Grid.GetRow(c)) + (cols ? Grid.GetColumnSpan(c) : Grid.GetRowSpan(c)) - 1 >= i))
                continue;
            spacers.Add(i);
        }
        if (spacers.Count == 0) return;

        string Len(int i) => (cols ? g.ColumnDefinitions[i].Width : g.RowDefinitions[i].Height).ToString();
        // Defaults are captured before the saved widths are restored, so Reset returns to XAML
        // values rather than last-session ones.
        var defaults = Enumerable.Range(0, count).Select(Len).ToArray();
        Managed.Add((g, cols, defaults));

        // Panels get a sane minimum so dragging can't crush one to zero.
        for (int i = 0; i < count; i++)
            if (IsPanel(cols ? g.ColumnDefinitions[i].Width : g.RowDefinitions[i].Height))
            {
                // Max keeps any larger minimum already set in XAML; 160 wide and 90 tall are
                // floors only.
                if (cols) g.ColumnDefinitions[i].MinWidth = System.Math.Max(g.ColumnDefinitions[i].MinWidth, 160);
                else      g.RowDefinitions[i].MinHeight   = System.Math.Max(g.RowDefinitions[i].MinHeight, 90);
            }

        // Restore whatever the user dragged to last time.
        if (_saved.TryGetValue(key, out var saved) && saved.Length == count) Set(g, cols, saved);

        // Saved widths are applied only when the definition count matches, so a changed layout
        // ignores stale entries.
        foreach (int i in spacers)
        {
            var splitter = new GridSplitter
            {
                ResizeDirection = cols ? GridResizeDirection.Columns : GridResizeDirection.Rows,
                Background = Brushes.Transparent,
                Cursor = new Avalonia.Input.Cursor(cols ? Avalonia.Input.StandardCursorType.SizeWestEast : Avalonia.Input.StandardCursorType.SizeNorthSouth),
            };
            ToolTip.SetTip(splitter, "Drag to resize");
            if (cols)
            {
                Grid.SetColumn(splitter, i);
                // Span the full height so the whole panel is grabbable, not just a 24px strip.
                Grid.SetRowSpan(splitter, System.Math.Max(1, g.RowDefinitions.Count));
            }
            else
            {
                Grid.SetRow(splitter, i);
                Grid.SetColumnSpan(splitter, System.Math.Max(1, g.ColumnDefinitions.Count));
            }
            splitter.PointerEntered += (_, _) => splitter.Background = Hover;
            splitter.PointerExited  += (_, _) => splitter.Background = Brushes.Transparent;
            // Saves every definition, not just the two either side, so the array length always
            // equals count on reload.
            splitter.DragCompleted  += (_, _) =>
            {
                _saved[key] = Enumerable.Range(0, count).Select(k => (cols ? g.ColumnDefinitions[k].Width
                                                                          : g.RowDefinitions[k].Height).ToString()).ToArray();
                Save();
            };
            g.Children.Add(splitter);
        }
    }

    private static void Set(Grid g, bool cols, string[] lengths)
    {
        for (int i = 0; i < lengths.Length; i++)
        {
            GridLength l;
            // A malformed saved value is skipped and that definition keeps its current length.
            try { l = GridLength.Parse(lengths[i]); } catch (FormatException) { continue; }
            if (cols) g.ColumnDefinitions[i].Width = l;
            else      g.RowDefinitions[i].Height   = l;
        }
    }

    /// <summary>Put every panel row back to its XAML default and forget the saved widths.</summary>
    public static void Reset()
    {
        foreach (var (g, cols, defaults) in Managed) Set(g, cols, defaults);
        _saved.Clear();
        // Deleting the file keeps the next launch on XAML defaults even though grids not yet
        // visited were never reset.
        try { if (File.Exists(FilePath)) File.Delete(FilePath); }
        catch (IOException) { }
    }
}
