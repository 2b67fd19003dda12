using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace TalnoVio.Desktop;

/// <summary>
/// Currencies: every pair's price, cost and profit is turned into US dollars with the MID
/// price, because a raw trade settles in the pair's second currency - a yen profit on EURJPY
/// is the same kind of money as a rupee profit on EURINR, and until both are in dollars they
/// cannot be added up.
/// </summary>
public partial class ForexView
{
	private static readonly IBrush Green = B("#22C55E"), Red = B("#F85149"), Muted = B("#7D8590"),
		Amber = B("#F5B83D"), GreenBg = B("#14321F"), MutedBg = B("#1C2430"),
		RedBg = B("#3A1518"), AmberBg = B("#33280F");
	private double PositionPnlUsd(FxPosition p)
	{
		// A position whose pair has no mid or no quote counts as zero profit rather than failing.
		return _mids.TryGetValue(p.Pair, out double mid)
			&& _quotes.FirstOrDefault(q => q.Pair.Name == p.Pair) is { } q
				? ForexData.PnlUsd(Find(p.Pair), p.Long, p.Units, p.Entry, p.Long ? q.Bid : q.Ask, _mids)
				: 0;
	}

	// -------------------------------------------------------------- ticket ---
	private void Lots_Changed(object? s, NumericUpDownValueChangedEventArgs e)
	{
		if (TicketMath != null) UpdateTicketMath();
	}

	/// <summary>
	/// An empty lots box falls back to 0.1 lots, so the figures never show a zero-size trade.
	/// </summary>
	private double Units => (double)(LotsBox.Value ?? 0.1m) * _pair.LotSize;

	/// <summary>The SL/TP on the ticket as absolute prices (null where one was left blank).</summary>
	private (double? Sl, double? Tp) Stops(bool isLong, double price)
	{
		double slPips = (double)(SlBox.Value ?? 0), tpPips = (double)(TpBox.Value ?? 0);
		// A long's stop sits below the entry and its target above; a short flips both. With a
		// 0.0001 pip, a 20-pip stop on a long at 1.1000 is 1.0980.
		return (slPips > 0 ? price - (isLong ? 1 : -1) * slPips * _pair.Pip : null,
			tpPips > 0 ? price + (isLong ? 1 : -1) * tpPips * _pair.Pip : null);
	}

	/// <summary>
	/// What the ticket would cost in dollars, what it would gain or lose at the stop and
	/// target, and the spread's own price - so "0.10 lots of USDCHF" becomes "1 pip is $0.66
	/// and a 20-pip stop is $13.25", which is what a beginner is really deciding on.
	/// </summary>
	private void UpdateTicketMath()
	{
		// Without a quote for this pair or any mid price, dollar conversion is impossible, so
		// nothing is computed.
		if (_quotes.FirstOrDefault(q => q.Pair == _pair) is not { } q || _mids.Count == 0)
		{
			TicketMath.Text = "Waiting for prices…";
			return;
		}
		bool isLong = BuySide.IsChecked == true;
		double units = Units, pipValue = ForexData.PipValueUsd(_pair, units, _mids), margin = ForexData.MarginUsd(_pair, units, _mids),
			slPips = (double)(SlBox.Value ?? 0), tpPips = (double)(TpBox.Value ?? 0), price = isLong ? q.Ask : q.Bid;
		(double? sl, double? tp) = Stops(isLong, price);
		TicketMath.Text = $"{units:N0} units · 1 pip = ${pipValue:N2} · margin ${margin:N2} ({_pair.Leverage}:1)\n"
			+ $"Spread cost ≈ ${pipValue * _pair.TypicalSpreadPips:N2}\n"
			+ (sl.HasValue ? $"Stop {_pair.Format(sl.Value)} → risk ≈ ${pipValue * slPips:N2}\n" : "⚠ No stop-loss: losses are unlimited\n")
			+ (tp.HasValue ? $"Target {_pair.Format(tp.Value)} → reward ≈ ${pipValue * tpPips:N2}" + (slPips > 0
				? $" ({tpPips / slPips:0.0}:1 reward/risk)" : "") : "");
	}

	/// <summary>Sizes the trade from pips-at-risk, which is how traders actually plan (see the SL box).</summary>
	private void SizeIt_Click(object? s, RoutedEventArgs e)
	{
		double slPips = (double)(SlBox.Value ?? 0);
		if (slPips <= 0)
		{
			TicketMsg.Foreground = Amber; TicketMsg.Text = "Set a stop-loss in pips first: the calculator sizes the trade around it."; return;
		}
		double units = ForexData.UnitsForRisk(_pair, (double)(RiskBox.Value ?? 50), slPips, _mids);
		// The smallest tradable size is 0.01 lots, which is one hundredth of a lot in units.
		if (units < _pair.LotSize / 100)
		{
			TicketMsg.Foreground = Amber; TicketMsg.Text = "That risk is smaller than the smallest trade (0.01 lots) with this stop - widen the risk or tighten the stop."; return;
		}
		// Rounded to two decimals to match the 0.01-lot step, so the actual risk can differ
		// slightly from the requested amount.
		LotsBox.Value = (decimal)Math.Round(units / _pair.LotSize, 2);
		TicketMsg.Foreground = Green;
		TicketMsg.Text = $"Sized to {units / _pair.LotSize:0.00} lots: hitting a {slPips:0}-pip stop loses about ${RiskBox.Value:N0}.";
	}

