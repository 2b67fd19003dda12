/*
 * Runs the wallets tab, plus three small handlers for the funds list. LoadWhalesAsync adds the
 * built-in known wallets to the config once, rebuilds the wallet rows from the config, then
 * fetches each wallet's balance and transfers from Blockscout one wallet at a time. It merges
 * their transfers into one newest-first feed. Selecting a wallet fills the detail pane and keeps
 * the fetched transfers in _currentTransfers, so the filter box can redraw them without fetching
 * again. Adding, removing or copying a wallet edits the config through EditConfigAsync, and adding
 * or removing then reloads the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;

namespace TalnoVio.Desktop;

/// <summary>
/// Watch a wallet's live on-chain moves in coins Alpaca can actually trade.
///
/// By default the wallet's transfers only show tokens that have an Alpaca spot market - our
/// own symbol map - so an airdrop flood can't drown out the
/// real trades. The "every token" switch undoes that for the curious.
/// </summary>
public partial class SmartMoneyView : UserControl
{
    private void FundFiling_Click(object? sender, RoutedEventArgs e)
    {
        // Falls back to a company filing search built from the fund's CIK when there is no report
        // or the report has no filing URL.
        if (FundList.SelectedItem is FundRow f)
            Shell.Open(f.Report?.FilingUrl
                       ?? "https://www.sec.gov/cgi-bin/browse-edgar?action=getcompany&CIK=" + f.Fund.Cik + "&type=13F-HR");
    }

    private async void Holding_Selected(object? sender, SelectionChangedEventArgs e)
    {
        if (FundHoldings.SelectedItem is HoldingRow { Symbol: { } s } && OpenSymbol != null)
            await OpenSymbol(s);
        // Clearing the selection lets the same row be clicked again. The SelectionChanged this
        // raises finds no HoldingRow, so it opens nothing.
        FundHoldings.SelectedItem = null;
    }

    // ---- Wallets --------------------------------------------------------

    private async Task LoadWhalesAsync()
    {
        _whalesLoaded = true;

        // Seeding runs once: after the flag is saved, a known wallet the user later removes is not
        // added back. Wallets already present are skipped by address, ignoring case.
        if (!CurrentConfig.Crypto.KnownWhalesAdded)
        {
            await EditConfigAsync(cfg =>
            {
                foreach (var w in CryptoConfig.KnownWhales)
                    if (!cfg.Crypto.WhaleWallets.Any(x =>
                            string.Equals(x.Address, w.Address, StringComparison.OrdinalIgnoreCase)))
                        cfg.Crypto.WhaleWallets.Add(new WhaleWallet
                            { Label = w.Label, Address = w.Address });
                cfg.Crypto.KnownWhalesAdded = true;
            });
        }

        // The rows are rebuilt from the config, so they reflect whatever the add or remove
        // handlers have just saved.
        _whales.Clear();
        foreach (var w in CurrentConfig.Crypto.WhaleWallets)
            _whales.Add(new WhaleRow { Wallet = w });
        RefreshCopyFlags();
        StatusText.Text = $"{_whales.Count} wallet(s) · data from Blockscout (free, no key)";

        // Pull the whole kit of these wallets so the feed can merge every move in time order
        // instead of showing wallet #1's history first.
        var symbols = new Dictionary<string, string>(CurrentConfig.Crypto.SymbolMap, StringComparer.OrdinalIgnoreCase);
        var feed = new List<(DateTime time, TransferRow row, string wallet)>();
        var done = 0;
        WhaleFeedStatus.Text = "Loading…";

        // A snapshot of the rows is fetched in order, one wallet at a time, and the status counts
        // them off as they finish.
        foreach (var row in _whales.ToList())
        {
            try
            {
                var info = await Blockscout.GetWalletAsync(row.Wallet.Address);
                row.Balance = $"{info.EthBalance:N2} ETH";

                var addr = row.Wallet.Address.ToLowerInvariant();
                foreach (var d in await Blockscout.GetTransfersAsync(row.Wallet.Address))
                {
                    // Only moves in coins Alpaca can trade or in other notable tokens.
                    var have = symbols.TryGetValue(d.Symbol, out var alpaca);
                    // A token is kept if the symbol map has it or it is in NotableTokens. A
                    // notable token with no map entry gets have = false and no symbol, so clicking
                    // its feed row opens nothing.
                    if (!have && !NotableTokens.Contains(d.Symbol))
                        continue;
                    // The threshold ignores the token's value: 0.005 of any token is dropped and
                    // 0.01 is kept.
                    if (d.Amount < 0.01m)
                        continue; // skip dust

                    // Direction compares the lowercased recipient to the wallet. Any transfer not
                    // sent to this wallet counts as OUT.
                    var incoming = d.To.ToLowerInvariant() == addr;
                    feed.Add((d.Time, new TransferRow(
                        d.Time.ToLocalTime().ToString("MMM d, HH:mm"),
                        incoming ? "IN" : "OUT",
                        incoming ? Palette.Green : Palette.Red,
                        incoming ? Palette.GreenBg : Palette.RedBg,
                        $"{d.Amount:#,0.####}", d.Symbol, have, have ? alpaca : null), row.Label));
                }
            }
            catch
            {
                // A failed wallet shows a dash and adds no moves, and the loop goes on to the next
                // wallet.
                row.Balance = "—";
            }

            WhaleFeedStatus.Text = $"{++done}/{_whales.Count} wallets";
        }

        // All wallets' moves are merged before the cut. For example, three wallets with 80 moves
        // each give 240, and only the 100 newest are shown.
        WhaleFeed.ItemsSource = feed.OrderByDescending(f => f.time).Take(100)
            .Select(f => new WhaleFeedRow(f.row.Time, f.wallet, f.row.Dir, f.row.DirFg,
                f.row.DirBg, f.row.Amount, f.row.Token, f.row.Symbol)).ToList();
        WhaleFeedStatus.Text = feed.Count == 0
            ? "No recent moves in tradeable coins"
            : $"{Math.Min(100, feed.Count)} latest moves · updated {DateTime.Now:HH:mm}";
    }

    private async void Feed_Selected(object? sender, SelectionChangedEventArgs e)
    {
        if (WhaleFeed.SelectedItem is WhaleFeedRow { Symbol: { } s } && OpenSymbol != null)
            await OpenSymbol(s);
        WhaleFeed.SelectedItem = null;
    }

    private async void WhaleAdd_Click(object? sender, RoutedEventArgs e)
    {
        WhaleAddError.IsVisible = false;
        // Empty or blank input is ignored and no error is shown.
        var input = (WhaleAddress.Text ?? "").Trim();
        if (input.Length == 0) return;

        string? address;
        try
        {
            address = await Blockscout.ResolveAsync(input); // handles .eth names too
        }
        catch (Exception ex)
        {
            address = null;
            WhaleAddError.Text = "Lookup failed: " + ex.Message;
        }

        if (address == null)
        {
            // The lookup error is kept when ResolveAsync threw. Otherwise a null result gets the
            // generic message.
            WhaleAddError.Text = WhaleAddError.Text?.Length > 0 && WhaleAddError.Text.StartsWith("Lookup")
                ? WhaleAddError.Text
                : "Not a valid 0x address or a registered .eth name.";
            WhaleAddError.IsVisible = true;
            return;
        }
        // The duplicate check uses the resolved address, so an .eth name that resolves to a wallet
        // already listed is rejected.
        if (CurrentConfig.Crypto.WhaleWallets.Any(w =>
                string.Equals(w.Address, address, StringComparison.OrdinalIgnoreCase)))
        {
            WhaleAddError.Text = "That wallet is already on your list.";
            WhaleAddError.IsVisible = true;
            return;
        }

        var label = (WhaleLabel.Text ?? "").Trim();
        // A label typed by the user wins. If the input was a raw address, the label stays empty.
        if (label.Length == 0 && !Blockscout.IsAddress(input))
            label = input; // a .eth name is a nicer label than the hex

        await EditConfigAsync(cfg => cfg.Crypto.WhaleWallets.Add(
            new WhaleWallet { Label = label, Address = address }));
        WhaleAddress.Text = WhaleLabel.Text = "";
        await LoadWhalesAsync();
        // Selecting the new wallet after the reload raises Whale_Selected, which loads its detail.
        WhaleList.SelectedItem = _whales.FirstOrDefault(w =>
            string.Equals(w.Wallet.Address, address, StringComparison.OrdinalIgnoreCase));
    }

    private async void Whale_Selected(object? sender, SelectionChangedEventArgs e)
    {
        if (WhaleList.SelectedItem is not WhaleRow row) return;
        // Each selection takes a new number. A response is used only if no later selection has
        // happened by the time both awaits finish, so a slow wallet can't overwrite a newer one.
        var request = ++_whaleRequest;
        WhaleEmpty.IsVisible = false;
        WhaleDetail.IsVisible = true;
        WhaleName.Text = row.Label;
        WhaleInitials.Text = row.Initials;
        WhaleAvatar.Background = row.AvatarBrush;
        WhaleAddr.Text = row.Wallet.Address;
        WhaleBal.Text = row.Balance;
        UpdateWhaleCopyButton(row);

        _transfers.Clear();
        WhaleLoading.Text = "Loading recent moves…";

        try
        {
            var info = await Blockscout.GetWalletAsync(row.Wallet.Address);
            var all = await Blockscout.GetTransfersAsync(row.Wallet.Address);
            if (request != _whaleRequest) return; // the user clicked another wallet meanwhile
            WhaleBal.Text = $"{info.EthBalance:N2} ETH" + (info.Ens != null ? " · " + info.Ens : "");
            // Storing the raw transfers lets WhaleFilter_Changed re-filter them without a network
            // call.
            _currentTransfers = all;
            ShowTransfers(row);
        }
        catch (Exception ex)
        {
            // An error from an earlier selection is dropped.
            if (request == _whaleRequest)
                WhaleLoading.Text = "Couldn't load wallet: " + ex.Message;
        }
    }

    private void WhaleFilter_Changed(object? sender, RoutedEventArgs e)
    {
        if (WhaleList?.SelectedItem is WhaleRow row)
            ShowTransfers(row);
    }

    private void ShowTransfers(WhaleRow row)
    {
        var symbols = new Dictionary<string, string>(CurrentConfig.Crypto.SymbolMap, StringComparer.OrdinalIgnoreCase);
        var addr = row.Wallet.Address.ToLowerInvariant();
        // IsChecked is a nullable bool, so an indeterminate box counts as unchecked.
        var only = WhaleTradeableOnly.IsChecked == true;

        _transfers.Clear();
        foreach (var d in _currentTransfers)
        {
            // Unlike the feed, this view has no dust limit and no notable-token list: with the box
            // ticked it shows only mapped symbols, and with it unticked it shows everything.
            var supported = symbols.TryGetValue(d.Symbol, out var alpaca);
            if (only && !supported)
                continue;

            var incoming = d.To.ToLowerInvariant() == addr;
            _transfers.Add(new TransferRow(
                d.Time.ToLocalTime().ToString("MMM d, HH:mm"),
                incoming ? "IN" : "OUT",
                incoming ? Palette.Green : Palette.Red,
                incoming ? Palette.GreenBg : Palette.RedBg,
                $"{d.Amount:#,0.####}", d.Symbol, supported, supported ? alpaca : null));
        }

        WhaleLoading.Text = _transfers.Count == 0
            ? only
                ? "No recent moves in coins you can trade. Untick the box to see everything (lots of airdrop spam)."
                : "No recent token moves."
            : "";
    }

    private void UpdateWhaleCopyButton(WhaleRow w) => SetCopyButton(WhaleCopyButton, w.Copying, "wallet");

    /// <summary>Turn copying on or off for this wallet and let the user know.</summary>
    private async void WhaleCopy_Click(object? sender, RoutedEventArgs e)
    {
        if (WhaleList.SelectedItem is not WhaleRow w) return;
        // The current state is read before editing, and the edit applies its opposite.
        var stop = w.Copying;
        await EditConfigAsync(cfg =>
        {
            var target = cfg.Crypto.WhaleWallets.FirstOrDefault(x =>
                string.Equals(x.Address, w.Wallet.Address, StringComparison.OrdinalIgnoreCase));
            // If the wallet is no longer in the config, nothing changes.
            if (target == null) return;
            target.Copy = !stop;
            // Starting to copy also enables the crypto setting. Stopping leaves that setting as it
            // is.
            if (!stop) cfg.Crypto.Enabled = true;
        });
        Log.Info(stop
            ? $"Stopped copying {w.Label}."
            : $"Now copying {w.Label}'s big moves in coins Alpaca can trade.");
    }

    private void WhaleEtherscan_Click(object? sender, RoutedEventArgs e)
    {
        if (WhaleList.SelectedItem is WhaleRow w)
            Shell.Open("https://etherscan.io/address/" + w.Wallet.Address);
    }

    private async void WhaleRemove_Click(object? sender, RoutedEventArgs e)
    {
        if (WhaleList.SelectedItem is not WhaleRow w) return;
        // Every config entry matching the address, ignoring case, is removed.
        await EditConfigAsync(cfg => cfg.Crypto.WhaleWallets.RemoveAll(x =>
            string.Equals(x.Address, w.Wallet.Address, StringComparison.OrdinalIgnoreCase)));
        // The detail pane is hidden before the reload because the removed wallet can no longer be
        // selected.
        WhaleDetail.IsVisible = false;
        WhaleEmpty.IsVisible = true;
        await LoadWhalesAsync();
    }

    /// <summary>Open a coin that one of this wallet's transfers has moved.</summary>
    private async void Transfer_Selected(object? sender, SelectionChangedEventArgs e)
    {
        if (WhaleTransfers.SelectedItem is TransferRow { Symbol: { } s } && OpenSymbol != null)
            await OpenSymbol(s);
        // Clearing the selection lets the same transfer be opened again on the next click.
        WhaleTransfers.SelectedItem = null;
    }
}
