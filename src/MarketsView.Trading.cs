/*
 * Handles price alerts and manual order entry for the markets view. Alerts are changed by loading
 * the user config file, applying an edit, saving it, and then awaiting ConfigChanged; ShowAlerts
 * rebuilds the list afterwards. Orders take two steps: Review_Click fills _pending (and _advanced
 * via BuildAdvanced), ShowConfirm shows the confirm panel, and Confirm_Click sends the order. Any
 * change to side, unit, amount, order type or bracket calls ResetTicket, which clears _pending, so
 * Confirm_Click does nothing until the user reviews again. _executing blocks a second submit while
 * one is in flight, and each trade ends by reloading the holding and awaiting AfterTrade.
 */
using System.Net.Http;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace TalnoVio.Desktop;

public partial class MarketsView : UserControl
{
    // === PRICE ALERTS ========================================================
    // A "tell me when it hits this level" list, checked every minute.  A triggered alert
    // stays in the list as a record until you remove it.
    private void ShowAlerts()
    {
        // A price of 0 means no quote has loaded yet, so both the hint and the default target
        // depend on it.
        var price = _current?.Price ?? 0;
        AlertHint.Text = price > 0
            ? $"Get a pop-up when {_symbol} reaches a price. It's {LineChart.FormatValue(price)} now — " +
              $"type a higher price for \"rises to\", lower for \"falls to\". Checked every minute while the app is open."
            : "Pick a stock or coin, then set a price.";
        // The field is filled only when it is empty or zero, so a typed target is not overwritten.
        // Rounding keeps 2 decimals at or above 1 and 6 below it, so 0.0001234567 becomes
        // 0.000123.
        if (price > 0 && AlertPrice.Value is null or 0)
            AlertPrice.Value = (decimal)Math.Round(price, price >= 1 ? 2 : 6);
        // Uses the host's in-memory config when a host exists; otherwise it reads the user config
        // file directly.
        var alerts = _host?.Config.Alerts ?? BotConfig.Load(BotHost.EnsureUserConfig()).Alerts;
        // false sorts before true, so untriggered alerts come first, each group newest first.
        AlertList.ItemsSource = alerts
            .OrderBy(a => a.Triggered.HasValue)
            .ThenByDescending(a => a.Created)
            .Select(a => new AlertRow(a, a.Symbol,
                (a.Above ? "rises to" : "falls to") + " " + LineChart.FormatValue((double)a.Price),
                a.Triggered is { } t ? $"✔ hit {t:MMM d, HH:mm}" : "watching",
                a.Triggered is not null ? Palette.Green : Palette.Muted)).ToList();
    }

    private async void SetAlert_Click(object? sender, RoutedEventArgs e)
    {
        var target = AlertPrice.Value ?? 0m;
        var current = (decimal)(_current?.Price ?? 0);
        if (target <= 0 || current <= 0)
        {
            AlertHint.Text = "Enter a price above zero (and wait for the chart to load).";
            return;
        }
        // The direction comes from the target's position against the live price. At 100, a target
        // of 110 gives Above = true ("rises to"). A target equal to the price gives Above = false.
        var alert = new PriceAlert { Symbol = _symbol, Price = target, Above = target > current };
        await EditConfigAsync(cfg => cfg.Alerts.Add(alert));
        Log.Info($"Alert set: {_symbol} {(alert.Above ? "rises to" : "falls to")} {LineChart.FormatValue((double)target)}");
        ShowAlerts();
    }

    private async void RemoveAlert_Click(object? sender, RoutedEventArgs e)
    {
        if (AlertList.SelectedItem is not AlertRow row) return;
        // Removal matches on Id, so another alert with the same symbol and price stays.
        await EditConfigAsync(cfg => cfg.Alerts.RemoveAll(a => a.Id == row.Alert.Id));
        ShowAlerts();
    }

    /// <summary>
    /// Awaited after every config save made here, so listeners can reload the saved settings.
    /// </summary>
    public System.Func<Task>? ConfigChanged { get; set; }

    /// <summary>
    /// Reads a fresh copy from disk, applies the edit and saves it. _host.Config is not touched
    /// here; ConfigChanged, if set, is how the rest of the app learns of the change.
    /// </summary>
    private async Task EditConfigAsync(Action<BotConfig> edit)
    {
        var path = BotHost.EnsureUserConfig();
        var cfg = BotConfig.Load(path);
        edit(cfg);
        cfg.Save(path);
        if (ConfigChanged is not null) await ConfigChanged();
    }

