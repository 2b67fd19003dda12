/*
 * Loads 90 days of House and Senate trade disclosures, groups them into one row per member, and
 * shows the chosen member's trades. Loading runs in two phases: rows built from the two filing
 * indexes are listed right away, then electronic filings are parsed at most four at a time, each
 * appending trades to its row and redrawing the detail panel if that member is selected. Headshots
 * load in the background. ApplyPolFilter rebuilds the visible list from the full list by search
 * text and a tag filter, and the copy button toggles the member's name in the saved follow list.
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
    // ========================================================= Congress

    /// <summary>
    /// STOCK Act disclosures from the House and the Senate over the last 90 days. Every member
    /// who disclosed shows up, and each one opens to their own list of recent trades.
    /// </summary>
    async Task LoadPoliticiansAsync()
    {
        // Guards against a second load while one is running; the finally block clears the flag on
        // every exit.
        if (_polLoading) return;
        _polLoading = true;
        try
        {
            StatusText.Text = "Downloading House and Senate trade filings…";

            // The two chamber indexes are independent, so fetch them at once.
            var house = new HouseDisclosures(CacheDir);
            var senate = new SenateDisclosures(CacheDir);
            // Both downloads start before either is awaited, and each is awaited in its own try,
            // so one chamber failing still leaves the other's filings and its message is added to
            // the status line.
            var houseTask = Task.Run(() => house.GetFilingsAsync(90));
            var senateTask = Task.Run(() => senate.GetFilingsAsync(90));
            var errors = new List<string>();
            var houseFilings = new List<PtrFiling>();
            var senateFilings = new List<SenateFiling>();
            try { houseFilings = await houseTask; }
            catch (Exception ex) { errors.Add("House: " + ex.Message); }
            try { senateFilings = await senateTask; }
            catch (Exception ex) { errors.Add("Senate: " + ex.Message); }

            Dictionary<string, Legislators.Member> members;
            List<Legislators.Senator> senators;
            try
            {
                // If either roster load throws, both fall back to empty, so parties show "?" and
                // no photos are fetched, but rows are still built from filing names.
                members = await Legislators.LoadHouseAsync(CacheDir);
                senators = await Legislators.LoadSenateAsync(CacheDir);
            }
            catch { members = new(); senators = new(); } // names still resolve without them

            // Phase 1: rows people can open immediately.
            var work = new List<(PoliticianRow row, Func<Task<List<CongressTrade>>> fetch, string name)>();
            _politicians.Clear();
            // House filings are grouped by district code plus last name, and the group's first
            // filing supplies the display name and the roster lookup.
            foreach (var group in houseFilings.GroupBy(f => f.StateDst + "|" + f.Last))
            {
                var f0 = group.First();
                members.TryGetValue(f0.StateDst, out var m);
                var row = new PoliticianRow { Name = f0.Name, StateDst = f0.StateDst,
                    Party = m?.Party ?? "?", Bioguide = m?.Bioguide, Wiki = m?.Wiki };
                foreach (var f in group)
                {
                    row.Filings.Add(new FilingLink(f.FilingDate, f.PdfUrl, f.IsElectronic));
                    // Paper filings carry no stock rows.
                    if (f.IsElectronic) work.Add((row, () => house.GetTradesAsync(f), f.PdfUrl));
                }
                _politicians.Add(row);
            }
            // Senate filings are grouped by last and first name, since this index gives no
            // district.
            foreach (var group in senateFilings.GroupBy(f => f.Last + "|" + f.First))
            {
                var f0 = group.First();
                // The index spells names formally; fold in the record's nickname and its roster entry.
                var s = Legislators.MatchSenator(senators, f0.First, f0.Last);
                // A roster match shows the nickname when one exists, otherwise the roster's first
                // name, followed by the last name; with no match the index's own name is kept.
                var display = s is { } sm
                    ? (sm.Nickname.Length > 0 ? sm.Nickname : sm.First) + " " + sm.Last
                    : f0.Name;
                var row = new PoliticianRow { Name = display, StateDst = s?.State ?? "", Chamber = "Senate",
                    Party = s?.Party ?? "?", Bioguide = s?.Bioguide, Wiki = s?.Wiki };
                foreach (var f in group)
                {
                    row.Filings.Add(new FilingLink(f.FilingDate, f.Url, f.IsElectronic));
                    if (f.IsElectronic) work.Add((row, () => senate.GetTradesAsync(f), f.Url));
                }
                _politicians.Add(row);
            }
            // At this point rows exist but hold no trades yet; phase 2 fills them in.
            RefreshCopyFlags();
            ApplyPolFilter();
            _polLoaded = true;

            // Headshots load in the background.
            _ = Task.WhenAll(_politicians.Where(p => p.Bioguide != null || p.Wiki != null)
                .Select(async p => p.Photo = await Legislators.PhotoAsync(p.Bioguide, CacheDir, p.Wiki)));

            // Phase 2: fill each one in, a handful of filings at a time.
            var done = 0;
            // Caps concurrent filing reads at four; Release in the finally block keeps a failed
            // read from holding a slot.
            using var gate = new SemaphoreSlim(4);
            await Task.WhenAll(work.Select(async w =>
            {
                await gate.WaitAsync();
                try
                {
                    // Parsing runs on the thread pool, then the trades are appended to the row
                    // that owns the filing.
                    var trades = await Task.Run(w.fetch);
                    w.row.Trades.AddRange(trades);
                    w.row.TradesChanged();
                    if (PolList.SelectedItem == w.row) ShowPolitician(w.row);
                }
                catch (Exception ex) { Log.Warn("Could not read " + w.name + ": " + ex.Message); }
                finally
                {
                    gate.Release();
                    // Counted in the finally block so failed filings also advance the progress,
                    // and Interlocked keeps the count exact as reads finish concurrently, for
                    // example "Reading filings 12/40…".
                    StatusText.Text = $"Reading filings {Interlocked.Increment(ref done)}/{work.Count}…";
                }
            }));

            var paper = _politicians.Sum(p => p.Filings.Count(f => !f.IsElectronic));
            // House members are counted as every row that is not a Senate row.
            var senN = _politicians.Count(p => p.Chamber == "Senate");
            StatusText.Text = $"{_politicians.Count - senN} House + {senN} Senate members · " +
                $"{_politicians.Sum(p => p.Trades.Count)} trades in the last 90 days" +
                (paper > 0 ? $" · {paper} scanned paper filings (open to read)" : "") +
                (errors.Count > 0 ? " · " + string.Join("; ", errors) : "");
            // Applied again because the list is ordered by trade count, which was zero for every
            // row when phase 1 first filtered it.
            ApplyPolFilter();
        }
        catch (Exception ex) { StatusText.Text = "Couldn't load Congress filings: " + ex.Message; }
        finally { _polLoading = false; }
    }

    void PolSearch_Changed(object? sender, TextChangedEventArgs e) => ApplyPolFilter();

    void PolFilter_Changed(object? sender, RoutedEventArgs e)
    {
        if (sender is RadioButton rb && rb.IsChecked == true && rb.Tag is string tag)
        {
            _partyFilter = tag;
            ApplyPolFilter();
        }
    }

    /// <summary>Search, party/chamber and Copying filters applied in place — nothing reloads.</summary>
    void ApplyPolFilter()
    {
        // Nothing to filter until the search box exists.
        if (PolSearch is null) return;
        var query = (PolSearch.Text ?? "").Trim();
        // Clearing the visible list drops the selection, so it is saved here and restored only if
        // the member still passes the filters.
        var sel = PolList.SelectedItem;
        _polVisible.Clear();
        // Text matches a name anywhere or a state/district code from its start; tag "" keeps all,
        // "C" only copied members, "H" and "S" one chamber, and any other tag is compared with the
        // party.
        foreach (var p in _politicians
            .Where(p => query.Length == 0 || p.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                || p.StateDst.StartsWith(query, StringComparison.OrdinalIgnoreCase))
            .Where(p => _partyFilter switch
            {
                "" => true,
                "C" => p.Copying,
                "H" => p.Chamber == "House",
                "S" => p.Chamber == "Senate",
                _ => p.Party == _partyFilter,
            })
            .OrderByDescending(p => p.Trades.Count).ThenByDescending(p => p.LastFiled))
            _polVisible.Add(p);
        if (sel is not null && _polVisible.Contains(sel)) PolList.SelectedItem = sel;
    }

    void Pol_Selected(object? sender, SelectionChangedEventArgs e)
    {
        if (PolList.SelectedItem is PoliticianRow p) ShowPolitician(p);
    }

    void ShowPolitician(PoliticianRow p)
    {
        PolEmpty.IsVisible = false;
        PolDetail.IsVisible = true;
        PolName.Text = p.Name;
        PolInitials.Text = p.Initials;
        PolPhoto.Source = p.Photo;
        // A missing photo is fetched here, and stored and shown only if this member is still
        // selected when it arrives.
        if (p.Photo is null && (p.Bioguide is not null || p.Wiki is not null))
            Legislators.PhotoAsync(p.Bioguide, CacheDir, p.Wiki).ContinueWith(t =>
                Dispatcher.UIThread.Post(() => { if (PolList.SelectedItem == p) PolPhoto.Source = p.Photo = t.Result; }));
        PolParty.Text = p.PartyName;
        PolPartyBadge.Background = p.PartyBrush;
        PolSub.Text = $"{p.District} · U.S. {p.Chamber} · last filed {p.LastFiled:MMM d, yyyy}";
        PolStatTrades.Text = p.Trades.Count.ToString();
        PolStatBuys.Text = p.Buys.ToString();
        PolStatSells.Text = p.Sells.ToString();
        // The sum uses each trade's lower bound, so the volume shown is the least the ranges
        // allow.
        PolStatVolume.Text = "$" + LineChart.CompactNumber((double)p.Trades.Sum(t => t.AmountLow));
        var paper = p.Filings.Count(f => !f.IsElectronic);
        PolNote.Text = "Members must disclose trades within 45 days, so these are delayed. "
            + "Amounts are ranges. Click a stock to open its candle chart."
            + (paper > 0 ? $" {paper} paper filing(s) aren't machine-readable — use \"Open latest filing\"." : "");
        UpdatePolCopyButton(p);

        _trades.Clear();
        // Newest trades come first.
        foreach (var t in p.Trades.OrderByDescending(t => t.TradeDate))
        {
            // Any type other than Buy or Exchange is colored as a sale.
            var (tx, txBg) = t.TxType switch
            {
                "Buy" => (Palette.Green, Palette.GreenBg),
                "Exchange" => (Palette.Blue, Palette.BlueBg),
                _ => (Palette.Red, Palette.RedBg),
            };
            _trades.Add(new TradeRow(
                t.TradeDate.ToString("MMM d, yyyy"),
                t.Ticker.Length > 0 ? t.Ticker : "—",
                t.TxType.ToUpperInvariant(), tx, txBg, t.AmountText,
                t.Owner, t.Asset,
                t.Filed.ToString("MMM d"),
                Symbol: t.IsStock ? t.Ticker : null));
        }
    }

    void UpdatePolCopyButton(PoliticianRow p) => SetCopyButton(PolCopyButton, p.Copying, "member");

    async void PolCopy_Click(object? sender, RoutedEventArgs e)
    {
        if (PolList.SelectedItem is not PoliticianRow p) return;
        // Every case-insensitive copy of the name is removed first, so following never adds a
        // duplicate and stopping clears all spellings; Enabled is only turned on.
        var stop = p.Copying;
        await EditConfigAsync(cfg =>
        {
            cfg.Congress.FollowPoliticians.RemoveAll(f => string.Equals(f, p.Name, StringComparison.OrdinalIgnoreCase));
            if (!stop)
            {
                cfg.Congress.FollowPoliticians.Add(p.Name);
                cfg.Congress.Enabled = true;
            }
        });
        Log.Info(stop
            ? $"Stopped copying {p.Name}."
            : $"Now copying {p.Name}'s disclosed stock trades.");
    }

    void PolFiling_Click(object? sender, RoutedEventArgs e)
    {
        if (PolList.SelectedItem is not PoliticianRow p) return;
        // Opens the newest filing by date; a member with no filings opens nothing.
        var f = p.Filings.OrderByDescending(f => f.Date).FirstOrDefault();
        if (f is not null) Shell.Open(f.Url);
    }

    async void Trade_Selected(object? sender, SelectionChangedEventArgs e)
    {
        // Political trades are often options, funds or crypto — only stocks open in the app.
        if (PolTrades.SelectedItem is TradeRow t && t.Symbol is { } sym && OpenSymbol is not null)
            await OpenSymbol(sym);
        // The selection is cleared so the same trade can be clicked again; the resulting null
        // selection fails the check above and does nothing.
        PolTrades.SelectedItem = null;
    }

}
