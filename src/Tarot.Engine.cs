/*
 * Builds a 78-card tarot deck once, when the type is first used, from the Major Arcana table plus
 * every suit crossed with every rank. Callers pick a spread, draw from DeckFor after Shuffle, and
 * map single cards to YES / MAYBE / NO. Load, Save and DailyCard share one JSON file, tarot.json,
 * under the user data folder, and DailyCard reads and rewrites it. The number guide turns a birth
 * date or a name into a digit from 1-9 or a master number, then looks up its text.
 */
using System.IO;
using System.Text.Json;

namespace TalnoVio.Desktop;

// Tarot engine - the 78-card deck built from two explicit tables, spreads,
// shuffle, and the YES / MAYBE / NO answer, with persistent history.
public static class Tarot
{
    // ---- deck build ------------------------------------------------------------

    public static string Roman(int n)
    {
        // Zero gets its own branch because the greedy loop below would return an empty string for
        // it; a negative n also yields an empty string, since no pair ever fits.
        if (n == 0) return "0";
        (int v, string s)[] pairs = { (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I") };
        var o = "";
        foreach (var (v, s) in pairs) { while (n >= v) { o += s; n -= v; } }
        return o;
    }

    /// <summary>
    /// Each card's id equals its index in the returned list, so Deck[id] finds a card by id.
    /// DailyCard relies on this when it stores a random index as CardId.
    /// </summary>
    private static List<TarotCard> Build()
    {
        var cards = new List<TarotCard>();
        // Major Arcana get ids 0-21, and their rank equals their id, so The Fool is id 0 and rank
        // 0.
        for (int i = 0; i < MajorData.Length; i++)
        {
            var (name, emoji, kw, up, rev, money) = MajorData[i];
            cards.Add(new TarotCard(i, name, "Major", i, emoji, kw, up, rev, money));
        }
        // Minor ids follow the order in which Suits enumerates its entries, 14 cards per suit, so
        // the first minor card gets id 22 and the last gets 77.
        foreach (var (suit, (emoji, element, area, money)) in Suits)
        {
            // Ranks[0] is an empty placeholder, so r can index Ranks directly. Ace is 1, ten is
            // 10, and Page, Knight, Queen and King are 11-14.
            for (int r = 1; r <= 14; r++)
            {
                var (rank, rkw, rnote) = Ranks[r];
                // The id is read before Add, so it is the index the card is about to take.
                int id = cards.Count;
                string name = $"{rank} of {suit}";
                // The keyword line takes only the last word of the rank phrase. For example, Ace
                // in the fire suit gives "ace · fire · beginning" from "a powerful new beginning".
                string kw = $"{rank.ToLowerInvariant()} · {element} · {rkw.Split(' ').Last()}";
                // Ace of Wands upright reads "A powerful new beginning in matters of ambition,
                // energy and creativity."
                string up = Cap(rkw) + " in matters of " + area + ".";
                string rev = Cap(rnote) + " around " + area + ".";
                // The money text keeps the rank phrase lowercase because it follows "For money: ".
                // No Cap is applied here.
                string mny = $"For money: {rkw} in {money}.";
                cards.Add(new TarotCard(id, name, suit, r, emoji, kw, up, rev, mny));
            }
        }
        return cards;
    }

    /// <summary>
    /// The length check stops s[0] from throwing on an empty string. A one-character string becomes
    /// uppercase followed by an empty s[1..].
    /// </summary>
    private static string Cap(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    // The 22 Major Arcana, in order, as (name, emoji, keywords, upright, reversed, money).
    private static readonly (string, string, string, string, string, string)[] MajorData =
    {
        ("The Fool", "🎒", "beginnings · leap of faith · freedom",
            "A fresh start is calling. Step forward with curiosity, even without the whole map.",
            "Recklessness or fear of the jump. Look before you leap, or stop hesitating so long.",
            "A new venture or first investment. Start small and learn as you go."),
        ("The Magician", "🪄", "skill · willpower · making it happen",
            "You already have the tools you need. Focus your will and make it real.",
            "Scattered energy, tricks or self-doubt. Check who is selling you an illusion.",
            "Turn skills into income. A side hustle or launch has real potential."),
        ("The High Priestess", "🌙", "intuition · secrets · inner knowing",
            "Quiet down and trust your gut. Not everything is visible yet.",
            "Ignoring your instincts, or hidden information working against you.",
            "Do your homework; something isn't disclosed yet. Wait for clarity."),
        ("The Empress", "🌾", "abundance · nurture · growth",
            "Things you've cared for are ready to bloom. Comfort, beauty and plenty.",
            "Neglect or smothering. Overspending on comfort.",
            "Steady growth and compounding. Let good investments grow."),
        ("The Emperor", "👑", "structure · authority · control",
            "Build a system and lead it. Discipline creates security.",
            "Rigidity, power struggles or no plan at all.",
            "Budget, rules and a long-term plan win. Run money like a business."),
        ("The Hierophant", "📜", "tradition · teachers · institutions",
            "Proven paths and good mentors serve you now.",
            "Breaking from convention or blindly following the crowd.",
            "Index funds, retirement accounts and advice from people who've done it."),
        ("The Lovers", "💞", "choice · union · alignment",
            "A meaningful choice or partnership. Choose with your values.",
            "Misalignment, temptation or a choice you're avoiding.",
            "A partnership or big decision. Make sure the numbers and values align."),
        ("The Chariot", "🏇", "drive · victory · momentum",
            "Willpower carries you forward. Steer hard and you win.",
            "Lost direction or forcing things that won't move.",
            "Momentum is on your side. Stay disciplined; don't let emotions steer."),
        ("Strength", "🦁", "courage · patience · inner power",
            "Gentle strength beats force. Stay calm and steady.",
            "Self-doubt or letting emotions run the show.",
            "Hold your nerve through volatility. Patience pays."),
        ("The Hermit", "🏮", "solitude · study · inner guidance",
            "Step back from the noise and look within.",
            "Isolation or refusing good advice.",
            "Research before acting. Ignore the hype and study the fundamentals."),
        ("Wheel of Fortune", "🎡", "cycles · luck · turning points",
            "The wheel is turning. Change is coming and it can lift you.",
            "A downturn or resisting change you can't control.",
            "Markets move in cycles. Position for the turn instead of chasing it."),
        ("Justice", "⚖", "fairness · truth · cause and effect",
            "Honest choices bring fair results. Contracts and decisions go your way.",
            "Unfairness, dishonesty or avoiding accountability.",
            "Read the fine print. Legal, tax or contract matters need care."),
        ("The Hanged Man", "🙃", "pause · surrender · new view",
            "Hit pause. Seeing things differently unlocks what's stuck.",
            "Stalling, or sacrifices that aren't worth it.",
            "Sit on your hands. Waiting may be the best trade."),
        ("Death", "🦋", "endings · transformation · clearing",
            "Something ends so something better can begin. Let it go.",
            "Clinging to what's already over.",
            "Close the losing position or habit. Free up capital for what's next."),
        ("Temperance", "🍷", "balance · moderation · patience",
            "Blend, balance and go at the right pace.",
            "Excess, imbalance or rushing.",
            "Diversify and rebalance. Avoid all-in bets."),
        ("The Devil", "⛓", "temptation · attachment · shadow",
            "Notice what has a hold on you. The chains are looser than they look.",
            "Breaking free from a bad habit or toxic pull.",
            "Watch debt, FOMO and gambling urges. Don't trade on greed."),
        ("The Tower", "⚡", "sudden change · upheaval · revelation",
            "A shock shakes what was built on weak ground. Truth comes out.",
            "Avoiding a needed collapse, or narrowly escaping one.",
            "Expect volatility. Keep stop-losses and cash; weak foundations crack."),
        ("The Star", "⭐", "hope · healing · inspiration",
            "After the storm, hope returns. Things get better.",
            "Discouragement or losing faith.",
            "Recovery is ahead. Rebuild calmly and keep the long view."),
        ("The Moon", "🌕", "illusion · uncertainty · dreams",
            "Things aren't what they seem. Move carefully through the fog.",
            "Confusion clearing; a deception comes to light.",
            "Rumors and hype. Don't buy what you can't verify."),
        ("The Sun", "☀", "success · joy · clarity",
            "Warmth, success and good energy. A big yes.",
            "Temporary clouds or overconfidence.",
            "Things are going well. Enjoy the gains and don't get cocky."),
        ("Judgement", "📯", "awakening · reckoning · calling",
            "Time to rise and answer a call. Learn from the past.",
            "Self-criticism or ignoring the lesson.",
            "Review past trades honestly. It's time for a smarter strategy."),
        ("The World", "🌍", "completion · wholeness · travel",
            "A cycle completes beautifully. You've arrived.",
            "Loose ends or a finish that keeps slipping away.",
            "A goal is reached. Take profits and set the next one."),
    };

    // Minor Arcana suits.
    private static readonly Dictionary<string, (string emoji, string element, string area, string money)> Suits = new()
    {
        ["Wands"] = ("🔥", "fire", "ambition, energy and creativity", "growth plays, new projects and hustle"),
        ["Cups"] = ("🏆", "water", "feelings, relationships and intuition", "market mood, sentiment and spending on what you love"),
        ["Swords"] = ("🗡", "air", "thought, conflict and truth", "volatility, hard decisions and headlines"),
        ["Pentacles"] = ("🪙", "earth", "money, work and the material world", "savings, income, property and long-term wealth"),
    };

    // Minor ranks: Ace..10, then Page, Knight, Queen, King.
    private static readonly (string rank, string rkw, string rnote)[] Ranks =
    {
        ("", "", ""),
        ("Ace", "a powerful new beginning", "a delayed or wasted start"),
        ("Two", "a choice or a partnership in balance", "indecision or imbalance"),
        ("Three", "early growth and teamwork", "plans that stall or fall apart"),
        ("Four", "stability and rest", "stagnation or restlessness"),
        ("Five", "conflict, loss or a challenge", "recovery after a setback"),
        ("Six", "harmony, help and progress", "old patterns holding you back"),
        ("Seven", "testing and perseverance", "giving up too soon or overextending"),
        ("Eight", "fast movement and mastery through effort", "feeling stuck or rushing"),
        ("Nine", "near-completion and resilience", "anxiety, or unfinished business"),
        ("Ten", "a cycle completed, sometimes heavy", "burden released or the end dragged out"),
        ("Page", "a curious message or a student's eagerness", "immaturity or bad news"),
        ("Knight", "bold action and pursuit", "impulsiveness or going nowhere"),
        ("Queen", "mature, caring mastery", "insecurity or smothering"),
        ("King", "authority and full command", "control turned harsh or reckless"),
    };

    /// <summary>
    /// Static field initializers run in textual order, and Build reads MajorData, Suits and Ranks.
    /// This line must therefore stay below those three tables, or Build would see them as null.
    /// </summary>
    public static readonly List<TarotCard> Deck = Build();

    // ---- spreads ---------------------------------------------------------------

    public static readonly List<TarotSpread> Spreads = new()
    {
        new TarotSpread("daily", "Daily outlook", "☀", "One card for today's energy.", new[] { "Today" }),
        new TarotSpread("yesno", "Yes or no", "❔", "Ask a yes/no question and draw one card.", new[] { "The answer" }),
        new TarotSpread("ppf", "Past · Present · Future", "⏳", "Three cards for where you've been, are and are going.", new[] { "Past", "Present", "Future" }),
        new TarotSpread("universal", "Universal 6-card spread", "✨", "Six Major Arcana cards for a deep look at any situation.",
            new[] { "How you feel about yourself", "What you want most right now", "Your fears",
                    "What is going for you", "What is going against you", "The likely outcome" }),
        new TarotSpread("money", "Money & career", "💰", "Five cards about your finances and work.",
            new[] { "Your money now", "What's blocking you", "A hidden opportunity", "What to do", "Where it's heading" }),
        new TarotSpread("market", "Market reading", "📈",
            "Three cards for a stock or coin, next to what its chart really says. Just for fun!",
            new[] { "The trend", "The hidden force", "The outcome" }),
        new TarotSpread("love", "Love & relationships", "💞", "Five cards about a relationship.",
            new[] { "You", "Them", "The connection", "The challenge", "Where it's going" }),
        new TarotSpread("celtic", "Celtic Cross", "✝", "The classic 10-card spread for big questions.",
            new[] { "The heart of it", "What crosses you", "The root", "The recent past", "Your best outcome",
                    "The near future", "Your attitude", "Outside influences", "Hopes and fears", "The final outcome" }),
    };

    // The universal spread draws from the Major Arcana only; every other spread uses the full deck.
    public static IEnumerable<TarotCard> DeckFor(TarotSpread s) => s.Id == "universal" ? Deck.Where(c => c.Major) : Deck;

    /// <summary>
    /// Matching is by exact card name, so these strings must equal what Build produces: a major
    /// name as written, or "{rank} of {suit}".
    /// </summary>
    private static readonly HashSet<string> Maybe = new()
    {
        "The High Priestess", "The Hanged Man", "Temperance", "The Moon", "Wheel of Fortune",
        "Two of Swords", "Two of Pentacles", "Seven of Cups", "Four of Cups",
    };

    /// <summary>
    /// Cards in this set give NO when upright. Reversed, YesNo softens them to MAYBE.
    /// </summary>
    private static readonly HashSet<string> AlwaysNo = new()
    {
        "The Tower", "Ten of Swords", "Three of Swords", "Five of Pentacles", "Nine of Swords",
    };

    // YES / MAYBE / NO for a single card; a reversed card softens a NO and turns a YES into NO.
    public static string YesNo(TarotCard c, bool reversed)
    {
        // The MAYBE set is checked first, so these cards answer MAYBE whatever their orientation.
        // For example, The Sun gives YES upright and NO reversed, while The Tower gives NO upright
        // and MAYBE reversed.
        if (Maybe.Contains(c.Name)) return "MAYBE";
        if (AlwaysNo.Contains(c.Name)) return reversed ? "MAYBE" : "NO";
        return reversed ? "NO" : "YES";
    }

    // ---- persistence -----------------------------------------------------------

    private static string FilePath => Path.Combine(BotHost.UserDataDir, "tarot.json");

    /// <summary>
    /// A missing file, or JSON that deserializes to null, yields a fresh empty store. Malformed
    /// JSON is caught the same way, but other exceptions, such as I/O or access errors, propagate
    /// to the caller.
    /// </summary>
    public static TarotStore Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<TarotStore>(File.ReadAllText(FilePath)) ?? new TarotStore()
                : new TarotStore();
        }
        catch (JsonException) { return new TarotStore(); }
    }

    public static void Save(TarotStore s)
    {
        // Keeps only the newest 200 readings by dropping entries from the front of the list. With
        // 230 readings, the first 30 are removed. This trims the caller's store object itself, not
        // just the saved copy.
        if (s.Readings.Count > 200) s.Readings.RemoveRange(0, s.Readings.Count - 200);
        // The folder must exist before the first write, because WriteAllText does not create
        // directories. The call does nothing if the folder is already there.
        Directory.CreateDirectory(BotHost.UserDataDir);
        // The whole file is overwritten on each save, so anything not held in s is lost.
        File.WriteAllText(FilePath, JsonSerializer.Serialize(s, new JsonSerializerOptions { WriteIndented = true }));
    }

    // Today's daily card - one draw per day, stored so it is not re-drawn on every open.
    public static TarotDraw DailyCard()
    {
        // Reads the full store on every call, so the daily card comes from disk rather than
        // memory.
        var store = Load();
        // The date key uses the machine's local calendar day, so the card changes at local
        // midnight.
        string today = DateTime.Today.ToString("yyyy-MM-dd");
        // A new draw happens only when the stored date differs from today or no card is stored.
        // Otherwise repeated calls on the same day return the same card and orientation.
        if (store.DailyDate != today || store.Daily == null)
        {
            store.DailyDate = today;
            // CardId is a random index into the whole 78-card deck, so any major or minor card can
            // appear. About 30% of daily draws come out reversed.
            store.Daily = new TarotDraw { CardId = Random.Shared.Next(Deck.Count), Reversed = Random.Shared.NextDouble() < 0.3 };
            // The draw is saved at once, so later calls and later app launches on the same day
            // reuse it.
            Save(store);
        }
        // Both branches leave Daily set, either freshly drawn or already stored for today.
        return store.Daily;
    }

    // ---- shuffle ----------------------------------------------------------------

    // Returns a shuffled copy of the given cards.
    public static List<TarotCard> Shuffle(IEnumerable<TarotCard> cards)
    {
        // ToList builds a new list, so the caller's sequence keeps its own order and only this
        // copy gets shuffled.
        var a = cards.ToList();
        // AsSpan exposes the list's backing array, so Shuffle reorders the list in place without
        // another copy. The list must not grow or shrink while that span is in use.
        Random.Shared.Shuffle(System.Runtime.InteropServices.CollectionsMarshal.AsSpan(a));
        return a;
    }

    // ---- number guide -----------------------------------------------------------

    public static readonly Dictionary<int, (string name, string meaning, string money)> Numbers = new()
    {
        [1] = ("The Leader", "Independent, driven and original. You're built to start things and go first.",
            "Thrives as a founder or self-employed. Watch impulsive bets."),
        [2] = ("The Peacemaker", "Sensitive, diplomatic and cooperative. You see every side.",
            "Strong in partnerships. Avoid letting others make your money decisions."),
        [3] = ("The Creator", "Expressive, social and imaginative. Words and art come naturally.",
            "Content, media and creative work pay. Budget for the spending sprees."),
        [4] = ("The Builder", "Practical, loyal and hardworking. You build things that last.",
            "Slow-and-steady wealth: real estate, index funds, discipline."),
        [5] = ("The Adventurer", "Curious, restless and freedom-loving. Change fuels you.",
            "Good at spotting trends early. Keep risk limits; boredom tempts gambling."),
        [6] = ("The Nurturer", "Caring, responsible and home-focused. People lean on you.",
            "Steady income from service and care. Don't bankroll everyone else."),
        [7] = ("The Seeker", "Analytical, private and spiritual. You need to know why.",
            "Research-driven investing suits you. Trust your analysis, not the crowd."),
        [8] = ("The Powerhouse", "Ambitious, authoritative and money-minded. Built for big goals.",
            "The money number: business, investing and leadership. Balance work and life."),
        [9] = ("The Humanitarian", "Compassionate, wise and generous. You think about the bigger picture.",
            "Purpose-driven work and impact investing. Generosity needs a budget."),
        [11] = ("The Intuitive (master number)", "Visionary and highly intuitive, with nervous energy to manage.",
            "Gut feelings are often right. Still verify before you invest."),
        [22] = ("The Master Builder (master number)", "Big dreams with the practical skill to build them.",
            "Can create lasting wealth and institutions. Think long-term and large."),
        [33] = ("The Master Teacher (master number)", "Selfless, inspiring and devoted to uplifting others.",
            "Teaching, healing and guiding pay in many ways. Protect your own finances."),
    };

    /// <summary>
    /// Keys match the outputs of Reduce, 1-9 plus 11, 22 and 33, as in Numbers. Neither dictionary
    /// has 0, which Expression returns for a name with no letters and SoulUrge returns for a name
    /// with no vowels.
    /// </summary>
    public static readonly Dictionary<int, string> YearMeaning = new()
    {
        [1] = "A year of new starts. Plant seeds and launch things.",
        [2] = "A year of patience and partnerships. Things grow quietly.",
        [3] = "A social, creative year. Express yourself and enjoy it.",
        [4] = "A year of hard work and foundations. Get organized.",
        [5] = "A year of change, travel and surprises. Stay flexible.",
        [6] = "A year of home, family and responsibility.",
        [7] = "A year of reflection and study. Go inward.",
        [8] = "A power year for money and career. Ask for more.",
        [9] = "A year of endings and clearing out. Make room.",
        [11] = "A year of insight and inspiration.",
        [22] = "A year to build something big.",
        [33] = "A year of service and teaching.",
    };

    // ---- numerology -----------------------------------------------------------

    // Reduce to a single digit, keeping the master numbers 11, 22, 33.
    private static int Reduce(int n) { while (n > 9 && n != 11 && n != 22 && n != 33) n = n.ToString().Sum(ch => ch - '0'); return n; }

    /// <summary>
    /// Adds decimal digits once, without further reduction, so 29 gives 11 and 1990 gives 19. It
    /// assumes a non-negative n, since a minus sign would be summed as a digit.
    /// </summary>
    private static int SumDigits(int n) => n.ToString().Sum(ch => ch - '0');

    /// <summary>
    /// Month, day and year are each reduced on their own first, and only then is their sum reduced.
    /// For 29 December 1990: 12 → 3, 29 → 11 (kept as master), 1990 → 19 → 10 → 1, then 3 + 11 + 1
    /// = 15 → 6.
    /// </summary>
    public static int LifePath(DateTime dob) => Reduce(Reduce(SumDigits(dob.Month)) + Reduce(SumDigits(dob.Day)) + Reduce(SumDigits(dob.Year)));

    // Pythagorean letter value, 1-9, looping per ninth.
    private static int Letter(char c) => char.IsLetter(c) ? (char.ToUpperInvariant(c) - 'A') % 9 + 1 : 0;

    /// <summary>
    /// Only letters count, and each is valued by Letter, so A-I map to 1-9, J-R to 1-9 and S-Z to
    /// 1-8. "Ann" gives 1 + 5 + 5 = 11, which Reduce keeps as a master number.
    /// </summary>
    public static int Expression(string name) => Reduce(name.Where(char.IsLetter).Sum(Letter));

    /// <summary>
    /// Only the ASCII vowels A, E, I, O and U in either case are summed; Y and accented vowels are
    /// skipped. "Ann" therefore gives 1.
    /// </summary>
    public static int SoulUrge(string name) => Reduce(name.Where(c => "AEIOUaeiou".Contains(c)).Sum(Letter));

    /// <summary>
    /// Works the same way as LifePath, but the current local year replaces the birth year. The
    /// result changes on 1 January even though the birth date is the same.
    /// </summary>
    public static int PersonalYear(DateTime dob) => Reduce(Reduce(SumDigits(dob.Month)) + Reduce(SumDigits(dob.Day)) + Reduce(SumDigits(DateTime.Today.Year)));
}

// One saved tarot reading for the history window.
public sealed record TarotHistoryRow(string When, string Spread, string Question, string Cards);
