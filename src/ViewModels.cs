using System.Runtime.CompilerServices;
using TalnoVio.Sources;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace TalnoVio.Desktop;

/// <summary>One member of Congress, with their filed reports and the trades parsed from them.</summary>
public sealed class PoliticianRow : Observable
{
    private Bitmap? _photo;
    private bool _copying;
    /// <summary>Set when this politician is being copied.</summary>
    public bool Copying { get => _copying; set => Set(ref _copying, value); }
    public required string Name { get; init; }
    public required string StateDst { get; init; }
    public string Chamber { get; init; } = "House";
    public string Party { get; init; } = "?";
    public string? Bioguide { get; init; }
    public string? Wiki { get; init; }

    public List<FilingLink> Filings { get; } = [];
    public List<CongressTrade> Trades { get; } = [];

    public string Initials => Palette.Initials(Name);
    /// <summary>
    /// Any party code other than D or R, including the "?" default, uses the independent brush.
    /// </summary>
    public IBrush PartyBrush => Party switch { "D" => Palette.Dem, "R" => Palette.Rep, _ => Palette.Ind };
    /// <summary>
    /// Any chamber value other than "Senate" is shown as House.
    /// </summary>
    public string Subtitle => $"{PartyName} · {District} · {(Chamber == "Senate" ? "Senate" : "House")}";
    public string PartyName => Party switch { "D" => "Democrat", "R" => "Republican", "I" => "Independent", _ => "Party unknown" };
    /// <summary>
    /// For House members, turns a four-plus character code into "state-district" and drops leading
    /// zeros: "CA05" becomes "CA-5", and "CA00" becomes "CA-0" because the padding restores one
    /// zero. Senate codes and shorter codes are shown unchanged.
    /// </summary>
    public string District => Chamber != "Senate" && StateDst.Length >= 4 ? StateDst[..2] + "-" + StateDst[2..].TrimStart('0').PadLeft(1, '0') : StateDst;
    public string Title => Chamber == "Senate" ? "Sen." : "Rep.";
    public int Buys => Trades.Count(t => t.TxType == "Buy");
    public int Sells => Trades.Count(t => t.Side == CongressSide.Sell);
    /// <summary>What a member is known by in the UI: trades when any are loaded, else filings.</summary>
    public string TradeCount => Trades.Count > 0 ? $"{Trades.Count} trades"
        : $"{Filings.Count} filing{(Filings.Count == 1 ? "" : "s")}";
    /// <summary>
    /// An empty Trades list is shown as still loading, not as zero trades.
    /// </summary>
    public string BuySell => Trades.Count > 0 ? $"{Buys} buys · {Sells} sells" : "reading…";
    /// <summary>
    /// With no filings this is DateTime.MinValue, so such members sort last when ordered newest
    /// first.
    /// </summary>
    public DateTime LastFiled => Filings.Count > 0 ? Filings.Max(f => f.Date) : DateTime.MinValue;
    public Bitmap? Photo { get => _photo; set => Set(ref _photo, value); }
    /// <summary>
    /// Filings and Trades are plain lists and raise no change events, so call this after changing
    /// Trades or the TradeCount and BuySell text stays stale.
    /// </summary>
    public void TradesChanged() { Raise(nameof(TradeCount)); Raise(nameof(BuySell)); }
}

/// <summary>One row of a member's scorecard: what they reported vs what copying it returns.</summary>
public sealed record LeaderboardRow(int Rank, PoliticianRow P, int Buys, string Their, IBrush TheirFg, string Copy, IBrush CopyFg, string WinRate, string Best);

/// <summary>One open-market insider purchase for the insider tab.</summary>
public sealed record InsiderRow(string Date, string Ticker, string Company, string Insider, string Role, IBrush RoleFg, string Bought, string Shares, bool Cluster, string? Url);
public sealed record ClusterRow(string Ticker, string Company, string Total, string Who);

/// <summary>One row of the roundups page: a member's most recent buys.</summary>
public sealed record TopPickRow(string Member, string Ticker, string Dates, string Their, IBrush TheirFg, string Copy, IBrush CopyFg);
