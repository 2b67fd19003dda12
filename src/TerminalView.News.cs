/*
 * Fetches headlines for the non-pair watchlist symbols, caches them on disk for offline reading
 * and reports the outcome in the status bar. It also defines a record for tenor rows and a
 * data-bound template row for trade lines.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace TalnoVio.Desktop;

public partial class TerminalView
{
    /// <summary>
    /// Month and Year each carry their own foreground brush, so those two values can be coloured
    /// independently.
    /// </summary>
    public sealed record TenorCell(
        string Tenor, string Now, string Month, IBrush MonthFg, string Year, IBrush YearFg);

    private async Task LoadNewsAsync()
    {
        BuildDeskBar();
        StatusText.Text = "Loading headlines…";
        // Symbols containing '/' are dropped. With no host, the list is null and null is passed
        // on.
        var tickers = _host?.Config.Watchlist.Where(s => !s.Contains('/')).ToList();
        var cachePath = Path.Combine(
            _host?.CacheDir ?? Path.Combine(BotHost.UserDataDir, "cache"), "news", "headlines.json");
        _news = await TerminalData.NewsAsync(tickers, cachePath, default);
        _newsLoaded = true;
        ApplyNews();
        // The wording depends on whether TerminalData reports that the headlines came from the
        // cache.
        StatusText.Text = TerminalData.NewsFromCache
            ? $"OFFLINE - showing {_news.Count} saved headlines"
            : $"{_news.Count} headlines · updated {DateTime.Now:HH:mm} · saved for offline reading · click to read";
    }

    private static Grid BuildTradeLine()
    {
        // The ticker gets a fixed 64-unit column, the line takes the remaining width, and the
        // amount sizes to its text.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("64,*,Auto"),
            Margin = new Thickness(0, 4),
        };

        row.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Ticker"),
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center,
        });

        // Ellipsis trimming keeps long lines inside the star column, so they don't push the amount
        // aside.
        var line = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Line"),
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(line, 1);
        row.Children.Add(line);

        var amount = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Amount"),
            FontWeight = FontWeight.SemiBold,
            [!TextBlock.ForegroundProperty] = new Binding("AmountFg"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
        };
        Grid.SetColumn(amount, 2);
        row.Children.Add(amount);

        return row;
    }
}
