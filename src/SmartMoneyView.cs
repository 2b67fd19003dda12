using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using TalnoVio.Sources;

namespace TalnoVio.Desktop;

public partial class SmartMoneyView : UserControl
{
    /// <summary>
    /// Scores every Congress stock buy by two excess returns against SPY, one from the trade date
    /// and one from the day after filing, then fills the member leaderboard, the top-picks list and
    /// the copy button.
    /// </summary>
    private async Task RefreshLeaderboardAsync()
    {
        _boardLoaded = true;
        // If politicians are loading, polls every 500 ms until done; if they still aren't loaded,
        // loads them here.
        if (!_polLoaded || _polLoading)
        {
            BoardStatus.Text = "Loading Congress trades first…";
            while (_polLoading) await Task.Delay(500);
            if (!_polLoaded)
                await LoadPoliticiansAsync();
        }

        var buys = _politicians.SelectMany(p => p.Trades.Where(t => t.IsStock && t.TxType == "Buy")
            .Select(t => (p, t))).ToList();
        // SPY is the benchmark for every score, so it is prefetched with the tickers; Distinct
        // fetches each symbol once.
        var tickers = buys.Select(b => b.t.Ticker).Append("SPY").Distinct().ToList();
        int done = 0;
        // Allows at most six price fetches at once; the finally block frees the slot and advances
        // progress even when a fetch throws.
        using var gate = new SemaphoreSlim(6);
        await Task.WhenAll(tickers.Select(async tk =>
        {
            await gate.WaitAsync();
            try { await PriceHistory.GetAsync(tk); }
            finally { gate.Release(); done++; BoardStatus.Text = $"Loading prices… {done}/{tickers.Count}"; }
        }));

        var spy = await PriceHistory.GetAsync("SPY");
        // Without SPY no buy can be scored, so the method stops here.
        if (spy == null) { BoardStatus.Text = "Couldn't load S&P 500 prices — check your connection."; return; }
        var scored = new List<(PoliticianRow p, CongressTrade t, double copy, double fund)>();
        foreach (var (p, t) in buys)
        {
            var fh = await PriceHistory.GetAsync(t.Ticker);
            if (fh == null) continue;
            double? copy = ExcessReturn(fh, spy, t.TradeDate), fund = ExcessReturn(fh, spy, t.Filed.AddDays(1));
            // A buy is kept only when both returns exist.
            if (copy is double c && fund is double f) scored.Add((p, t, c, f));
        }

        // Only members with two or more scored buys are ranked, ordered by their mean filing-based
        // return; win rate is the share of positive ones, e.g. 3 of 4 gives 75%.
        var board = scored.GroupBy(s => s.p).Where(g => g.Count() >= 2).Select(g => (
            p: g.Key, buys: g.Count(), avg: g.Average(x => x.copy), fund: g.Average(x => x.fund),
            winRate: g.Count(x => x.fund > 0) * 100.0 / g.Count(),
            best: g.OrderByDescending(x => x.fund).First()))
            .OrderByDescending(x => x.fund)
            .Select((x, i) => new LeaderboardRow(i + 1, x.p, x.buys, Pct(x.avg), ExcessBrush(x.avg),
                Pct(x.fund), ExcessBrush(x.fund),
                $"{x.winRate:0}%", $"{x.best.t.Ticker} {Pct(x.best.fund)}"))
            .ToList();
        BoardList.ItemsSource = board;
        TopPicks.ItemsSource = scored.OrderByDescending(s => s.fund).Take(40).Select(s =>
            new TopPickRow(s.p.Name, s.t.Ticker, $"bought {s.t.TradeDate:MMM d} · filed {s.t.Filed:MMM d}",
                Pct(s.copy), ExcessBrush(s.copy),
                Pct(s.fund), ExcessBrush(s.fund))).ToList();

        // Takes up to five ranked members with at least three buys whose formatted Copy text
        // starts with '+'.
        _topCopy = board.Where(b => b.Buys >= 3 && b.Copy.StartsWith('+')).Take(5).Select(b => b.P.Name).ToList();
        CopyTopButton.IsEnabled = _topCopy.Count > 0;
        CopyTopButton.Content = _topCopy.Count > 0 ? $"Copy the top {_topCopy.Count}" : "Copy the top 5";

        int beat = board.Count(b => b.Copy.StartsWith('+'));
        BoardStatus.Text = scored.Count == 0 ? "No stock buys with price data in the last 90 days."
            : $"{scored.Count} stock buys scored · {board.Count} members ranked · {beat} beat the S&P 500 when copied after filing";
    }
}
