/*
 * Desktop arena screen where trading agents are compared, copied, reset or deleted, with an
 * activity feed and a debate entry point. Each handler reads a fresh ArenaState from Arena.Load,
 * changes it, writes it back with Arena.Save where needed, then redraws. The equity race chart,
 * agent panel and feed are rebuilt from that loaded state, and the selected agent id is kept
 * across redraws to highlight its line and fill the side panel. Position prices are fetched
 * asynchronously after the panel shows cost-basis values.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalnoVio.Strategies;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TalnoVio.Desktop;

public partial class ArenaView : UserControl
{
    /// <summary>
    /// Set through SetHost; only its ModeLabel is read here, for the copy-trading log message.
    /// </summary>
    BotHost? _host;
    /// <summary>
    /// Id of the agent shown in the side panel, or null when none is picked; drives chart
    /// highlighting and guards late price updates.
    /// </summary>
    string? _selected;
    /// <summary>
    /// While true, the copy checkbox and amount handlers ignore change events, so values set from
    /// code are not saved back as user edits.
    /// </summary>
    bool _loading;

    /// <summary>
    /// Parses a hex colour string into a new brush on each call.
    /// </summary>
    static IBrush B(string hex)
    {
        return new SolidColorBrush(Color.Parse(hex));
    }

    /// <summary>
    /// Invoked with a position's symbol when its button is clicked; nothing happens if no callback
    /// is set.
    /// </summary>
    public Func<string, Task>? OpenSymbol { get; set; }

    public ArenaView()
    {
        InitializeComponent();
        // Each list builds its row controls from code through these templates rather than from
        // markup.
        BoardList.ItemTemplate = new FuncDataTemplate<ArenaBoardRow>((_, _) => BuildTraderRow());
        FeedList.ItemTemplate = new FuncDataTemplate<ArenaFeedRow>((_, _) => BuildFeedItem());
        DebateList.ItemTemplate = new FuncDataTemplate<ArenaDebateRow>((_, _) => BuildArgumentCard());
        // Race chart redraws when the canvas changes size.
        RaceCanvas.SizeChanged += (_, _) => DrawRace(Arena.Load());

        // Templates for new agents. One click fills the Build form.
        (string Label, string Persona)[] ideas =
        {
            ("💵 Dividend grower", "Buys dividend growers with 10+ years of raises when they dip 10% from their 52-week high. Holds for months. No crypto."),
            ("🤖 AI picks & shovels", "Only AI infrastructure: chips, data centers, power and networking. Buys pullbacks to the 50-day average, trims after +25%."),
            ("📰 News trader", "Trades fresh catalysts: earnings beats, upgrades, FDA approvals. Holds days, not weeks. Cuts any loser at -6%."),
            ("🪙 Bitcoin maxi", "Bitcoin only. Adds on dips below the 50-day average, trims when the crypto fear & greed index is above 80."),
            ("🧓 Buffett", "Wonderful companies at fair prices: wide moats, high return on equity, low debt. Buys rarely, holds forever."),
        };
        // One chip button per idea; the label is split at its first space into emoji and name, for
        // example "🧓 Buffett" gives emoji "🧓" and name "Buffett".
        foreach (var (label, persona) in ideas)
        {
            var b = new Button { Content = label, Classes = { "btn" }, Padding = new Avalonia.Thickness(10, 3), FontSize = 12, Margin = new Avalonia.Thickness(0, 0, 6, 6) };
            b.Click += (_, _) =>
            {
                NewPersona.Text = persona;
                NewEmoji.Text = label[..label.IndexOf(' ')];
                NewName.Text = label[(label.IndexOf(' ') + 1)..];
            };
            IdeaChips.Children.Add(b);
        }
    }

    /// <summary>
    /// Null is accepted; the copy log then reports the mode as "current".
    /// </summary>
    public void SetHost(BotHost? host) => _host = host;

    /// <summary>
    /// Activation just triggers a full refresh of the arena state.
    /// </summary>
    public async Task ActivateAsync() => await RefreshAsync();

    /// <summary>Jump to the discussion section with a symbol pre-filled.</summary>
    public void StartDebate(string symbol)
    {
        DebateTab.IsChecked = true;
        DebateBox.Text = symbol;
        // Runs the debate handler directly with a null sender, as if the button had been pressed.
        Debate_Click(null, new RoutedEventArgs());
    }

    public void PlayRound()
    {
        BoardTab.IsChecked = true;
        Play_Click(null, new RoutedEventArgs());
    }

    // ---------------------------------------------------------------------
    // Refresh
    // ---------------------------------------------------------------------

    void Section_Changed(object? sender, RoutedEventArgs e)
    {
        // Ignores the unchecked side of a radio change, so each switch is handled once by the
        // newly checked button; also does nothing while BoardSection is still null.
        if (sender is not RadioButton rb || rb.IsChecked != true || BoardSection == null) return;
        BoardSection.IsVisible = rb == BoardTab;
        FeedSection.IsVisible = rb == FeedTab;
        DebateSection.IsVisible = rb == DebateTab;
        BuildSection.IsVisible = rb == BuildTab;
        // The feed and build form are only filled when their section becomes visible, each from a
        // fresh load.
        if (FeedSection.IsVisible) ShowFeed(Arena.Load());
        if (BuildSection.IsVisible)
        {
            var s = Arena.Load();
            ArenaOnBox.IsChecked = s.Enabled;
            ArenaTimeBox.Text = s.RunAt;
        }
    }

    // ---------------------------------------------------------------------
    // Race chart
    // ---------------------------------------------------------------------

    void DrawRace(ArenaState s)
    {
        RaceCanvas.Children.Clear();
        Legend.Children.Clear();

        // The x axis is the sorted union of every agent's equity dates, so agents that joined late
        // still line up by date.
        var dates = s.Agents.SelectMany(a => a.Equity.Keys).Distinct().OrderBy(d => d).ToList();
        // At least two dates are needed because X divides by dates.Count - 1, and a canvas under
        // 10 pixels wide is too narrow to draw.
        if (dates.Count < 2 || RaceCanvas.Bounds.Width < 10)
        {
            RaceCanvas.Children.Add(new TextBlock { Text = dates.Count == 0
                ? "Press ▶ Play today's round to start the race. Agents trade once a day; the chart fills in as days go by."
                : "Day 1 done. The race chart appears after the second trading day.",
                Foreground = Muted, Margin = new Avalonia.Thickness(4, 60, 0, 0) });
            return;
        }

        // The start cash is included so the dashed baseline always lies inside the vertical range.
        var all = s.Agents.SelectMany(a => a.Equity.Values).Append(Arena.StartCash).ToList();
        double lo = all.Min(), hi = all.Max();
        // With width 404 and three dates, X gives 2, 202 and 402. Y with height 200, lo 90000 and
        // hi 110000 maps 100000 to 200 - 6 - 0.5 * 188 = 100.
        double X(int i) => i * (RaceCanvas.Bounds.Width - 4) / (dates.Count - 1) + 2;
        double Y(double v) => RaceCanvas.Bounds.Height - 6 - (v - lo) / (hi - lo) * (RaceCanvas.Bounds.Height - 12);
        // X and Y read lo and hi when called, so this widening to at least a 1000 range also
        // applies to them and avoids dividing by a near-zero span when all values are equal.
        if (hi - lo < 1) { hi += 500; lo -= 500; }

        // $100k dashed baseline.
        RaceCanvas.Children.Add(new Avalonia.Controls.Shapes.Line
        {
            StartPoint = new Point(0, Y(Arena.StartCash)), EndPoint = new Point(RaceCanvas.Bounds.Width, Y(Arena.StartCash)),
            Stroke = Muted, StrokeThickness = 1, StrokeDashArray = new Avalonia.Collections.AvaloniaList<double> { 4, 4 },
        });

        int idx = 0;
        foreach (var agent in s.Agents)
        {
            // Colours cycle through the palette by index, so agents beyond its length reuse
            // colours.
            var brush = B(Palette[idx++ % Palette.Length]);
            var pts = new Avalonia.Collections.AvaloniaList<Point>();
            for (int i = 0; i < dates.Count; i++)
                if (agent.Equity.TryGetValue(dates[i], out double v)) pts.Add(new Point(X(i), Y(v)));
            // A polyline needs two points; agents with fewer still get a legend entry.
            if (pts.Count > 1)
                RaceCanvas.Children.Add(new Avalonia.Controls.Shapes.Polyline
                {
                    Points = pts, Stroke = brush,
                    StrokeThickness = agent.Id == _selected ? 3.2 : agent.Brain == "benchmark" ? 1.2 : 1.8,
                    Opacity = _selected == null || agent.Id == _selected ? 1 : 0.45,
                });
            Legend.Children.Add(new TextBlock { Text = $"● {agent.Emoji} {agent.Name}", Foreground = brush, FontSize = 11, Margin = new Avalonia.Thickness(0, 0, 12, 0) });
        }
    }

    // ---------------------------------------------------------------------
    // Agent book
    // ---------------------------------------------------------------------

    void Agent_Selected(object? sender, SelectionChangedEventArgs e)
    {
        // A selection that is not a board row, such as a cleared selection, keeps the previous
        // agent.
        if (BoardList.SelectedItem is not ArenaBoardRow row) return;
        _selected = row.Id;
        var s = Arena.Load();
        ShowAgent(s);
        DrawRace(s);
    }

    void ShowAgent(ArenaState s)
    {
        var a = s.Agents.FirstOrDefault(x => x.Id == _selected);
        AgentButtons.IsVisible = a != null;
        if (a == null)
        {
            AgentTitle.Text = "Pick an agent";
            AgentView.Text = "Click any agent to see its positions, trades and latest thinking.";
            AgentPositions.ItemsSource = null;
            AgentTrades.ItemsSource = null;
            return;
        }

        AgentTitle.Text = $"{a.Emoji} {a.Name} · ${a.Cash:N0} cash";
        // Shows the latest view in quotes, else the persona, else the bio.
        AgentView.Text = a.LastView.Length > 0 ? "“" + a.LastView + "”"
            : a.Persona.Length > 0 ? "Strategy: " + a.Persona
            : a.Bio;
        DeleteAgentButton.IsVisible = a.Custom;

        // Positions: symbol + quantity now, P&L needs live prices (async).
        AgentPositions.ItemsSource = a.Positions.Values.Select(p => new ArenaPosRow(
            p.Symbol, $"bought {p.Opened:MMM d} @ {p.AvgPrice:0.####} · {p.Reason}",
            $"${p.Qty * p.AvgPrice:N0}", Muted)).ToList();
        // Not awaited: rows first show cost basis in a muted colour and are replaced once quotes
        // arrive.
        _ = PricePositionsAsync(a);

        // Newest trades first, at most 60.
        AgentTrades.ItemsSource = a.Trades.AsEnumerable().Reverse().Take(60).Select(t => new ArenaTradeRow(
            t.Side, t.Side == "BUY" ? Green : Red, t.Symbol,
            $"${t.Usd:N0} @ {t.Price:0.####} · {t.Time:MMM d}" + (t.PnlPct is double d ? $" · {d:+0.0;-0.0}%" : ""),
            t.Reason)).ToList();
    }

    /// <summary>
    /// Quotes each position in turn; a missing quote falls back to the average price, giving 0.0%.
    /// Avg 50 and price 55 give +10.0% in green.
    /// </summary>
    async Task PricePositionsAsync(ArenaAgent a)
    {
        var rows = new List<ArenaPosRow>();
        foreach (var p in a.Positions.Values)
        {
            double now = (await TerminalData.QuoteAsync(History.YahooSymbol(p.Symbol)))?.Price ?? p.AvgPrice;
            double pct = (now / p.AvgPrice - 1) * 100;
            rows.Add(new ArenaPosRow(p.Symbol, $"${p.Qty * now:N0} · since {p.Opened:MMM d} · {p.Reason}",
                $"{pct:+0.0;-0.0}%", pct >= 0 ? Green : Red));
        }
        // The user may have picked another agent during the awaits, so stale rows are dropped.
        if (_selected == a.Id) AgentPositions.ItemsSource = rows;
    }

    // ---------------------------------------------------------------------
    // Play round
    // ---------------------------------------------------------------------

    void Copy_Changed(object? sender, RoutedEventArgs e)
    {
        // The control's Tag carries the agent id it belongs to.
        if (_loading || sender is not CheckBox { Tag: string id }) return;
        var s = Arena.Load();
        var a = s.Agents.FirstOrDefault(a => a.Id == id);
        if (a == null) return;
        a.Copy = ((CheckBox)sender).IsChecked == true;
        Arena.Save(s);
        Log.Info(!a.Copy
            ? $"🏟 ARENA: Stopped copying {a.Name}."
            : $"🏟 ARENA: Now copying {a.Name}: its future trades go into your account at ${a.CopyUsd:N0} each ({_host?.ModeLabel ?? "current"} mode).");
    }

    void CopyUsd_Changed(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        // A cleared box yields a null NewValue, which is ignored rather than saved.
        if (_loading || sender is not NumericUpDown { Tag: string id } || e.NewValue is not decimal v) return;
        var s = Arena.Load();
        var a = s.Agents.FirstOrDefault(a => a.Id == id);
        if (a == null) return;
        a.CopyUsd = v;
        Arena.Save(s);
    }

    async void Reset_Click(object? sender, RoutedEventArgs e)
    {
        var s = Arena.Load();
        var a = s.Agents.FirstOrDefault(a => a.Id == _selected);
        if (a == null) return;
        // The reset is saved before refreshing so the redraw reads it back.
        Arena.ResetAgent(s, a);
        Arena.Save(s);
        await RefreshAsync();
    }

    async void DeleteAgent_Click(object? sender, RoutedEventArgs e)
    {
        var s = Arena.Load();
        // Only custom agents can be deleted; built-in ones are left untouched.
        var a = s.Agents.FirstOrDefault(x => x.Id == _selected && x.Custom);
        if (a == null) return;
        s.Agents.Remove(a);
        // The agent's posts go too, so the feed keeps no entries for it.
        s.Posts.RemoveAll(p => p.AgentId == a.Id);
        Arena.Save(s);
        // Cleared so the panel falls back to "Pick an agent" after the refresh.
        _selected = null;
        await RefreshAsync();
    }

    async void Symbol_Click(object? sender, RoutedEventArgs e)
    {
        // The button's Tag holds the symbol to open.
        if (sender is Button { Tag: string t } && OpenSymbol != null) await OpenSymbol(t);
    }

    // ---------------------------------------------------------------------
    // Feed
    // ---------------------------------------------------------------------

    // Also on the unchecked side: a radio button tells of its check before its group unchecks the others.
    void Feed_Filter(object? sender, RoutedEventArgs e) { if (sender is RadioButton && FeedList != null) ShowFeed(Arena.Load()); }

    void ShowFeed(ArenaState s)
    {
        // A null kind means the All filter: every post is shown.
        var kind = FeedOps.IsChecked == true ? "Operation" : FeedStrat.IsChecked == true ? "Strategy" : FeedDisc.IsChecked == true ? "Discussion" : null;
        // Agent ids must be unique here, since ToDictionary throws on a duplicate key.
        var byId = s.Agents.ToDictionary(a => a.Id, a => a);
        // Filtering happens first, then the newest 250 matching posts are shown, newest on top.
        FeedList.ItemsSource = s.Posts.Where(p => kind == null || p.Kind == kind).AsEnumerable().Reverse().Take(250).Select(p =>
        {
            // Posts whose agent no longer exists fall back to a robot emoji and the name "Agent".
            byId.TryGetValue(p.AgentId, out var a);
            return new ArenaFeedRow(
                a?.Emoji ?? "🤖", a?.Name ?? "Agent", p.Kind.ToUpper(),
                p.Kind == "Operation" ? B("#1C3A2E") : p.Kind == "Strategy" ? B("#2C2740") : B("#1C2430"),
                p.Kind == "Operation" ? Green : p.Kind == "Strategy" ? B("#A371F7") : Muted,
                p.Time.ToString("MMM d, h:mm tt"), p.Text);
        }).ToList();
        // The placeholder appears only when there are no posts at all; a filter matching nothing
        // leaves the list empty.
        if (s.Posts.Count == 0) FeedList.ItemsSource = new[] { new ArenaFeedRow("🏟", "Arena", "EMPTY", B("#1C2430"), Muted, "", "Nothing posted yet. Play a round or start a debate and the agents' trades and ideas show up here.") };
    }

    // ---------------------------------------------------------------------
    // Discussion
    // ---------------------------------------------------------------------

    void DebateBox_KeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        // Enter in the symbol box starts the debate, same as the button.
        if (e.Key == Avalonia.Input.Key.Return) Debate_Click(sender, e);
    }
}