    /// <summary>
    /// Turns large values into short labels: 2,500,000 becomes "2.5M", 1,234 becomes "1.2K" (one
    /// decimal for thousands), and 999 stays "999".
    /// </summary>
    private static string Compact(double v) => v >= 1e9 ? $"{v / 1e9:0.##}B" : v >= 1e6 ? $"{v / 1e6:0.##}M" : v >= 1e3 ? $"{v / 1e3:0.#}K" : v.ToString("0");

    // === PLACING ORDERS ======================================================
    // A deliberate double-tap (Review → Confirm) over Alpaca's orders
    // (market, limit, stop, stop-limit, trailing stop), optionally with a
    // take-profit/stop-loss bracket.
    private bool CanTrade { get { var h = _host; return h is { DryRun: false } && (_host!.Alpaca.HasKeys || _host.Alpaca.Sim is not null); } }
    private Side SelectedSide => SellSide.IsChecked == true ? Side.Sell : Side.Buy;
    /// <summary>
    /// A null IsChecked also counts as dollars; only an explicit false means shares.
    /// </summary>
    private bool InDollars => UnitDollars.IsChecked != false;   // checked = dollars (the default); else shares

    private void UpdateTradePanel()
    {
        TradeSymText.Text = _symbol;
        // Arm order matters: Live is tested first, so a live host never shows a practice badge,
        // and Sim is tested before plain paper. A null host or a DryRun host falls through to
        // watch-only.
        var (mode, fg, bg) = _host switch
        {
            { Live: true } => ("LIVE · REAL MONEY", Palette.Red, Palette.RedBg),
            { DryRun: false, Alpaca.Sim: not null } => ("SIMULATED · PRACTICE", Palette.Amber, Palette.AmberBg),
            { DryRun: false } => ("PAPER", Palette.Green, Palette.GreenBg),
            _ => ("WATCH ONLY", Palette.Muted, Palette.MutedBg),
        };
        TradeModeText.Text = mode;
        TradeModeText.Foreground = fg;
        TradeModeBadge.Background = bg;
        // Both buttons stay disabled while an order is being sent.
        ReviewButton.IsEnabled = CanTrade && !_executing;
        SellAllButton.IsEnabled = CanTrade && !_executing;
        if (!CanTrade) TradeNote.Text = "Add your Alpaca keys in Settings and pick Paper or Live mode to trade. Paper = practice money.";
        else if (string.IsNullOrEmpty(TradeNote.Text) || TradeNote.Text.StartsWith("Add your Alpaca"))
            TradeNote.Text = "Market order. Stock orders placed while the market is closed fill at the next open. Manual trades are yours - the bot's stop-loss doesn't manage them.";
    }

    /// <summary>
    /// The combo-box index maps onto the enum in order; -1 (nothing selected) is clamped to 0.
    /// </summary>
    private OrderType SelectedType => (OrderType)Math.Max(0, OrderTypeBox.SelectedIndex);

    private void OrderType_Changed(object? sender, SelectionChangedEventArgs e)
    {
        const decimal DefaultTrailPercent = 5;
        if (PricePanel is null) return;            // fires while the controls are still being built
        var type = SelectedType;
        PricePanel.IsVisible = type != OrderType.Market;
        LimitPanel.IsVisible = type is OrderType.Limit or OrderType.StopLimit;
        StopPanel.IsVisible = type is OrderType.Stop or OrderType.StopLimit or OrderType.TrailingStop;
        StopLabel.Text = type == OrderType.TrailingStop ? "Trail %" : "Stop price";
        var price = (decimal)(_current?.Price ?? 0);
        if (price > 0)
        {
            var buy = SelectedSide == Side.Buy;
            // The limit default is 2% below the price for a buy and 2% above for a sell, with 4
            // decimals under 10. A buy at 50 gives 49.00. It is set only when the box is empty or
            // zero.
            if (LimitPanel.IsVisible && LimitBox.Value is 0 or null) LimitBox.Value = Math.Round(price * (buy ? 0.98m : 1.02m), price < 10 ? 4 : 2);
            // Unlike the limit, the stop box is overwritten on every type change: 5 for a trailing
            // stop, else 2% above the price for a buy or 5% below for a sell. A sell at 8 gives
            // 7.6000.
            if (type == OrderType.TrailingStop) StopBox.Value = DefaultTrailPercent;
            else if (StopPanel.IsVisible) StopBox.Value = Math.Round(price * (buy ? 1.02m : 0.95m), price < 10 ? 4 : 2);
        }
        // Changing the type discards any reviewed order.
        ResetTicket();
    }

