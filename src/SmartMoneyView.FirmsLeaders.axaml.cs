/*
 * Handles the firm, leader and shared tab logic of the smart-money view. Picking a coin reloads
 * the firm list. Selecting a firm fetches its disclosed trades into the shared trade list. The
 * "all" button clears that selection and fills the same list with a merged feed of the top
 * holders' recent trades, which is kept in _latestFirmTrades after one full pass. Leaders come
 * from a fixed set, and their photos are fetched in the background and posted back on the UI
 * thread. Config edits write the user's file, notify the host through ConfigChanged, then repaint
 * every copy flag from CurrentConfig so rows and buttons match the running bot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace TalnoVio.Desktop;

public partial class SmartMoneyView : UserControl
{
    private async void Coin_Changed(object? sender, RoutedEventArgs e)
    {
        // Only the button that has just become checked, with a string Tag, acts; the button being
        // unchecked is ignored. The FirmList null check skips events raised before the named
        // controls exist.
        if (sender is not RadioButton { IsChecked: true, Tag: string coin } || FirmList == null) return;
        // Re-checking the coin already shown skips a needless reload.
        if (coin == _coin) return;
        _coin = coin;
        await LoadFirmsAsync();
    }

    private async void Firm_Selected(object? sender, SelectionChangedEventArgs e)
    {
        if (FirmList.SelectedItem is not TreasuryRow row) return;
        FirmTradesTitle.Text = row.Name.ToUpperInvariant() + " · ALL DISCLOSED TRADES";
        FirmChartButton.IsVisible = row.ChartSymbol != null;
        // The button text is set even when the button stays hidden, because the firm has no
        // ChartSymbol.
        FirmChartButton.Content = "Chart " + row.Ticker;
        FirmAllButton.IsVisible = true;
        // Clearing the old rows first keeps the previous firm's trades from showing under the new
        // title while loading.
        FirmTrades.ItemsSource = null;
        FirmTradesStatus.Text = "Loading…";
        try
        {
            var trades = await CryptoTreasury.GetTradesAsync(row.Name, row.RawSymbol);
            // The selection may have moved during the await. Comparing it with the row captured
            // before the fetch drops stale results, so a slow reply never overwrites a newer
            // firm's trades.
            if (FirmList.SelectedItem != row) return;
            // Rows are shown newest first and converted to display rows through
            // CryptoTreasury.ToRow.
            FirmTrades.ItemsSource = trades.OrderByDescending(t => t.Date).Select(CryptoTreasury.ToRow).ToList();
            FirmTradesStatus.Text = trades.Count == 0
                ? "No individual trades on record for this company (CoinGecko only has its current holdings)."
                : $"{trades.Count} disclosed trades · click one to open the source (press release / SEC filing)";
        }
        catch (Exception ex) { FirmTradesStatus.Text = "Couldn't load trades: " + ex.Message; }
    }

    private async void FirmChart_Click(object? sender, RoutedEventArgs e)
    {
        if (FirmList.SelectedItem is TreasuryRow row && row.ChartSymbol != null && OpenSymbol != null)
            await OpenSymbol(row.ChartSymbol);
    }

    private async void FirmAll_Click(object? sender, RoutedEventArgs e)
    {
        FirmList.SelectedItem = null; // re-selecting the same firm afterward should still load its trades
        await LoadLatestFirmTradesAsync();
    }

    private void FirmTrade_Selected(object? sender, SelectionChangedEventArgs e)
    {
        // Rows with an empty or null SourceUrl open nothing. Clearing the selection afterwards
        // lets the same row be clicked again.
        if (FirmTrades.SelectedItem is FirmTradeRow { SourceUrl.Length: > 0 } row) Shell.Open(row.SourceUrl);
        FirmTrades.SelectedItem = null;
    }

    /// <summary>
    /// The recent-buys-and-sells panel under the firm list: pulls the top holders' most
    /// recent disclosed trades and merges them.
    /// </summary>
    private async Task LoadLatestFirmTradesAsync()
    {
        FirmTradesTitle.Text = "LATEST FIRM BUYS & SELLS";
        FirmChartButton.IsVisible = false;
        FirmAllButton.IsVisible = false;
        // After one complete pass, the cached list is shown instantly and no request is repeated.
        if (_latestFirmTrades != null) // load once, then just reselect — the click is cheap after
        {
            FirmTrades.ItemsSource = _latestFirmTrades;
            FirmTradesStatus.Text = "Top holders' most recent disclosed trades · click one for the source";
            return;
        }
        // Works only once the firm list holds a List<TreasuryRow>; before that, nothing is loaded.
        if (FirmList.ItemsSource is not List<TreasuryRow> rows) return;
        var all = new List<FirmTrade>();
        // Covers the first 12 rows in the firm list's current order, or fewer if the list is
        // shorter.
        var top = rows.Take(12).ToList();
        int i = 0;
        foreach (var r in top)
        {
            // The counter is pre-incremented, so the first firm reads 1/12 rather than 0/12.
            FirmTradesStatus.Text = $"Loading trades {++i}/{top.Count} ({r.Name})… CoinGecko's free tier is slow, results appear as they arrive.";
            try
            {
                // Only each firm's ten most recent trades matter here.
                all.AddRange((await CryptoTreasury.GetTradesAsync(r.Name, r.RawSymbol))
                    .OrderByDescending(t => t.Date).Take(10));
            }
            catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
            {
                // A rate-limit response pauses 15 seconds before the next firm, and this firm's
                // trades are not retried.
                await Task.Delay(15_000);
            }
            catch { /* one firm failing shouldn't blank the rest */ }
            // Returning here leaves _latestFirmTrades unset, so the next "all" click starts the
            // pass again.
            if (FirmList.SelectedItem != null) return; // the user picked a specific firm meanwhile — theirs wins
            // The merged list is re-sorted and redrawn after every firm. With 12 firms at up to 10
            // trades each, at most 120 trades remain, trimmed to the newest 80.
            FirmTrades.ItemsSource = all.OrderByDescending(t => t.Date).Take(80).Select(CryptoTreasury.ToRow).ToList();
            await Task.Delay(1200); // pace the requests for the free tier
        }
        // The cache is filled only when the loop finishes without the user picking a firm.
        _latestFirmTrades = all.OrderByDescending(t => t.Date).Take(80).Select(CryptoTreasury.ToRow).ToList();
        FirmTrades.ItemsSource = _latestFirmTrades;
        FirmTradesStatus.Text = $"Most recent disclosed trades from the top {top.Count} holders · click one for the source";
    }

    private void LoadLeaders()
    {
        LeaderList.ItemsSource = _leaders;
        // The list is bound before it is filled, so rows are added to the collection the control
        // already shows.
        var all = Leaders.All();
        foreach (var l in all) _leaders.Add(l);
        StatusText.Text = "Who has to disclose what — and where the official reports are.";

        // Their faces, once Wikipedia/congress-legislators answer.
        foreach (var l in _leaders.Where(l => l.Bioguide != null || l.Wiki != null).ToList())
        {
            // Each photo fetch runs without being awaited. Its continuation may run off the UI
            // thread, so the assignment is posted to the dispatcher.
            Legislators.PhotoAsync(l.Bioguide, CacheDir, l.Wiki).ContinueWith(t => Dispatcher.UIThread.Post(() =>
            {
                l.Photo = t.Result;
                // Updates the visible photo only if this leader is selected; otherwise
                // Leader_Selected reads l.Photo when the leader is picked later.
                if (LeaderList.SelectedItem == l) LeaderPhoto.Source = l.Photo;
            }));
        }
    }

    private void Leader_Selected(object? sender, SelectionChangedEventArgs e)
    {
        if (LeaderList.SelectedItem is not LeaderRow l) return;
        LeaderEmpty.IsVisible = false;
        LeaderDetail.IsVisible = true;
        LeaderName.Text = l.Name;
        LeaderRole.Text = l.Role + (l.Current ? " · in office" : "");
        LeaderInitials.Text = l.Initials;
        LeaderPhoto.Source = l.Photo;
        LeaderDisclosure.Text = l.Disclosure;
        LeaderCopyable.Text = l.Copyable;
        LeaderLinks.ItemsSource = l.Links;
        // The reported-trades panel appears for one leader only, matched by exact name.
        ReportedPanel.IsVisible = l.Name == "Donald J. Trump";
        // Started without awaiting, so the detail pane fills at once while the trades load.
        if (ReportedPanel.IsVisible) _ = LoadPresidentTradesAsync();
    }

    /// <summary>
    /// The president's reported transactions, loaded once and then kept.
    /// </summary>
    private async Task LoadPresidentTradesAsync()
    {
        // Once loaded, the rows are reused on every later selection.
        if (_presidentTrades != null) { ReportedList.ItemsSource = _presidentTrades; return; }
        ReportedStatus.Text = "Loading…";
        try
        {
            // The Progress is created on the UI thread, so its status callbacks are posted back
            // there.
            var trades = await PresidentReports.LoadAsync(CacheDir, new Progress<string>(s => ReportedStatus.Text = s));
            // Ordering by "TradeDate is null" puts dated trades (false) before undated ones
            // (true). Each group is then sorted newest first, falling back to the report date.
            _presidentTrades = trades.OrderBy(t => t.TradeDate is null).ThenByDescending(t => t.TradeDate ?? t.ReportDate)
                .Select(t =>
                {
                    // Any type other than Purchase or Exchange, sales included, gets the red
                    // styling.
                    var (actionFg, actionBg) = t.Type switch
                    {
                        "Purchase" => (Palette.Green, Palette.GreenBg),
                        "Exchange" => (Palette.Blue, Palette.BlueBg),
                        _ => (Palette.Red, Palette.RedBg)
                    };
                    // Undated trades show their filing date instead, such as "filed Mar 4",
                    // without a year.
                    return new ReportedTradeRow(t.TradeDate is { } d ? d.ToString("MMM d, yyyy") : $"filed {t.ReportDate:MMM d}",
                        t.Type.ToUpperInvariant(), actionFg, actionBg,
                        t.Amount.Length > 0 ? t.Amount : "—", t.Description, t.ReportUrl);
                }).ToList();
            ReportedList.ItemsSource = _presidentTrades;
            ReportedStatus.Text = $"{_presidentTrades.Count} transactions in {PresidentReports.Trump.Length} reports";
        }
        catch (Exception ex) { ReportedStatus.Text = "Couldn't load: " + ex.Message; }
    }

    private void Reported_Selected(object? sender, SelectionChangedEventArgs e)
    {
        if (ReportedList.SelectedItem is ReportedTradeRow r) Shell.Open(r.Url);
        ReportedList.SelectedItem = null;
    }

    private async void SuggestTrump_Click(object? sender, RoutedEventArgs e)
    {
        // Adds the wallet to the config only if no entry with the same address exists. The
        // comparison ignores case, because hex addresses can differ only in letter case.
        if (!CurrentConfig.Crypto.WhaleWallets.Any(w =>
                string.Equals(w.Address, "0x94845333028B1204Fbe14E1278Fd4Adde46B22ce", StringComparison.OrdinalIgnoreCase)))
        {
            await EditConfigAsync(cfg => cfg.Crypto.WhaleWallets.Add(new WhaleWallet
            {
                Label = "Donald Trump (attributed by Arkham)", Address = "0x94845333028B1204Fbe14E1278Fd4Adde46B22ce"
            }));
        }
        await LoadWhalesAsync();
        // Selecting the row after the reload relies on LoadWhalesAsync having rebuilt _whales from
        // the updated config.
        WhaleList.SelectedItem = _whales.FirstOrDefault(w =>
            string.Equals(w.Wallet.Address, "0x94845333028B1204Fbe14E1278Fd4Adde46B22ce", StringComparison.OrdinalIgnoreCase));
    }

    private void LeaderLink_Selected(object? sender, SelectionChangedEventArgs e)
    {
        if (LeaderLinks.SelectedItem is LinkRow link) Shell.Open(link.Url);
        LeaderLinks.SelectedItem = null;
    }

    private async void Section_Changed(object? sender, RoutedEventArgs e)
    {
        // Uses the same checked-only filter as Coin_Changed; PolSection is null before the
        // controls are bound.
        if (sender is not RadioButton { IsChecked: true } || PolSection == null) return;
        // Each comparison is true for at most one tab, so exactly one section becomes visible.
        PolSection.IsVisible = sender == PolTab;
        FundSection.IsVisible = sender == FundTab;
        WhaleSection.IsVisible = sender == WhaleTab;
        WhiteHouseSection.IsVisible = sender == WhiteHouseTab;
        FirmSection.IsVisible = sender == FirmTab;
        BtcSection.IsVisible = sender == BtcTab;
        BoardSection.IsVisible = sender == BoardTab;
        InsiderSection.IsVisible = sender == InsiderTab;
        StatusText.Text = "";
        await ActivateAsync();
    }

    private async void Refresh_Click(object? sender, RoutedEventArgs e)
    {
        // Clearing the loaded flag makes the loader fetch again instead of reusing data. Firms
        // reload directly, and the other sections do nothing on refresh.
        if (PolSection.IsVisible) { _polLoaded = false; await LoadPoliticiansAsync(); }
        else if (FundSection.IsVisible) { _fundsLoaded = false; await LoadFundsAsync(); }
        else if (FirmSection.IsVisible) await LoadFirmsAsync();
        else if (WhaleSection.IsVisible) { _whalesLoaded = false; await LoadWhalesAsync(); }
    }

    /// <summary>
    /// Without an attached host, the cache goes under the user data directory.
    /// </summary>
    private string CacheDir => _host?.CacheDir ?? Path.Combine(BotHost.UserDataDir, "cache");

    /// <summary>Writes the user's config and tells the bot — "copy this" buttons do it directly
    /// rather than making the user retype a politician's name into the Config tab's text box.</summary>
    private async Task EditConfigAsync(Action<BotConfig> edit)
    {
        // Read-modify-write on the file: a fresh load, the edit, then a save, so edits are applied
        // to the file's contents rather than the host's copy.
        var path = BotHost.EnsureUserConfig();
        var cfg = BotConfig.Load(path);
        edit(cfg);
        cfg.Save(path);
        // Awaiting the host's handler first lets RefreshCopyFlags read the config after the host
        // has reacted.
        if (ConfigChanged != null) await ConfigChanged();
        RefreshCopyFlags();
    }

    /// <summary>The bot's *running* config if one's attached, so "is this already copied" matches
    /// what it's actually doing rather than whatever's in the file at this instant.</summary>
    private BotConfig CurrentConfig => _host?.Config ?? BotConfig.Load(BotHost.EnsureUserConfig());

    private static void SetCopyButton(Button b, bool copying, string noun)
    {
        b.Content = copying ? "✓ Copying · stop" : "Copy this " + noun;
        // The classes are opposite: "go" for a button that would start copying, "danger" for one
        // that stops it.
        b.Classes.Set("go", !copying);
        b.Classes.Set("danger", copying);
    }

    /// <summary>Repaints every COPYING flag from the current config, so this tab and the bot
    /// never disagree about what's being followed.</summary>
    private void RefreshCopyFlags()
    {
        var cfg = CurrentConfig;
        foreach (var p in _politicians)
            p.Copying = cfg.Congress.FollowPoliticians.Any(f => string.Equals(f, p.Name, StringComparison.OrdinalIgnoreCase));
        foreach (var f in _funds)
            f.Copying = cfg.Funds.Follow.Contains(f.Fund.Cik);
        foreach (var w in _whales)
            w.Copying = cfg.Crypto.WhaleWallets.Any(x => x.Copy && string.Equals(x.Address, w.Wallet.Address, StringComparison.OrdinalIgnoreCase));

        // Three states: copying is off, every member is copied when the follow list is empty, or
        // only the listed members are copied.
        PolCopyMode.Text = !cfg.Congress.Enabled
            ? "Congress copying is OFF. Press \"Copy this member\" on anyone to turn it on for them."
            : cfg.Congress.FollowPoliticians.Count == 0
                ? "Bot copies EVERY House member's stock trades. Pick members to copy only them."
                : $"Bot copies {cfg.Congress.FollowPoliticians.Count} member(s): " +
                  string.Join(", ", cfg.Congress.FollowPoliticians);

        // Only the buttons of currently selected rows are repainted; the other rows update through
        // their Copying flags.
        if (PolList.SelectedItem is PoliticianRow pol) UpdatePolCopyButton(pol);
        if (FundList.SelectedItem is FundRow fund) UpdateFundCopyButton(fund);
        if (WhaleList.SelectedItem is WhaleRow whale) UpdateWhaleCopyButton(whale);
    }
}
