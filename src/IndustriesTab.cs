/*
 * Builds a fixed catalog of themed industries, each with a ticker basket and a news query, and
 * measures each one's current state. PulseAsync fetches monthly bars for every basket ticker in
 * parallel, then fetches headlines for the industry's query. It averages the tickers' 1-, 3- and
 * 12-bar returns and counts headlines in the last two 7-day windows. It also averages headline
 * tone over 30 days and packs everything into an IndustryPulse. IndustryPulse derives the buzz
 * change and a blended score from those stored figures.
 */
using System.Net.Http;
using System.Text.Json;
using System.Xml;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace TalnoVio.Desktop;

/// <summary>Pin a theme to every relevant stock. Proxies for private companies (e.g. OnlyFans) are listed too.</summary>
public sealed record Industry(string Group, string Name, string[] Tickers, string NewsQuery, string Note = "");

public static class IndustriesData
{
    /// <summary>
    /// A ticker may appear in several industries (RICK, HOOD), so the same symbol is fetched once
    /// per industry that lists it.
    /// </summary>
    public static readonly Industry[] All =
    [
        new("Vice & adult", "OnlyFans & creator platforms", ["RICK", "PLBY"], "OnlyFans OR Fansly", "OnlyFans (Fenix International) is private: its revenue and creator payouts come out once a year in UK filings. News buzz is the live signal; RICK/PLBY are the closest listed adult-business proxies."),
        new("Vice & adult", "Adult entertainment (clubs & brands)", ["RICK", "PLBY"], "\"adult entertainment\" industry", "RCI Hospitality (clubs) and Playboy are the main US-listed names."),
        new("Vice & adult", "Dating apps", ["MTCH", "BMBL", "GRND"], "Tinder OR Bumble OR Hinge dating app", "Match Group (Tinder, Hinge), Bumble, Grindr."),
        new("Vice & adult", "Gambling & sports betting", ["DKNG", "FLUT", "MGM", "CZR", "PENN"], "sports betting OR online casino", "DraftKings, FanDuel (Flutter), casinos."),
        new("Vice & adult", "Prediction markets", ["HOOD", "CME", "ICE"], "Kalshi OR Polymarket", "Kalshi/Polymarket are private; Robinhood and the big exchanges are listed proxies."),
        new("Vice & adult", "Cannabis", ["MSOS", "TLRY", "CGC", "ACB"], "cannabis industry OR marijuana rescheduling", "US multi-state operators ETF + Canadian LPs."),
        new("Vice & adult", "Alcohol", ["BUD", "STZ", "DEO", "SAM"], "alcohol sales OR beer sales", "Big brewers & spirits."),
        new("Vice & adult", "Tobacco & nicotine", ["MO", "PM", "BTI"], "Zyn OR vaping OR tobacco sales", "Includes nicotine pouches (Zyn)."),
        new("Vice & adult", "Firearms", ["RGR", "SWBI", "AOUT"], "gun sales", "Ruger, Smith & Wesson, Outdoor Holding."),

        new("Hype themes", "Artificial intelligence", ["NVDA", "MSFT", "PLTR", "AVGO"], "AI stocks OR artificial intelligence spending"),
        new("Hype themes", "Crypto", ["COIN", "MSTR", "IBIT", "HOOD"], "bitcoin OR crypto market"),
        new("Hype themes", "Nuclear energy", ["CCJ", "CEG", "OKLO", "SMR"], "nuclear power OR small modular reactor"),
        new("Hype themes", "Space", ["RKLB", "ASTS", "LUNR"], "space stocks OR SpaceX"),
        new("Hype themes", "Quantum computing", ["IONQ", "RGTI", "QBTS"], "quantum computing"),
        new("Hype themes", "Weight-loss drugs (GLP-1)", ["LLY", "NVO", "HIMS"], "Ozempic OR Zepbound OR GLP-1"),
        new("Hype themes", "Electric vehicles", ["TSLA", "RIVN", "LCID"], "electric vehicle sales"),
        new("Hype themes", "Meme stocks", ["GME", "AMC"], "meme stocks"),
        new("Hype themes", "Drones & defense tech", ["AVAV", "KTOS", "LMT"], "drone defense contracts"),

        new("Consumer & culture", "Social media", ["META", "SNAP", "PINS", "RDDT"], "social media users OR TikTok"),
        new("Consumer & culture", "Streaming", ["NFLX", "SPOT", "ROKU", "DIS"], "streaming subscribers"),
        new("Consumer & culture", "Video games", ["TTWO", "EA", "RBLX", "NTDOY"], "video game sales OR GTA 6"),
        new("Consumer & culture", "Luxury", ["LVMUY", "RACE", "TPR"], "luxury spending"),
        new("Consumer & culture", "Fast food", ["MCD", "CMG", "WING", "SBUX"], "fast food prices OR restaurant traffic"),
        new("Consumer & culture", "Travel & cruises", ["BKNG", "ABNB", "DAL", "CCL"], "travel demand OR airline bookings"),
        new("Consumer & culture", "Sneakers & apparel", ["NKE", "DECK", "ONON", "LULU"], "sneaker sales OR Nike"),
        new("Consumer & culture", "Homebuilders", ["DHI", "LEN", "PHM"], "housing market OR mortgage rates"),
        new("Consumer & culture", "Fitness", ["PTON", "PLNT"], "gym memberships OR fitness industry"),
    ];

    /// <summary>
    /// This is recomputed from All on every access rather than cached.
    /// </summary>
    public static string[] Groups => All.Select(i => i.Group).Distinct().ToArray();

