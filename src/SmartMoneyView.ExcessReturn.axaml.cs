using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace TalnoVio.Desktop;

/// <summary>Smart Money hub: politicians, the board, insiders, funds, firms, crypto whales, BTC flows
/// and the White House leadership watchlist.</summary>
public partial class SmartMoneyView : UserControl
{
    private static readonly HashSet<string> NotableTokens = new(StringComparer.OrdinalIgnoreCase)
    { "USDC","USDT","DAI","USDS","PYUSD","USD1","WETH","WBTC","cbBTC","stETH","wstETH","rETH",
      "weETH","cbETH","WLFI","TRUMP","ENA","ONDO","LDO","ARB","OP","MATIC","POL","SKY","MKR" };

    /// <summary>Return of <paramref name="px"/> minus <paramref name="spy"/> over the
    /// same window (from the signal date to latest), as a fraction. Returns null if either
    /// has no close on or after that date.</summary>
    internal static double? ExcessReturn(System.Collections.Generic.SortedList<System.DateTime, double> px,
        System.Collections.Generic.SortedList<System.DateTime, double> spy, System.DateTime from)
    {
        var a = PriceHistory.CloseOnOrAfter(px, from);
        var s = PriceHistory.CloseOnOrAfter(spy, from);
        if (a is null || s is null) return null;
        // Both returns use their own series' close on or after the signal date, so a gap in one
        // series can start its window on a later day than the other. Example: the pick moves 100
        // to 120 (+20%) while the benchmark moves 400 to 440 (+10%), giving 0.10.
        return PriceHistory.Latest(px) / a.Value - 1d - (PriceHistory.Latest(spy) / s.Value - 1d);
    }

    /// <summary>
    /// Sections are positive, negative, zero, so a gain shows a plus sign. Example: 0.1234 prints
    /// "+12.3%".
    /// </summary>
    internal static string Pct(double v) => $"{v * 100:+0.0;-0.0;0.0}%";

    /// <summary>
    /// Zero counts as green.
    /// </summary>
    internal static IBrush ExcessBrush(double v) => v >= 0 ? Palette.Green : Palette.Red;
}
