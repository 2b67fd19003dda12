/*
 * Loads and shows insider purchases, cluster buys, tracked Bitcoin wallets, large BTC transfers
 * and corporate crypto holdings for the Smart money page. Insider data starts from a JSON file on
 * disk. It is then merged with OpenInsider results and with Form 4 filings read from SEC EDGAR,
 * kept once per accession, trimmed to 30 days and saved back. ShowInsiders rebuilds both insider
 * lists from `_insiderBuys`, `_clusters` and `_insiderMin` each time they change. Bitcoin data
 * comes from the wallet list in the config, a price lookup, per-wallet balance reads and a block
 * scan that runs alongside them. `_insidersLoading`, `_btcScanning` and `_btcRequest` stop
 * overlapping loads from mixing their results.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace TalnoVio.Desktop;

/// <summary>The Smart money page: the feeds the bot follows for ideas.</summary>
public partial class SmartMoneyView : UserControl
{
    /// <summary>
    /// Raised by each wallet selection in Btc_Selected. A reply is applied only if this number
    /// still matches, so a slow reply for an earlier wallet can't overwrite the details of a later
    /// one.
    /// </summary>
    private int _btcRequest;

    // ---- Insider buying -----------------------------------------------------

    /// <summary>
    /// Recent open-market insider purchases: OpenInsider's screener first, then the bot's own
    /// Form 4 reader walks the newest SEC filings and adds anything the snapshot hadn't seen.
    /// </summary>
    private async Task LoadInsidersAsync()
    {
        if (_insidersLoading) return;   // another load is already running — let it finish
        _insidersLoading = true;
        // Set before any work, so it stays true even when the method returns early for a missing
        // contact or fails.
        _insidersLoaded = true;
        try
        {
            // Settings can change while the desk is open — always ask for the current values.
            string agent = BotConfig.Secret("SEC_USER_AGENT", CurrentConfig.SecUserAgent);
            // An empty contact returns before any file or network read; the finally block still
            // clears the loading flag.
            if (agent.Length == 0)
            {
                InsiderStatus.Text = "Add your email in Settings (the SEC requires a contact) to load insider filings.";
                return;
            }

            // Show what we have right away, before the slow network reads.
            if (File.Exists(InsiderStorePath))
            {
                // Only bad JSON is absorbed here and resets the list. A read error falls through
                // to the outer catch. With no file, `_insiderBuys` keeps whatever it already held.
                try
                {
                    string cached = await File.ReadAllTextAsync(InsiderStorePath);
                    // A stored JSON `null` deserializes to null, hence the empty-list fallback.
                    _insiderBuys = JsonSerializer.Deserialize<List<InsiderFiling>>(cached) ?? new List<InsiderFiling>();
                }
                catch (JsonException)
                {
                    _insiderBuys = new List<InsiderFiling>();
                }
            }
            ShowInsiders();

            InsiderStatus.Text = "Loading recent insider purchases…";
            try
            {
                // HashSet.Add returns false for an accession already present, so the Where below
                // both filters and records. A repeat inside `fresh` is dropped too: an accession
                // listed twice is added once.
                var known = _insiderBuys.Select(b => b.Accession).ToHashSet(StringComparer.Ordinal);
                var fresh = await InsiderFeed.PurchasesAsync();
                _insiderBuys.AddRange(fresh.Where(p => known.Add(p.Accession)));
                // Replaces the cluster list wholesale rather than merging it.
                _clusters = await InsiderFeed.ClustersAsync();
                ShowInsiders();
            }
            catch (Exception ex)
            {
                // Either call can fail here. If purchases merged but clusters failed, the merged
                // buys stay, `_clusters` keeps its previous value, and the SEC pass still runs.
                Log.Warn("OpenInsider unavailable, using SEC filings only: " + ex.Message);
            }

            // The newest SEC filing folders; every Form 4 in them is read so we catch any
            // filing our snapshot hadn't seen yet.
            var sec = new Form4Reader(agent, CacheDir);
            InsiderStatus.Text = "Checking the newest SEC filings…";
            var folders = await sec.LatestFoldersAsync(3);
            // Rebuilt after the OpenInsider merge, so folders whose accession arrived from the
            // screener are skipped.
            var knownAccessions = _insiderBuys.Select(b => b.Accession).ToHashSet();
            int done = 0;
            foreach (string folder in folders)
            {
                done++;
                InsiderFiling filing;
                // A failed read skips that folder; `done` was already counted, so progress still
                // advances.
                try { filing = await sec.ReadAsync(folder); }
                catch { continue; }
                // Only purchases (Bought > 0) are kept, and knownAccessions.Add keeps each accession once.
                if (filing != null && filing.Bought > 0 && knownAccessions.Add(filing.Accession))
                {
                    _insiderBuys.Add(filing);
                    ShowInsiders();
                }
                // Progress shows only every 20th folder, e.g. 45 folders update at 20 and 40.
                // ShowInsiders also rewrites this text whenever a filing is added.
                if (done % 20 == 0)
                    InsiderStatus.Text = $"Reading filings {done}/{folders.Count}… (cached after the first time)";
            }

            // Keep the last 30 days.
            _insiderBuys = _insiderBuys
                .Where(b => (b.TradeDate ?? b.Seen) >= DateTime.Today.AddDays(-30))
                .ToList();

            // Save it, so the next open is instant.
            await File.WriteAllTextAsync(InsiderStorePath, JsonSerializer.Serialize(_insiderBuys));
            // Runs after the 30-day trim, which uses TradeDate and falls back to Seen when it is
            // null, so the screen matches the saved file.
            ShowInsiders();
        }
        catch (Exception ex)
        {
            // Any unhandled failure lands here, including the save. The lists keep what the last
            // ShowInsiders produced.
            InsiderStatus.Text = "Couldn't load insider filings: " + ex.Message;
        }
        finally
        {
            // Cleared in finally so an early return or an exception doesn't block later loads.
            _insidersLoading = false;
        }
    }

    private void InsiderMin_Changed(object sender, RoutedEventArgs e)
    {
        // Unchecking a radio button raises this event too and is ignored. The Tag must hold an
        // invariant-culture number, or decimal.Parse throws.
        if (sender is RadioButton { IsChecked: true, Tag: string tag } && InsiderList != null)
        {
            _insiderMin = decimal.Parse(tag, System.Globalization.CultureInfo.InvariantCulture);
            ShowInsiders();
        }
    }

    /// <summary>
    /// Rows under `_insiderMin` are dropped. Rows are grouped on ticker, owner letters in upper
    /// case, and Bought/100 rounded. "Smith, John A." and "SMITH JOHN A" both become SMITHJOHNA,
    /// and $25,010 and $25,040 both round to 250 and merge. Sorting the bool descending puts an
    /// http accession first.
    /// </summary>
    private void ShowInsiders()
    {
        // One executive can file the same buy twice, so collapse those into a single row,
        // preferring the filing whose accession is a link.
        var shown = _insiderBuys.Where(b => b.Bought >= _insiderMin)
            .GroupBy(b => (b.Ticker, new string(b.Owner.ToUpperInvariant().Where(char.IsLetter).ToArray()), Math.Round(b.Bought / 100)))
            .Select(g => g.OrderByDescending(b => b.Accession.StartsWith("http")).First())
            .ToList();

        // Local clusters use all buys, not just those over the filter. A buy counts if it is
        // $10,000+ by a director or officer, and a ticker qualifies once two distinct raw owner
        // strings appear.
        var repeats = _insiderBuys
            .Where(b => b.Bought >= 10_000 && (b.IsDirector || b.IsOfficer))
            .GroupBy(b => b.Ticker)
            .Where(g => g.Select(b => b.Owner).Distinct().Count() >= 2)   // 2+ different insiders
            .ToList();
        // The union of both sources marks each insider row whose ticker is in any cluster.
        var clusterTickers = repeats.Select(g => g.Key).Concat(_clusters.Select(c => c.Ticker)).ToHashSet();

        // Newest first by trade date (or Seen), then larger amount. Top executives get the amber
        // colour. The shares column stays blank when BuyShares is zero.
        InsiderList.ItemsSource = shown
            .OrderByDescending(b => b.TradeDate ?? b.Seen).ThenByDescending(b => b.Bought)
            .Select(b => new InsiderRow((b.TradeDate ?? b.Seen).ToString("MMM d, yyyy"), b.Ticker, b.Company,
                b.Owner, b.Role, b.IsTopExec ? Palette.Amber : Palette.Muted,
                "$" + LineChart.CompactNumber((double)b.Bought), b.BuyShares > 0 ? $"{b.BuyShares:N0} @ ${b.AvgBuyPrice:N2}" : "",
                clusterTickers.Contains(b.Ticker), b.Url))
            .ToList();

        // Cluster buys: OpenInsider's screener first, then anything the bot's own Form 4 reads
        // found on top.
        var clusters = _clusters
            .OrderByDescending(c => c.TradeDate).ThenByDescending(c => c.Value)
            .Select(c => new ClusterRow(c.Ticker, c.Company,
                "$" + LineChart.CompactNumber((double)c.Value),
                $"{c.Insiders} insiders · {c.TradeDate:MMM d}" + (c.Industry.Length > 0 ? " · " + c.Industry : "")))
            .Concat(repeats
                .Where(g => !_clusters.Any(c => c.Ticker == g.Key))
                .Select(g =>
                {
                    // Company comes from the first filing in the group.
                    string t = g.Key, co = g.First().Company;
                    decimal total = g.Sum(b => b.Bought);
                    // The detail counts distinct owners but lists at most four distinct "Owner
                    // (Role)" strings. Tickers already in the screener's list are excluded, so
                    // they aren't repeated from local reads.
                    return new ClusterRow(t, co, "$" + LineChart.CompactNumber((double)total),
                        $"{g.Select(b => b.Owner).Distinct().Count()} insiders: " + string.Join(", ",
                            g.Select(b => b.Owner + " (" + b.Role + ")").Distinct().Take(4)));
                }))
            .ToList();
        ClusterList.ItemsSource = clusters;
        // The empty message shows only when neither source has a cluster.
        NoClusters.IsVisible = clusters.Count == 0;

        // Replaces any loading text with the counts shown and the current threshold.
        InsiderStatus.Text = $"{shown.Count} insider purchases of ${LineChart.CompactNumber((double)_insiderMin)}+ · " +
            $"{clusters.Count} cluster buys · sources: SEC Form 4 via OpenInsider + SEC EDGAR";
    }

    private async void Insider_Selected(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the selection afterwards lets a later click on the same row raise
        // SelectionChanged again; the null it causes fails the pattern test.
        if (InsiderList.SelectedItem is InsiderRow row && OpenSymbol != null)
            await OpenSymbol(row.Ticker);
        InsiderList.SelectedItem = null;
    }

    private async void Cluster_Selected(object sender, SelectionChangedEventArgs e)
    {
        if (ClusterList.SelectedItem is ClusterRow row && OpenSymbol != null)
            await OpenSymbol(row.Ticker);
        ClusterList.SelectedItem = null;
    }

    /// <summary>
    /// Makes the leaderboard's top picks the bot's copy list and turns congress copying on.
    /// </summary>
    private async void CopyTop_Click(object sender, RoutedEventArgs e)
    {
        // With no top picks the config is left untouched.
        if (_topCopy.Count == 0) return;
        await EditConfigAsync(cfg =>
        {
            // Replaces rather than appends to the follow list. ToList stores a separate copy from
            // `_topCopy`.
            cfg.Congress.FollowPoliticians = _topCopy.ToList();
            cfg.Congress.Enabled = true;
        });
        BoardStatus.Text = "✔ The bot now copies only: " + string.Join(", ", _topCopy) + ". Start the bot on the Dashboard to begin.";
        Log.Info("Copy list set from leaderboard: " + string.Join(", ", _topCopy));
    }

    private async void Board_Selected(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the selection re-enters this handler with null, which the pattern test rejects.
        if (BoardList.SelectedItem is not LeaderboardRow row) return;
        BoardList.SelectedItem = null;
        PolTab.IsChecked = true;
        // Gives the dispatcher a turn after switching tabs, so the politician list is active
        // before the selection and scroll are applied.
        await Task.Yield();
        PolList.SelectedItem = row.P;
        PolList.ScrollIntoView(row.P);
    }

    private async void TopPick_Selected(object sender, SelectionChangedEventArgs e)
    {
        if (TopPicks.SelectedItem is TopPickRow p && OpenSymbol != null)
            await OpenSymbol(p.Ticker);
        TopPicks.SelectedItem = null;
    }

    // ----- Bitcoin whales ---------------------------------------------------

    private async Task LoadBtcAsync()
    {
        _btcLoaded = true;
        BtcList.ItemsSource = _btc;

        // First run: add the well-known wallets the desk ships with.
        if (!CurrentConfig.Crypto.KnownBtcAdded)
        {
            // Seeds each shipped address not already present, then sets the flag. Wallets the user
            // later removes aren't added back on the next load.
            await EditConfigAsync(cfg =>
            {
                foreach (var known in BtcData.Known)
                    if (!cfg.Crypto.BtcWallets.Any(w => w.Address == known.Address))
                        cfg.Crypto.BtcWallets.Add(new WhaleWallet { Label = known.Label, Address = known.Address });
                cfg.Crypto.KnownBtcAdded = true;
            });
        }

        // Rows are rebuilt from the config on every load, so added or removed wallets show up.
        _btc.Clear();
        foreach (var w in CurrentConfig.Crypto.BtcWallets) _btc.Add(new WhaleRow { Wallet = w });

        // Passes null when there is no host. The price feeds the USD figures below, which show a
        // dash or nothing while it is zero.
        _btcPrice = await BtcData.BtcPriceAsync(_host?.Alpaca);
        StatusText.Text = $"{_btc.Count} Bitcoin wallet(s) · BTC ≈ ${_btcPrice:N0} · data: mempool.space & blockchain.info (free)";

        // The big-transfer feed runs alongside the balances — reading blocks takes several seconds.
        var feedTask = ScanBtcAsync();
        // Iterates a snapshot because `_btc` can change during the awaits, e.g. through
        // BtcRemove_Click. A failed lookup shows a dash for that wallet only.
        foreach (var row in _btc.ToList())
        {
            try
            {
                var info = await BtcData.GetWalletAsync(row.Wallet.Address);
                row.Balance = $"{info.Balance:N2} BTC";
            }
            catch { row.Balance = "—"; }
        }
        // Awaited last so feed errors and its completion don't delay the balances.
        await feedTask;
    }

    /// <summary>
    /// Uses the saved label when the address is tracked. Otherwise an address over 14 characters
    /// keeps its first 8 and last 6, so a 34-character address shows as 15.
    /// </summary>
    private string BtcLabelFor(string address) =>
        CurrentConfig.Crypto.BtcWallets.FirstOrDefault(w => w.Address == address)?.Label
        ?? (address.Length > 14 ? address[..8] + "…" + address[^6..] : address);

    /// <summary>Recent blocks, filtered to single transfers this large.</summary>
    private const int BigBtc = 50;

    private async Task ScanBtcAsync()
    {
        // A call made while a scan runs returns at once rather than starting a second scan.
        if (_btcScanning) return;
        _btcScanning = true;
        try
        {
            // Progress<T> posts its callbacks to the context it was created on, so the status text
            // is set on the UI thread even though the scan runs on the pool.
            var progress = new Progress<string>(s => BtcFeedStatus.Text = s);
            var transfers = await Task.Run(() => BtcData.ScanBigTransfersAsync(blocksBack: 6, minBtc: BigBtc, progress: progress));
            var known = CurrentConfig.Crypto.BtcWallets.Select(w => w.Address).ToHashSet();
            // Only the first 100 transfers are listed. Amber marks a transfer touching a tracked
            // wallet; an empty destination shows as "(script)".
            BtcFeed.ItemsSource = transfers.Take(100).Select(t => new BtcTransferRow(
                t.Time.ToString("MMM d, HH:mm"),
                $"{t.Btc:N2} BTC",
                _btcPrice > 0 ? "$" + LineChart.CompactNumber((double)(t.Btc * _btcPrice)) : "—",
                BtcLabelFor(t.From),
                t.To.Length > 0 ? BtcLabelFor(t.To) : "(script)",
                t.TxId,
                known.Contains(t.From) || known.Contains(t.To) ? Palette.Amber : Palette.Green)).ToList();
            // The count covers every transfer found, not just the 100 listed.
            BtcFeedStatus.Text = $"{transfers.Count} transfers of {BigBtc}+ BTC · updated {DateTime.Now:HH:mm}";
        }
        catch (Exception ex)
        {
            BtcFeedStatus.Text = "Couldn't scan blocks: " + ex.Message;
        }
        finally { _btcScanning = false; }
    }

    private async void BtcFeed_Click(object sender, RoutedEventArgs e)
    {
        BtcList.SelectedItem = null;
        BtcDetail.IsVisible = false;
        BtcFeedPanel.IsVisible = true;
        await ScanBtcAsync();
    }

    private void BtcTx_Selected(object sender, SelectionChangedEventArgs e)
    {
        if (BtcFeed.SelectedItem is BtcTransferRow r)
            Shell.Open("https://mempool.space/tx/" + r.TxId);
        BtcFeed.SelectedItem = null;
    }

    private async void Btc_Selected(object sender, SelectionChangedEventArgs e)
    {
        if (BtcList.SelectedItem is not WhaleRow row) return;
        // Taken before any await so later selections supersede this one.
        int request = ++_btcRequest;
        BtcFeedPanel.IsVisible = false;
        BtcDetail.IsVisible = true;
        BtcName.Text = row.Label;
        BtcAddr.Text = row.Wallet.Address;
        BtcBal.Text = row.Balance;
        BtcFlows.ItemsSource = null;
        BtcLoading.Text = "Loading recent moves…";
        try
        {
            var info = await BtcData.GetWalletAsync(row.Wallet.Address);
            var flows = await BtcData.GetFlowsAsync(row.Wallet.Address);
            // Checked after both reads; a newer selection has taken over the panel, so this reply
            // is dropped.
            if (request != _btcRequest) return;
            BtcBal.Text = $"{info.Balance:N2} BTC" +
                (_btcPrice > 0 ? " ≈ $" + LineChart.CompactNumber((double)(info.Balance * _btcPrice)) : "") +
                $" · {info.TxCount:N0} transactions ever";
            // Moves with zero net BTC are hidden, and the sign picks IN/OUT and the colours. A
            // missing time shows as pending.
            BtcFlows.ItemsSource = flows.Where(f => f.NetBtc != 0).Select(f => new BtcFlowRow(
                f.Time?.ToString("MMM d, yyyy HH:mm") ?? "pending",
                f.NetBtc > 0 ? "IN" : "OUT",
                f.NetBtc > 0 ? Palette.Green : Palette.Red, f.NetBtc > 0 ? Palette.GreenBg : Palette.RedBg,
                $"{Math.Abs(f.NetBtc):N4} BTC",
                _btcPrice > 0 ? "≈ $" + LineChart.CompactNumber((double)(Math.Abs(f.NetBtc) * _btcPrice)) : "",
                f.TxId)).ToList();
            BtcLoading.Text = flows.Count == 0 ? "No transactions." : "";
        }
        catch (Exception ex) { if (request == _btcRequest) BtcLoading.Text = "Couldn't load wallet: " + ex.Message; }
    }

    private void BtcFlow_Selected(object sender, SelectionChangedEventArgs e)
    {
        if (BtcFlows.SelectedItem is BtcFlowRow r)
            Shell.Open("https://mempool.space/tx/" + r.TxId);
        BtcFlows.SelectedItem = null;
    }

    private void BtcExplorer_Click(object sender, RoutedEventArgs e)
    {
        if (BtcList.SelectedItem is WhaleRow row)
            Shell.Open("https://mempool.space/address/" + row.Wallet.Address);
    }

    private async void BtcAdd_Click(object sender, RoutedEventArgs e)
    {
        BtcAddError.IsVisible = false;
        string address = (BtcAddress.Text ?? "").Trim();
        // Format is checked before duplicates, and both errors stop before the config is touched.
        if (!BtcData.IsAddress(address))
        {
            BtcAddError.Text = "That doesn't look like a Bitcoin address (starts with 1, 3 or bc1).";
            BtcAddError.IsVisible = true;
            return;
        }
        if (CurrentConfig.Crypto.BtcWallets.Any(w => w.Address == address))
        {
            BtcAddError.Text = "That wallet is already on your list.";
            BtcAddError.IsVisible = true;
            return;
        }
        string label = (BtcLabel.Text ?? "").Trim();
        await EditConfigAsync(cfg => cfg.Crypto.BtcWallets.Add(new WhaleWallet { Label = label, Address = address }));
        BtcAddress.Text = BtcLabel.Text = "";
        // Clearing the flag before the full reload rebuilds `_btc` from the config. The reselect
        // then opens the new wallet's details through Btc_Selected.
        _btcLoaded = false;
        await LoadBtcAsync();
        BtcList.SelectedItem = _btc.FirstOrDefault(w => w.Wallet.Address == address);
    }

    private async void BtcRemove_Click(object sender, RoutedEventArgs e)
    {
        if (BtcList.SelectedItem is not WhaleRow row) return;
        // Removes by address from the config first, then drops the row and returns to the transfer
        // feed.
        await EditConfigAsync(cfg => cfg.Crypto.BtcWallets.RemoveAll(w => w.Address == row.Wallet.Address));
        BtcDetail.IsVisible = false;
        BtcFeedPanel.IsVisible = true;
        _btc.Remove(row);
    }

    private async Task LoadFirmsAsync()
    {
        StatusText.Text = "Loading corporate crypto holdings…";
        try
        {
            var (rows, totalCoins, totalUsd) = await CryptoTreasury.GetAsync(_coin);
            FirmList.ItemsSource = rows;
            // Any coin other than bitcoin is labelled ETH.
            string unit = _coin == "bitcoin" ? "BTC" : "ETH";
            FirmTotals.Text = $"{rows.Count} public companies hold {totalCoins:N0} {unit} worth ${LineChart.CompactNumber(totalUsd)}";
            StatusText.Text = $"Updated {DateTime.Now:HH:mm} · source: CoinGecko";
            // Cleared before the refresh, which is called without await, so its failures don't
            // reach this catch.
            _latestFirmTrades = null;
            LoadLatestFirmTradesAsync();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Couldn't load crypto treasuries: " + ex.Message;
        }
    }
}
