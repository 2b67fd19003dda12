// Stands in for Anthropic's messages API, POST https://api.anthropic.com/v1/messages (plain and
// streamed as server-sent events). It is NOT a language model: it answers in the shape each of
// THRONE's prompts asks for, built only from the request itself. The Autopilot gets a JSON plan buying
// the strongest picks its market brief lists; an Arena agent a JSON view and trade on a symbol from its
// brief; a debate one argument per agent on the roster; a video script the headline and facts it was
// given; a Pro tools verdict the call of the rules score and the levels and headlines it was given;
// anything else a plain answer quoting the facts in the prompt. With the web_search tool it adds
// search results and citations pointing at news pages for the symbols it names.
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace WebStandIn.Routes;

public static class Anthropic
{
    public static void Register(Router r) => r.Add("api.anthropic.com", "POST", "/v1/messages", (q, _) => Messages(q));

    static Response Error(int status, string type, string message) =>
        Response.Json(new { type = "error", error = new { type, message } }, status);

    static Response Messages(Request q)
    {
        if (string.IsNullOrWhiteSpace(q.Header("x-api-key"))) return Error(401, "authentication_error", "invalid x-api-key");
        if (string.IsNullOrWhiteSpace(q.Header("anthropic-version"))) return Error(400, "invalid_request_error", "anthropic-version header is required");
        var body = q.JsonBody();
        var messages = body?["messages"]?.AsArray();
        if (messages is null || messages.Count == 0 || (string?)messages[^1]?["role"] != "user")
            return Error(400, "invalid_request_error", "messages: the last message must come from the user");
        // Real requests must also set max_tokens and may give system and message content as arrays
        // of blocks; no max_tokens check is made here, and system and content are read only as
        // strings.
        string system = (string?)body!["system"] ?? "", user = (string?)messages[^1]!["content"] ?? "", model = (string?)body["model"] ?? "";
        var (text, symbols) = Answer(system, user);
        var search = body["tools"]?.AsArray().Any(t => ((string?)t?["type"])?.StartsWith("web_search") == true) == true;
        var results = !search ? [] : (symbols.Count > 0 ? symbols.Take(3) : [Regex.Replace(user, @"\s+", " ").Split('.')[0]])
            .Select(s => s.Length <= 9 ? $"https://finance.yahoo.com/quote/{Uri.EscapeDataString(s.Replace('/', '-'))}/news" : "https://news.google.com/search?q=" + Uri.EscapeDataString(s[..Math.Min(60, s.Length)]))
            .ToList();
        var blocks = new List<JsonObject>();
        if (results.Count > 0)
        {
            // The real server_tool_use id is unique per call, and real search results also carry
            // fields such as encrypted_content and page_age that these lack.
            blocks.Add(new JsonObject { ["type"] = "server_tool_use", ["id"] = "srvtoolu_1", ["name"] = "web_search", ["input"] = new JsonObject { ["query"] = string.Join(" ", symbols.Take(3)) + " news" } });
            blocks.Add(new JsonObject
            {
                ["type"] = "web_search_tool_result", ["tool_use_id"] = "srvtoolu_1",
                ["content"] = new JsonArray(results.Select(u => (JsonNode?)new JsonObject { ["type"] = "web_search_result", ["url"] = u, ["title"] = "News: " + u.Split('/')[^2] }).ToArray()),
            });
        }
        var citations = new JsonArray(results.Select(u => (JsonNode?)new JsonObject
            { ["type"] = "web_search_result_location", ["url"] = u, ["title"] = "News: " + u.Split('/')[^2], ["cited_text"] = text[..Math.Min(80, text.Length)] }).ToArray());
        blocks.Add(new JsonObject { ["type"] = "text", ["text"] = text, ["citations"] = results.Count > 0 ? citations : null });
        // These counts are the text length divided by four, not tokenizer counts as in real usage.
        var usage = new JsonObject { ["input_tokens"] = (system.Length + user.Length) / 4, ["output_tokens"] = text.Length / 4 };
        // The id is always msg_standin and stop_reason always end_turn; real replies get a unique
        // id and can also stop for max_tokens, tool use or a stop sequence.
        if (body["stream"]?.GetValue<bool>() != true)
            return Response.Json(new JsonObject
            {
                ["id"] = "msg_standin", ["type"] = "message", ["role"] = "assistant", ["model"] = model,
                ["content"] = new JsonArray(blocks.ToArray<JsonNode?>()), ["stop_reason"] = "end_turn", ["usage"] = usage,
            });

        // Server-sent events: each block starts, the text comes in small deltas (then its citations), and stops.
        var sse = new StringBuilder();
        void Event(string name, JsonObject data) => sse.Append($"event: {name}\ndata: {data.ToJsonString(Json)}\n\n");
        Event("message_start", new JsonObject { ["type"] = "message_start", ["message"] = new JsonObject { ["id"] = "msg_standin", ["type"] = "message", ["role"] = "assistant", ["model"] = model, ["content"] = new JsonArray(), ["usage"] = usage.DeepClone() } });
        for (var i = 0; i < blocks.Count; i++)
        {
            var isText = (string?)blocks[i]["type"] == "text";
            // The real stream can also send ping events and streams a tool call's input as
            // input_json_delta events; here no pings are sent and each non-text block arrives
            // whole in its start event.
            Event("content_block_start", new JsonObject { ["type"] = "content_block_start", ["index"] = i, ["content_block"] = isText ? new JsonObject { ["type"] = "text", ["text"] = "" } : blocks[i].DeepClone() });
            if (isText)
            {
                for (var k = 0; k < text.Length; k += 24)
                    Event("content_block_delta", new JsonObject { ["type"] = "content_block_delta", ["index"] = i, ["delta"] = new JsonObject { ["type"] = "text_delta", ["text"] = text.Substring(k, Math.Min(24, text.Length - k)) } });
                foreach (var c in citations)
                    Event("content_block_delta", new JsonObject { ["type"] = "content_block_delta", ["index"] = i, ["delta"] = new JsonObject { ["type"] = "citations_delta", ["citation"] = c!.DeepClone() } });
            }
            Event("content_block_stop", new JsonObject { ["type"] = "content_block_stop", ["index"] = i });
        }
        Event("message_delta", new JsonObject { ["type"] = "message_delta", ["delta"] = new JsonObject { ["stop_reason"] = "end_turn" }, ["usage"] = new JsonObject { ["output_tokens"] = text.Length / 4 } });
        Event("message_stop", new JsonObject { ["type"] = "message_stop" });
        return Response.Text(sse.ToString(), "text/event-stream; charset=utf-8");
    }

