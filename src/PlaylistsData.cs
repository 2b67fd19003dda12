/*
 * Builds stock playlists from several sources and measures how they would have performed. Live
 * lists come from cached congressional and insider trade data and from a Reddit trend feed. User
 * lists are stored as indented JSON in the user data directory and are shared between users as
 * URL-safe base64 codes. GrowthAsync turns daily candles into an equal-weighted basket curve,
 * which StatsAsync compares against SPY. Recommend pairs a core curated fund with up to three
 * playlists that fit the user's risk score, and splits the weight between them.
 */
using System.Text.Json;
using TalnoVio.Strategies;

namespace TalnoVio.Desktop;

/// <summary>Ready-made and user-created stock playlists, plus the beginner lessons.</summary>
public static class PlaylistsData
{
    /// <summary>Playlists generated from recent market data: what Congress is buying, where the insiders' own money is going, and what Reddit is excited about.</summary>
    public static async Task<List<Playlist>> LiveAsync(string cacheDir)
    {
        // Each source sits in its own try block, so a failed trade cache still lets the Reddit
        // list through; if every source fails, the result is simply empty.
        var lists = new List<Playlist>();
        try
        {
            // The two numbers match the 90-day and 30-day windows named in the descriptions of the
            // playlists built below.
            var (congress, insider) = SmartMoneyIndex.Recent(cacheDir, 90, 30);
            // What Congress is buying: the most-bought stocks in the last ~90 days.
            var hot = congress.Where(c => c.Side == TalnoVio.Sources.CongressSide.Buy && Util.IsTicker(c.Ticker))
                .GroupBy(c => c.Ticker).OrderByDescending(g => g.Count()).ThenByDescending(g => g.Sum(x => x.AmountHigh)).Take(8).Select(g => g.Key).ToList();
            // Fewer than three qualifying tickers gives no playlist at all rather than a thin one.
            // Among tickers with equal buy counts, the larger summed AmountHigh ranks first. The
            // same three-ticker minimum applies to the insider and Reddit lists.
            if (hot.Count >= 3)
                lists.Add(new Playlist { Kind = "Live", Emoji = "🏛", Name = "What Congress Is Buying", Risk = "Medium", Tickers = hot, Description = "The stocks members of Congress bought most in the last 90 days (from their official disclosures)." });

            // Insider buying: where execs put the most of THEIR money.
            var insiders = insider.Where(i => i.Bought > 0m && Util.IsTicker(i.Ticker)).GroupBy(i => i.Ticker)
                .OrderByDescending(g => g.Sum(x => x.Bought)).Take(8).Select(g => g.Key).ToList();
            if (insiders.Count >= 3)
                lists.Add(new Playlist { Kind = "Live", Emoji = "🔥", Name = "Insiders Are Buying", Risk = "High", Tickers = insiders, Description = "Where CEOs, CFOs and directors put the most of their own money in the last 30 days." });
        }
        catch (Exception ex) when (ex is IOException or JsonException) { }

        // Reddit's current favorites.
        try
        {
            // SPY, QQQ and IWM are removed before Take(8), so these broad index funds never use up
            // one of the eight slots.
            var reddit = (await TrendsData.RedditTickersAsync(false))
                .Select(r => r.Topic).Where(Util.IsTicker).Where(t => t != "SPY" && t != "QQQ" && t != "IWM").Take(8).ToList();
            if (reddit.Count >= 3)
                lists.Add(new Playlist { Kind = "Live", Emoji = "🦍", Name = "Reddit's Favorites", Risk = "Very high", Tickers = reddit, Description = "The most-mentioned stocks on Reddit's investing communities right now. Hype moves fast both ways." });
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or KeyNotFoundException) { }
        return lists;
    }

    /// <summary>
    /// Recomputed on every access from BotHost.UserDataDir, so LoadMine and SaveMine always use the
    /// same file.
    /// </summary>
    private static string MinePath => Path.Combine(BotHost.UserDataDir, "playlists.json");

