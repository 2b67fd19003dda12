/*
 * Fills the funds tab from a fixed directory of 13F filers and shows one fund's holdings when it
 * is picked. LoadFundsAsync builds the rows, starts portrait fetches, then asks the SEC for each
 * fund's latest filing date. Fund_Selected downloads a full report once and keeps it on the row,
 * and ShowHoldings renders that report through the current view tag. A request counter drops
 * results from selections the user has already moved past, and FundCopy_Click toggles the fund's
 * CIK in the saved follow list.
 */
using System.Net.Http;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using TalnoVio.Sources;

namespace TalnoVio.Desktop;

public partial class SmartMoneyView
{
    // ========================================================= Funds (13F)

    async Task LoadFundsAsync()
    {
        // The flag is set before the SEC check, so it stays set even when the method returns early
        // for a missing user agent.
        _fundsLoaded = true;
        // Rows are built only on the first call; later calls keep the existing rows, with their
        // photos and reports, and only repeat the filing-date lookups.
        if (_funds.Count == 0)
        {
            foreach (var f in FundDirectory.All) _funds.Add(new FundRow { Fund = f });
            // Portraits for the managers.
            foreach (var row in _funds.Where(r => r.Wiki is not null).ToList())
                Legislators.PhotoAsync(null, CacheDir, row.Wiki).ContinueWith(t =>
                    Dispatcher.UIThread.Post(() =>
                    {
                        // The photo is kept on the row so a later selection can show it, and the
                        // preview changes only if this row is still the one selected.
                        row.Photo = t.Result;
                        if (FundList.SelectedItem == row) FundPhoto.Source = row.Photo;
                    }));
        }
        RefreshCopyFlags();

        var agent = BotConfig.Secret("SEC_USER_AGENT", CurrentConfig.SecUserAgent);
        // With no user agent no SEC request is made, though the fund rows are already listed.
        if (agent.Length == 0)
        {
            StatusText.Text = "Add your email in Settings (the SEC requires it) to load fund filings.";
            return;
        }

        // Cheap lookups for the sidebar dates — one listing per fund.
        var funds = new Funds13F(CacheDir, agent);
        StatusText.Text = "Checking latest 13F filings…";
        foreach (var row in _funds)
        {
            try
            {
                // Funds are checked one at a time, each asking for a single filing; a failure
                // marks only that row "unavailable" and the loop carries on.
                var latest = (await funds.GetFilingsAsync(row.Fund.Cik, 1)).FirstOrDefault();
                row.Filed = latest is null ? "no 13F" : $"filed {latest.Filed:MMM d, yyyy}";
            }
            catch { row.Filed = "unavailable"; }
        }
        StatusText.Text = "Pick a fund to load its holdings.";
    }

    async void Fund_Selected(object? sender, SelectionChangedEventArgs e)
    {
        if (FundList.SelectedItem is not FundRow row) return;
        // Each selection takes a new number; after the download, a mismatch means another fund was
        // picked meanwhile, so the stale result is not drawn over the newer view.
        var request = ++_fundRequest;

        FundEmpty.IsVisible = false;
        FundDetail.IsVisible = true;
        FundName.Text = row.Name;
        FundInitials.Text = row.Initials;
        FundAvatar.Background = row.AvatarBrush;
        FundPhoto.Source = row.Photo;
        FundSub.Text = row.Manager;
        UpdateFundCopyButton(row);
        // Cleared at once so the previous fund's holdings never sit under the new fund's header
        // while this one loads.
        _holdings.Clear();

        // The report is cached on the row, so selecting the fund again skips the download
        // entirely.
        if (row.Report is null)
        {
            var agent = BotConfig.Secret("SEC_USER_AGENT", CurrentConfig.SecUserAgent);
            if (agent.Length == 0) { FundLoading.Text = "Add your email in Settings to load SEC filings."; return; }

            FundLoading.Text = row.Fund.Cik == "2012383" || row.Fund.Cik == "102909"
                ? $"Downloading {row.Name}'s holdings — this one owns thousands of stocks, so the first load can take a minute…"
                : "Downloading holdings from the SEC…";
            FundStatValue.Text = FundStatCount.Text = FundStatNew.Text = FundStatSold.Text = "…";

            try
            {
                // The download runs on a thread-pool thread; the row keeps the report even if the
                // selection changed, so coming back to it is instant.
                row.Report = await Task.Run(() => new Funds13F(CacheDir, agent).GetReportAsync(row.Fund));
            }
            catch (Exception ex)
            {
                // The error is shown only if this is still the current selection.
                if (request == _fundRequest) FundLoading.Text = "Couldn't load this fund: " + ex.Message;
                return;
            }
        }
        if (request != _fundRequest) return;

        var r = row.Report;
        FundLoading.Text = "";
        FundSub.Text = $"{row.Manager} · quarter ending {r.Period:MMM d, yyyy} · filed {r.Filed:MMM d, yyyy}";
        FundStatValue.Text = "$" + LineChart.CompactNumber((double)r.TotalValue);
        FundStatCount.Text = r.PositionCount.ToString("N0");
        FundStatNew.Text = r.NewBuys.Count().ToString();
        FundStatSold.Text = r.SoldOut.Count.ToString();
        ShowHoldings(r);
    }

