/*
 * Builds option leg sets and evaluates their payoff at expiry. Build turns a strategy name and an
 * option chain into legs, choosing the nearest strikes that have a usable price. Analyze samples
 * the summed leg payoffs over 40%–160% of spot and derives max profit and loss, breakevens,
 * unbounded tails and a probability of profit. The probability comes from a zero-drift lognormal
 * distribution evaluated with NormCdf.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static TalnoVio.Desktop.ResearchData;

namespace TalnoVio.Desktop;

/// <summary>
/// NetCost is positive for a net debit. Curve holds the 601 sampled (price, P&amp;L) points that
/// the other values are derived from.
/// </summary>
public sealed record StrategyStats(double NetCost, double MaxProfit, double MaxLoss, bool UnlimitedProfit,
    bool UnlimitedLoss, List<double> Breakevens, double ProbProfit, List<(double Spot, double Pnl)> Curve);

/// <summary>Pure options math for the Strategy Analyzer: payoff at expiry, breakevens, max
/// profit/loss, and the probability of profit under the §1 lognormal price model.</summary>
public static class OptionsMath
{
    /// <summary>
    /// Every name here has a matching case in Build; any other name yields no legs.
    /// </summary>
    public static readonly string[] Strategies =
    [
        "Long call", "Long put", "Covered call", "Cash-secured put",
        "Bull call spread", "Bear put spread", "Bull put credit spread",
        "Bear call credit spread", "Long straddle", "Long strangle", "Iron condor",
        "Protective put",
    ];

    /// <summary>P&amp;L at expiry for one leg at underlying price <paramref name="s"/>.</summary>
    public static double Payoff(OptionLeg leg, double s)
    {
        // Each contract is 100 units, and short legs flip the sign. Example: a long call with
        // strike 100 and premium 2 at s = 105 gives (5 − 2) × 100 = 300, and the short call gives
        // −300. For Stock the premium is the entry price, and any kind other than Stock or Call is
        // priced as a put.
        double mult = 100 * leg.Contracts * (leg.Long ? 1 : -1);
        return leg.Kind switch
        {
            "Stock" => (s - leg.Premium) * mult,
            "Call" => (Math.Max(0, s - leg.Strike) - leg.Premium) * mult,
            _ => (Math.Max(0, leg.Strike - s) - leg.Premium) * mult,
        };
    }

    /// <summary>Build a standard legs template at <paramref name="widthPct"/> from spot, picking
    /// the nearest available listed strike for each leg.</summary>
    public static List<OptionLeg> Build(string strategy, OptionChain ch, double widthPct, int contracts)
    {
        double s0 = ch.Underlying ?? 0;
        OptionLeg Call(double target, bool lng)
        {
            // If no row has a positive mid, the strike falls back to the raw target and the
            // premium to 0.
            var r = Nearest(ch.Calls, target);
            return new OptionLeg("Call", lng, r?.Strike ?? target, Mid(r), contracts);
        }
        OptionLeg Put(double target, bool lng)
        {
            var r = Nearest(ch.Puts, target);
            return new OptionLeg("Put", lng, r?.Strike ?? target, Mid(r), contracts);
        }
        OptionLeg Stock(bool lng) => new("Stock", lng, 0, s0, contracts);

        // A missing or non-positive underlying price yields an empty leg list.
        if (s0 <= 0) return [];
        // The width is a percent, so 5 becomes 0.05. With spot 100, the covered call's short
        // strike targets 105 and the iron condor's wings target 90 and 110.
        double w = widthPct / 100;

        return strategy switch
        {
            "Long call" => [Call(s0, true)],
            "Long put" => [Put(s0, true)],
            "Covered call" => [Stock(true), Call(s0 * (1 + w), false)],
            "Cash-secured put" => [Put(s0 * (1 - w), false)],
            "Bull call spread" => [Call(s0, true), Call(s0 * (1 + w), false)],
            "Bear put spread" => [Put(s0, true), Put(s0 * (1 - w), false)],
            "Bull put credit spread" => [Put(s0 * (1 - w), false), Put(s0 * (1 - 2 * w), true)],
            "Bear call credit spread" => [Call(s0 * (1 + w), false), Call(s0 * (1 + 2 * w), true)],
            "Long straddle" => [Call(s0, true), Put(s0, true)],
            "Long strangle" => [Call(s0 * (1 + w), true), Put(s0 * (1 - w), true)],
            "Iron condor" => [Put(s0 * (1 - 2 * w), true), Put(s0 * (1 - w), false),
                              Call(s0 * (1 + w), false), Call(s0 * (1 + 2 * w), true)],
            "Protective put" => [Stock(true), Put(s0 * (1 - w), true)],
            _ => [],
        };
    }

    /// <summary>Net stats for a leg set at price at expiry from <paramref name="years"/> ahead,
    /// priced with the §1 lognormal model at <paramref name="iv"/>.</summary>
    public static StrategyStats Analyze(List<OptionLeg> legs, double s0, double iv, double years)
    {
        // With spot 100 the grid runs 40 to 160 in 600 steps of 0.2. The 0.01 floor keeps the
        // logarithm in P defined.
        double lo = Math.Max(0.01, s0 * 0.4), hi = s0 * 1.6;
        var curve = Enumerable.Range(0, 601).Select(i => lo + (hi - lo) * i / 600)
            .Select(s => (S: s, Pnl: legs.Sum(l => Payoff(l, s)))).ToList();

        double netCost = legs.Sum(l => ((l.Long ? 1 : -1) * l.Premium) * 100 * l.Contracts);
        // The slope is measured beyond the grid. When all strikes lie below hi it is constant
        // there, so a positive slope means profit grows without bound.
        double slopeR = Slope(hi, hi * 2);
        double max = curve.Max(c => c.Pnl), min = curve.Min(c => c.Pnl);
        // Prices below lo are not sampled, so the payoff at zero is added to catch a larger
        // extreme there.
        double atZero = legs.Sum(l => Payoff(l, 0));
        max = Math.Max(max, atZero); min = Math.Min(min, atZero);

        var bks = new List<double>();
        for (int i = 1; i < curve.Count; i++)
        {
            var (sa, pa) = curve[i - 1]; var (sb, pb) = curve[i];
            // Interpolates linearly inside each crossing. Example: P&L −50 at 99.8 and 30 at 100
            // gives 99.8 + 0.2 × 50/80 = 99.925. A sample that is exactly zero is added by both
            // neighbouring steps, which Distinct removes.
            if (pa == 0 || Math.Sign(pa) != Math.Sign(pb))
                if (pb != pa) bks.Add(sa + (sb - sa) * (0 - pa) / (pb - pa));
        }

        // Example: iv 0.3 over 0.25 years gives σ = 0.15. Subtracting σ²/2 from ln s0 keeps the
        // expected price equal to s0.
        double sigma = Math.Max(0.01, iv) * Math.Sqrt(Math.Max(1.0 / 365, years));
        double mu = Math.Log(s0) - 0.5 * sigma * sigma;
        double P(double s) => s <= 0 ? 0 : NormCdf((Math.Log(s) - mu) / sigma);
        double prob = 0;
        // Adds the lognormal probability of each grid interval whose average P&L is positive. The
        // two lines after it add the tails beyond the grid when the edge points are profitable.
        for (int i = 1; i < curve.Count; i++)
            if ((curve[i - 1].Pnl + curve[i].Pnl) / 2 > 0) prob += P(curve[i].S) - P(curve[i - 1].S);
        if (curve[^1].Pnl > 0) prob += 1 - P(hi);
        if (curve[0].Pnl > 0) prob += P(lo);

        return new StrategyStats(netCost, max, min,
            UnlimitedProfit: slopeR > 1e-6, UnlimitedLoss: slopeR < -1e-6,
            Breakevens: bks.Distinct().Take(4).ToList(), ProbProfit: prob, Curve: curve);

        double Slope(double a, double b) => (legs.Sum(l => Payoff(l, b)) - legs.Sum(l => Payoff(l, a))) / (b - a);
    }

    /// <summary>Abramowitz &amp; Stegun normal CDF.</summary>
    public static double NormCdf(double x)
    {
        // Approximates the error function at |x|/√2 with a fifth-degree polynomial times an
        // exponential, then uses symmetry for negative x.
        double t = 1 / (1 + 0.3275911 * Math.Abs(x) / Math.Sqrt(2));
        double y = 1 - (((((1.061405429 * t - 1.453152027) * t) + 1.421413741) * t - 0.284496736) * t + 0.254829592) * t * Math.Exp(-x * x / 2);
        return x >= 0 ? 0.5 * (1 + y) : 0.5 * (1 - y);
    }

    /// <summary>
    /// Example: bid 1.9 and ask 2.1 give 2.0. If either side is missing or not positive, the last
    /// price is used, and a null row gives 0.
    /// </summary>
    internal static double Mid(OptionRow? r) => r is { Bid: > 0, Ask: > 0 } ? (r.Bid.Value + r.Ask.Value) / 2 : r?.Last ?? 0;
    /// <summary>
    /// Rows without a usable price are skipped. An empty result gives null, and ties keep the first
    /// row in list order.
    /// </summary>
    internal static OptionRow? Nearest(List<OptionRow> rows, double target) =>
        rows.Where(r => Mid(r) > 0).MinBy(r => Math.Abs(r.Strike - target));
}
