/*
 * Builds a scrolling card that lists live trader signals matched to known matches, with a header,
 * up to six rows and a status line. The constructor builds the layout once and calls Load, which
 * sets the header text, shows the offline line and starts a refresh; the Refresh button runs the
 * same refresh again. Each refresh fetches signals, maps each one to a match through the main
 * window, drops repeats and rebuilds the rows. RowControl turns one SmartRow into a grid row whose
 * data context is that row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using TalnoVio.Live;

namespace TalnoVio.Desktop;

public partial class SmartMoneyView : UserControl
{
    /// <summary>
    /// Holds only the row controls, so a refresh can clear and refill it without touching the
    /// header or status line.
    /// </summary>
    StackPanel _rows = new() { Spacing = 0 };
    TextBlock _title = new() { FontSize = 16, FontWeight = FontWeight.Black };
    TextBlock _sub = new() { Classes = { "muted" }, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    TextBlock _updated = new() { Classes = { "muted" } };

    public SmartMoneyView()
    {
        var header = new StackPanel { Spacing = 4 };
        var top = new Grid();
        top.ColumnDefinitions = new ColumnDefinitions("*,Auto");
        top.Children.Add(new StackPanel { Children = { _title, _sub } });
        var refresh = new Button { Content = "Refresh", HorizontalAlignment = HorizontalAlignment.Right };
        refresh.Click += async (_,__) => await RefreshRowsAsync();
        Grid.SetColumn(refresh, 1); top.Children.Add(refresh);
        header.Children.Add(top);
        header.Children.Add(_rows);
        header.Children.Add(_updated);
        var sv = new ScrollViewer { Content = header };
        Content = new Border { CornerRadius = new CornerRadius(8), Background = Theme.Bg2, BorderBrush = Theme.Line, BorderThickness = new Thickness(1), Padding = new Thickness(12), Child = sv };
        Load();
    }

    void Load()
    {
        _title.Text = "Expert Crazy (Bureau live)";
        _sub.Text = "Trading rooms tracées. Clique un marché pour agir.";
        // The offline line stays visible, reading "Chargement...", until the first refresh either
        // replaces it or returns early.
        RenderFallback("Chargement...");
        // Not awaited, so the constructor returns while the fetch is still running.
        _ = RefreshRowsAsync();
    }

    async Task RefreshRowsAsync()
    {
        // With no main window there is nothing to match against, so the panel keeps whatever it
        // shows now.
        if (MainWindow.Current is null) return;
        int gen = MainWindow.Current._matchesGeneration;
        var raw = await CategorySignals.FenvavexTradersLiveAsync();
        // The generation is read before the await and compared after it. If the matches were
        // reloaded in between, the fetched signals may point at stale matches, so this result is
        // dropped.
        if (MainWindow.Current is null || MainWindow.Current._matchesGeneration != gen) return;
        if (raw.Count == 0) { RenderFallback("Expert Crazy live ne répond pas"); return; }
        var clean = new List<(CategorySignalItem R, MatchView V)>();
        foreach (var s in raw)
        {
            var m = MainWindow.Current.MatchByTitleOrCondition(s.Label);
            if (m is null) continue;
            // Deduplicates by match key, keeping the first signal for each match. For example, two
            // signals whose labels resolve to the same match yield one row.
            var dup = clean.Any(x => x.V.Key == m.Key);
            if (!dup) clean.Add((s, m));
        }
        var rows = clean.Select(x => new SmartRow(x.R, x.V)).ToList();
        _rows.Children.Clear();
        foreach (var r in rows.Take(6)) _rows.Children.Add(RowControl(r));
        // The counts cover every matched row, not just the six shown. With 9 rows, 6 appear but
        // the ready and suspended counts still add up to 9.
        _updated.Text = $"Bureau mis à jour {DateTime.Now:HH:mm:ss} • {rows.Count(r => r.Ready) } arbres prêts • {rows.Count(r => !r.Ready)} suspendus";
    }

    void RenderFallback(string reason)
    {
        _rows.Children.Clear();
        _updated.Text = $"Bureau hors ligne • {reason} • auto-refresh recommencera automatiquement.";
    }

    /// <summary>
    /// Thresholds are inclusive: 60 gives "Forte", 45 gives "Moyenne", 39 gives "Faible".
    /// </summary>
    string ScoreWord(int s) => s >= 60 ? "Forte" : s >= 40 ? "Moyenne" : "Faible";

    Border RowControl(SmartRow r)
    {
        var grid = new Grid { Margin = new Thickness(0,8,0,8) };
        grid.ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto,Auto");
        grid.Children.Add(new Border { Width = 42, Height = 42, CornerRadius = new CornerRadius(21), Background = r.AvatarBrush, Child = new TextBlock { Text = r.Initials, Foreground = Brushes.White, FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } });
        var titles = new StackPanel { Margin = new Thickness(12,0,12,0), VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        var marketLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var questionFull = r.Question + (r.Actionable ? "" : " • " + r.Reason);
        // A question longer than 70 characters keeps its first 67 plus an ellipsis. A 90-character
        // question therefore shows 68 characters.
        marketLine.Children.Add(new TextBlock { Text = questionFull.Length > 70 ? questionFull[..67] + "…" : questionFull, FontWeight = FontWeight.Bold, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis, MaxWidth = 210 });
        var copyBadge = new Border { Background = new SolidColorBrush(Color.FromArgb(56, 20, 244, 184)), CornerRadius = new CornerRadius(4), Padding = new Thickness(5,0,5,0), VerticalAlignment = VerticalAlignment.Center };
        // Resolves "Copying" against the SmartRow that is set as DataContext on the outer Border
        // and inherited from there.
        copyBadge.Bind(Border.IsVisibleProperty, new Avalonia.Data.Binding("Copying"));
        copyBadge.Child = new TextBlock { Text = "COPYING", FontSize = 9, FontWeight = FontWeight.Bold, Foreground = new SolidColorBrush(Color.FromArgb(255, 56, 244, 184)) };
        marketLine.Children.Add(copyBadge);
        titles.Children.Add(marketLine);
        titles.Children.Add(new TextBlock { Text = r.Title.Length > 34 ? r.Title[..32] + "…" : r.Title, Classes = { "muted" }, FontSize = 11, FontFamily = new Avalonia.Media.FontFamily("Consolas,Menlo,monospace") });
        grid.Children.Add(titles); Grid.SetColumn(titles,1);
        // The index relies on insertion order: avatar 0, titles 1, then balance, value, change and
        // status at 2 to 5. Adding a child earlier would shift every index.
        grid.Children.Add(new TextBlock { Text = r.Balance, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center }); Grid.SetColumn(grid.Children[2],2);
        grid.Children.Add(new TextBlock { Text = r.Value, VerticalAlignment = VerticalAlignment.Center }); Grid.SetColumn(grid.Children[3],3);
        grid.Children.Add(new TextBlock { Text = r.Change, VerticalAlignment = VerticalAlignment.Center }); Grid.SetColumn(grid.Children[4],4);
        grid.Children.Add(new Border { Background = r.StatusBg, CornerRadius = new CornerRadius(5), Padding = new Thickness(7,1,7,1), HorizontalAlignment = HorizontalAlignment.Stretch, Child = new TextBlock { Text = r.Status, Foreground = r.StatusFg, FontSize=11, FontWeight=FontWeight.Bold } }); Grid.SetColumn(grid.Children[5],5);
        // Setting the row as DataContext is what lets the badge binding above find "Copying".
        return new Border { Child = grid, DataContext = r };
    }
}
