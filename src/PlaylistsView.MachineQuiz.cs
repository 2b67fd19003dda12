/*
 * Drives the playlist screen's extras: headline stats for the selected playlist, creating,
 * importing and deleting the user's own playlists, a what-if chart of past growth against SPY, and
 * a quiz that recommends a starter mix and stages buy orders. Every change to _mine is saved
 * through PlaylistsData.SaveMine and then redrawn with ShowList. The what-if button fills the _tm
 * fields that DrawMachine later redraws from. BuildQuiz must run before ShowMix, because ShowMix
 * reads the buttons and scores that BuildQuiz stores in _quiz and _interests. ShowMix sets _mix,
 * which MixInvest_Click turns into _pendingOrders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace TalnoVio.Desktop;

public partial class PlaylistsView : UserControl
{
    /// <summary>
    /// Shared static brushes: Green marks gains and success messages, Red marks losses and errors,
    /// and Muted is used for secondary labels.
    /// </summary>
    private static readonly IBrush Green = B("#22C55E");
    private static readonly IBrush Red = B("#F85149");
    private static readonly IBrush Amber = B("#F5B83D");
    private static readonly IBrush Gold = B("#F5C84C");
    private static readonly IBrush Blue = B("#58A6FF");
    private static readonly IBrush Muted = B("#7D8590");
    private static readonly IBrush Grid1 = B("#1C2430");
    private static readonly IBrush TextB = B("#E6EDF3");

    private static readonly string[] Covers =
    { "#1F3A2B", "#2B2440", "#3A2A16", "#16323A", "#3A1A24", "#24301A", "#1A2A40" };

    /// <summary>
    /// Adds one stat column to PlStats with the label above the value. The value is shown with an
    /// explicit sign and one decimal, so 12.34 becomes "+12.3%". A null value shows a dash. The
    /// colour is green above zero, red below zero and TextB at zero or null.
    /// </summary>
    private void AddStat(string label, double? v, string? suffix = null)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 4, 26, 4) };
        panel.Children.Add(new TextBlock { Text = label, FontSize = 10.5, Foreground = Muted });
        panel.Children.Add(new TextBlock
        {
            Text = v is { } x ? $"{x:+0.0;-0.0}%{suffix}" : "—",
            FontSize = 20, FontWeight = FontWeight.Bold,
            Foreground = v is > 0 ? Green : v is < 0 ? Red : TextB
        });
        PlStats.Children.Add(panel);
    }

    /// <summary>A headline figure of the selected playlist: the value large in its colour, its label below.</summary>
    private static Control StatChip(string value, string label, IBrush fg) => new StackPanel
    {
        Margin = new Thickness(0, 4, 26, 4),
        Children =
        {
            new TextBlock { Text = value, FontSize = 20, FontWeight = FontWeight.Bold, Foreground = fg },
            new TextBlock { Text = label, FontSize = 10.5, Foreground = Muted },
        }
    };

    /// <summary>The playlist's last month, year and three years and the S&amp;P 500's year, then its growth chart.</summary>
    private async Task LoadStatsAsync(Playlist p)
    {
        // Clears the previous playlist's stats first, so nothing stale is read while the new ones
        // load.
        _stats = null;
        var s = await PlaylistsData.StatsAsync(p);
        // Another playlist may have been picked while this one loaded.
        if (_sel != p) return;
        // Stats are stored and drawn only once the selection check has passed.
        _stats = s;
        AddStat("1 MONTH", s.Ret1M);
        AddStat("1 YEAR", s.Ret1Y);
        AddStat("3 YEARS", s.Ret3Y);
        AddStat("S&P 500 · 1 YEAR", s.SpyRet1Y);
        // Called after the stats are set, so the chart can use _stats.
        DrawPlaylist();
    }

    private void Delete_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var p = _sel;
        // Only playlists of Kind "Mine" can be deleted; built-in ones are ignored.
        if (p is null || p.Kind != "Mine") return;
        // Removes by Id, so every entry sharing that Id goes.
        _mine.RemoveAll(x => x.Id == p.Id);
        PlaylistsData.SaveMine(_mine);
        // Clears the selection before ShowList so no detail view points at the removed playlist.
        _sel = null;
        ShowList();
    }

    private void Create_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Splits on commas, spaces or semicolons, then uppercases before Distinct, so "aapl,
        // msft;AAPL" yields AAPL and MSFT.
        var tickers = (NewTickers.Text ?? "").Split(new[] { ',', ' ', ';' },
            StringSplitOptions.RemoveEmptyEntries).Select(t => t.Trim().ToUpperInvariant()).Distinct().ToList();
        var name = (NewName.Text ?? "").Trim();
        if (name.Length == 0 || tickers.Count == 0)
        {
            CreateMsg.Text = "Give it a name and at least one ticker.";
            CreateMsg.Foreground = Red;
            return;
        }
        // Inserted at the front so the newest playlist lists first. A blank emoji falls back to
        // the music note, and Risk is "High" if any ticker counts as crypto.
        _mine.Insert(0, new Playlist
        {
            Kind = "Mine",
            Emoji = (NewEmoji.Text ?? "🎵").Trim() is { Length: > 0 } em ? em : "🎵",
            Name = name,
            Tickers = tickers,
            Description = (NewDesc.Text ?? "").Trim(),
            Risk = tickers.Any(MarketData.IsCrypto) ? "High" : "Medium"
        });
        PlaylistsData.SaveMine(_mine);
        // The chained assignment clears the name, ticker and description boxes together.
        NewName.Text = NewTickers.Text = NewDesc.Text = "";
        CreateMsg.Text = $"Created {name}.";
        CreateMsg.Foreground = Green;
        ShowList();
    }

    private void Import_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // FromShareCode returns null for text it cannot read, which shows the error instead of
        // adding anything.
        var p = PlaylistsData.FromShareCode(ImportBox.Text ?? "");
        if (p is null)
        {
            CreateMsg.Text = "That isn't a THRONE playlist code.";
            CreateMsg.Foreground = Red;
            return;
        }
        _mine.Insert(0, p);
        PlaylistsData.SaveMine(_mine);
        ImportBox.Text = "";
        CreateMsg.Text = $"Imported {p.Emoji} {p.Name}.";
        CreateMsg.Foreground = Green;
        ShowList();
    }

    // ---- WHAT-IF MACHINE -------------------------------------------

    /// <summary>The playlists TmWhat lists, in its order.</summary>
    private List<Playlist> Playlists { get; set; } = new();

    /// <summary>Days back to the date TmWhen names (its Tag is the years).</summary>
    private int _tmDays => (int)(DateTime.Today - DateTime.Today.AddYears(-int.Parse((string)((ComboBoxItem)TmWhen.SelectedItem!).Tag!))).TotalDays;

    private async void TimeMachine_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Resets the result, note and chart before the awaits, so old output is not shown while
        // loading.
        TmResult.Text = "Looking that far back…";
        TmNote.Text = "";
        TmResult.Foreground = Muted;
        TmCanvas.Children.Clear();

        decimal? pnl;
        List<HistoryBar> hb;
        var tk = (TmTicker.Text ?? "").Trim();
        // A typed ticker takes priority over the playlist picked in TmWhat.
        if (tk.Length > 0)
        {
            // The period is passed as the selected item's display text, while the history call
            // uses the day count from its Tag.
            pnl = await MarketData.GetPnlAsync(tk, null, (TmWhen.SelectedItem as ComboBoxItem)?.Content as string);
            hb = await MarketData.GetHistoryAsync(tk, _tmDays);
            TmNote.Text = $"If you'd put {(TmAmount.Value ?? 1000):N0} into {tk.ToUpperInvariant()}:";
        }
        else
        {
            // TmWhat lists the playlists in the order of Playlists.
            var mix = Playlists[Math.Max(0, TmWhat.SelectedIndex)];
            hb = await MarketData.GetPlaylistHistoryAsync(mix.Tickers, _tmDays);
            pnl = hb.Count >= 2 ? hb[^1].Equity - hb[0].Equity : null;
            if (hb.Count < 2) hb = await MarketData.GetHistoryAsync("SPY", _tmDays);
            TmNote.Text = $"If you'd put {(TmAmount.Value ?? 1000):N0} into {mix.Emoji} {mix.Name}:";
        }

        // The curves are kept as (date, value) fields so DrawMachine can redraw without fetching
        // again.
        _tmCurve = hb.Select(b => (b.Time.DateTime, (double)b.Equity)).ToList();
        // SPY is fetched over the same span as the benchmark line.
        _tmSpy = (await MarketData.GetHistoryAsync("SPY", _tmDays)).Select(b => (b.Time.DateTime, (double)b.Equity)).ToList();
        // The label runs from the first to the last bar's local date, and is empty when there are
        // no bars.
        _tmLabel = hb.Count > 0 ? $"{hb[0].Time.LocalDateTime:MMM d yyyy}  →  {hb[^1].Time.LocalDateTime:MMM d yyyy}" : "";
        // An empty amount box counts as 1000.
        _tmAmount = (double)(TmAmount.Value ?? 1000);

        // Both a result and at least two points are needed. Otherwise the chart stays cleared.
        if (pnl is null || _tmCurve.Count < 2)
        {
            TmResult.Text = "Not enough history for that one.";
            TmResult.Foreground = Red;
            return;
        }
        // The sign is removed before formatting, so the amount prints without a minus and
        // "Up"/"Down" carries the direction. pnl is per dollar put in, so it is scaled by the amount.
        TmResult.Text = $"{(pnl >= 0 ? $"Up ${(double)pnl.Value * _tmAmount:N0}" : $"Down ${(double)-pnl.Value * _tmAmount:N0}")} (closed prices)";
        // Zero counts as a gain, so it is shown as "Up" in green.
        TmResult.Foreground = pnl >= 0 ? Green : Red;
        DrawMachine();
    }

    private void DrawMachine()
    {
        // Clears first so that repeated draws do not stack, and draws only with at least two
        // points.
        TmCanvas.Children.Clear();
        if (_tmCurve.Count > 1) DrawGrowth(TmCanvas, _tmCurve, _tmSpy, _tmLabel, _tmAmount);
    }

    // ---- MIX QUIZ --------------------------------------------------

    private readonly Dictionary<string, (Avalonia.Controls.RadioButton[] Buttons, int[] Scores)> _quiz = new();

    /// <summary>
    /// Builds the quiz once into QuizPanel. The three scaled questions add up to between 1 and 9,
    /// and the theme checkboxes are kept in _interests for ShowMix.
    /// </summary>
    private void BuildQuiz()
    {
        Scale("goal", "1. What do you want your money to do?", new[] { ("Protect it / earn some income", 1), ("Grow steadily", 2), ("Grow as fast as possible", 3) });
        Scale("drop", "2. Your investments drop 20% in a month. You…", new[] { ("Sell before it gets worse", 0), ("Wait it out", 2), ("Buy more on sale", 3) });
        Scale("time", "3. When will you need this money?", new[] { ("Within 3 years", 0), ("3–10 years", 2), ("10+ years", 3) });

        QuizPanel.Children.Add(new TextBlock { Text = "4. What are you into? (pick any)", FontWeight = FontWeight.Bold, FontSize = 14 });
        // The Tag, not the label, is what ShowMix passes to Recommend as a theme.
        var themes = new (string Label, string Tag)[]
        {
            ("🤖 Tech & AI", "AI"), ("🪙 Crypto", "Crypto"), ("💊 Health", "Health"), ("⚡ Energy", "Energy"),
            ("🎮 Gaming", "Gam"), ("🍔 Food", "Food"), ("👟 Sneakers & style", "Sneaker"), ("✈ Travel", "Travel"),
            ("🏦 Dividends", "Dividend"), ("🚀 Space", "Space"), ("💅 Beauty", "Beauty"), ("🎧 Streaming", "Stream"),
            ("🛡 Defense", "Defense"), ("🔐 Cybersecurity", "Cyber"), ("🏛 Smart money", "Congress"),
        };
        var wrap = new WrapPanel();
        foreach (var (label, tag) in themes)
        {
            var cb = new CheckBox { Content = label, Tag = tag, Margin = new Thickness(0, 0, 12, 4), FontSize = 13 };
            _interests.Add(cb);
            wrap.Children.Add(cb);
        }
        QuizPanel.Children.Add(wrap);

        var go = new Button { Content = "Show my mix", HorizontalAlignment = HorizontalAlignment.Left };
        go.Classes.Add("go");
        go.Click += (_, _) => ShowMix();
        QuizPanel.Children.Add(go);
    }

    /// <summary>
    /// Each question gets its own radio group name, so answers do not uncheck each other. The
    /// middle answer (index 1) starts checked, and the scores array runs parallel to the buttons.
    /// </summary>
    private void Scale(string key, string text, (string Label, int Score)[] answers)
    {
        QuizPanel.Children.Add(new TextBlock { Text = text, FontWeight = FontWeight.Bold, FontSize = 14, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        var sp = new StackPanel { Spacing = 4 };
        var btns = answers.Select((a, i) => new Avalonia.Controls.RadioButton
        {
            Content = a.Label, GroupName = "quiz-" + key, IsChecked = i == 1, FontSize = 13
        }).ToArray();
        foreach (var b in btns) sp.Children.Add(b);
        QuizPanel.Children.Add(sp);
        // Reusing a key replaces the earlier entry rather than adding a second one.
        _quiz[key] = (btns, answers.Select(a => a.Score).ToArray());
    }

    private void ShowMix()
    {
        // Takes the index of the checked button in each question. If none is checked, FindIndex
        // gives -1 and Math.Max turns it into the first answer. With the defaults (2 + 2 + 2) the
        // score is 6.
        var score = _quiz.Values.Sum(q => q.Scores[Math.Max(0, Array.FindIndex(q.Buttons, b => b.IsChecked == true))]);
        var themes = _interests.Where(c => c.IsChecked == true).Select(c => (string)c.Tag!).ToList();
        _mix = PlaylistsData.Recommend(score, themes, AllPlaylists());

        // Bands: 1–3 Careful, 4–5 Balanced, 6–7 Growth, 8–9 Aggressive. The default 6 reads as
        // Growth.
        var style = score <= 3 ? "Careful" : score <= 5 ? "Balanced" : score <= 7 ? "Growth" : "Aggressive";
        QuizSummary.Text = $"Your style: {style} ({score}/9). A steady core keeps you invested through rough patches; the themes are the fun part. You can tweak any of it.";

        // Each row shows at most the first five tickers, followed by the risk level and the
        // percentage.
        MixList.ItemsSource = _mix.Select(m => new MixRow(
            m.P.Emoji, m.P.Name,
            string.Join(", ", m.P.Tickers.Take(5)) + " · " + m.P.Risk + " risk",
            $"{m.Pct}%")).ToList();
        MixInvestButton.IsEnabled = true;
    }

    private async void MixInvest_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Does nothing until ShowMix has produced a mix and a host is set.
        if (_mix.Count == 0 || _host is null) return;
        var amount = MixAmount.Value ?? 0;
        var orders = new List<(string, decimal)>();
        foreach (var (p, pct) in _mix)
        {
            // Splits a playlist's share evenly over its tickers, rounded down to cents. For
            // example, 1000 at 40% over 3 tickers gives 133.33 each. Slices under $1 are dropped.
            var each = Math.Round(amount * pct / 100m / p.Tickers.Count, 2, MidpointRounding.ToZero);
            if (each >= 1) orders.AddRange(p.Tickers.Select(t => (t, each)));
        }
        // A ticker that appears in several playlists is merged into one order with the amounts
        // summed.
        _pendingOrders = orders.GroupBy(o => o.Item1).Select(g => (g.Key, g.Sum(x => x.Item2))).ToList();

        // Switches to the Discover tab and asks for confirmation, listing the first 12 positions
        // with "…" when there are more.
        DiscoverTab.IsChecked = true;
        PlTitle.Text = "Your starter mix";
        PlDesc.Text = string.Join(" · ", _mix.Select(m => $"{m.P.Emoji} {m.P.Name} {m.Pct}%"));
        ShowConfirm($"Buy {_pendingOrders.Count} positions (${_pendingOrders.Sum(o => o.Usd):N2} total) in {AccountLabel}? " +
            string.Join(", ", _pendingOrders.Take(12).Select(o => $"{o.Symbol} ${o.Usd:N0}")) + (_pendingOrders.Count > 12 ? "…" : ""));
        await Task.CompletedTask;
    }
}