    private void Bracket_Changed(object? sender, RoutedEventArgs e)
    {
        if (BracketPanel is null) return;
        BracketPanel.IsVisible = BracketBox.IsChecked == true;
        var price = (decimal)(_current?.Price ?? 0);
        if (BracketPanel.IsVisible && price > 0)
        {
            // Each time the bracket is switched on, the legs are reset to 10% above and 5% below
            // the price, e.g. 200 gives 220.00 and 190.00.
            TakeProfitBox.Value = Math.Round(price * 1.10m, price < 10 ? 4 : 2);
            StopLossBox.Value = Math.Round(price * 0.95m, price < 10 ? 4 : 2);
        }
        ResetTicket();
    }

    /// <summary>Your open (working) orders — resting limits, rule triggers and live bracket legs.</summary>
    private async Task ShowOrdersAsync()
    {
        if (_host is null) return;
        try
        {
            var orders = await _host.Alpaca.GetOpenOrdersAsync();
            // Shows a dollar amount when the order has a notional, else the quantity, plus
            // whichever limit, stop or trail values are set.
            OrderList.ItemsSource = orders.Select(o => new OrderRow(o.Id,
                $"{o.Side} {(o.Notional is decimal n ? $"${n:N2}" : $"{o.Qty:0.######}")} {o.Symbol} · {o.Type}" +
                (o.LimitPrice is decimal lp ? $" limit {lp:0.####}" : "") + (o.StopPrice is decimal sp ? $" stop {sp:0.####}" : "") +
                (o.TrailPercent is decimal tp ? $" trail {tp:0.##}%" : ""),
                $"{o.Status}{(o.Note.Length > 0 ? " · " + o.Note : "")} · placed {o.Created:MMM d HH:mm}")).ToList();
            // Only shown when the fetch succeeded with no orders; failures set their own text
            // below.
            OrdersEmpty.IsVisible = orders.Count == 0;
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or TaskCanceledException)
        {
            OrdersEmpty.Text = "Couldn't load orders: " + AlpacaMessage(ex.Message);
            OrdersEmpty.IsVisible = true;
        }
    }

    private async void CancelResting_Click(object? sender, RoutedEventArgs e)
    {
        // The order id travels in the row button's Tag.
        if (sender is not Button btn || btn.Tag is not string id || _host is null) return;
        try { await _host.Alpaca.CancelOrderAsync(id); Log.Info("Order canceled."); }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or TaskCanceledException)
        { Log.Error("Cancel failed: " + AlpacaMessage(ex.Message)); }
        // The list is reloaded whether or not the cancel succeeded.
        await ShowOrdersAsync();
    }

    /// <summary>The order ticket as it stands — or <c>null</c> for a plain market order.</summary>
    private OrderRequest? BuildAdvanced(Side side, decimal amount)
    {
        var type = SelectedType;
        // A bracket box checked on a sell is ignored.
        var bracket = BracketBox.IsChecked == true && side == Side.Buy;     // bracket legs are for entries
        var gtc = GtcBox.IsChecked == true;
        // A null result sends Confirm_Click down the simple SubmitOrderAsync path.
        if (type == OrderType.Market && !bracket && !gtc) return null;       // a plain market order needs none of this

        var crypto = MarketData.IsCrypto(_symbol);
        var price = (decimal)(_current?.Price ?? 0);
        decimal? notional = InDollars ? amount : null;
        decimal? qty = InDollars ? null : amount;
        // Anything but a plain market order (and every bracket) goes by quantity, so convert a
        // dollar amount: whole shares for stocks, six decimals for crypto.
        if (InDollars && (type != OrderType.Market || bracket) && price > 0)
        {
            // Uses the limit price for limit and stop-limit orders when one is set, else the last
            // price.
            var refPrice = type is OrderType.Limit or OrderType.StopLimit
                && LimitBox.Value is > 0 ? LimitBox.Value!.Value : price;
            notional = null;
            // $1,000 at 333 gives 3 shares. $100 of crypto at 30,000 gives 0.003333. When the
            // price is 0, this block is skipped and the dollar amount stays as a notional.
            qty = crypto ? Math.Floor(amount / refPrice * 1_000_000m) / 1_000_000m : Math.Floor(amount / refPrice);
            // Review_Click catches this and shows the message in TradeNote.
            if (qty <= 0) throw new InvalidOperationException($"${amount:N2} is less than one share at {refPrice:0.##}.");
        }
        // The limit price is sent only while its panel is visible. The stop box feeds the stop
        // price for stop types and the trail percent for trailing stops.
        return new OrderRequest(crypto ? MarketData.Normalize(_symbol) : _symbol, side, crypto, type, qty, notional,
            LimitPanel.IsVisible && PricePanel.IsVisible ? LimitBox.Value : null,
            type is OrderType.Stop or OrderType.StopLimit ? StopBox.Value : null,
            type == OrderType.TrailingStop ? StopBox.Value : null,
            bracket ? TakeProfitBox.Value : null, bracket ? StopLossBox.Value : null, gtc);
    }

