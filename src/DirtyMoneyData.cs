using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TalnoVio.Desktop;

public sealed record OutsideSpend(DateTime Date, string Spender, string Candidate, bool Support, double Amount,
    string Purpose, string Office, string Url);

public sealed record LobbyFiling(DateTime Posted, string Client, string Firm, double Amount,
    string Issues, string Period, string Url);

/// <summary>One sanctioned crypto wallet, straight from Treasury's SDN list.</summary>
public sealed record SanctionedWallet(string Entity, string Program, string Currency, string Address);

/// <summary>Checking dark money against itself — outside spending vs. federal contracts, and sanctioned wallets against live chains.</summary>
public static class DirtyMoneyData
{
    static string FecKeyPath => Path.Combine(BotHost.UserDataDir, "fec-key.txt");

    /// <summary>DEMO_KEY works but is rate-limited, shared by everyone using it.
    /// A free personal key (fec.gov/data/developers) lifts that, and it's stored beside the
    /// project keys — never committed, same as everything else.</summary>
    public static string FecKey
    {
        get
        {
            // A key file of 10 characters or fewer after trimming is ignored, and DEMO_KEY is used
            // instead. A read error does the same.
            try { if (File.Exists(FecKeyPath) && File.ReadAllText(FecKeyPath).Trim() is { Length: > 10 } k) return k; }
            catch (IOException) { }
            return "DEMO_KEY";
        }
    }

    public static bool UsingDemoKey => FecKey == "DEMO_KEY";

    static string FecCachePath => Path.Combine(BotHost.UserDataDir, "fec-outside-spending.json");

    /// <summary>FEC answers 429 whenever more than a few people are using DEMO_KEY at once,
    /// which is the default. "Rate-limited" isn't a reason to show nobody — show the last good
    /// page instead, and say how old it is. Your files only; nothing goes anywhere.</summary>
    public sealed record SpendResult(List<OutsideSpend> Items, DateTime? CachedAt, bool RateLimited);
    sealed record FecCache(DateTime At, List<OutsideSpend> Items);

    public static async Task<SpendResult> OutsideSpendingCachedAsync(bool force)
    {
        if (!force)
        {
            // Within 15 minutes, don't call at all — that's what actually tripped the limit
            // when three tabs rendered in quick succession.
            try
            {
                // A cache with zero items never counts as fresh, so an empty result always
                // triggers a new fetch. An unreadable or corrupt file is logged and also leads to
                // a fetch.
                if (File.Exists(FecCachePath) &&
                    JsonSerializer.Deserialize<FecCache>(File.ReadAllText(FecCachePath)) is { } fresh &&
                    DateTime.Now - fresh.At < TimeSpan.FromMinutes(15) && fresh.Items.Count > 0)
                    return new SpendResult(fresh.Items, fresh.At, false);
            }
            catch (Exception ex) { Log.Note(ex); }
        }
        try
        {
            var items = await OutsideSpendingAsync();
            try
            {
                // Only a successful fetch overwrites the cache, so a failed call never wipes out
                // the last good page.
                File.WriteAllText(FecCachePath,
                    JsonSerializer.Serialize(new FecCache(DateTime.Now, items)));
            }
            catch (IOException) { }
            return new SpendResult(items, DateTime.Now, false);
        }
        catch (Exception ex) when (ex is HttpRequestException h && h.StatusCode is HttpStatusCode.TooManyRequests or null
                                   || ex is TaskCanceledException)
        {
            // TaskCanceledException is how the 30-second timeout actually surfaces here —
            // FEC isn't always an answer, and a dead connection should look the same as a busy one.
            try
            {
                if (File.Exists(FecCachePath) &&
                    JsonSerializer.Deserialize<FecCache>(File.ReadAllText(FecCachePath)) is { Items.Count: > 0 } stale)
                    return new SpendResult(stale.Items, stale.At, true);
            }
            catch (Exception ex2) { Log.Note(ex2); }
            // Rethrows the original exception when there is no usable cache, or when the cache
            // can't be read.
            throw;
        }
    }

