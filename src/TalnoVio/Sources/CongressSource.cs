using System.Text.Json;
using System.Text.RegularExpressions;

namespace TalnoVio.Sources;

/// <summary>
/// Congress trades from Quiver Quantitative's live congress-trading feed (api.quiverquant.com), used
/// instead of the House and Senate sites when a Quiver key is set. The rules shared with
/// HouseSource and SenateSource (who is followed, how small and how old a trade may be) live here.
/// </summary>
public sealed class CongressSource(CongressConfig cfg) : ISignalSource
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    public string Name => "Congress";
    public TimeSpan Interval => TimeSpan.FromSeconds(cfg.ScanEverySeconds);

    public async Task<List<Signal>> FetchAsync(CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, "https://api.quiverquant.com/beta/live/congresstrading");
        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + BotConfig.Secret("QUIVER_API_KEY", cfg.QuiverApiKey));
        req.Headers.TryAddWithoutValidation("Accept", "application/json");
        using var resp = await Http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        var signals = new List<Signal>();
        foreach (var r in doc.RootElement.EnumerateArray())
        {
            var (tx, side) = CongressTrade.Kind(Util.Str(r, "Transaction"));
            var (low, high) = CongressTrade.Range(Util.Str(r, "Range"));
            var t = new CongressTrade(Util.Str(r, "Representative"), "", "", Util.Str(r, "Description"), Util.Str(r, "Ticker"),
                Util.Str(r, "TickerType") is "ST" or "", tx, side, CongressTrade.Date(Util.Str(r, "TransactionDate")),
                CongressTrade.Date(Util.Str(r, "ReportDate")), low, high, Util.Str(r, "Range"));
            if (ToSignal(Name, $"{t.Member}:{t.Filed:yyyyMMdd}", t, cfg) is { } s) signals.Add(s);
        }
        return signals;
    }

    /// <summary>A followed member's stock buy or sell, big and recent enough, as a signal; otherwise null.</summary>
    internal static Signal? ToSignal(string source, string filing, CongressTrade t, CongressConfig cfg)
    {
        if (!t.IsStock || !Util.IsTicker(t.Ticker) || t.Side == CongressSide.Exchange || t.AmountLow < cfg.MinAmountUsd
            || t.Filed < DateTime.Today.AddDays(-cfg.MaxReportAgeDays) || !Follows(cfg, t.Member)) return null;
        var side = t.Side == CongressSide.Buy ? Side.Buy : Side.Sell;
        return new Signal
        {
            Id = $"{source}:{filing}:{t.Ticker}:{side}", Source = source, Actor = t.Member, Symbol = t.Ticker, Side = side,
            Asset = AssetClass.Stock, ValueUsd = t.AmountLow, EventDate = t.TradeDate,
            // Bigger disclosed ranges weigh more: the minimum counts 1, ten times it 2.
            Score = cfg.Weight * (1 + Math.Log10(Math.Max(1, (double)t.AmountLow / (double)Math.Max(cfg.MinAmountUsd, 1)))),
        };
    }

    /// <summary>Everyone when the list is empty; else a name on it, compared without case, titles ("Rep.", "Sen.",
    /// "Hon."), "(D-XX)" suffixes and middle initials.</summary>
    internal static bool Follows(CongressConfig cfg, string member)
    {
        static string Key(string n) => string.Join(' ', Regex.Replace(n, @"\([DRI]-[A-Z]{2}\d*\)|\b(?:Rep|Sen|Hon)\b\.?|[.,]", " ", RegexOptions.IgnoreCase)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(w => w.Length > 1)).ToUpperInvariant();
        return cfg.FollowPoliticians.Count == 0 || cfg.FollowPoliticians.Any(f => Key(f) == Key(member));
    }
}