    /// <summary>Clears the pending order + confirm panel — called whenever something changes.</summary>
    private void ResetTicket()
    {
        _pending = null;
        _advanced = null;
        ConfirmPanel.IsVisible = false;
        ReviewButton.IsVisible = true;
    }

    private async Task LoadHoldingAsync()
    {
        // Cleared first so a failed fetch leaves no stale holding or Sell All button.
        _holding = null;
        HoldingText.Text = "";
        SellAllButton.IsVisible = false;
        if (!CanTrade) return;
        try
        {
            // Both sides are normalized so symbols in different forms still match.
            var key = Util.Norm(_symbol);
            var positions = await _host!.Alpaca.GetPositionsAsync();
            _holding = positions.FirstOrDefault(p => Util.Norm(p.Symbol) == key);
            if (_holding is not null)
            {
                HoldingText.Text = $"You own {_holding.Qty:0.######} · ${_holding.MarketValue:N2} · {_holding.UnrealizedPlPct * 100:+0.0;-0.0;0.0}%";
                SellAllButton.IsVisible = true;
            }
            else HoldingText.Text = "You don't own any yet.";
        }
        catch { HoldingText.Text = ""; }
    }

    /// <summary>
    /// Changing side, unit or amount invalidates the reviewed order and refreshes the estimate.
    /// </summary>
    private void Side_Click(object? sender, RoutedEventArgs e) { ResetTicket(); UpdateEstimate(); }
    private void Unit_Click(object? sender, RoutedEventArgs e) { ResetTicket(); UpdateEstimate(); }
    private void Amount_Changed(object? sender, NumericUpDownValueChangedEventArgs e) { ResetTicket(); UpdateEstimate(); }

    private void UpdateEstimate()
    {
        var amount = AmountBox.Value ?? 0;
        var price = (decimal)(_current?.Price ?? 0);
        // In dollars, $100 at 25 shows "≈ 4 shares". In shares, 4 at 25 shows "≈ $100.00".
        EstimateText.Text = price <= 0 || amount <= 0 ? ""
            : InDollars ? $"≈ {amount / price:0.####} {(MarketData.IsCrypto(_symbol) ? "coins" : "shares")} at {LineChart.FormatValue((double)price)}"
            : $"≈ ${amount * price:N2} at {LineChart.FormatValue((double)price)}";
        ReviewButton.Content = "Review " + (SelectedSide == Side.Buy ? "buy" : "sell");
    }

    private void Review_Click(object? sender, RoutedEventArgs e)
    {
        var amount = AmountBox.Value ?? 0;
        if (amount <= 0) { TradeNote.Text = "Enter an amount above zero."; return; }
        var side = SelectedSide;
        try { _advanced = BuildAdvanced(side, amount); }
        catch (InvalidOperationException ex) { TradeNote.Text = ex.Message; return; }
        // The tuple holds side, dollar amount, quantity and a sell-all flag. It is set even when
        // _advanced exists, because Confirm_Click needs _pending to proceed.
        _pending = InDollars ? (side, amount, null, false) : (side, null, amount, false);

        if (_advanced is not null) { ShowConfirm(_advanced.Describe(), side == Side.Sell); return; }

        var what = InDollars ? $"${amount:N2} of {_symbol}" : $"{amount:0.######} {_symbol}";
        ShowConfirm((side == Side.Buy ? "BUY" : "SELL") + " " + what + " at market", isSell: side == Side.Sell);
    }

    private void SellAll_Click(object? sender, RoutedEventArgs e)
    {
        if (_holding is null) return;
        // Sell-all carries no amount; Confirm_Click closes the whole position instead.
        _pending = (Side.Sell, null, null, true);
        _advanced = null;
        ShowConfirm($"SELL ALL {_holding.Qty:0.######} {_symbol} (~${_holding.MarketValue:N2}) at market", isSell: true);
    }