    void FundView_Changed(object? sender, RoutedEventArgs e)
    {
        if (sender is not RadioButton rb || rb.IsChecked != true || rb.Tag is not string tag) return;
        // The tag is stored so later fund selections open in the same view.
        _fundView = tag;
        if (FundList?.SelectedItem is FundRow row && row.Report is { } r) ShowHoldings(r);
    }

    void ShowHoldings(FundReport r)
    {
        _holdings.Clear();
        // "TRIM" sorts by the drop in value, so a position that went from 100 to 40 (drop 60)
        // comes before one from 50 to 20 (drop 30); any unknown tag shows every holding.
        var rows = _fundView switch
        {
            "NEW" => r.NewBuys,
            "ADD" => r.Adds,
            "TRIM" => r.Holdings.Where(h => h.Status == "TRIM").OrderByDescending(h => h.PrevValue - h.Value),
            "SOLD" => (IEnumerable<Holding>)r.SoldOut,
            _ => r.Holdings,
        };
        // At most 150 rows are listed.
        foreach (var h in rows.Take(150))
        {
            var (statusFg, statusBg) = h.Status switch
            {
                "NEW" or "ADD" => (Palette.Green, Palette.GreenBg),
                "TRIM" or "SOLD" => (Palette.Red, Palette.RedBg),
                _ => (Palette.Muted, Palette.MutedBg),
            };
            // A position with no earlier shares has no base for a percentage, so it shows a dash.
            var change = h.Status == "NEW" ? "new"
                : h.Status == "SOLD" ? "−100%"
                : h.PrevShares > 0 ? $"{h.ChangePct:+0;-0;0}%" : "—";
            // Sold positions have no current value, so their previous value is shown instead.
            var value = h.Status == "SOLD" ? "was $" + LineChart.CompactNumber((double)h.PrevValue)
                      : "$" + LineChart.CompactNumber((double)h.Value);
            _holdings.Add(new HoldingRow(h.Ticker ?? "—", h.Issuer, value, change, h.Status, statusFg, statusBg, h.Ticker));
        }
        // An empty list gets a message that depends on the view: "TOP" means the fund holds
        // nothing, any other tag means that category was empty.
        FundLoading.Text = _holdings.Count == 0
            ? (_fundView == "TOP" ? "No holdings." : "Nothing in this category last quarter.")
            : "";
    }

    void UpdateFundCopyButton(FundRow f) => SetCopyButton(FundCopyButton, f.Copying, "fund");

    async void FundCopy_Click(object? sender, RoutedEventArgs e)
    {
        if (FundList.SelectedItem is not FundRow f) return;
        // The state is read before the edit so the callback toggles it; the CIK is always removed
        // first so following twice never adds it twice, and Enabled is only turned on, never off.
        var stop = f.Copying;
        await EditConfigAsync(cfg =>
        {
            cfg.Funds.Follow.Remove(f.Fund.Cik);
            if (!stop)
            {
                cfg.Funds.Follow.Add(f.Fund.Cik);
                cfg.Funds.Enabled = true;
            }
        });
        Log.Info(stop
            ? $"Stopped copying {f.Name}."
            : $"Now copying {f.Name}'s new buys and big adds when their next 13F lands.");
    }
}
