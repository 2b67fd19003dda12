/*
 * Supplies the Fast Cash screen's content: a fixed catalogue of legal ways to raise money, lists
 * of official unclaimed-money searches and scam warnings, and settlements read from an RSS feed.
 * Plan filters the catalogue by what the person has and how soon they need money, and SpeedNames
 * labels the same speed numbers that Plan compares against. SettlementsAsync downloads and parses
 * the feed on each call and keeps no state. Amount pulls a short dollar figure out of each
 * settlement title.
 */
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace TalnoVio.Desktop;

/// <summary>
/// What the Fast Cash screen shows: the catalogue of legal ways to raise money ranked for what a person
/// has and how soon they need it, the official "money you're owed" searches, the scam warnings, and new
/// class-action settlements from ClassAction.org's RSS feed.
/// </summary>
public static class FastCashData
{
    /// <summary>Indexed by CashIdea.Speed, in the order of the deadline box (today … a month or more).</summary>
    public static readonly string[] SpeedNames = ["💵 Cash today", "⏱ This week", "📅 In 1–2 weeks", "🐢 A month or more"];

    /// <summary>
    /// Shorthand for LeaveHome, so ideas that mean going out stay short to write. Plan drops every
    /// idea carrying it unless the person's flags include LeaveHome.
    /// </summary>
    const CashNeeds Out = CashNeeds.LeaveHome;