    public static List<Playlist> LoadMine()
    {
        // A missing file, or JSON that deserializes to null, gives an empty list, and malformed
        // JSON is treated the same way. Other I/O errors are not caught here and reach the caller.
        try { return File.Exists(MinePath) ? JsonSerializer.Deserialize<List<Playlist>>(File.ReadAllText(MinePath)) ?? new() : new(); }
        catch (JsonException) { return new(); }
    }
    public static void SaveMine(List<Playlist> mine)
    {
        // The directory is created first so that the first save succeeds on a fresh profile. The
        // whole file is rewritten each time, so callers must pass the complete list, not just new
        // entries.
        Directory.CreateDirectory(BotHost.UserDataDir);
        File.WriteAllText(MinePath, JsonSerializer.Serialize(mine, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// A share code is this prefix followed by base64 of a compact JSON object with one-letter keys
    /// n, e, d, t and r. It uses the URL-safe alphabet ('-' and '_') with '=' padding stripped, and
    /// FromShareCode reverses each of these steps.
    /// </summary>
    const string SharePrefix = "THRONE-PLAYLIST:";

    /// <summary>Shareable playlist codes: pure data, nothing sensitive. A friend pastes it and gets the same basket.</summary>
    public static string ShareCode(Playlist p) => SharePrefix + Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(
        new { n = p.Name, e = p.Emoji, d = p.Description, t = p.Tickers, r = p.Risk }))
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static Playlist? FromShareCode(string code)
    {
        code = code.Trim();
        // Leading and trailing whitespace from pasting is trimmed first, but the prefix must match
        // exactly, including case.
        if (!code.StartsWith(SharePrefix)) return null;
        try
        {
            var b64 = code[SharePrefix.Length..].Replace('-', '+').Replace('_', '/');
            // Restores the stripped padding up to a multiple of four. For example, 10 characters
            // gives (4 - 2) % 4 = 2 '=' signs and a length of 12, while 12 characters gives (4 -
            // 0) % 4 = 0.
            b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
            using var doc = JsonDocument.Parse(Convert.FromBase64String(b64));
            var root = doc.RootElement;
            // A missing "t" throws KeyNotFoundException and a non-array throws
            // InvalidOperationException; both are caught below and return null. Tickers are
            // trimmed and upper-cased, blanks and entries longer than 12 characters are dropped,
            // and at most 30 are kept.
            var tickers = root.GetProperty("t").EnumerateArray().Select(x => (x.GetString() ?? "").Trim().ToUpperInvariant())
                .Where(x => x.Length is > 0 and <= 12).Take(30).ToList();
            if (tickers.Count == 0) return null;
            // Kind is always set to "Mine", whatever the sender had. The name is cut to 60
            // characters, and an emoji longer than four UTF-16 units falls back to the default.
            return new Playlist
            {
                Kind = "Mine",
                Name = Util.Str(root, "n") is { Length: > 0 } n ? n[..Math.Min(60, n.Length)] : "Shared playlist",
                Emoji = Util.Str(root, "e") is { Length: > 0 and <= 4 } e ? e : "🎵",
                Description = Util.Str(root, "d"),
                Tickers = tickers,
                Risk = Util.Str(root, "r"),
            };
        }
        catch (Exception ex) when (ex is FormatException or JsonException or KeyNotFoundException or InvalidOperationException) { return null; }
    }

    /// <summary>Equal-weighted basket growth from `start`, rebased to 1.0 on each member's first available day.</summary>
    public static async Task<List<(DateTime Date, double Growth)>> GrowthAsync(IEnumerable<string> tickers, DateTime start, string range = "5y")
    {
        // Duplicates are removed so that a repeated ticker cannot count twice in the equal
        // weighting.
        var ts = tickers.Distinct().ToList();
        // Fetches run concurrently. A ticker whose fetch fails becomes an empty series and is
        // dropped, along with any series that has no candle on or after start.
        var series = (await Task.WhenAll(ts.Select(async t =>
        {
            try { return await History.DailyAsync(t, range); }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or KeyNotFoundException or InvalidOperationException) { return new List<Candle>(); }
        }))).Where(s => s.Count > 0 && s.Any(c => c.Time.Date >= start.Date)).ToList();
        if (series.Count == 0) return new();
        // The timeline is the sorted union of every member's dates from start onward, so a date
        // traded by only one member is still included.
        var dates = series.SelectMany(s => s.Where(c => c.Time.Date >= start.Date).Select(c => c.Time.Date)).Distinct().OrderBy(d => d).ToList();
        var perMember = series.Select(s =>
        {
            // If a day has several candles, the last close wins.
            var byDay = s.GroupBy(c => c.Time.Date).ToDictionary(g => g.Key, g => g.Last().Close);
            var first = s.First(c => c.Time.Date >= start.Date).Close;
            var last = first;
            // Each member is rebased to its first close on or after start and carried forward on
            // dates it lacks. For closes of 100, then a missing day, then 110, the values are 1.0,
            // 1.0, 1.1. A member that begins later stays at 1.0 until its first candle.
            return dates.Select(d => { if (byDay.TryGetValue(d, out var q)) last = q; return last / first; }).ToArray();
        }).ToList();
        // The basket value is the plain mean across members; for example, members at 1.2 and 0.9
        // give 1.05.
        return dates.Select((d, i) => (d, perMember.Average(m => m[i]))).ToList();
    }

    /// <summary>What this basket would have done in the last year, measured against "just buy SPY".</summary>
    public static async Task<PlaylistStats> StatsAsync(Playlist p)
    {
        var yearAgo = DateTime.Today.AddYears(-1);
        // The three curves are awaited one after another. The 2y and 5y ranges reach back past the
        // one-year and three-year start dates.
        var curve = await GrowthAsync(p.Tickers, yearAgo, "2y");
        var spy = await GrowthAsync(["SPY"], yearAgo, "2y");
        var windowed = await GrowthAsync(p.Tickers, DateTime.Today.AddYears(-3), "5y");
        // curve[^22] is 21 rows before the last, roughly a month of trading days, and needs more
        // than 22 points. For example, 1.10 against 1.00 gives 10.
        double? d30 = curve.Count > 22 ? (curve[^1].Growth / curve[^22].Growth - 1) * 100 : null;
        return new PlaylistStats(d30, ReturnPct(curve), ReturnPct(windowed), ReturnPct(spy), curve, spy);
    }

    /// <summary>
    /// Percent change from the first to the last point; 1.0 rising to 1.25 gives 25. Fewer than two
    /// points gives null.
    /// </summary>
    internal static double? ReturnPct(List<(DateTime Date, double Growth)> c) => c.Count > 1 ? (c[^1].Growth / c[0].Growth - 1) * 100 : null;

    /// <summary>"For you": a core fund weighted by the user's 1-10 risk score, plus up to three playlists within that risk, ranked by matching interests, sharing the rest of the weight.</summary>
    public static List<(Playlist P, int Weight)> Recommend(int riskScore, ICollection<string> interests, IEnumerable<Playlist> all)
    {
        var playlists = all.ToList();
        // Risk drives WEIGHTING, not just which playlists show.
        var core = playlists.First(p => p.Name == (riskScore <= 3 ? "Lazy 3-Fund Portfolio" : "Set It & Forget It"));
        // Scores 1-3, 4-5, 6-7 and 8 and up give the core 80, 65, 50 and 35; for example, a score
        // of 6 gives 50.
        var coreW = riskScore <= 3 ? 80 : riskScore <= 5 ? 65 : riskScore <= 7 ? 50 : 35;
        // A playlist whose Risk is null or any other label never matches, so it is never
        // recommended.
        var maxRisk = riskScore <= 3 ? new[] { "Low" } : riskScore <= 5 ? new[] { "Low", "Medium" } :
            riskScore <= 7 ? new[] { "Low", "Medium", "High" } : new[] { "Low", "Medium", "High", "Very high" };
        // Playlists rank by how many interests appear as case-insensitive substrings of their name
        // plus description. Ties prefer curated lists, then keep the input order because the sort
        // is stable.
        var fit = playlists.Where(p => p != core && maxRisk.Contains(p.Risk))
            .OrderByDescending(p => interests.Count(i => (p.Name + " " + p.Description).Contains(i, StringComparison.OrdinalIgnoreCase)))
            .ThenBy(p => p.Kind == "Curated" ? 0 : 1).Take(3).ToList();
        var w = new List<(Playlist, int)> { (core, coreW) };
        var rest = 100 - coreW;
        // Integer division leaves a remainder, which goes to the last pick. For a score of 4, rest
        // is 35 across three picks: 11, 11 and 35 - 22 = 13. With no fits, the core alone carries
        // its weight and the total stays below 100.
        for (var i = 0; i < fit.Count; i++) w.Add((fit[i], i == fit.Count - 1 ? rest - rest / fit.Count * (fit.Count - 1) : rest / fit.Count));
        return w;
    }

    /// <summary>
    /// Recommend looks up "Lazy 3-Fund Portfolio" and "Set It &amp; Forget It" by exact Name, so
    /// renaming either breaks that lookup.
    /// </summary>
    public static readonly Playlist[] Curated =
    [
        new() { Emoji="🤖", Name="AI Kings", Risk="High", Description="The companies selling the picks and shovels of the AI boom: chips, cloud and data.", Tickers={"NVDA","MSFT","GOOGL","META","AVGO","AMD","TSM","PLTR"} },
        new() { Emoji="📈", Name="Set It & Forget It", Risk="Low", Description="The whole US market, the 100 biggest tech names and dividend payers. Three funds, done.", Tickers={"VOO","QQQ","SCHD"} },
        new() { Emoji="🌍", Name="Lazy 3-Fund Portfolio", Risk="Low", Description="The classic: all US stocks, all international stocks, and bonds.", Tickers={"VTI","VXUS","BND"} },
        new() { Emoji="🏦", Name="Dividend Income", Risk="Low", Description="Companies that pay you every quarter (and have for decades).", Tickers={"KO","PG","JNJ","PEP","O","VZ","ABBV"} },
        new() { Emoji="🐳", Name="Buffett-Style", Risk="Medium", Description="Big, boring, cash-gushing businesses like the ones Berkshire Hathaway owns.", Tickers={"BRK.B","AAPL","AXP","KO","BAC","CVX","OXY"} },
        new() { Emoji="💊", Name="GLP-1 & Healthy Living", Risk="Medium", Description="Weight-loss drugs and the health tech riding the trend.", Tickers={"LLY","NVO","HIMS","ISRG"} },
        new() { Emoji="⚡", Name="Nuclear Renaissance", Risk="High", Description="AI data centers need power: uranium, reactors and the utilities running them.", Tickers={"CCJ","CEG","VST","OKLO","SMR","BWXT"} },
        new() { Emoji="🚀", Name="Space Race", Risk="High", Description="Rockets, satellites and space internet.", Tickers={"RKLB","ASTS","LUNR","IRDM"} },
        new() { Emoji="🪙", Name="Crypto Economy (via stocks)", Risk="High", Description="Crypto exposure inside a normal brokerage: exchanges, miners and a Bitcoin ETF.", Tickers={"COIN","MSTR","HOOD","IBIT","MARA"} },
        new() { Emoji="₿", Name="Coin Basket", Risk="Very high", Description="The biggest cryptocurrencies themselves (trade 24/7).", Tickers={"BTC/USD","ETH/USD","SOL/USD","XRP/USD"} },
        new() { Emoji="👟", Name="Sneakerheads", Risk="Medium", Description="The brands on your feet.", Tickers={"NKE","DECK","ONON","LULU","BIRK"} },
        new() { Emoji="🎮", Name="Gamer Life", Risk="Medium", Description="Game makers, platforms and consoles.", Tickers={"TTWO","EA","RBLX","NTDOY","SONY"} },
        new() { Emoji="🛒", Name="Everyday Brands", Risk="Low", Description="Where everyone shops, every week.", Tickers={"AMZN","COST","WMT","TGT","SHOP"} },
        new() { Emoji="🍔", Name="Food & Fun", Risk="Medium", Description="Burgers, burritos, coffee and wings.", Tickers={"MCD","CMG","SBUX","WING","CAVA"} },
        new() { Emoji="💅", Name="Beauty & Self-Care", Risk="Medium", Description="Makeup, skincare and the stores that sell them.", Tickers={"ELF","ULTA","EL","COTY"} },
        new() { Emoji="🎧", Name="Stream Everything", Risk="Medium", Description="Shows, music and the devices you stream on.", Tickers={"NFLX","SPOT","DIS","ROKU","WMG"} },
        new() { Emoji="🌱", Name="Clean Energy", Risk="High", Description="Solar, wind, EVs and the grid.", Tickers={"NEE","FSLR","ENPH","TSLA","BEP"} },
        new() { Emoji="🛡", Name="Defense & Drones", Risk="Medium", Description="Defense contractors and the drone makers.", Tickers={"LMT","RTX","NOC","AVAV","KTOS"} },
        new() { Emoji="✈", Name="Travel Mode", Risk="Medium", Description="Flights, stays, cruises and hotels.", Tickers={"BKNG","ABNB","DAL","MAR","RCL"} },
        new() { Emoji="🔐", Name="Cyber Shields", Risk="Medium", Description="Every hack is a sales pitch for these companies.", Tickers={"CRWD","PANW","ZS","FTNT","NET"} },
        new() { Emoji="🏠", Name="Home Sweet Home", Risk="Medium", Description="Homebuilders and home improvement.", Tickers={"DHI","LEN","HD","LOW"} },
    ];

    /// <summary>
    /// Static display text for the beginner lessons: emoji, title and body. Nothing else in this
    /// class reads it.
    /// </summary>
    public static readonly (string Emoji, string Title, string Body)[] Lessons =
    [
        ("📈", "What is a stock?", "A stock is a tiny slice of ownership in a company. If the company grows and earns more, your slice is usually worth more. If it struggles, your slice can be worth less. Some companies also pay you part of their profits: that's a dividend."),
        ("🧺", "Why diversify?", "Any single company can crash. Owning many companies across different industries means one bad apple doesn't ruin the basket. That's why playlists hold 3-8 names, and why index funds like VOO hold 500."),
        ("⏳", "Time beats timing", "Nobody consistently predicts the market's next move. What reliably works is time: the S&P 500 has gone up over most 10-year periods in history, even though it drops 10% or more in many single years. Use the Time Machine to see it."),
        ("💵", "Dollar-cost averaging", "Instead of guessing the perfect moment, invest a fixed amount on a schedule (say $50 every payday). When prices are low you automatically buy more shares; when high, fewer. THRONE's DCA bots do this for you."),
        ("🍰", "Fractional shares", "You don't need $500 to own a $500 stock. With fractional shares, $10 buys 2% of one share. That's how playlists can split even small amounts across several companies."),
        ("🎢", "Risk and volatility", "Higher potential returns come with bigger swings. A 'Very high' risk playlist can drop 50% in a bad year. Only invest money you won't need for at least 5 years, and size risky bets small."),
        ("🏦", "ETFs and index funds", "An ETF is one ticker that holds many stocks. VOO holds the 500 biggest US companies; QQQ the 100 biggest on Nasdaq. Low fees and instant diversification make them a great core for beginners."),
        ("🧾", "Taxes in plain English", "Sell an investment for a profit and you may owe tax on the gain. Hold over a year and the US rate is usually lower (long-term capital gains). Losses can offset gains. Retirement accounts (IRA, 401k) shelter you from these taxes."),
        ("🚨", "Avoiding hype traps", "If something is up 300% in a month and everyone's talking about it, a lot of the move may already be priced in. Check THRONE's trend check and smart-money data before chasing, and never put in more than you can afford to lose."),
        ("🎯", "Have a goal", "Retirement in 30 years and a car in 2 years need different plans. Money you need soon belongs in cash or bonds; long-term money can ride out stock swings. The 🎯 Plan tab shows your odds of hitting a goal."),
    ];
}