    private void ShowConfirm(string action, bool isSell)
    {
        // Sim is checked before plain paper, matching the badge wording.
        var acct = _host switch { { Live: true } => "your LIVE account — this uses REAL MONEY", { Alpaca.Sim: not null } => "your SIMULATED practice account (no real money)", _ => "your PAPER (practice) account" };
        ConfirmText.Text = action + " on " + acct + "?";
        // The "go" style is used only for buys off a live account; any sell or any live order gets
        // "danger".
        ConfirmButton.Classes.Set("go", !isSell && _host is not { Live: true });
        ConfirmButton.Classes.Set("danger", isSell || _host is { Live: true });
        ConfirmPanel.IsVisible = true;
        ReviewButton.IsVisible = false;
    }

    private void CancelOrder_Click(object? sender, RoutedEventArgs e) { ResetTicket(); }

    private async void Confirm_Click(object? sender, RoutedEventArgs e)
    {
        // Proceeds only with a reviewed order, trading allowed, and no send already running.
        if (_pending is not { } order || !CanTrade || _executing) return;
        _executing = true;
        ConfirmPanel.IsVisible = false;
        TradeNote.Text = "Sending order…";
        // With _executing set, this disables Review and Sell All until the finally block.
        UpdateTradePanel();

        var alpaca = _host!.Alpaca;
        var symbol = _symbol;
        var crypto = MarketData.IsCrypto(symbol);
        try
        {
            // An advanced ticket takes priority over sell-all and the simple path.
            if (_advanced is { } adv)
            {
                var id = await alpaca.PlaceOrderAsync(adv);
                // The log shows the first 8 characters of the id, or the whole id if it is
                // shorter.
                var msg = $"Manual order placed: {adv.Describe()} (order {id[..Math.Min(8, id.Length)]})";
                if (adv.Type == OrderType.Market) Log.Trade(msg);
                else Log.Info(msg + " - waiting to fill; see Orders.");
                _advanced = null;
            }
            else if (order.SellAll) { await alpaca.ClosePositionAsync(symbol); Log.Trade($"Manual SELL ALL {symbol}"); }
            else
            {
                var notional = order.Notional;
                var qty = order.Qty;
                // Dollar stock orders are checked against the asset first. If it can't trade
                // fractions, the amount becomes whole shares: $250 at 60 gives 4, while $50 at 60
                // throws.
                if (notional is { } usd && !crypto)
                {
                    var asset = await alpaca.GetAssetAsync(symbol);
                    if (asset is null || !asset.Tradable) throw new InvalidOperationException(symbol + " isn't tradable on Alpaca.");
                    if (!asset.Fractionable)
                    {
                        var price = (decimal)(_current?.Price ?? 0);
                        var whole = price > 0 ? Math.Floor(usd / price) : 0m;
                        if (whole < 1) throw new InvalidOperationException($"{symbol} only trades in whole shares and ${usd:N2} is less than one share.");
                        notional = null;
                        qty = whole;
                    }
                }
                var id = await alpaca.SubmitOrderAsync(crypto ? MarketData.Normalize(symbol) : symbol, order.Side, crypto, notional, qty);
                var what = notional is decimal d ? $"${d:N2} of {symbol}" : $"{qty:0.######} {symbol}";
                Log.Trade($"Manual {(order.Side == Side.Buy ? "BUY" : "SELL")} {what} (order {id[..Math.Min(8, id.Length)]})");
            }
            TradeNote.Text = "Order sent. ✔";
        }
        catch (Exception ex)
        {
            // Any exception ends up here; its Alpaca message is shown on the ticket and written to
            // the log.
            var msg = AlpacaMessage(ex.Message);
            TradeNote.Text = "Order failed: " + msg;
            Log.Error($"Manual order for {symbol} failed: {msg}");
        }
        finally
        {
            // Resets state even on failure so the ticket can be used again.
            _executing = false;
            _pending = null;
            ReviewButton.IsVisible = true;
            UpdateTradePanel();
        }

        await Task.Delay(1500);          // give Alpaca a moment to register the fill
        await LoadHoldingAsync();
        // Runs after both successful and failed orders, once the holding has been reloaded.
        if (AfterTrade is not null) await AfterTrade();
    }

    /// <summary>Pulls the human message out of an Alpaca error body (<c>HTTP 403: {"message":…}</c>).</summary>
    private static string AlpacaMessage(string raw)
    {
        // For input like HTTP 403: {"message":"insufficient buying power"}, this returns
        // "insufficient buying power". Text with no brace, invalid JSON or an empty message comes
        // back unchanged.
        var brace = raw.IndexOf('{');
        if (brace < 0) return raw;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(raw[brace..]);
            var message = Util.Str(doc.RootElement, "message");
            return message is { Length: > 0 } ? message : raw;
        }
        catch (System.Text.Json.JsonException) { return raw; }
    }
}