    static readonly System.Text.Json.JsonSerializerOptions Json = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static readonly Regex Setup = new(@"^\s+([A-Z][A-Z./]*) (.+?): (\d+)% wins over (\d+) trades", RegexOptions.Multiline);
    static readonly Regex Score = new(@"^\s+([A-Z][A-Z./]*) score (\d+\.\d)", RegexOptions.Multiline);

    static List<string> Lines(string text, int max) => text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).Take(max).ToList();
    static string Cut(string s, int n) => s.Length <= n ? s : s[..n].TrimEnd() + "…";

    /// <summary>The reply text and the symbols it talks about.</summary>
    static (string Text, List<string> Symbols) Answer(string system, string user)
    {
        if (system.Contains("THRONE Autopilot")) return Plan(user);
        if (system.Contains("\"debate\""))
        {
            var symbol = Regex.Match(user, @"Debate (.+?)\. Facts").Groups[1].Value;
            var facts = Regex.Match(user, @"Facts from THRONE: (.+)").Groups[1].Value.Trim();
            var stances = new[] { "BUY", "HOLD", "SELL" };
            var debate = Regex.Matches(user, @"^- ([^:\n]+):", RegexOptions.Multiline).Select((m, i) => (JsonNode?)new JsonObject
            {
                ["id"] = m.Groups[1].Value.Trim(), ["stance"] = stances[i % 3],
                ["argument"] = $"{stances[i % 3]} on {symbol}: the facts say {Cut(facts.Split(';').ElementAtOrDefault(i % Math.Max(1, facts.Split(';').Length)) ?? facts, 120).Trim()}.",
            }).ToArray();
            return (new JsonObject { ["debate"] = new JsonArray(debate), ["verdict"] = $"Both sides argued from the same numbers on {symbol}: {Cut(facts, 160)}" }.ToJsonString(Json), [symbol]);
        }
        if (system.Contains("\"view\"") && system.Contains("\"actions\""))
        {
            var picks = Picks(user);
            var open = user.Contains("market open now: True");
            var pick = picks.FirstOrDefault(p => open || p.Symbol.Contains('/'));
            var actions = new JsonArray();
            if (pick.Symbol is not null) actions.Add(new JsonObject { ["action"] = "buy", ["symbol"] = pick.Symbol, ["usd"] = 5000, ["reason"] = pick.Why });
            var view = pick.Symbol is null ? "Nothing in today's brief stands out; I'm holding what I have." : $"{pick.Symbol} leads my brief today ({pick.Why}), so I'm adding a small position.";
            return (new JsonObject { ["view"] = view, ["actions"] = actions }.ToJsonString(Json), picks.Select(p => p.Symbol).ToList());
        }
        if (system.Contains("\"bull_case\""))
        {
            // The Pro tools' AI verdict: the call of the rules score it was given, its factors split into bull and bear, its levels and headlines.
            var ticker = Regex.Match(user, @"Ticker: ([A-Z][A-Z./-]*)").Groups[1].Value;
            double score = double.Parse(Regex.Match(user, @"Rules score: ([+-]?\d+\.\d)").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            var levels = Regex.Match(user, @"support ([\d.]+), resistance ([\d.]+)");
            double support = double.Parse(levels.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), resistance = double.Parse(levels.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
            var factors = Regex.Matches(user, @"^- (\w[\w ]*): ([+-]\d+\.\d) (.+)$", RegexOptions.Multiline).Select(m => (Score: m.Groups[2].Value, Why: m.Groups[3].Value.Trim())).ToList();
            var news = Regex.Matches(user, @"^- \d{4}-\d{2}-\d{2} [^:]+: (.+)$", RegexOptions.Multiline).Select(m => (JsonNode?)m.Groups[1].Value.Trim()).Take(3).ToArray();
            string Case(char sign) => string.Join("; ", factors.Where(f => f.Score[0] == sign && f.Score.Trim('+', '-', '0', '.').Length > 0).Select(f => f.Why));
            return (new JsonObject
            {
                ["call"] = score >= 6 ? "Strong Buy" : score >= 2 ? "Buy" : score <= -6 ? "Strong Sell" : score <= -2 ? "Sell" : "Hold",
                ["stance"] = score >= 2 ? "Bullish, with the trend" : score <= -2 ? "Bearish until the trend turns" : "Wait for a clearer signal",
                ["confidence"] = (int)Math.Min(85, 45 + Math.Abs(score) * 5), ["horizon"] = "Swing (2–8 weeks)",
                ["bull_case"] = Case('+'), ["bear_case"] = Case('-'), ["support"] = support, ["resistance"] = resistance,
                ["stop"] = Math.Round(score >= 0 ? support * 0.98 : resistance * 1.02, 2),
                ["watch"] = $"Whether {ticker} holds {support} or breaks {resistance}.", ["news_summary"] = new JsonArray(news),
            }.ToJsonString(Json), [ticker]);
        }
        if (system.Contains("\"script\""))
        {
            var headline = Regex.Match(user, @"Headline: (.+)").Groups[1].Value.Trim();
            var facts = Regex.Matches(user, @"^- (.+)$", RegexOptions.Multiline).Select(m => m.Groups[1].Value.Trim()).ToList();
            var script = $"{headline}. " + string.Join(" ", facts.Select(f => f.TrimEnd('.') + ".")) + " Follow for daily smart-money moves. Not financial advice.";
            return (new JsonObject
            {
                ["title"] = Cut(headline, 88), ["script"] = script, ["description"] = headline + "\n\n" + string.Join("\n", facts),
                ["hashtags"] = "#stocks #investing #shorts",
            }.ToJsonString(Json), []);
        }
        // A plain answer: the facts the prompt gave, quoted back in order.
        var on = Regex.Match(user, @"THRONE's own data on ([A-Z][A-Z./]*):");
        var quotedFacts = on.Success ? Lines(user[(on.Index + on.Length)..], 5) : Lines(user, 5);
        var question = on.Success ? Lines(user[..on.Index], 1).FirstOrDefault() ?? "" : "";
        var text = (question.Length > 0 ? $"On \"{Cut(question, 100)}\": " : "From what you gave me: ") +
                   string.Join(" ", quotedFacts.Select(f => Cut(f, 160).TrimEnd('.') + ".")) + " That is all the information I was given, so weigh it with care.";
        return (text, on.Success ? [on.Groups[1].Value] : []);
    }

    static List<(string Symbol, string Why)> Picks(string brief) =>
        Setup.Matches(brief).Select(m => (Symbol: m.Groups[1].Value, Rank: int.Parse(m.Groups[3].Value) + int.Parse(m.Groups[4].Value) / 10.0,
                Why: $"{m.Groups[2].Value} setup, {m.Groups[3].Value}% wins over {m.Groups[4].Value} trades"))
            .Concat(Score.Matches(brief).Select(m => (Symbol: m.Groups[1].Value, Rank: double.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) * 10,
                Why: $"smart-money score {m.Groups[2].Value}")))
            .OrderByDescending(x => x.Rank).DistinctBy(x => x.Symbol).Select(x => (x.Symbol, x.Why)).ToList();

    /// <summary>The Autopilot's plan: up to two of the brief's strongest picks it doesn't hold (crypto only
    /// while the stock market is closed), each for the per-trade cap or half the free budget.</summary>
    static (string, List<string>) Plan(string context)
    {
        decimal Money(string pattern) => Regex.Match(context, pattern) is { Success: true } m ? decimal.Parse(m.Groups[1].Value.Replace(",", "")) : 0;
        decimal free = Money(@"\$([\d,]+) free to invest"), cap = Money(@"max \$([\d,]+) per trade");
        var open = context.Contains("market open now: True");
        var held = Regex.Matches(context, @"^\s+([A-Z][A-Z./]*): invested", RegexOptions.Multiline).Select(m => m.Groups[1].Value)
            .Concat(Regex.Match(context, @"OTHER POSITIONS[^:]*: (.+)").Groups[1].Value.Split(", ", StringSplitOptions.RemoveEmptyEntries)).ToHashSet();
        var picks = Picks(context);
        var buys = picks.Where(p => !held.Contains(p.Symbol) && (open || p.Symbol.Contains('/'))).Take(2).ToList();
        var usd = Math.Floor(Math.Min(cap, free / Math.Max(1, buys.Count)));
        var plan = new JsonObject
        {
            ["market_view"] = picks.Count == 0 ? "The brief shows no strong setups or smart-money clusters today."
                : $"The brief's strongest names are {string.Join(", ", picks.Take(3).Select(p => p.Symbol))}; the stock market is {(open ? "open" : "closed")}.",
            ["summary"] = buys.Count == 0 || usd < 5 ? "Nothing to buy within the limits today." : $"Buying {string.Join(" and ", buys.Select(b => b.Symbol))} where the evidence lines up.",
            ["actions"] = new JsonArray(buys.Where(_ => usd >= 5).Select(b => (JsonNode?)new JsonObject
                { ["action"] = "buy", ["symbol"] = b.Symbol, ["usd"] = usd, ["reason"] = b.Why, ["confidence"] = 6 }).ToArray()),
            ["watchlist"] = new JsonArray(picks.Skip(buys.Count).Take(5).Select(p => (JsonNode?)p.Symbol).ToArray()),
        };
        return (plan.ToJsonString(Json), buys.Select(b => b.Symbol).ToList());
    }
}
