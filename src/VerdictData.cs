using System.Globalization;
using System.Text;
using System.Text.Json;
using TalnoVio.Strategies;

namespace TalnoVio.Desktop;

/// <summary>
/// Buy/hold/sell verdicts. RulesAsync scores one asset from its year of daily prices (Yahoo Finance chart),
/// its news tone (Yahoo Finance search) and the smart-money filings cached on this machine; FullAsync asks
/// Claude (AiResearch, with web search) to weigh those facts and the company's own, or gives the rules'
/// verdict when there is no Anthropic key.
/// </summary>
public static class VerdictData
{
    static double Clamp(double v) => Math.Clamp(v, -2, 2);

    /// <summary>The rules engine's verdict: six factors of −2…+2 (trend, momentum, RSI, MACD, news, smart money)
    /// summed to a score of −10…+10. <paramref name="news"/> scores the headlines' tone; <paramref name="headlines"/>
    /// keeps them on the verdict. InvalidOperationException for a symbol without price history.</summary>
    public static async Task<Verdict> RulesAsync(string symbol, BotHost? host, bool news, bool headlines)
    {
        symbol = symbol.Trim().ToUpperInvariant();
        var chart = await History.ChartAsync(History.YahooSymbol(symbol), "1y", "1d");
        if (chart is not var (meta, bars) || bars.Count < 60) throw new InvalidOperationException($"No price history for {symbol}.");
        var c = Indicators.Close(bars);
        double price = c[^1], sma50 = Indicators.Sma(c, 50)[^1], sma200 = bars.Count >= 200 ? Indicators.Sma(c, 200)[^1] : double.NaN;
        double rsi = Indicators.Rsi(c, 14)[^1], chg3m = (price / c[^Math.Min(64, c.Length)] - 1) * 100, atr = Indicators.AtrPct(bars, 14)[^1] / 100;
        var (macd, signal) = Indicators.Macd(c);
        var v = new Verdict { Symbol = symbol, Name = Util.Str(meta, "longName") is { Length: > 0 } n ? n : symbol, Price = price };

        int trendScore = (price > sma50 ? 1 : -1) + (double.IsNaN(sma200) ? 0 : price > sma200 ? 1 : -1);
        v.Factors.Add(new("Trend", trendScore, $"price {(price > sma50 ? "above" : "below")} the 50-day average ({sma50:0.##})" +
            (double.IsNaN(sma200) ? "" : $" and {(price > sma200 ? "above" : "below")} the 200-day ({sma200:0.##})")));
        v.Factors.Add(new("Momentum", Math.Round(Clamp(chg3m / 10), 1) + 0.0, $"{chg3m:+0.0;-0.0;0.0}% over 3 months"));   // + 0.0: −0 shows as 0
        v.Factors.Add(new("RSI", rsi > 70 ? -1 : rsi < 30 ? 1 : 0, $"RSI {rsi:0}" + (rsi > 70 ? ": overbought" : rsi < 30 ? ": oversold" : ": neither stretched nor washed out")));
        v.Factors.Add(new("MACD", macd[^1] > signal[^1] ? 1 : -1, macd[^1] > signal[^1] ? "MACD above its signal line" : "MACD below its signal line"));
        if (news)
        {
            var rows = await NewsFeed.CompanyPulseAsync(symbol, v.Name);
            var recent = rows.Where(r => r.Time >= DateTime.Now.AddDays(-7)).ToList();
            int tone = recent.Sum(r => TrendsData.Tone(r.Title));
            v.Factors.Add(new("News", Clamp(tone / 2.0), $"{recent.Count} headlines this week, tone {tone:+0;-0;0}"));
            if (headlines) v.Headlines = rows.Take(12).Select(r => (r.Time, r.Title, r.Source, r.Url, TrendsData.Tone(r.Title))).ToList();
        }
        var (who, _) = SmartMoneyIndex.ForTicker(symbol, host?.CacheDir ?? Path.Combine(BotHost.UserDataDir, "cache"));
        int buys = who.Count(r => r.What == "BUY"), sells = who.Count(r => r.What == "SELL");
        v.Factors.Add(new("Smart money", Clamp(buys - sells), buys + sells == 0 ? "no Congress or insider trades on file" : $"{buys} buys, {sells} sells by Congress and insiders"));

        v.Score = Math.Round(Math.Clamp(v.Factors.Sum(f => f.Score), -10, 10), 1);
        v.Call = v.Score >= 6 ? "Strong Buy" : v.Score >= 2 ? "Buy" : v.Score <= -6 ? "Strong Sell" : v.Score <= -2 ? "Sell" : "Hold";
        v.Stance = v.Score >= 2 ? "Bullish" : v.Score <= -2 ? "Bearish" : "Neutral";
        v.Confidence = (int)Math.Min(90, 50 + Math.Abs(v.Score) * 4);
        var month = bars.TakeLast(20).ToList();
        v.Support = month.Min(b => b.Low); v.Resistance = month.Max(b => b.High);
        v.Stop = v.Score >= 0 ? price * (1 - 2 * atr) : price * (1 + 2 * atr);
        v.BullCase = string.Join("; ", v.Factors.Where(f => f.Score > 0).Select(f => f.Why));
        v.BearCase = string.Join("; ", v.Factors.Where(f => f.Score < 0).Select(f => f.Why));
        v.Watch = $"A close below {v.Support:0.##} breaks support; above {v.Resistance:0.##} is a breakout.";
        return v;
    }

