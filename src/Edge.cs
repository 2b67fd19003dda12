using System.Text.RegularExpressions;
using Avalonia.Media;
using static TalnoVio.Desktop.Palette;

namespace TalnoVio.Desktop;

/// <summary>
/// One cross-exchange read: the same event on two exchanges where the
/// odds disagree. NOT an arbitrage or a guaranteed profit — it is a
/// pointer that something deserves a look before you trust either price,
/// because titles can match while the rules or the underlying outcome differ.
/// </summary>
public sealed record EdgeRow(
    PredictionEvent KalshiEvent,
    string KalshiTicker,
    string Title,
    string Outcome,
    double KalshiProb,
    double PolyProb,
    string PolyTitle,
    string PolyUrl,
    double Similarity)
{
    /// <summary>Poly − Kalshi, in probability points (can be negative).</summary>
    public double Gap => PolyProb - KalshiProb;
    /// <summary>
    /// A zero gap counts as buy NO; the finder never emits one, since minGap defaults to 0.05.
    /// </summary>
    public bool BuyYes => Gap > 0;   // Kalshi cheaper → buy YES on Kalshi

    public string GapText => $"{Math.Abs(Gap) * 100:0} pts";

    public string Action => BuyYes
        ? $"Kalshi cheaper → buy YES @ ~{KalshiProb * 100:0}¢"
        : $"Kalshi pricier → buy NO @ ~{(1 - KalshiProb) * 100:0}¢";

    public string Odds =>
        $"Kalshi {KalshiProb * 100:0}%  ·  Polymarket {PolyProb * 100:0}%";

    /// <summary>
    /// At 0.08 or more a gap shows green; smaller gaps that still passed minGap show amber.
    /// </summary>
    public IBrush GapFg => Math.Abs(Gap) >= 0.08 ? Green : Amber;
    public IBrush GapBg => Math.Abs(Gap) >= 0.08 ? GreenBg : AmberBg;

    public string Match => Similarity >= 0.75
        ? "strong title match — still check the rules"
        : "likely match — check both markets' rules";
}

/// <summary>
/// The matcher: pairs Kalshi events with Polymarket events by title, then
/// lines up the outcomes inside each pair and keeps the price disagreements.
/// </summary>
public static partial class EdgeFinder
{
    /// <summary>Gaps wider than this are almost always a mismatched pairing.</summary>
    const double MaxPlausibleGap = 0.3;

    /// <summary>Stop-words: too generic to tell two questions apart.</summary>
    static readonly HashSet<string> Stop = new(StringComparer.OrdinalIgnoreCase)
    {
        "will", "the", "a", "an", "of", "in", "on", "be", "to", "for", "and",
        "or", "at", "who", "what", "which", "is", "are", "vs", "v",
    };

    /// <summary>
    /// The optional decimal tail keeps values such as "2.5" as one token, so "2.5%" and "25%" stay
    /// distinct; input is lowercased before matching, so only lowercase letters are needed.
    /// </summary>
    [GeneratedRegex(@"[a-z0-9]+(?:\.[0-9]+)?")]
    private static partial Regex WordRegex();

    static HashSet<string> Words(string s) =>
        WordRegex().Matches(s.ToLowerInvariant())
            .Select(m => m.Value)
            .Where(w => w.Length > 1 && !Stop.Contains(w))
            .ToHashSet();

    static double Jaccard(HashSet<string> a, HashSet<string> b)
    {
        if (a.Count == 0 || b.Count == 0) return 0;
        var inter = a.Intersect(b).Count();
        var union = a.Union(b).Count();
        return (double)inter / union;
    }

    /// <summary>
    /// Semantic terms — words that name the whole underlying event. Shared
    /// generic words (run/win/wins, election/elected, winner/nominee) make
    /// unrelated two-word outcomes look identical by word overlap alone.
    /// </summary>
    static readonly HashSet<string> Critical = new(StringComparer.OrdinalIgnoreCase)
    {
        "run", "runs", "win", "wins", "winner", "nominee", "nomination",
        "primary", "elected", "election", "announce", "resign", "out",
        "leave", "before", "after", "by", "above", "below", "over",
        "under", "reach", "hit", "high", "low", "more", "less", "fewer",
        "least", "most", "first", "cut", "hike", "raise", "lower", "pass",
        "sign", "veto", "indicted", "convicted",
    };

