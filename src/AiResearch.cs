using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace TalnoVio.Desktop;

/// <summary>
/// Claude through Anthropic's messages API (api.anthropic.com/v1/messages). DecideAsync lets the model
/// use web search and returns the pages it read; GenerateAsync is plain text. An instance is the
/// Research screen's chat: it keeps the conversation and streams each answer as it is written.
/// Without a key (ApiKey is null) callers use their own rules instead.
/// </summary>
public sealed class AiResearch
{
    const string Url = "https://api.anthropic.com/v1/messages";
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(3) };
    static readonly object WebSearch = new { type = "web_search_20250305", name = "web_search", max_uses = 5 };

    /// <summary>The Anthropic API key (env ANTHROPIC_API_KEY wins over Settings), or null when there is none.</summary>
    public static string? ApiKey(BotConfig? cfg) =>
        BotConfig.Secret("ANTHROPIC_API_KEY", cfg?.Ai.AnthropicApiKey ?? "") is { Length: > 0 } key ? key : null;

    static HttpRequestMessage Request(string key, object body) => new(HttpMethod.Post, Url)
    {
        Headers = { { "x-api-key", key }, { "anthropic-version", "2023-06-01" } },
        Content = JsonContent.Create(body),
    };

    static async Task<JsonElement> SendAsync(string key, object body)
    {
        using var resp = await Http.SendAsync(Request(key, body));
        var text = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode) throw Failure(resp, text);
        return JsonSerializer.Deserialize<JsonElement>(text);
    }

    static HttpRequestException Failure(HttpResponseMessage resp, string body)
    {
        string message;
        try { message = Util.Str(JsonSerializer.Deserialize<JsonElement>(body), "error", "message"); }
        catch (JsonException) { message = ""; }
        return new HttpRequestException($"Anthropic {(int)resp.StatusCode}: {(message.Length > 0 ? message : body)}", null, resp.StatusCode);
    }

    static object Body(string model, string system, object messages, bool search, bool stream = false) => search
        ? new { model, max_tokens = 4096, system, messages, stream, tools = new[] { WebSearch } }
        : new { model, max_tokens = 2048, system, messages };

    static object[] Ask(string user) => [new { role = "user", content = user }];

    /// <summary>The model's answer (with web search allowed) and the addresses of the pages it used.</summary>
    public static async Task<(string Text, List<string> Sources)> DecideAsync(string key, string model, string system, string user)
    {
        var r = await SendAsync(key, Body(model, system, Ask(user), search: true));
        var text = new StringBuilder();
        var sources = new List<string>();
        foreach (var block in r.GetProperty("content").EnumerateArray())
        {
            if (Util.Str(block, "type") == "text")
            {
                text.Append(Util.Str(block, "text"));
                if (block.TryGetProperty("citations", out var cites) && cites.ValueKind == JsonValueKind.Array)
                    sources.AddRange(cites.EnumerateArray().Select(c => Util.Str(c, "url")));
            }
            else if (Util.Str(block, "type") == "web_search_tool_result" && block.TryGetProperty("content", out var results) && results.ValueKind == JsonValueKind.Array)
                sources.AddRange(results.EnumerateArray().Select(x => Util.Str(x, "url")));
        }
        return (text.ToString(), sources.Where(s => s.Length > 0).Distinct().ToList());
    }

    /// <summary>The model's plain-text answer.</summary>
    public static async Task<string> GenerateAsync(string key, string model, string system, string user)
    {
        var r = await SendAsync(key, Body(model, system, Ask(user), search: false));
        return string.Concat(r.GetProperty("content").EnumerateArray().Where(b => Util.Str(b, "type") == "text").Select(b => Util.Str(b, "text")));
    }

    // ----- the Research screen's chat -----

    readonly List<object> _thread = new();

    public bool Busy { get; private set; }
    /// <summary>Messages in the conversation so far (each question and each answer).</summary>
    public int ThreadLength => _thread.Count;
    public void Reset() => _thread.Clear();

    /// <summary>Asks about the symbol with the app's own data on it, streaming the answer's text to
    /// onText as it arrives and its numbered sources at the end. False when no text came back.</summary>
    public async Task<bool> AskAsync(BotConfig cfg, string question, string symbol, string appData, Action<string> onText)
    {
        if (ApiKey(cfg) is not { } key || Busy) return false;
        Busy = true;
        var answer = new StringBuilder();
        var sources = new List<string>();
        var user = symbol.Length > 0 && appData.Length > 0 ? $"{question}\n\nTHRONE's own data on {symbol}:\n{appData}" : question;
        try
        {
            var system = "You are THRONE's research analyst for retail investors. Answer clearly and briefly, use web search for fresh news, " +
                         "mark each fact taken from the web with its source number like [1], use the app data you are given, and say what is uncertain. No personal financial advice.";
            var messages = _thread.Append(new { role = "user", content = user }).ToArray();
            using var resp = await Http.SendAsync(Request(key, Body(cfg.Ai.Model is { Length: > 0 } m ? m : "claude-sonnet-5-5", system, messages, search: true, stream: true)),
                HttpCompletionOption.ResponseHeadersRead);
            if (!resp.IsSuccessStatusCode) throw Failure(resp, await resp.Content.ReadAsStringAsync());
            using var reader = new StreamReader(await resp.Content.ReadAsStreamAsync());
            // Server-sent events: text arrives as content_block_delta events, web citations with them.
            while (await reader.ReadLineAsync() is { } line)
            {
                if (!line.StartsWith("data:")) continue;
                var ev = JsonSerializer.Deserialize<JsonElement>(line[5..]);
                if (Util.Str(ev, "type") == "error") throw new HttpRequestException("Anthropic: " + Util.Str(ev, "error", "message"));
                if (Util.Str(ev, "type") != "content_block_delta" || !ev.TryGetProperty("delta", out var d)) continue;
                if (Util.Str(d, "type") == "text_delta") { answer.Append(Util.Str(d, "text")); onText(Util.Str(d, "text")); }
                else if (Util.Str(d, "type") == "citations_delta" && Util.Str(d, "citation", "url") is { Length: > 0 } url && !sources.Contains(url)) sources.Add(url);
            }
            if (sources.Count > 0)
            {
                var sourcesText = "\n\nSources:\n" + string.Join("\n", sources.Select((u, i) => $"[{i + 1}] {u}"));
                answer.Append(sourcesText);
                onText(sourcesText);
            }
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or IOException)
        {
            Log.Warn("AI research failed: " + e.Message);
        }
        finally { Busy = false; }
        if (answer.Length == 0) return false;
        _thread.Add(new { role = "user", content = user });
        _thread.Add(new { role = "assistant", content = answer.ToString() });
        return true;
    }
}