    /// <summary>Claude's verdict on the rules' facts, the company's figures and the week's headlines; the rules'
    /// verdict without an Anthropic key or when Claude can't be reached.</summary>
    public static async Task<Verdict> FullAsync(string symbol, BotHost? host)
    {
        var v = await RulesAsync(symbol, host, true, true);
        if (AiResearch.ApiKey(host?.Config) is not { } key) return v;
        var facts = new StringBuilder($"Ticker: {v.Symbol} ({v.Name}), price {v.Price:0.##}\n");
        try
        {
            var co = await ResearchData.CompanyAsync(v.Symbol);
            facts.AppendLine($"Company: {co.Sector} / {co.Industry}; analysts {co.Recommendation} ({co.Analysts}), mean target {co.TargetMean:0.##}; " +
                             string.Join("; ", co.Stats.Select(s => s.Label + " " + s.Value)));
        }
        catch (Exception ex) when (ex is InvalidOperationException || HttpGuard.Recoverable(ex)) { }   // funds and crypto have no company facts
        facts.AppendLine($"Levels: support {v.Support:0.##}, resistance {v.Resistance:0.##}");
        facts.AppendLine($"Rules score: {v.Score:+0.0;-0.0} ({v.Call})\nFactors:");
        foreach (var f in v.Factors) facts.AppendLine($"- {f.Name}: {f.Score:+0.0;-0.0} {f.Why}");
        facts.AppendLine("Headlines:");
        foreach (var h in v.Headlines) facts.AppendLine($"- {h.At:yyyy-MM-dd} {h.Source}: {h.Title}");
        const string system = "You are THRONE's market analyst. Weigh the chart, company and news facts you are given, check the latest news with web search, " +
            "and answer with one JSON object only: {\"call\": \"Strong Buy|Buy|Hold|Sell|Strong Sell\", \"stance\": \"...\", \"confidence\": 0-100, " +
            "\"horizon\": \"...\", \"bull_case\": \"...\", \"bear_case\": \"...\", \"support\": 0.0, \"resistance\": 0.0, \"stop\": 0.0, \"watch\": \"...\", \"news_summary\": [\"...\"]}. No personal financial advice.";
        try
        {
            var (text, sources) = await AiResearch.DecideAsync(key, host!.Config.Ai.Model is { Length: > 0 } m ? m : "claude-sonnet-5-5", system, facts.ToString());
            int a = text.IndexOf('{'), b = text.LastIndexOf('}');
            if (a < 0 || b < a) return v;
            var j = JsonSerializer.Deserialize<JsonElement>(text[a..(b + 1)]);
            string S(string k, string old) => Util.Str(j, k) is { Length: > 0 } s ? s : old;
            double D(string k, double old) => double.TryParse(Util.Str(j, k), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && d > 0 ? d : old;
            v.Call = S("call", v.Call); v.Stance = S("stance", v.Stance); v.Horizon = S("horizon", v.Horizon);
            v.Confidence = int.TryParse(Util.Str(j, "confidence"), out var conf) ? Math.Clamp(conf, 0, 100) : v.Confidence;
            v.BullCase = S("bull_case", v.BullCase); v.BearCase = S("bear_case", v.BearCase); v.Watch = S("watch", v.Watch);
            v.Support = D("support", v.Support); v.Resistance = D("resistance", v.Resistance); v.Stop = D("stop", v.Stop);
            if (j.TryGetProperty("news_summary", out var ns) && ns.ValueKind == JsonValueKind.Array)
                v.NewsSummary = ns.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToList();
            v.Sources = sources;
            v.Engine = "Claude";
        }
        catch (Exception ex) when (HttpGuard.Recoverable(ex)) { Log.Warn("AI verdict failed: " + ex.Message); }
        return v;
    }
}