    /// <summary>
    /// Whether two outcome names are the same answer. Used to line up outcomes
    /// across exchanges. Exact, or one a substring of the other.
    /// </summary>
    static bool SameOutcome(string a, string b)
    {
        static string N(string s) => new(s.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        string x = N(a), y = N(b);
        // Names that shrink below two letters or digits after stripping, including empty ones,
        // never match anything, not even each other.
        if (x.Length < 2 || y.Length < 2) return false;
        if (x == y) return true;
        // The four-character floor stops short names from matching inside longer ones; "al" never
        // pairs with "alvarez", but "trump" pairs with "donald trump" once both are stripped to
        // "donaldtrump".
        return (x.Length >= 4 && y.Contains(x)) || (y.Length >= 4 && x.Contains(y));
    }

    /// <summary>
    /// Compare every Kalshi event against every Polymarket event, pairing up
    /// the *outcomes inside* each, and keep the matches where the two
    /// exchanges disagree by at least <paramref name="minGap"/>. At most one
    /// row per Kalshi ticker.
    /// </summary>
    public static List<EdgeRow> Find(IEnumerable<PredictionEvent> all, double minGap = 0.05)
    {
        // Pre-tokenise once.
        var kalshi = all.Where(e => e.Source == "Kalshi")
                        .Select(e => (Event: e, Words: Words(e.Title))).ToList();
        var poly = all.Where(e => e.Source == "Polymarket")
                      .Select(e => (Event: e, Words: Words(e.Title))).ToList();

        var rows = new List<EdgeRow>();
        foreach (var (ke, kw) in kalshi)
        {
            foreach (var (pe, pw) in poly)
            {
                int overlap = kw.Intersect(pw).Count();
                double jac = Jaccard(kw, pw);
                // Both tests must pass: three shared words stops two-word titles from pairing on a
                // single word, and the Jaccard floor stops long titles from pairing on a few
                // common words. For example, 3 shared words out of 5 distinct gives 0.6 and
                // passes, while 3 of 7 gives about 0.43 and fails.
                if (overlap < 3 || jac < 0.50) continue;

                // Same event? Critical words (who/what/over/above/winner) must
                // match in both titles — generic overlap alone is not enough.
                var aC = kw.Where(Critical.Contains).ToHashSet();
                var pC = pw.Where(Critical.Contains).ToHashSet();
                // Both sets may be empty, and two empty sets count as equal, so titles with no
                // critical word can still pair.
                if (!aC.SetEquals(pC)) continue;

                // "Won 2024" vs "Won 2020" — numbers name the event just as surely.
                var aN = kw.Where(w => char.IsDigit(w[0])).ToHashSet();
                var pN = pw.Where(w => char.IsDigit(w[0])).ToHashSet();
                // Numeric tokens are any word starting with a digit, so years, thresholds and
                // decimals all have to agree exactly.
                if (!aN.SetEquals(pN)) continue;

                // One candidate row per outcome being compared.
                foreach (var o in ke.Outcomes.Where(o =>
                             o.Ticker is { Length: > 0 } && o.Prob is > 0.01 and < 0.99))
                {
                    // Only the first Polymarket outcome that matches is used, so the order of
                    // Polymarket outcomes decides which one a loose substring match picks.
                    var po = pe.Outcomes.FirstOrDefault(x => SameOutcome(x.Name, o.Name));

                    // A single-outcome Kalshi question against a two-outcome
                    // Polymarket one with no outcome to line it up against:
                    // compare with Polymarket's "Yes".
                    if (po is null && pe.Outcomes.Count == 2 && ke.Outcomes.Count == 1)
                        po = pe.Outcomes.FirstOrDefault(x => x.Name.Equals("Yes", StringComparison.OrdinalIgnoreCase));

                    // A closed or lapsed Polymarket outcome sits at the extremes.
                    if (po is null || po.Prob is <= 0.01 or >= 0.99) continue;
                    // The price bounds above mean both probabilities lie strictly between 0.01 and
                    // 0.99 here, so the gap is always below 0.98 before the plausibility cap.
                    double gap = Math.Abs(po.Prob - o.Prob);
                    // Too wide a gap points to a mismatched pairing, not a price disagreement.
                    if (gap < minGap || gap > MaxPlausibleGap) continue;
                    rows.Add(new EdgeRow(ke, o.Ticker!, ke.Title, o.Name,
                        o.Prob, po.Prob, pe.Title, pe.Url, jac));
                }
            }
        }
        // One row per Kalshi ticker (best title match, then widest gap),
        // ranked by gap weighted by similarity; cap at 100 rows.
        return rows
           .GroupBy(r => r.KalshiTicker)       // never 99 clones of one bet
           .Select(g => g.OrderByDescending(r => r.Similarity)
                         .ThenByDescending(r => Math.Abs(r.Gap)).First())
           .OrderByDescending(r => Math.Abs(r.Gap) * (0.5 + r.Similarity))
           .Take(100).ToList();
    }
}
