/*
 * A tabbed analysis view. Radio buttons show one section at a time, and LoadVisibleAsync runs that
 * section's loader once, recording its key in _loaded so later visits skip the fetch. A visit
 * fetches again only when forced or when a ticker change removes the key. SetHost fills the signal
 * and correlation symbol boxes from the host watchlist. Table and Put draw results as grids of
 * bordered text cells, and Pct, X and CallColors format values and colors for those cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using TalnoVio;

namespace TalnoVio.Desktop;

// Pro Tools — Wave 11. One home for the analysis surface: the signals explainer,
// comparables, DCF (with the user's own assumptions), correlation, and portfolio stress.
public partial class ProToolsView : UserControl
{
    /// <summary>
    /// Parses a hex color and makes a new brush on every call.
    /// </summary>
    static IBrush B(string hex) => new SolidColorBrush(Color.Parse(hex));

    /// <summary>
    /// Can be null; SetHost reads it through null-conditional access.
    /// </summary>
    BotHost _host;
    public Action<string> Navigate { get; set; }
    /// <summary>
    /// The current anchor ticker, upper-cased, used by the AI, relative-value, DCF and events tabs.
    /// </summary>
    string _symbol = "NVDA";
    /// <summary>
    /// Keys of sections already loaded; a non-forced load skips any key found here.
    /// </summary>
    readonly HashSet<string> _loaded = new();
    ResearchData.Comp _dcfComp;
    bool _dcfLoading;

    public ProToolsView()
    {
        InitializeComponent();
        AiNews.ItemTemplate = TextLineTemplate;
        UpdateDcfLabels();
    }

    public void SetHost(BotHost host)
    {
        _host = host;
        if (string.IsNullOrWhiteSpace(SigBox.Text))
        {
            // Takes the first 14 watchlist names, then the fixed list, removes duplicates
            // case-insensitively (the first one stays), and caps the result at 22. A 14-name
            // watchlist leaves room for at most 8 fixed symbols.
            SigBox.Text = string.Join(", ", (host?.Config.Watchlist ?? new())
                .Take(14).Concat(new[] { "SPY", "QQQ", "IWM", "BTC/USD", "ETH/USD", "SOL/USD",
                    "GLD", "TLT", "NVDA", "AAPL", "TSLA" }).Distinct(StringComparer.OrdinalIgnoreCase).Take(22));
        }
        // Only blank boxes are filled, so user edits survive a later SetHost call.
        if (string.IsNullOrWhiteSpace(CorrBox.Text))
        {
            CorrBox.Text = string.Join(", ", (host?.Config.Watchlist ?? new()).Take(8)
                .Concat(new[] { "SPY", "QQQ", "TLT", "GLD", "BTC/USD" }).Distinct(StringComparer.OrdinalIgnoreCase));
        }
    }

    public async Task ActivateAsync() => await LoadVisibleAsync(false);

    /// <summary>Deep-link from a watchlist row: jump to the tab, optionally with a ticker.</summary>
    public async Task OpenAsync(string function, string symbol)
    {
        if (!string.IsNullOrEmpty(symbol))
        {
            _symbol = symbol.ToUpperInvariant();
            TickerBox.Text = _symbol;
            // These tabs depend on the ticker, so clearing their keys makes them fetch again.
            _loaded.RemoveWhere(k => k is "rv" or "dcf" or "evts"); // re-fetch for the new name
        }
        if (!string.IsNullOrEmpty(symbol)) _loaded.Remove("ai");
        // Any unknown function name falls back to the relative-value tab.
        var radio = function switch { "ai" => AiTab, "sig" => SigTab, "dcf" => DcfTab, "corr" => CorrTab,
            "port" => PortTab, "ecst" => EcstTab, "evts" => EvtsTab, _ => RvTab };
        radio.IsChecked = true;
        await LoadVisibleAsync(false);
    }

    async void Section_Changed(object sender, RoutedEventArgs e)
    {
        // Returns while RvSection is still unassigned and for the radio being unchecked, so each
        // switch is handled once.
        if (sender is not RadioButton b || b.IsChecked != true || RvSection is null) return;
        AiSection.IsVisible = b == AiTab;
        SigSection.IsVisible = b == SigTab;
        RvSection.IsVisible = b == RvTab;
        DcfSection.IsVisible = b == DcfTab;
        CorrSection.IsVisible = b == CorrTab;
        PortSection.IsVisible = b == PortTab;
        EcstSection.IsVisible = b == EcstTab;
        EvtsSection.IsVisible = b == EvtsTab;
        // The ticker row appears only on the tabs that read _symbol.
        TickerRow.IsVisible = b == AiTab || b == RvTab || b == DcfTab || b == EvtsTab;
        await LoadVisibleAsync(false);
    }

    void TickerBox_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) Go_Click(sender, e); }

    async void PeersBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // New peers affect only the relative-value data, so only that key is cleared before a
        // forced reload.
        _loaded.Remove("rv");
        await LoadVisibleAsync(true);
    }

    async void Go_Click(object sender, RoutedEventArgs e)
    {
        var s = (TickerBox.Text ?? "").Trim().ToUpperInvariant();
        if (s.Length == 0) return;
        _symbol = s;
        // An empty peers box makes the next relative-value load use default peers for the new
        // anchor.
        PeersBox.Text = ""; // new anchor → default peers
        _loaded.RemoveWhere(k => k is "rv" or "dcf" or "evts" or "ai"); // re-fetch the open tab
        await LoadVisibleAsync(true);
    }

    async Task LoadVisibleAsync(bool force)
    {
        // The key comes from the first visible section in this order; if none is visible, it falls
        // to "evts".
        var key = AiSection.IsVisible ? "ai" : SigSection.IsVisible ? "sig" : RvSection.IsVisible ? "rv"
            : DcfSection.IsVisible ? "dcf" : CorrSection.IsVisible ? "corr" : PortSection.IsVisible ? "port"
            : EcstSection.IsVisible ? "ecst" : "evts";
        if (!force && _loaded.Contains(key)) return;
        StatusText.Text = "Loading…";
        try
        {
            switch (key)
            {
                case "ai": await LoadAiAsync(); break;
                case "sig": await LoadSignalsAsync(); break;
                case "rv": await LoadRvAsync(); break;
                case "dcf": await LoadDcfAsync(); break;
                case "corr": await LoadCorrelation(); break;
                case "port": await LoadPortAsync(); break;
                case "ecst": await LoadEcstAsync(); break;
                case "evts": await LoadEvtsAsync(); break;
            }
            // The key is recorded only after the loader returns without throwing, so a failed load
            // is tried again on the next visit.
            _loaded.Add(key);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException
                                   or JsonException or KeyNotFoundException or IndexOutOfRangeException)
        { StatusText.Text = "Couldn't load: " + ex.Message; }
    }

    /// <summary>
    /// Rebuilds the grid from scratch. Row 0 holds the headers and data row r goes to grid row r+1.
    /// Cells past the header count are dropped, and a null background uses RowBg.
    /// </summary>
    static void Table(Grid g, IReadOnlyList<string> headers,
        IReadOnlyList<(string Text, IBrush Fg, IBrush Bg)[]> rows, double firstWidth = 90, double colWidth = 84,
        Action<int> onRowClick = null)
    {
        g.Children.Clear();
        g.ColumnDefinitions.Clear();
        g.RowDefinitions.Clear();
        for (int c = 0; c < headers.Count; c++)
            g.ColumnDefinitions.Add(new ColumnDefinition(c == 0 ? firstWidth : colWidth, GridUnitType.Pixel));
        for (int r = 0; r <= rows.Count; r++) g.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        for (int c = 0; c < headers.Count; c++)
            Put(g, 0, c, headers[c], Muted, HeadBg, bold: true, size: 11, right: c > 0);
        for (int r = 0; r < rows.Count; r++)
            for (int c = 0; c < rows[r].Length && c < headers.Count; c++)
            {
                var b = Put(g, r + 1, c, rows[r][c].Text, rows[r][c].Fg, rows[r][c].Bg ?? RowBg, bold: c == 0, size: 12.5, right: c > 0);
                // Copying r gives each click handler its own row index instead of the loop's final
                // value.
                if (onRowClick != null) { int row = r; b.Cursor = new Cursor(StandardCursorType.Hand); b.PointerPressed += (_, _) => onRowClick(row); }
            }
    }

    static Border Put(Grid g, int r, int c, string text, IBrush fg, IBrush bg, bool bold, double size, bool right)
    {
        var b = new Border { Background = bg, Padding = new Thickness(8, 6), Margin = new Thickness(0, 0, 1, 1),
            Child = new TextBlock { Text = text, Foreground = fg, FontSize = size,
                FontWeight = bold ? FontWeight.Bold : FontWeight.Normal,
                TextAlignment = right ? TextAlignment.Right : TextAlignment.Left,
                TextTrimming = TextTrimming.CharacterEllipsis } };
        // The tooltip carries the full text because ellipsis trimming can cut it in the cell.
        ToolTip.SetTip(b, text);
        Grid.SetRow(b, r);
        Grid.SetColumn(b, c);
        g.Children.Add(b);
        return b;
    }

    /// <summary>
    /// Turns a fraction into a percent, so 0.123 gives "12.3%"; null gives a dash.
    /// </summary>
    static string Pct(double? v) => v.HasValue ? $"{v.Value * 100:0.0}%" : "—";
    /// <summary>
    /// Only values strictly between 0 and 10000 are printed; null, zero, negative or larger values
    /// show a dash.
    /// </summary>
    static string X(double? v) => v is > 0 and < 10000 ? $"{v.Value:0.0}" : "—";

    /// <summary>
    /// Any other call text, including null, gets the amber colors.
    /// </summary>
    static (IBrush Fg, IBrush Bg) CallColors(string call) => call switch
    {
        "Strong Buy" => (Green, B("#0F3A1F")),
        "Buy" => (Green, GoodBg),
        "Sell" => (Red, BadBg),
        "Strong Sell" => (Red, B("#4A1418")),
        _ => (Amber, B("#33280F")),
    };
}
