/*
 * Handles the card search results, card details, price alerts and the personal collection. Loaded
 * search results in _allCards are filtered and sorted into _cards, which is what the grid shows
 * and what the click handlers search by id. Opening a card sets _detail, which the detail buttons,
 * the buy links and alert creation all read. Alerts and collection items are kept in memory and
 * written to JSON files after each change. The async passes re-price entries by game and card id,
 * then save and redraw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;

namespace TalnoVio.Desktop;

public partial class CollectiblesView : UserControl
{
    // ----- card filters: re-sort/re-filter the loaded results without a new network search -----
    private void ApplyCardView()
    {
        if (CardGrid is null) return; // fires during InitializeComponent before the grid exists
        // A null minimum counts as 0, so unpriced cards (PriceValue 0) stay in the list until a
        // positive minimum is set.
        IEnumerable<CardRow> set = _allCards.Where(c => c.PriceValue >= (double)(CardMin.Value ?? 0m));
        // Index 0 or any unknown index sorts by price, highest first. Trend sorts drop cards with
        // no trend, and the low-to-high price sort drops cards with price 0, so these views can
        // show fewer cards.
        set = CardSort.SelectedIndex switch
        {
            1 => set.Where(c => c.TrendPct.HasValue).OrderByDescending(c => c.TrendPct),
            2 => set.Where(c => c.TrendPct.HasValue).OrderBy(c => c.TrendPct),
            3 => set.Where(c => c.PriceValue > 0).OrderBy(c => c.PriceValue),
            4 => set.OrderBy(c => c.Name),
            _ => set.OrderByDescending(c => c.PriceValue)
        };
        // The handlers look cards up by id in _cards, so a card that the filter hides cannot be
        // opened or added.
        _cards = set.ToList();
        CardGrid.ItemsSource = _cards;
        // For example, 12 of 40 loaded cards passing the filter reads "12 shown of 40". The note
        // is added only when a trend sort is chosen and not one loaded card has a trend.
        CardCount.Text = $"{_cards.Count} shown" + (_cards.Count < _allCards.Count ? $" of {_allCards.Count}" : "") +
                         (CardSort.SelectedIndex is 1 or 2 && _allCards.All(c => c.TrendPct is null) ? " · no trend data for this game" : "");
    }
    private void CardView_Changed(object? sender, SelectionChangedEventArgs e) => ApplyCardView();
    private void CardMin_Changed(object? sender, NumericUpDownValueChangedEventArgs e) => ApplyCardView();

    // -------- card detail: click a card for its prices + buy links --------
    private async void Card_Pressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        // A press that lands inside a button on the card is left to that button's own click.
        if (e.Source is Visual v && v.FindAncestorOfType<Button>(true) is not null) return; // buttons keep their own click
        if (sender is not Control c || c.Tag is not string id) return;
        var card = _cards.FirstOrDefault(x => x.Id == id);
        if (card is null) return;
        _detail = card;
        CardDetail.IsVisible = true;
        DetailName.Text = card.Name;
        DetailSet.Text = card.Game + " · " + card.Set + (card.Rarity.Length > 0 ? " · " + card.Rarity : "");
        DetailPrice.Text = card.Price;
        DetailTrend.Text = card.Trend;
        DetailTrend.Foreground = card.TrendFg;
        // This fallback line shows when the card has no breakdown lines.
        DetailLines.ItemsSource = card.PriceLines.Count > 0 ? card.PriceLines : new List<string> { "Only the headline price is available for this card." };
        // Suggest a target 10% above today's price - the move a holder usually wants to be told about.
        AlertPriceBox.Value = (decimal)Math.Round(card.PriceValue * 1.1, 2);
        DetailMsg.Text = "";
        ShowCardAlerts();
        DetailImage.Source = card.Image;
        // The small image is shown at once. The large one, or the small URL again when there is no
        // large URL, is awaited after it.
        var big = await CollectiblesData.ImageAsync(card.LargeImageUrl.Length > 0 ? card.LargeImageUrl : card.ImageUrl, CacheDir);
        // Another card may be opened, or the panel closed, while the download runs. Comparing with
        // _detail stops a late image from replacing the current one.
        if (big is not null && _detail == card) DetailImage.Source = big;
    }
    private void DetailClose_Click(object? s, RoutedEventArgs e) { CardDetail.IsVisible = false; _detail = null; }
    /// <summary>
    /// Only the part of the set text before the first " · " is used. Name "X" with set "Base · 1st"
    /// gives "X Base".
    /// </summary>
    private string DetailQuery => _detail is null ? "" : (_detail.Name + " " + _detail.Set.Split(" · ")[0]).Trim();
    private void DetailTcg_Click(object? s, RoutedEventArgs e) { var url = _detail?.Url; if (url?.Length > 0) Shell.Open(url); }
    private void DetailEbay_Click(object? s, RoutedEventArgs e) { if (_detail is not null) Shell.Open(CollectiblesData.EbaySold(DetailQuery)); }
    private void DetailPsa_Click(object? s, RoutedEventArgs e) { if (_detail is not null) Shell.Open(CollectiblesData.EbaySold(DetailQuery + " PSA 10")); }
    private void DetailPc_Click(object? s, RoutedEventArgs e) { if (_detail is not null) Shell.Open("https://www.pricecharting.com/search-products?type=prices&q=" + Uri.EscapeDataString(DetailQuery)); }
    private void DetailAdd_Click(object? s, RoutedEventArgs e)
    {
        // Uses the current price as both cost and value; the card id lets RefreshCollectionAsync
        // update the value later.
        if (_detail is not { } c) return;
        // Tracked by card id, so the value keeps refreshing.
        _coll.Add(new CollectionItem { Name = c.Name + " (" + c.Set + ")", Category = "Cards", Qty = 1, CostEach = (decimal)c.PriceValue, ValueEach = (decimal)c.PriceValue, Game = c.Game, CardId = c.Id });
        SaveCollection(); DetailMsg.Text = $"Added to My collection at {c.Price} (edit what you paid there).";
    }

    // -------- card price alerts: a threshold you set, checked once per cycle while THRONE is open --------
    private static string CardAlertPath => Path.Combine(BotHost.UserDataDir, "card-alerts.json");
    private static List<CardAlert> LoadCardAlerts()
    {
        // A missing file, unreadable JSON, or JSON that holds null all give an empty list.
        try { return File.Exists(CardAlertPath) ? JsonSerializer.Deserialize<List<CardAlert>>(File.ReadAllText(CardAlertPath)) ?? new() : new(); }
        catch (Exception x) when (x is IOException or JsonException) { return new(); }
    }
    private void SaveCardAlerts()
    {
        try
        {
            Directory.CreateDirectory(BotHost.UserDataDir);
            // If the write fails the alerts remain in memory for this session only.
            File.WriteAllText(CardAlertPath, JsonSerializer.Serialize(_cardAlerts));
        }
        catch (IOException) { }
    }
    private void ShowCardAlerts() => CardAlertList.ItemsSource = _cardAlerts.Select(a => new CardAlertRow(a.Id, $"🔔 {a.Name} ({a.Game}) {(a.Above ? "above" : "below")} ${a.Target:N2}")).ToList();

    private void CardAlert_Click(object? sender, RoutedEventArgs e)
    {
        // Needs an open card and a target above zero; otherwise nothing happens.
        if (_detail is not { } c || AlertPriceBox.Value is not { } target || target <= 0) return;
        // The first direction option means "above"; any other selection means "below".
        bool above = AlertDir.SelectedIndex == 0;
        _cardAlerts.Add(new CardAlert { Game = c.Game, CardId = c.Id, Name = c.Name, Target = (double)target, Above = above });
        SaveCardAlerts(); ShowCardAlerts();
        DetailMsg.Text = $"🔔 You'll get a notification when {c.Name} {(above ? "rises above" : "falls below")} ${target:N2} (checked every 30 minutes while THRONE is open).";
    }
    private void CardAlertRemove_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button b || b.Tag is not string id) return;
        _cardAlerts.RemoveAll(a => a.Id == id); SaveCardAlerts(); ShowCardAlerts();
    }

    /// <summary>One pass per cycle: a card alert fires once when its target is crossed, then is removed.</summary>
    private async Task CheckCardAlertsAsync()
    {
        // The ToList copy lets fired alerts be removed from _cardAlerts inside the loop. An alert
        // checked less than 30 minutes ago is skipped this pass.
        foreach (var a in _cardAlerts.Where(a => a.LastChecked is null || DateTime.Now - a.LastChecked > TimeSpan.FromMinutes(30)).ToList())
        {
            // The timestamp is set before the request, so a failed fetch also waits a full
            // interval before the next try.
            a.LastChecked = DateTime.Now;
            try
            {
                var card = await CollectiblesData.PriceOfAsync(a.Game, a.CardId, a.Name, Green, Red, Muted);
                // A missing or zero price is not compared, so it cannot trigger a "below" alert.
                if (card is null || card.PriceValue <= 0) continue;
                // Both bounds are inclusive: target 50 with "above" fires at exactly 50.00.
                bool hit = a.Above ? card.PriceValue >= a.Target : card.PriceValue <= a.Target;
                if (!hit) continue;
                Log.Info($"🃏 CARD: {a.Name} ({a.Game}) is now {card.Price} - {(a.Above ? "above" : "below")} your ${a.Target:N2} alert");
                _cardAlerts.Remove(a);
            }
            catch (Exception x) when (x is HttpRequestException or TaskCanceledException or JsonException) { }
        }
        // Saves even when no alert fired, so the new LastChecked times are kept.
        SaveCardAlerts();
    }

    private void AddCardToCollection_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button b || b.Tag is not string id) return;
        // Searches _cards, the filtered list, so only cards currently shown can be added.
        var c = _cards.FirstOrDefault(x => x.Id == id);
        if (c is null) return;
        _coll.Add(new CollectionItem { Name = c.Name + " (" + c.Set + ")", Category = "Cards", Qty = 1, CostEach = (decimal)c.PriceValue, ValueEach = (decimal)c.PriceValue, Game = c.Game, CardId = c.Id });
        SaveCollection();
        StatusText.Text = $"Added {c.Name} to your collection at ${c.PriceValue:N2} (edit what you paid there).";
    }

    // -------- My collection: a single set or PC - the things YOU want and keep --------
    private void SaveCollection()
    {
        // No try here, so a file error reaches whichever handler called this.
        Directory.CreateDirectory(BotHost.UserDataDir);
        File.WriteAllText(CollPath, JsonSerializer.Serialize(_coll, new JsonSerializerOptions { WriteIndented = true }));
    }
    private void AddCollection_Click(object? sender, RoutedEventArgs e)
    {
        var name = (CollName.Text ?? "").Trim();
        if (name.Length == 0) return;
        _coll.Add(new CollectionItem
        {
            Name = name,
            Category = (CollCat.SelectedItem as ComboBoxItem)?.Content as string ?? "Other",
            Qty = (int)(CollQty.Value ?? 1),
            CostEach = CollCost.Value ?? 0,
            ValueEach = CollValue.Value ?? CollCost.Value ?? 0
        });
        SaveCollection();
        // Clears the form after adding; quantity goes back to 1, not empty.
        CollName.Text = ""; CollCost.Value = null; CollValue.Value = null; CollQty.Value = 1;
        ShowCollection();
    }
    private void RemoveCollection_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button b || b.Tag is not string id) return;
        _coll.RemoveAll(c => c.Id == id);
        SaveCollection();
        ShowCollection();
    }
    private async Task RefreshCollectionAsync()
    {
        ShowCollection();
        // Only items with a card id can be re-priced; items added by hand keep the values typed
        // in.
        var tracked = _coll.Where(c => c.CardId.Length > 0).ToList();
        if (tracked.Count == 0) return;
        StatusText.Text = "Updating card values…";
        foreach (var c in tracked)
        {
            // A failed item keeps its current value; it is still counted in the portfolio.
            try
            {
                var card = await CollectiblesData.PriceOfAsync(c.Game, c.CardId, c.Name, Green, Red, Muted);
                // A missing or zero price leaves the stored value unchanged.
                if (card is not null && card.PriceValue > 0) c.ValueEach = (decimal)card.PriceValue;
            }
            catch (Exception x) when (x is HttpRequestException or TaskCanceledException or JsonException) { }
        }
        // Saves and redraws once, after every tracked item has been tried.
        SaveCollection();
        ShowCollection();
        StatusText.Text = $"Card values updated {DateTime.Now:HH:mm}";
    }
    private void ShowCollection()
    {
        CollList.ItemsSource = _coll.OrderByDescending(c => c.ValueEach * c.Qty)
            .Select(c =>
            {
                // Cost 20 with value 25 gives 25%. With cost 0 the percentage shows 0 instead of
                // dividing by zero.
                decimal pl = (c.ValueEach - c.CostEach) * c.Qty, pct = c.CostEach > 0 ? (c.ValueEach / c.CostEach - 1) * 100 : 0;
                // Price the item one click away: StockX for sealed/graded goods, then what it really sells for on eBay.
                string q = c.Name.Split(" (")[0];
                return new CollRow(c.Id, c.Name,
                    $"{c.Category} · qty {c.Qty} · paid ${c.CostEach:N2} each" + (c.CardId.Length > 0 ? " · auto-priced" : ""),
                    $"${c.ValueEach * c.Qty:N2}",
                    $"{(pl >= 0 ? "+" : "-")}${Math.Abs(pl):N2} ({pct:+0;-0}%)",
                    pl >= 0 ? Green : Red, CollectiblesData.StockXSearch(q), CollectiblesData.EbaySold(q));
            }).ToList();
        // Cleared first, so each call replaces the stat tiles instead of adding more.
        CollStats.Children.Clear();
        // Totals weight each item by its quantity, matching the per-row amounts.
        decimal val = _coll.Sum(c => c.ValueEach * c.Qty), cost = _coll.Sum(c => c.CostEach * c.Qty);
        void Stat(string l, string v, IBrush fg)
        {
            CollStats.Children.Add(new StackPanel { Margin = new Thickness(0, 0, 26, 4), Children =
            {
                new TextBlock { Text = l, FontSize = 10.5, Foreground = Muted },
                new TextBlock { Text = v, FontSize = 18, FontWeight = FontWeight.Bold, Foreground = fg }
            } });
        }
        Stat("COLLECTION VALUE", $"${val:N2}", TextBrush);
        Stat("PAID", $"${cost:N2}", TextBrush);
        // Breaking even counts as profit and shows "+$0.00" in green.
        Stat("PROFIT / LOSS", $"{(val >= cost ? "+" : "-")}${Math.Abs(val - cost):N2}", val >= cost ? Green : Red);
        Stat("ITEMS", _coll.Sum(c => c.Qty).ToString(), TextBrush);
    }
}