    /// <summary>Trailing n-bar return, or null when there aren't enough bars.</summary>
    static double? Ret(List<Candle> bars, int back) =>
        bars.Count > back && bars[^(back + 1)].Close > 0
            ? (bars[^1].Close / bars[^(back + 1)].Close - 1) * 100 : null;

    /// <summary>Pulse for one industry: basket returns over 1M/3M/1Y (plus a per-ticker 1M for breadth) and
    /// news buzz (7d vs prior 7d) blended with aggregate tone.</summary>
    public static async Task<IndustryPulse> PulseAsync(Industry ind)
    {
        // Return profiles for every basket ticker are independent fetches; run in parallel
        var rets = new Dictionary<string, (double?, double?, double?)>();
        // Each ticker's fetch runs as its own task. Only the listed network, timeout and JSON
        // exceptions are swallowed per ticker; any other exception surfaces through WhenAll and
        // fails the whole pulse.
        await Task.WhenAll(ind.Tickers.Select(async t =>
        {
            try
            {
                // The bars are monthly, so a trailing 1, 3 or 12 bars means 1M, 3M and 1Y. For
                // example, with 13 or more bars, a last close of 110 and a close 12 bars earlier
                // of 100, Ret(bars, 12) gives 10.
                var bars = await MarketData.MonthlyAsync(t);
                // The tasks write concurrently, and Dictionary is not thread-safe, hence the lock.
                // A failed ticker simply never gets an entry.
                lock (rets) rets[t] = (Ret(bars, 1), Ret(bars, 3), Ret(bars, 12));
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException) { }
        }));
        // Averages one horizon across the tickers that have a value for it. For example, 1M
        // returns of 4, null and -2 give 1. It returns null when no ticker produced that horizon.
        double? Avg(Func<(double?, double?, double?), double?> f)
        {
            // rets.Values is read only after WhenAll completes, so no lock is needed here.
            var vals = rets.Values.Select(f).Where(x => x != null).Select(x => x!.Value).ToList();
            return vals.Count > 0 ? vals.Average() : null;
        }

        // This starts empty, so a failed news fetch yields zero counts, zero tone and an
        // incomplete buzz flag instead of an error.
        var news = new List<(DateTime t, string title, string source, string link)>();
        try { news = await TrendsData.NewsAsync(ind.NewsQuery); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or XmlException) { }
        var now = DateTime.Now;
        // This week covers the interval (now−7d, now] and last week covers (now−14d, now−7d]. The
        // two windows never overlap or double-count a headline.
        int thisWeek = news.Count(n => n.t > now.AddDays(-7));
        int lastWeek = news.Count(n => n.t <= now.AddDays(-7) && n.t > now.AddDays(-14));
        var recent = news.Where(n => n.t > now.AddDays(-30)).ToList();
        // A tone of 0 is used when no headline is newer than 30 days, so it adds nothing to Score.
        double tone = recent.Count > 0 ? recent.Average(n => TrendsData.Tone(n.title)) : 0;
        // Buzz is marked complete only if the oldest headline reaches at least 14 days back.
        // Otherwise the feed may not cover last week at all, and a low lastWeek count would just
        // reflect the gap.
        bool complete = news.Count > 0 && news.Min(n => n.t) <= now.AddDays(-14);

        // Headlines keep the first 40 in the order the news source returned them. TickerRet1M has
        // a key for every basket ticker, with null where the fetch failed or bars were too few.
        return new IndustryPulse(ind, Avg(r => r.Item1), Avg(r => r.Item2), Avg(r => r.Item3),
            thisWeek, lastWeek, complete, tone,
            news.Take(40).ToList(),
            ind.Tickers.ToDictionary(t => t, t => rets.TryGetValue(t, out var r) ? r.Item1 : null));
    }
}

/// <summary>One industry's measured state: sector trends plus the recent headlines behind them.</summary>
public sealed record IndustryPulse(Industry Industry, double? Ret1M, double? Ret3M, double? Ret1Y,
    int NewsThisWeek, int NewsLastWeek, bool BuzzComplete, double Tone,
    List<(DateTime When, string Title, string Source, string Url)> Headlines,
    Dictionary<string, double?> TickerRet1M)
{
    /// <summary>
    /// For example, lastWeek 10 and thisWeek 15 give 50. lastWeek 0 with thisWeek 3 gives 100, and
    /// both 0 give 0. Score divides this by 4 and clamps the result to ±15, so 50 contributes 12.5.
    /// When buzz is incomplete the change is forced to 0.
    /// </summary>
    public double BuzzChangePct => BuzzComplete
        ? (NewsLastWeek > 0 ? (NewsThisWeek - NewsLastWeek) * 100.0 / NewsLastWeek : (NewsThisWeek > 0 ? 100 : 0))
        : 0;
    /// <summary>Price momentum (capped so one giant mover can't dominate) + news momentum + tone;
    /// up to ±75 momentum, ±35 news. Without price data, news and tone count 2.5 times.</summary>
    public double Score =>
        Ret1M == null
            ? (Math.Clamp(BuzzChangePct / 4, -15, 15) + Math.Clamp(Tone * 20, -20, 20)) * 2.5
            : Math.Clamp(Ret1M.Value * 4, -50, 50) + Math.Clamp((Ret3M ?? 0) * 1.5, -25, 25) +
              Math.Clamp(BuzzChangePct / 4, -15, 15) + Math.Clamp(Tone * 20, -20, 20);
    /// <summary>
    /// Verdict defaults to "NEUTRAL" and is mutable. Nothing here derives it from Score, so it
    /// holds whatever a caller assigns.
    /// </summary>
    public string Verdict { get; set; } = "NEUTRAL";
}