    public static async Task<string?> TestFecKeyAsync(string key)
    {
        // One result is enough to know whether the key works — no need to pull 150 and parse them.
        using var r = await Watchdog.Http.GetAsync($"https://api.open.fec.gov/v1/candidates/?api_key={Uri.EscapeDataString(key)}&per_page=1");
        return r.IsSuccessStatusCode ? null
             : r.StatusCode == HttpStatusCode.Forbidden ? "That key was rejected. Check you copied the whole key from the email."
             : r.StatusCode == HttpStatusCode.TooManyRequests ? "That key is rate-limited right now (try again in a few minutes)."
             : $"FEC answered HTTP {(int)r.StatusCode}.";
    }

    public static async Task<List<OutsideSpend>> OutsideSpendingAsync(double minAmount = 50_000)
    {
        // Midterm/presidential years are even; the API wants the latest cycle in progress.
        var cycle = DateTime.Today.Year % 2 == 0 ? DateTime.Today.Year : DateTime.Today.Year + 1;
        string body = ""; var key = FecKey;
        // One retry on a 429, since the shared DEMO_KEY bucket clears quickly.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            using var r = await Watchdog.Http.GetAsync(
                $"https://api.open.fec.gov/v1/schedules/schedule_e/?api_key={Uri.EscapeDataString(key)}" +
                $"&sort=-expenditure_date&per_page=100&min_amount={minAmount}&cycle={cycle}");
            // Precedence: "&& key != DEMO_KEY" binds only to TooManyRequests, so a 401 or 403 also
            // switches to DEMO_KEY even when already on it. Each switch uses up one of the three
            // attempts.
            if (r.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.TooManyRequests && key != "DEMO_KEY")
            {
                key = "DEMO_KEY"; continue; // try once as a guest before giving up
            }
            if (!r.IsSuccessStatusCode) throw new HttpRequestException($"FEC HTTP {(int)r.StatusCode}", null, r.StatusCode);
            body = await r.Content.ReadAsStringAsync();
            break;
        }
        // Only reached with an empty body when every attempt took the continue branch, so it is
        // reported as a 429. That lets OutsideSpendingCachedAsync fall back to the stale cache.
        if (body.Length == 0) throw new HttpRequestException("FEC HTTP 429", null, HttpStatusCode.TooManyRequests);
        using var d = JsonDocument.Parse(body);
        var list = new List<OutsideSpend>();
        foreach (var e in d.RootElement.GetProperty("results").EnumerateArray())
        {
            string Str(string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
            // Uses the embedded committee object's name when the API returns one. Otherwise it
            // takes the flat committee_name, and then committee_id if both are empty.
            string Name = e.TryGetProperty("committee", out var c) && c.ValueKind == JsonValueKind.Object
                ? Util.Str(c, "name") : Str("committee_name");
            // A date that fails to parse leaves DateTime.MinValue, so the row is kept rather than
            // dropped.
            DateTime.TryParse(Str("expenditure_date"), out var date);
            double Amt = e.TryGetProperty("expenditure_amount", out var a) && a.ValueKind == JsonValueKind.Number ? a.GetDouble() : 0;
            string Race = (Str("candidate_office") + " " + Str("candidate_office_state")).Trim();
            list.Add(new OutsideSpend(date, Name.Length > 0 ? Name : Str("committee_id"),
                Str("candidate_name").Length > 0 ? Str("candidate_name") : "(issue ad)",
                Str("support_oppose_indicator") == "S", Amt, Str("expenditure_description"),
                Race, "https://www.fec.gov/data/independent-expenditures/?committee_id=" + Str("committee_id")));
        }
        return list;
    }

    /// <summary>One-click enforcement news, already filtered to the words that matter.</summary>
    static readonly string[] EnforcementWords =
        { "launder", "fraud", "sanction", "brib", "embezzl", "cartel", "kickback",
          "money transmitting", "ponzi", "scheme", "forfeit", "tax evasion", "insider trading", "crypto" };

    public static async Task<List<FeedItem>> EnforcementNewsAsync()
    {
        var tasks = new[]
        {
            Watchdog.RssAsync("DOJ", "https://www.justice.gov/news/rss?type=press_release&m=1",
                t => EnforcementWords.Any(w => t.Contains(w, StringComparison.OrdinalIgnoreCase)), "Prosecution"),
            Watchdog.RssAsync("Treasury OFAC", "https://ofac.treasury.gov/rss.xml", null, "Sanctions"),
            Watchdog.RssAsync("News", "https://news.google.com/rss/search?q=%22dark+money%22&hl=en-US&gl=US&ceid=US:en", null, "Dark money"),
            Watchdog.RssAsync("News", "https://news.google.com/rss/search?q=%22money+laundering%22+charged&hl=en-US&gl=US&ceid=US:en", null, "Laundering"),
        };
        // If any feed task faults, WhenAll faults the whole call. Items older than 60 days are
        // dropped, and at most the 150 newest are returned.
        return (await Task.WhenAll(tasks)).SelectMany(x => x)
            .Where(x => x.Time > DateTime.Now.AddDays(-60))
            .OrderByDescending(x => x.Time).Take(150).ToList();
    }

    public static async Task<List<LobbyFiling>> LobbyingAsync()
    {
        string json = await Watchdog.Http.GetStringAsync(
            $"https://lda.senate.gov/api/v1/filings/?filing_year={DateTime.Today.Year}&ordering=-dt_posted&page_size=100");
        using var d = JsonDocument.Parse(json);
        var list = new List<LobbyFiling>();
        foreach (var e in d.RootElement.GetProperty("results").EnumerateArray())
        {
            // The LDA API may send amounts as numeric strings or as JSON numbers. The invariant
            // culture stops "1.5" from being read as 15 in comma-decimal locales. Anything else
            // counts as 0.
            double Money(string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String
                && double.TryParse(v.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n
                : e.TryGetProperty(k, out var v2) && v2.ValueKind == JsonValueKind.Number ? v2.GetDouble() : 0;
            string Issues = e.TryGetProperty("lobbying_activities", out var a) && a.ValueKind == JsonValueKind.Array
                ? string.Join(", ", a.EnumerateArray().Select(x => Util.Str(x, "general_issue_code_display")).Where(s => s.Length > 0).Distinct().Take(4))
                : "";
            DateTime.TryParse(Util.Str(e, "dt_posted"), out var posted);
            list.Add(new LobbyFiling(posted,
                e.TryGetProperty("client", out var c) ? Util.Str(c, "name") : "",
                e.TryGetProperty("registrant", out var r) ? Util.Str(r, "name") : "",
                Math.Max(Money("income"), Money("expenses")),
                Issues, Util.Str(e, "filing_period_display"), Util.Str(e, "filing_document_url")));
        }
        return list;
    }

    /// <summary>OFAC's full list comes packed into one CSV. Wallets show up in the remarks
    /// ("Digital Currency Address - ETH 0x..."). Pull just the address rows out.</summary>
    public static async Task<List<SanctionedWallet>> SanctionedWalletsAsync()
    {
        string path = Path.Combine(BotHost.UserDataDir, "cache", "ofac-sdn.csv");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        // Don't refetch the list within 24h.
        if (!File.Exists(path) || DateTime.Now - File.GetLastWriteTime(path) > TimeSpan.FromDays(1))
            await File.WriteAllBytesAsync(path,
                await Watchdog.Http.GetByteArrayAsync("https://www.treasury.gov/ofac/downloads/sdn.csv"));

        var list = new List<SanctionedWallet>();
        foreach (var line in await File.ReadAllLinesAsync(path))
        {
            // This is a cheap ordinal pre-filter, and it is case-sensitive. Lines that only say
            // "DIGITAL CURRENCY ADDRESS" in capitals are skipped here. The address regex below
            // ignores case.
            if (!line.Contains("Digital Currency Address", StringComparison.Ordinal)) continue;
            // CSV fields are quoted and can contain commas; a plain split would eat half the list.
            var f = Regex.Matches(line, "\"([^\"]*)\"|([^,]+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value.Trim()).ToList();
            string name = f.Count > 1 ? f[1] : "";
            // Columns follow the SDN layout. Index 1 is the name and index 3 is the program. "-0-"
            // is the list's empty-field marker and gets stripped.
            string program = f.Count > 3 ? f[3] : "";
            // One SDN entry can carry several wallets ("… - ETH 0x…; DIGITAL CURRENCY ADDRESS - ARB 0x…"),
            // and a naive match swallows the whole rest of the line into the first address.
            foreach (Match m in Regex.Matches(line, @"Digital Currency Address - (\w+)\s+([A-Za-z0-9]{20,})", RegexOptions.IgnoreCase))
                list.Add(new SanctionedWallet(name, program.Replace("-0-", "").Trim(),
                    m.Groups[1].Value, m.Groups[2].Value));
        }
        return list;
    }

    /// <summary>Live balance where the chain is queryable, otherwise an Explorer link you take a
    /// screenshot of — sanctioned-wallet balances don't belong in a scraper.</summary>
    public static async Task<string> WalletStatusAsync(SanctionedWallet w)
    {
        try
        {
            // Only ETH wallets with a 0x address are priced on Ethereum. Token wallets such as
            // USDT or USDC fall through to the explorer message.
            if (w.Address.StartsWith("0x") && w.Currency == "ETH")
            {
                // TRON and friends need their own API; this one covers Ethereum addresses.
                string j = await Watchdog.Http.GetStringAsync(
                    $"https://eth.blockscout.com/api/v2/addresses/{w.Address}");
                using var d = JsonDocument.Parse(j);
                string bal = Util.Str(d.RootElement, "coin_balance");
                // coin_balance is a wei string, and a failed parse gives 0. For example,
                // "1500000000000000000" shows as 1.5.
                double.TryParse(bal, out var wei);
                return $"{wei / 1e18:0.####} {w.Currency} (at last check)";
            }
            if (w.Currency is "BTC" or "XBT")
            {
                string j = await Watchdog.Http.GetStringAsync($"https://mempool.space/api/address/{w.Address}");
                using var d = JsonDocument.Parse(j);
                var chain = d.RootElement.GetProperty("chain_stats");
                // Confirmed balance in satoshis is funded minus spent. For example, 250,000,000 −
                // 50,000,000 = 200,000,000, which shows as 2 BTC. Mempool transactions are not
                // counted.
                long sum = chain.GetProperty("funded_txo_sum").GetInt64() - chain.GetProperty("spent_txo_sum").GetInt64();
                return $"{sum / 1e8:0.########} BTC (at last check)";
            }
        }
        catch (Exception ex) { return $"Couldn't read the chain: {ex.Message}"; }
        // Reached for any wallet that isn't an ETH 0x address and whose currency isn't BTC or XBT.
        return "No free API for this chain — open it in the explorer and see for yourself.";
    }

    /// <summary>
    /// The when-guard only sends ETH, USDT or USDC to Blockscout if the address starts with 0x. A
    /// TRON-format USDT address falls through to a web search. The XMR link opens the explorer's
    /// home page, not the address.
    /// </summary>
    public static string ExplorerUrl(SanctionedWallet w) => w.Currency switch
    {
        "XBT" or "BTC" => "https://mempool.space/address/" + w.Address,
        "ETH" or "USDT" or "USDC" when w.Address.StartsWith("0x") => "https://eth.blockscout.com/address/" + w.Address,
        "TRX" => "https://tronscan.org/#/address/" + w.Address,
        "XMR" => "https://www.exploremonero.com/",
        _ => "https://www.google.com/search?q=" + Uri.EscapeDataString(w.Address),
    };
}