	private void Place_Click(object? s, RoutedEventArgs e)
	{
		if (_quotes.FirstOrDefault(q => q.Pair == _pair) is not { } q)
		{
			TicketMsg.Text = "No price yet."; return;
		}
		bool buy = BuySide.IsChecked == true;
		double price = buy ? q.Ask : q.Bid;
		(double? sl, double? tp) = Stops(buy, price);
		// The order is frozen here, so changing the lots, side or stops after the prompt appears
		// does not alter what Confirm sends.
		_pending = (buy, Units, sl, tp);
		string where = UsingOanda ? (_oanda.Live ? "REAL MONEY on OANDA" : "your OANDA practice account") : "the SIMULATED practice account";
		ConfirmText.Text = $"{(buy ? "BUY" : "SELL")} {Units / _pair.LotSize:0.00} lots {_pair.Name} at about {_pair.Format(price)}"
			+ $"{(sl.HasValue ? $", stop {_pair.Format(sl.Value)}" : ", NO stop-loss")}"
			+ $"{(tp.HasValue ? $", target {_pair.Format(tp.Value)}" : "")} in {where}?";
		// Red text marks a real-money order; practice and simulated orders stay white.
		ConfirmText.Foreground = UsingOanda && _oanda.Live ? Red : Brushes.White;
		ConfirmBox.IsVisible = true;
	}

	private void Cancel_Click(object? s, RoutedEventArgs e)
	{
		_pending = null; ConfirmBox.IsVisible = false;
	}

	/// <summary>Opens the trade: straight to OANDA if connected, otherwise into the simulated account.</summary>
	private async void Confirm_Click(object? s, RoutedEventArgs e)
	{
		// Both the stored order and a quote for the ticket's pair are required; a second click
		// after the first has cleared _pending returns here, so one confirmation opens at most one
		// trade.
		if (_pending is not (var buy, var units, var sl, var tp) || _quotes.FirstOrDefault(q => q.Pair == _pair) is not { } q) return;
		ConfirmBox.IsVisible = false;
		// Cleared before the await so a repeated click during the network call cannot resend the
		// same order.
		_pending = null;
		string error;
		if (UsingOanda)
		{
			try
			{ error = await new ForexData.Oanda(_oanda).MarketOrderAsync(_pair, (long)(buy ? units : -units), sl, tp); }
			catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or TaskCanceledException)
			{ error = ex.Message; }
		}
		else error = ForexData.SimOpen(_sim, q, buy, units, sl, tp, _mids);
		// Both paths report failure as a non-empty string, so an empty string is the only success
		// signal.
		if (error.Length > 0)
		{
			TicketMsg.Foreground = Red; TicketMsg.Text = error; return;
		}
		TicketMsg.Foreground = Green;
		TicketMsg.Text = $"✅ {(buy ? "Bought" : "Sold")} {units / _pair.LotSize:0.00} lots {_pair.Name}.";
		Log.Trade($"💱 FX {(buy ? "BUY" : "SELL")} {units / _pair.LotSize:0.00} lots {_pair.Name} @ {_pair.Format(buy ? q.Ask : q.Bid)} ({(UsingOanda ? (_oanda.Live ? "OANDA LIVE" : "OANDA practice") : "simulated")})");
		await RefreshAsync();
	}

	private async void ClosePos_Click(object? s, RoutedEventArgs e)
	{
		// Only a button tagged with a non-empty trade id can close a position.
		if (s is not Button { Tag: string id } || id.Length == 0) return;
		if (UsingOanda)
		{
			try
			{
				await new ForexData.Oanda(_oanda).CloseTradeAsync(id);
				Log.Trade($"💱 FX closed OANDA trade {id}");
			}
			catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or TaskCanceledException)
			{ TicketMsg.Foreground = Red; TicketMsg.Text = ex.Message; }
		}
		else if (_sim.Positions.FirstOrDefault(c => c.Id == id) is { } p
			&& _quotes.FirstOrDefault(q => q.Pair.Name == p.Pair) is { } q)
		{
			FxClosed closed = ForexData.SimClose(_sim, p, q, "closed by you", _mids);
			Log.Trade($"💱 FX closed {(closed.Long ? "long" : "short")} {closed.Pair} ({(closed.PnlUsd >= 0 ? "+" : "-")}${Math.Abs(closed.PnlUsd):N2})");
		}
		await RefreshAsync();
	}
}