    static readonly CashIdea[] Ideas =
    [
        new("marketplace", "🛋", "Sell things locally", "Sell", 0, 50, 500, "per weekend", CashNeeds.StuffToSell | Out,
            "List furniture, electronics, tools and clothes on Facebook Marketplace or OfferUp with 'pickup today'. Price just under the going rate.",
            "https://www.facebook.com/marketplace/create/item", "Meet in public, take cash or Zelle in person only."),
        new("ecoatm", "📱", "Sell an old phone at an ecoATM kiosk", "Sell", 0, 20, 300, "per phone", CashNeeds.StuffToSell | Out,
            "Wipe the phone, bring ID, and the kiosk pays cash on the spot. Check the online quote first.", "https://www.ecoatm.com/"),
        new("gold", "💍", "Sell gold or jewelry", "Sell", 0, 50, 1000, "per piece", CashNeeds.StuffToSell | Out,
            "Get two or three offers from local gold buyers; they pay by weight, so know the karat and today's gold price.",
            "https://www.google.com/maps/search/gold+buyer", "A pawn loan costs high monthly fees; sell outright unless you are sure to repay."),
        new("delivery", "🚗", "Deliver food with instant pay", "Gig", 0, 80, 200, "per day", CashNeeds.Car | Out,
            "Sign up with DoorDash or Uber Eats, work the lunch and dinner rushes, and cash out the same day.",
            "https://dasher.doordash.com/", "Gas and wear take 20–30% of what you earn; sign-up checks can take a few days."),
        new("daylabor", "🧰", "Pick up a shift on a staffing app", "Gig", 0, 100, 200, "per shift", Out,
            "Instawork and similar apps list same-day warehouse, event and moving shifts; many pay within a day.", "https://www.instawork.com/"),
        new("plasma", "🩸", "Donate plasma", "Health", 0, 50, 150, "per visit", CashNeeds.Healthy18 | Out,
            "New donors get bonuses for the first visits; paid on a prepaid card the same day.",
            "https://www.google.com/maps/search/plasma+donation+center", "Takes 1–2 hours; eat and drink well first."),
        new("ebay", "📦", "Sell on eBay", "Sell", 1, 50, 1000, "per week", CashNeeds.StuffToSell,
            "Check SOLD prices, list with daylight photos, and ship the same day. Games, electronics and branded clothes sell fastest.",
            "https://www.ebay.com/sl/sell", "Payouts reach your bank a day or two after the sale."),
        new("collectibles", "🃏", "Sell cards, sneakers or collectibles", "Sell", 1, 50, 2000, "per item", CashNeeds.StuffToSell,
            "See what your collectibles are worth and where they sell before you list them.", "throne://tab/collectibles"),
        new("giftcards", "🎁", "Sell unused gift cards", "Sell", 1, 20, 200, "per card", CashNeeds.StuffToSell,
            "CardCash and similar sites pay about 70–92% of the balance.", "https://www.cardcash.com/sell-gift-cards/"),
        new("decluttr", "💿", "Trade in phones, games and DVDs", "Sell", 1, 10, 300, "per box", CashNeeds.StuffToSell,
            "Decluttr gives an instant quote; ship free and get paid the day after it arrives.", "https://www.decluttr.com/"),
        new("rideshare", "🚕", "Drive for Uber or Lyft", "Gig", 1, 100, 250, "per day", CashNeeds.Car | Out,
            "The background check takes a few days; then drive the busy hours (mornings, Friday and Saturday nights).",
            "https://www.uber.com/us/en/drive/", "Check that your insurance covers rideshare driving."),
        new("instacart", "🛒", "Shop groceries for Instacart", "Gig", 1, 80, 200, "per day", CashNeeds.Car | Out,
            "Pick batches with good tips near you; instant cashout is available.", "https://shoppers.instacart.com/"),
        new("tasks", "🛠", "Odd jobs on TaskRabbit", "Skill", 1, 40, 150, "per task", CashNeeds.Skill | Out,
            "Furniture assembly, mounting TVs, moving help and repairs; set a fair hourly rate and answer fast.", "https://www.taskrabbit.com/become-a-tasker"),
        new("pets", "🐾", "Pet sitting and dog walking", "Gig", 1, 20, 60, "per walk or night", CashNeeds.Pets | Out,
            "Make a Rover profile, start with neighbours and friends for your first reviews.", "https://www.rover.com/become-a-sitter/"),
        new("neighbours", "🧹", "Clean, babysit or do yard work nearby", "Gig", 1, 50, 150, "per job", Out,
            "Offer it on Nextdoor and local groups; a clear price and a same-week slot get answers.", "https://nextdoor.com/"),
        new("freelance", "💻", "Freelance on Upwork or Fiverr", "Skill", 2, 100, 1000, "per project", CashNeeds.Skill | CashNeeds.Computer,
            "Writing, design, editing, spreadsheets: bid on small jobs first to build reviews.", "https://www.upwork.com/",
            "Platforms hold new earnings for about a week."),
        new("tutoring", "🎓", "Tutor online", "Skill", 2, 25, 60, "per hour", CashNeeds.Skill | CashNeeds.Computer,
            "Wyzant and similar sites match you with students in subjects you know well.", "https://www.wyzant.com/tutorsignup"),
        new("testing", "🧪", "Test websites and apps", "Online", 2, 10, 60, "per test", CashNeeds.Computer,
            "Speak your thoughts while you use a site for 10–20 minutes; paid by PayPal about a week later.", "https://www.usertesting.com/get-paid-to-test"),
        new("flip", "🔁", "Flip thrift and garage-sale finds", "Sell", 2, 50, 500, "per week", CashNeeds.Money | Out,
            "Buy what you can check against eBay SOLD prices on the spot, then resell it online.", "https://www.ebay.com/sl/sell",
            "Only spend money you can afford to have tied up for a few weeks."),
        new("temp", "📋", "Sign up with a temp agency", "Job", 2, 500, 1500, "per week", Out,
            "Agencies place people in warehouse, office and event work within days and pay weekly.", "https://www.indeed.com/q-temp-jobs.html"),
        new("owed", "💸", "Claim money you're already owed", "Owed", 3, 0, 0, "per claim", CashNeeds.None,
            "Search the official unclaimed-property sites and check open class-action settlements; searching is free.", "https://www.missingmoney.com/",
            "Never pay a 'finder' to search for you."),
        new("bankbonus", "🏦", "Collect a bank sign-up bonus", "Money", 3, 100, 300, "per bonus", CashNeeds.Money,
            "Open a checking account with a bonus and meet its direct-deposit rule; the bonus posts after 60–90 days.",
            "https://www.nerdwallet.com/best/banking/bank-bonuses-promotions", "Read the fee and minimum-balance rules first."),
        new("turo", "🚙", "Rent out your car on Turo", "Gig", 3, 300, 1000, "per month", CashNeeds.Car,
            "List the car for the days you don't need it; Turo's protection plan covers trips.", "https://turo.com/us/en/list-your-car"),
        new("content", "🎬", "Post Shorts and affiliate links", "Online", 3, 0, 0, "per month", CashNeeds.Computer,
            "Turn trends and smart-money stories into Shorts, posts and affiliate pitches with the Money studio.", "throne://tab/money",
            "Income builds over months, not days."),
    ];

    /// <summary>The ideas this person can do (every need ticked) that pay by the deadline, fastest first, then biggest.</summary>
    public static List<CashIdea> Plan(CashNeeds have, int speed) =>
        Ideas.Where(i => (i.Needs & ~have) == 0 && i.Speed <= speed).OrderBy(i => i.Speed).ThenByDescending(i => i.HighUsd).ToList();

