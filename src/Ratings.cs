namespace TalnoVio.Desktop;

/// <summary>One scored factor behind the rating - shown to the user, so each grade can be checked.</summary>
public sealed record RatingFactor(string Name, double Score, string Why);

public sealed record StockGrade(string Letter, double Score, List<RatingFactor> Factors)
{
    /// <summary>What the letter means in plain English.</summary>
    public string Verdict => Letter switch
    {
        "A" => "Strong buy candidate",
        "B" => "Buy candidate",
        "C" => "Hold / neutral",
        "D" => "Weak - underperform risk",
        _ => "Avoid / sell candidate",
    };
}

/// <summary>Grades a stock A-F and spells out why.
///
/// The grade is a transparent blend of value, growth, quality,
/// momentum, analyst opinion and smart money, so a player can see why a stock scores as it does.</summary>
public static class StockRating
{
    static double Clamp(double v) => Math.Clamp(v, 0, 100);

    /// <summary>0% -> <paramref name="bad"/>, 100% -> <paramref name="good"/> (bad may exceed good for inverse metrics).</summary>
    static double Lerp(double v, double bad, double good) => Clamp((v - bad) / (good - bad) * 100);

    /// <summary>
    /// Factors whose inputs are all missing are left out entirely, so they drop from both sums in
    /// the weighted average rather than counting as zero.
    /// </summary>
    public static StockGrade Compute(ResearchData.Company c, Candle[] daily, int smartBuys, int smartSells)
    {
        var factors = new List<RatingFactor>();

        // ---- Value: what you pay for the earnings ------------------------
        var value = new List<double>(); var why = new List<string>();
        static bool Pos(double? x) => x is > 0;
        if (Pos(c.ForwardPe)) { value.Add(Lerp(c.ForwardPe!.Value, 45, 10)); why.Add($"forward P/E {c.ForwardPe:0.0}"); }
        else if (c.ForwardPe is < 0) { value.Add(10); why.Add("expected to lose money"); }
        if (Pos(c.Peg)) { value.Add(Lerp(c.Peg!.Value, 3, 0.8)); why.Add($"PEG {c.Peg:0.00}"); }
        if (value.Count > 0) factors.Add(new RatingFactor("Value", value.Average(), string.Join(", ", why)));

        // ---- Growth: is the business getting bigger ----------------------
        var growth = new List<double>(); var wg = new List<string>();
        // Growth, margin and ROE inputs are fractions (0.30 = 30%), which is why they are
        // multiplied by 100 for display.
        if (c.RevenueGrowth is { } rg) { growth.Add(Lerp(rg, -0.05, 0.30)); wg.Add($"revenue {rg * 100:+0;-0}%"); }
        if (c.EarningsGrowth is { } eg) { growth.Add(Lerp(eg, -0.10, 0.40)); wg.Add($"earnings {eg * 100:+0;-0}%"); }
        // A surprise of exactly 0 counts as a miss.
        var beats = c.Earnings.Count(e => e.SurprisePct > 0);
        if (c.Earnings.Count > 0) { growth.Add(beats * 100.0 / c.Earnings.Count); wg.Add($"beat {beats}/{c.Earnings.Count} quarters"); }
        if (growth.Count > 0) factors.Add(new RatingFactor("Growth", growth.Average(), string.Join(", ", wg)));

        // ---- Quality: margins, returns, balance sheet --------------------
        var quality = new List<double>(); var wq = new List<string>();
        if (c.ProfitMargin is { } pm) { quality.Add(Lerp(pm, 0, 0.25)); wq.Add($"margin {pm * 100:0}%"); }
        if (c.Roe is { } roe) { quality.Add(Lerp(roe, 0, 0.25)); wq.Add($"ROE {roe * 100:0}%"); }
        // Lower debt scores higher: 2.5 scores 0, 0.3 scores 100, and 1.4 scores 50.
        if (c.DebtToEquity is { } d) { quality.Add(Lerp(d, 2.5, 0.3)); wq.Add($"debt/equity {d:0.00}"); }
        if (quality.Count > 0) factors.Add(new RatingFactor("Quality", quality.Average(), string.Join(", ", wq)));

        // ---- Momentum: price trend (is the market agreeing?) -------------
        if (daily is { Length: > 200 })
        {
            var last = daily[^1].Close;
            // The length check above guarantees more than 200 candles, so this always reaches back
            // 126 bars before the last close.
            var m6 = last / daily[^Math.Min(127, daily.Length)].Close - 1;
            var ma200 = daily.TakeLast(200).Average(x => x.Close);
            var vs200 = last / ma200 - 1;
            var score = (Lerp(m6, -0.20, 0.30) + Lerp(vs200, -0.15, 0.15)) / 2;
            factors.Add(new RatingFactor("Momentum", score, $"6-month {m6 * 100:+0;-0}%, {vs200 * 100:+0;-0}% vs 200-day avg"));
        }

        // ---- Wall Street: analyst opinion and targets --------------------
        var wall = new List<double>(); var ww = new List<string>();
        // A lower recommendation mean is more bullish, so 1.5 scores 100 and 3.5 scores 0.
        if (c.RecommendationMean is { } rm) { wall.Add(Lerp(rm, 3.5, 1.5)); ww.Add($"{c.Recommendation.ToLowerInvariant()} ({c.Analysts} analysts)"); }
        // Upside is already in percent, unlike the fraction-based inputs, so the bounds are -10
        // and 30.
        if (c.UpsidePct is { } up) { wall.Add(Lerp(up, -10, 30)); ww.Add($"target {up:+0;-0}%"); }
        if (wall.Count > 0) factors.Add(new RatingFactor("Wall Street", wall.Average(), string.Join(", ", ww)));

        // ---- Smart money: insiders and Congress, if we have them ---------
        if (smartBuys + smartSells > 0)
            factors.Add(new RatingFactor("Smart money", Clamp(50 + (smartBuys - smartSells) * 12.5),
                $"{smartBuys} buys / {smartSells} sells by insiders & Congress"));
        else
            factors.Add(new RatingFactor("Smart money", 50, "no insider/Congress trades on file"));

        // weighted: growth and momentum count most
        var weights = new Dictionary<string, double>
        {
            ["Value"] = 1.0, ["Growth"] = 1.3, ["Quality"] = 1.0, ["Momentum"] = 1.3, ["Wall Street"] = 1.0, ["Smart money"] = 0.8,
        };
        // Smart money is always added, so the divisor is at least 0.8 and never zero. Every factor
        // name must have a key in weights, or the lookup throws.
        var total = factors.Sum(f => f.Score * weights[f.Name]) / factors.Sum(f => weights[f.Name]);

        // Thresholds are checked from the top down. For example, a total of 59.9 is a C.
        var letter = total >= 72 ? "A" : total >= 60 ? "B" : total >= 45 ? "C" : total >= 33 ? "D" : "F";
        return new StockGrade(letter, total, factors);
    }
}
