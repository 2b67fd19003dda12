/*
 * Wires keyboard shortcuts and the command palette's per-symbol actions to the window's tabs and
 * panels. It also saves the ticker tape's visibility in a small text file and blurs balances in
 * privacy mode. It fills the positions area's journal, per-source scorecard and risk views. The
 * risk view combines the broker account, its positions and research profiles into exposure, beta,
 * dividend and tax-loss figures. Most entry points are event handlers that switch a tab or panel
 * first and then load or redraw its contents, so the target control is visible before data
 * arrives.
 */
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using TalnoVio;

namespace TalnoVio.Desktop;

/// <summary>
/// Symbol-aware quick actions for the command palette: chart (with a one-click trade), AI verdict, debate, tarot,
/// plus fundamentals/valuation for single stocks.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Lazily yields the palette entries for one symbol. A non-empty sub replaces the chart entry's
    /// default subtitle. Stock-only entries are skipped for crypto, so "AAPL" yields eight entries
    /// and "BTC/USD" yields five.
    /// </summary>
    private IEnumerable<PaletteItem> SymbolCommands(string sym, string sub)
    {
        // A slash marks a crypto pair; symbols written without one are treated as stocks here.
        bool crypto = sym.Contains('/');
        yield return new PaletteItem("📈", $"Chart {sym}", sub.Length > 0 ? sub : "Live chart · quick trade · price alerts", "Enter", () => OpenChartAsync(sym), "chart");
        // Each action checks its tab before awaiting the panel, so the panel loads while already
        // shown.
        yield return new PaletteItem("🧠", $"AI Verdict · {sym}", "News summary + buy / sell + long / short call", "", async () => { ProTab.IsChecked = true; await ProPanel.OpenAsync("ai", sym); }, "verdict signal ai buy sell");
        if (!crypto) yield return new PaletteItem("🔎", $"Research {sym}", "Rating, analysts, earnings, options, holders", "", async () => { ResearchTab.IsChecked = true; await Research.ShowAsync(sym); }, "research");
        if (!crypto) yield return new PaletteItem("🏛", $"RV · {sym} vs peers", "Valuation, growth, margins vs competitors", "", async () => { ProTab.IsChecked = true; await ProPanel.OpenAsync("rv", sym); }, "comps");
        if (!crypto) yield return new PaletteItem("🏛", $"DCF · Fair value of {sym}", "Discounted cash flow model", "", async () => { ProTab.IsChecked = true; await ProPanel.OpenAsync("dcf", sym); }, "valuation");
        yield return new PaletteItem("🏛", $"EVTS · What happens next for {sym}", "After big drops, new highs, oversold…", "", async () => { ProTab.IsChecked = true; await ProPanel.OpenAsync("evts", sym); }, "event");
        // The arena and tarot actions call synchronous panel methods, so they are passed through
        // Done instead of being awaited directly.
        yield return new PaletteItem("🗣", $"Ask the arena about {sym}", "Every AI agent argues BUY / HOLD / SELL", "", () => Done(() => { ArenaTab.IsChecked = true; ArenaPanel.StartDebate(sym); }), "debate");
        yield return new PaletteItem("🔮", $"Tarot market reading for {sym}", "The cards next to the real chart, just for fun", "", () => Done(() => { TarotTab.IsChecked = true; TarotPanel.StartMarketReading(sym); }), "tarot");
    }

    private void SearchPill_Click(object sender, RoutedEventArgs e) => Palette.Open();

    private void Shortcut_KeyDown(object? sender, KeyEventArgs e)
    {
        // Control and Meta count the same, so Cmd on macOS behaves like Ctrl.
        bool cmd = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);

        // Ctrl/Cmd+K or Ctrl/Cmd+P: toggle the command palette (reachable even from a text box).
        if (cmd && (e.Key == Key.K || e.Key == Key.P)) { if (Palette.IsVisible) Palette.Close(); else Palette.Open(); e.Handled = true; return; }
        // Only the palette toggle above works while the palette is open; every later shortcut is
        // skipped.
        if (Palette.IsVisible) return; // palette handles its own keys

        // Focus in a text box only blocks the bare "/" shortcut; the Ctrl/Cmd combinations still
        // fire while typing.
        bool typing = FocusManager?.GetFocusedElement() is TextBox;
        // D1..D9 map to section indexes 0..8, so Ctrl+3 opens Sections[2]; a number past the
        // section count does nothing but is still marked handled.
        if (cmd && e.Key >= Key.D1 && e.Key <= Key.D9) { int n = e.Key - Key.D1; if (n < Sections.Length) ShowSection(Sections[n].Name, true); e.Handled = true; return; }
        if (cmd && e.Key == Key.B) { Start_Click(null, new RoutedEventArgs()); e.Handled = true; return; }
        if (cmd && e.Key == Key.H) { TogglePrivacy(); e.Handled = true; return; }
        if (cmd && e.Key == Key.T) { SetTape(!Tape.IsVisible); e.Handled = true; return; }
        if (cmd && e.Key == Key.OemComma) { Settings_Click(null, new RoutedEventArgs()); e.Handled = true; return; }
        // F5 needs no modifier and starts the refresh without awaiting it.
        if (e.Key == Key.F5) { _ = RefreshAsync(); e.Handled = true; return; }
        // Accepts both the main-keyboard slash/question key and the numpad divide key.
        if (!typing && !cmd && (e.Key == Key.OemQuestion || e.Key == Key.Divide)) { Palette.Open(); e.Handled = true; return; }
    }

    // ----- stock ticker tape preference -----

    private static string TapePrefPath => Path.Combine(TalnoVio.BotHost.UserDataDir, "ticker-tape.txt");
    /// <summary>
    /// The tape is on unless the file exists and holds exactly "off" after trimming; a missing file
    /// or an IO error also gives on.
    /// </summary>
    private static bool LoadTapePref() { try { return !File.Exists(TapePrefPath) || File.ReadAllText(TapePrefPath).Trim() != "off"; } catch (IOException) { return true; } }

    /// <summary>
    /// Keeps the tape, the toggle's label and its checked state in step, then saves the choice.
    /// </summary>
    private void SetTape(bool on)
    {
        Tape.IsVisible = on;
        TapeToggle.Content = on ? "📊 Ticker: on" : "📊 Ticker: off";
        // _loadingTape is raised while setting the checkbox from code so TapeToggle_Changed does
        // not call SetTape again for the same change.
        if (TapeToggle.IsChecked != on) { _loadingTape = true; TapeToggle.IsChecked = on; _loadingTape = false; }
        // IO failures are swallowed: the tape still changes on screen, but the choice is not
        // saved.
        try { Directory.CreateDirectory(TalnoVio.BotHost.UserDataDir); File.WriteAllText(TapePrefPath, on ? "on" : "off"); } catch (IOException) { }
    }

    /// <summary>
    /// Ignores the change while SetTape itself is setting the checkbox.
    /// </summary>
    private void TapeToggle_Changed(object? sender, RoutedEventArgs e) { if (!_loadingTape) SetTape(TapeToggle.IsChecked == true); }

    // ----- privacy -----

    private void TogglePrivacy()
    {
        // Each toggle gives every listed control a new 16px blur or clears it, and the badge and
        // toast follow the same flag.
        _privacy = !_privacy;
        foreach (var c in new Control[] { EquityText, CashText, DayText, DaySub, ChartValue, ChartChangeBadge, PositionsList, Chart })
            c.Effect = _privacy ? new BlurEffect { Radius = 16 } : null;
        PrivacyBadge.IsVisible = _privacy;
        _toasts?.Show(new Notification(_privacy ? "🙈 Privacy mode on" : "👁 Privacy mode off",
            _privacy ? "Balances are blurred. Ctrl+H to show them." : "Balances are visible again.", expiration: TimeSpan.FromSeconds(3)));
    }

    private void ShowShortcuts()
        => _toasts?.Show(new Notification("⌨ Keyboard shortcuts",
            "Ctrl+K or /  search anything\nCtrl+1…9  switch tabs\nCtrl+B  start / stop the bot\nCtrl+H  privacy mode\nCtrl+T  stock ticker on/off\nCtrl+,  settings\nF5  refresh",
            expiration: TimeSpan.FromSeconds(12)));

    // ----- about / updates -----

    private async void About_Click(object? sender, RoutedEventArgs e)
    {
        // The dialog gets an empty mode label when no host exists yet.
        var about = new AboutWindow(_host?.ModeLabel ?? "");
        await about.ShowDialog(this);
        // After an install, the installed copy is launched and this window closes only on Windows;
        // after an uninstall the window closes on any OS.
        if (about.Installed && OperatingSystem.IsWindows()) { Installer.LaunchInstalled(); Close(); }
        else if (about.Uninstalled) Close();
    }

    // ----- trade history -----

    private void PosTab_Changed(object? sender, RoutedEventArgs e)
    {
        // Radio buttons raise this for the button being unchecked too, so only the newly checked
        // one goes on; the null check covers calls made while the window is still loading.
        if (sender is not RadioButton rb || rb.IsChecked != true || PositionsPanel is null) return;
        PositionsPanel.IsVisible = rb == PosTab;
        JournalPanel.IsVisible = rb == JournalTab;
        ScorePanel.IsVisible = rb == ScoreTab;
        RiskPanel.IsVisible = rb == RiskTab;
        // The journal and scorecard are redrawn on every tab switch, but the slower risk analysis
        // runs only when the Risk tab is shown.
        ShowJournal();
        if (RiskPanel.IsVisible) _ = ShowRiskAsync();
    }

    /// <summary>Exposure, concentration and defensive-capital numbers for the current portfolio.</summary>
    private async Task ShowRiskAsync()
    {
        // With no host there is no broker to query, so the previous contents stay.
        if (_host is null) return;
        RiskNote.Text = "Analyzing your portfolio…";
        RiskNote.Foreground = Muted;
        try
        {
            var acct = await _host.Alpaca.GetAccountAsync();
            var positions = await _host.Alpaca.GetPositionsAsync();
            double equity = (double)acct.Equity;
            double invested = positions.Sum(p => (double)p.MarketValue);
            RiskStats.Children.Clear();

            // Returning here with zero positions or non-positive equity keeps every later division
            // by equity from dividing by zero.
            if (positions.Count == 0 || equity <= 0)
            {
                ExposureList.ItemsSource = null;
                Stat("CASH", "100%", Green, "Nothing invested.");
                RiskNote.Text = "No open positions - nothing at risk. Risk numbers appear once the bot (or you) buys something.";
                return;
            }

            // Profiles are fetched together; Task.WhenAll keeps the positions' order, so
            // profiles[i] matches positions[i]. A crypto beta that cannot be found counts as 2.5.
            var profiles = await Task.WhenAll(positions.Select(async p => p.IsCrypto
                ? (Sector: "Crypto", Beta: (double?)(await ResearchData.BetaAsync(p.Symbol) ?? 2.5))
                : await ResearchData.ProfileAsync(p.Symbol)));
            // Only holdings with a known beta are kept; their count is compared with the total for
            // the closing note.
            var rows = positions.Select((p, i) => (p, profiles[i].Beta)).Where(x => x.Beta is not null).ToList();
            // Weighted beta is each holding's share of equity times its beta, with an unknown beta
            // taken as 1. With equity 10,000, 6,000 at beta 1.5 and 2,000 unknown, beta is 0.9 +
            // 0.2 = 1.1. Cash adds nothing.
            double beta = positions.Select((p, i) => (double)p.MarketValue / equity * (profiles[i].Beta ?? 1)).Sum();
            var biggest = positions.MaxBy(p => p.MarketValue)!;
            double biggestPct = (double)biggest.MarketValue / equity * 100;
            double cryptoPct = positions.Where(p => p.IsCrypto).Sum(p => (double)p.MarketValue) / equity * 100;
            // Negative cash, as on margin, is shown as 0%.
            double cash = Math.Max(0, (double)acct.Cash / equity * 100);
            // Scales a 10% market fall by beta, so beta 1.1 gives −11.0%.
            double crash10 = beta * 10;

            Stat("INVESTED", $"{invested / equity * 100:0}%", TextBrush, "Share of your account in positions (rest is cash).");
            Stat("CASH", $"{cash:0}%", TextBrush, "Uninvested cash.");
            Stat("BETA", $"{beta:0.00}", beta > 1.3 ? Red : beta > 0.9 ? Amber : Green, "How much your account moves vs the S&P 500. 1.0 = same as the market; 2.0 = twice as much. Crypto counted as 2.5.");
            Stat("IF S&P −10%", $"−{crash10:0.0}%  (−${equity * crash10 / 100:N0})", Red, "Rough estimate from beta. Real crashes can be worse.");
            Stat("BIGGEST POSITION", $"{biggest.Symbol} {biggestPct:0}%", biggestPct > 25 ? Red : biggestPct > 15 ? Amber : Green, "Over ~20% in one name is a lot of single-stock risk.");
            Stat("POSITIONS", $"{positions.Count}", TextBrush, "Number of holdings.");
            if (cryptoPct > 0) Stat("CRYPTO", $"{cryptoPct:0}%", cryptoPct > 30 ? Red : Amber, "Share of your account in crypto.");
            // Dividend income (stocks only).
            double divYear = positions.Where(p => !p.IsCrypto).Sum(p => (double)p.Qty * ResearchData.Dividend(p.Symbol).AnnualRate);
            Stat("DIVIDEND INCOME / YR", $"${divYear:N0}  (${divYear / 12:N0}/mo)", divYear > 0 ? Green : TextBrush, "Estimated from each holding's current annual dividend.");

            // Tax-loss harvesting candidates (unrealized losses).
            var losers = positions.Select((p, i) => (p, sector: profiles[i].Sector)).Select(x => (x.p, x.sector, loss: (double)x.p.MarketValue - (double)x.p.MarketValue / (1 + (double)x.p.UnrealizedPlPct))).Where(x => x.loss < -50).OrderBy(x => x.loss).ToList();
            // Savings assume a flat 24% of the loss; a swap suggestion comes from SectorSwap when
            // the holding's sector has an entry there.
            HarvestList.ItemsSource = losers.Select(x => new HarvestRow(
                $"{x.p.Symbol}: {(x.loss < 0 ? "-" : "")}${Math.Abs(x.loss):N0} loss → could save ~${Math.Abs(x.loss) * 0.24:N0} in taxes",
                x.p.IsCrypto ? "Crypto: check the current wash-sale rules for digital assets before re-buying." :
                SectorSwap.TryGetValue(x.sector, out var alt) ? $"Sell, then hold {alt} (similar exposure, not the same security) for 31+ days to avoid a wash sale." :
                $"Sell, then hold a similar-but-different fund for 31+ days to avoid a wash sale.")).ToList();
            HarvestNote.Text = losers.Count > 0
                ? $"Total harvestable losses ${Math.Abs(losers.Sum(x => x.loss)):N0} · tax savings shown at a 24% bracket. Only matters in a taxable account; up to $3,000/yr of net losses can offset regular income. Ask a tax pro."
                : "No losing positions worth harvesting right now.";

            // Exposure bars.
            var groups = positions.Select((p, i) => (p, group: GroupOf(p, profiles[i].Sector)))
                .GroupBy(x => x.group).Select(g => (name: g.Key, amount: $"${g.Sum(x => (double)x.p.MarketValue):N0}", value: (double)g.Sum(x => x.p.MarketValue) / equity * 100)).OrderByDescending(g => g.value).ToList();
            // Cash is added after sorting, so it always comes last whatever its size.
            groups.Add(("Cash", "", cash));
            // Bars are scaled to the largest group, which fills 100%; the floor of 1 keeps the
            // scale above zero.
            double max = Math.Max(1, groups.Max(g => g.value));
            var palette = new[] { "#58A6FF", "#A371F7", "#22C55E", "#F5B83D", "#F85149", "#39C5CF", "#DB61A2", "#E3B341" };
            // Colours repeat after eight groups because of the modulo.
            ExposureList.ItemsSource = groups.Select((g, i) => new ExposureRow(g.name, g.amount, new ImmutableSolidColorBrush(Color.Parse(palette[i % palette.Length])), max > 0 ? g.value / max * 100 : 0, $"{g.value:0.#}%")).ToList();

            // Findings.
            var findings = new List<string>();
            if (biggestPct > 25) findings.Add($"{biggest.Symbol} is {biggestPct:0}% of your account - one bad headline hurts a lot.");
            // Groups are sorted, so the first non-cash group is the largest; with none, the
            // default tuple's value is 0 and no finding is added.
            var topGroup = groups.FirstOrDefault(g => g.name != "Cash");
            if (topGroup.value > 50) findings.Add($"{topGroup.value:0}% is in {topGroup.name} - you're not very diversified.");
            if (beta > 1.5) findings.Add($"Beta {beta:0.0}: expect swings about {beta:0.0}x the market's.");
            if (cryptoPct > 30) findings.Add($"{cryptoPct:0}% crypto - can drop 50%+ in a bad year.");
            RiskNote.Text = findings.Count > 0 ? "⚠ " + string.Join("\n⚠ ", findings) : "✓ No major concentration problems.";
            RiskNote.Foreground = findings.Count > 0 ? Amber : Green;
            // Explains how holdings with no beta were counted in the BETA figure above.
            if (rows.Count < positions.Count) RiskNote.Text += $"\n(Beta unknown for {positions.Count - rows.Count} holding(s); counted as 1.0.)";
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or TaskCanceledException)
        {
            // Only these exception types are shown here; any other error is not caught by this
            // method.
            RiskNote.Text = "Couldn't analyze the portfolio: " + ex.Message;
        }
    }

    /// <summary>The exposure bar a holding counts under: its sector, crypto, or "Funds & other" when the profile names none.</summary>
    private static string GroupOf(Position p, string sector) =>
        sector.Length > 0 ? sector : p.IsCrypto ? "Crypto" : "Funds & other";

    /// <summary>
    /// Shows the journal newest first, capped at 200 rows, then recomputes the per-source scorecard
    /// from the full journal.
    /// </summary>
    private void ShowJournal()
    {
        if (_host is null || JournalList is null) return;
        var j = _host.State.Journal;
        JournalList.ItemsSource = j.AsEnumerable().Reverse().Take(200).Select(e =>
        {
            bool buy = e.Side == "BUY";
            // The three-part format gives a sign on gains and losses, so 0.053 shows as "+5.3%";
            // entries without P&L show nothing.
            string pnl = e.PnlPct is { } p ? $"{p * 100:+0.0;-0.0;0.0}%" : "";
            // With no P&L, the comparison is false and the colour is red, but the P&L text is
            // empty.
            return new JournalRow(e.Time.ToString("MMM d HH:mm"), e.Side, buy ? Green : Red, buy ? GreenBg : RedBg, e.Symbol,
                $"${e.Usd:N0}" + (e.Price > 0 ? $" @ {LineChart.FormatValue((double)e.Price)}" : ""), pnl, e.PnlPct >= 0 ? Green : Red, e.Reason);
        }).ToList();
        NoJournalText.IsVisible = j.Count == 0;

        // Track record: average realized P&L per source, from closed (SELL) trades.
        var rows = j.Where(e => e.Side == "SELL" && e.PnlPct is not null)
            .SelectMany(e => (e.Sources.Length > 0 ? e.Sources : "Unknown").Split(", ").Select(s => (source: s, pnl: e.PnlPct!.Value)))
            .GroupBy(x => x.source)
            .Select(g => new ScoreRow(g.Key, g.Count(), $"{g.Count(x => x.pnl > 0) * 100d / g.Count():0}%", $"{g.Average(x => x.pnl) * 100:+0.0;-0.0;0.0}%", g.Average(x => x.pnl) >= 0 ? Green : Red))
            .OrderByDescending(r => r.Trades).ToList();
        ScoreList.ItemsSource = rows;
        NoScoreText.IsVisible = rows.Count == 0;
    }

    /// <summary>Open a journal row's symbol on the chart.</summary>
    private async void JournalRow_Selected(object? sender, SelectionChangedEventArgs e)
    {
        if (JournalList.SelectedItem is not JournalRow row) return;
        // Clearing the selection lets the same row fire again on a later click.
        JournalList.SelectedItem = null; // let the same row be re-selected later
        // A symbol is charted as crypto if it has a slash or ends in "USD".
        _chartSymbol = (row.Symbol, row.Symbol.Contains('/') || row.Symbol.EndsWith("USD"));
        await LoadChartAsync();
    }
}