    /// <summary>The official, free searches for unclaimed money.</summary>
    public static readonly (string Label, string How, string Url)[] OwedLinks =
    [
        ("🏛 MissingMoney.com", "Unclaimed property held by the states: old paychecks, deposits, refunds (the states' own search)", "https://www.missingmoney.com/"),
        ("🗺 Your state's unclaimed property office", "Every state's official site, listed by the states' association (NAUPA)", "https://unclaimed.org/"),
        ("🧾 IRS: Where's My Refund?", "A federal tax refund you never received", "https://www.irs.gov/refunds"),
        ("💵 TreasuryDirect: Treasury Hunt", "Savings bonds that matured and stopped earning", "https://www.treasurydirect.gov/savings-bonds/treasury-hunt/"),
        ("👴 PBGC: unclaimed pensions", "Pensions from plans that closed or were taken over", "https://www.pbgc.gov/search-unclaimed-pensions"),
        ("🏦 FDIC: failed-bank deposits", "Money left in banks that failed", "https://closedbanks.fdic.gov/funds/"),
        ("📜 NAIC: life insurance policy locator", "Policies of a relative who died, which you may be owed", "https://eapps.naic.org/life-policy-locator/"),
    ];

    /// <summary>The warning cards of the scam shield.</summary>
    public static readonly (string Title, string Body)[] Scams =
    [
        ("💳 Fake checks and overpayments", "A buyer or 'employer' sends a check for more than the price and asks you to send back the difference. The check bounces days later and you owe the bank."),
        ("🎣 Pay first to get paid", "Real jobs, loans, grants and prizes never ask for a fee, a deposit or 'taxes' up front."),
        ("🎁 Payment in gift cards", "The IRS, utilities, police and real businesses never ask you to pay with gift cards or crypto."),
        ("💸 Money-mule 'jobs'", "Receiving money and forwarding it for someone else is money laundering, even when it is called a payment-processing job."),
        ("📦 Reshipping jobs", "Repacking and forwarding packages from home usually means handling goods bought with stolen cards; the pay never arrives."),
        ("🔢 'Verification code' requests", "A marketplace buyer who asks for a code sent to your phone is taking over your account. Never share one."),
        ("📈 Guaranteed trading or crypto returns", "Nobody can promise quick profits. Trading apps and 'mentors' promising them are after your deposit."),
        ("🏦 Payday and car-title loans", "Not a scam, but a trap: yearly rates of 300% or more, and a title loan can cost you the car."),
        ("🔎 Paid unclaimed-money finders", "Searching for money you're owed is free on the official sites; finders take a cut for the same search."),
    ];

    /// <summary>
    /// The RSS feed is fetched through Watchdog.Http, a client shared with other code, so its
    /// timeout and headers apply here as well.
    /// </summary>
    const string FeedUrl = "https://www.classaction.org/feed";

    /// <summary>New class-action settlements from ClassAction.org's RSS feed (items whose title names a settlement),
    /// with the dollar amount the title gives ("" when none). Network and XML errors reach the caller.</summary>
    public static async Task<List<(string Amount, string Title, DateTime Published, string Url)>> SettlementsAsync()
    {
        // The feed is downloaded and parsed in full on every call, with nothing cached. A failed
        // download or malformed XML throws out of this method to the caller, as the summary says.
        var doc = XDocument.Parse(await Watchdog.Http.GetStringAsync(FeedUrl));
        // Items are matched by the plain name "item", as in a namespace-free RSS 2.0 feed. A
        // missing title, link or pubDate reads as "", and the title's HTML entities are decoded
        // before the case-insensitive "settlement" test. The date's " GMT" becomes " +0000" so an
        // RFC 822 date such as "Mon, 03 Jun 2024 14:00:00 GMT" parses; one that still fails
        // becomes default(DateTime). Amount keeps the digits after the first "$" and shortens a
        // following million or billion to its capital letter: "$2.5 million" gives "$2.5M",
        // "$350,000" stays "$350,000", and a title with no "$" gives "". The items keep the feed's
        // order.
        return doc.Descendants("item")
            .Select(i => (Title: WebUtility.HtmlDecode((string?)i.Element("title") ?? "").Trim(), Url: ((string?)i.Element("link") ?? "").Trim(),
                Date: (string?)i.Element("pubDate") ?? ""))
            .Where(x => x.Title.Contains("settlement", StringComparison.OrdinalIgnoreCase))
            .Select(x => (Amount(x.Title), x.Title,
                DateTimeOffset.TryParse(x.Date.Replace(" GMT", " +0000"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.LocalDateTime : default, x.Url))
            .ToList();
    }

    /// <summary>"$2.5 million" → "$2.5M", "$350,000" → "$350,000".</summary>
    static string Amount(string title) => Regex.Match(title, @"\$(\d[\d,]*(?:\.\d+)?)(?:\s*(million|billion|[MB])\b)?", RegexOptions.IgnoreCase) is { Success: true } m
        ? "$" + m.Groups[1].Value + (m.Groups[2].Success ? char.ToUpperInvariant(m.Groups[2].Value[0]).ToString() : "")
        : "";
}
