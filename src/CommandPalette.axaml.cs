using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace TalnoVio.Desktop;

/// <summary>
/// The command palette overlay (Ctrl+K, Ctrl+P or /): every command the window offers, filtered as you
/// type on title, subtitle and keywords. A ticker ("nvda", "BTC/USD") adds that symbol's commands, and
/// "SYM FN" or "FN SYM" ("NVDA DCF") puts the function's own row first. Up/Down move, Enter or a click
/// runs the picked row and closes, Escape or a click beside the box closes.
/// </summary>
public partial class CommandPalette : UserControl
{
    public Func<IEnumerable<PaletteItem>>? Commands { get; set; }
    /// <summary>(symbol, subtitle) → the commands for that symbol.</summary>
    public Func<string, string, IEnumerable<PaletteItem>>? SymbolCommands { get; set; }
    /// <summary>(function code, symbol) → that function's row, or null for a code it doesn't know.</summary>
    public Func<string, string, PaletteItem?>? Mnemonic { get; set; }

    // The commands as they were when the palette opened.
    private List<PaletteItem> _all = [];

    public CommandPalette()
    {
        InitializeComponent();
        IsVisible = false;
        QueryBox.TextChanged += (_, _) => Filter();
        // Tunnel, so Up/Down/Enter reach the palette before the text box or the list uses them.
        AddHandler(KeyDownEvent, Key_Down, RoutingStrategies.Tunnel);
    }

    public void Open()
    {
        _all = Commands?.Invoke().ToList() ?? [];
        IsVisible = true;
        QueryBox.Text = "";
        Filter();
        Dispatcher.UIThread.Post(() => QueryBox.Focus(), DispatcherPriority.Loaded);
    }

    public void Close() => IsVisible = false;

    private void Filter()
    {
        var query = (QueryBox.Text ?? "").Trim();
        var rows = Find(query).ToList();
        Results.ItemsSource = rows;
        Results.SelectedIndex = rows.Count > 0 ? 0 : -1;
        EmptyText.Text = $"Nothing matches “{query}”.";
        EmptyText.IsVisible = rows.Count == 0;
    }

    private IEnumerable<PaletteItem> Find(string query)
    {
        var words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // "NVDA DCF" or "DCF NVDA": the function's row comes first.
        if (words.Length == 2 && Mnemonic is not null)
            foreach (var (fn, word) in new[] { (words[1], words[0]), (words[0], words[1]) })
                if (Symbol(word) is { } sym && Mnemonic(fn.ToUpperInvariant(), sym) is { } row) { yield return row; break; }

        // Every word must occur in the title, subtitle or keywords; titles holding the whole query lead.
        var hits = _all.Where(c => words.All(w => $"{c.Title} {c.Sub} {c.Keywords}".Contains(w, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(c => c.Title.Contains(query, StringComparison.OrdinalIgnoreCase) ? 0 : 1).ToList();
        foreach (var c in hits) yield return c;

        // A word that matches no command, or one typed in capitals ("AI", "F"), is taken as a ticker.
        if (words.Length == 1 && Symbol(words[0]) is { } ticker && SymbolCommands is not null
            && (hits.Count == 0 || words[0] == words[0].ToUpperInvariant()))
            foreach (var c in SymbolCommands(ticker, "")) yield return c;
    }

    /// <summary>The symbol a word names ("nvda" → NVDA, "btc-usd" → BTC/USD), or null when it is no ticker.</summary>
    private static string? Symbol(string word)
    {
        var s = word.ToUpperInvariant();
        return MarketData.IsCrypto(s) ? Util.ToPair(s) : Util.IsTicker(s) ? s : null;
    }

    private void Key_Down(object? sender, KeyEventArgs e)
    {
        int last = Results.ItemCount - 1;
        switch (e.Key)
        {
            case Key.Escape: Close(); break;
            case Key.Down: Results.SelectedIndex = Math.Min(Results.SelectedIndex + 1, last); break;
            case Key.Up: Results.SelectedIndex = Math.Max(Results.SelectedIndex - 1, Math.Min(0, last)); break;
            case Key.Enter: RunSelected(); break;
            default: return;
        }
        if (Results.SelectedIndex >= 0) Results.ScrollIntoView(Results.SelectedIndex);
        e.Handled = true;
    }

    private async void RunSelected()
    {
        if (Results.SelectedItem is not PaletteItem row) return;
        Close();
        await row.Run();
    }

    // A tap on a row (the press already selected it) runs it; a tap on the list's empty space does not.
    private void Results_Tapped(object? sender, TappedEventArgs e)
    {
        if ((e.Source as Visual)?.FindAncestorOfType<ListBoxItem>(true) is not null) RunSelected();
    }

    private void Backdrop_Pressed(object? sender, PointerPressedEventArgs e) => Close();
}
