using System.Globalization;

namespace TalnoVio.Sources;

/// <summary>One transaction a member of Congress disclosed. Amounts are the disclosed range (AmountText) and its bounds.</summary>
public sealed record CongressTrade(string Member, string StateDst, string Owner, string Asset, string Ticker, bool IsStock,
    string TxType, CongressSide Side, DateTime TradeDate, DateTime Filed, decimal AmountLow, decimal AmountHigh, string AmountText)
{
    /// <summary>"$1,001 - $15,000" gives (1001, 15000); "Over $50,000,000" gives (50000001, 50000001).</summary>
    public static (decimal Low, decimal High) Range(string text)
    {
        var n = System.Text.RegularExpressions.Regex.Matches(text, @"\$\s*([\d,]+)").Select(m => Util.Dec(m.Groups[1].Value)).ToList();
        if (n.Count == 0) return (0, 0);
        var low = text.Contains("over", StringComparison.OrdinalIgnoreCase) ? n[0] + 1 : n[0];
        return (low, n.Count > 1 ? n[^1] : low);
    }

    /// <summary>The filings' wording ("P", "S (partial)", "Purchase", "Sale (Full)", "Exchange", …) as TxType and Side.</summary>
    public static (string TxType, CongressSide Side) Kind(string type) => type.Trim().ToUpperInvariant() switch
    {
        var t when t.StartsWith('P') => ("Buy", CongressSide.Buy),
        var t when t.StartsWith('E') => ("Exchange", CongressSide.Exchange),
        _ => ("Sell", CongressSide.Sell),
    };

    /// <summary>Dates as the filings print them: 01/31/2025.</summary>
    internal static DateTime Date(string s) =>
        DateTime.TryParse(s.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.Date : DateTime.MinValue;
}
