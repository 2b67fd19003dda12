// The stand-in's small routing layer: one request in, one response out.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace WebStandIn;

/// <summary>One HTTP request. Path is URL-decoded and has no query; Query values are URL-decoded
/// (a repeated key gives its values joined by commas).</summary>
public sealed record Request(string Method, string Host, string Path, IReadOnlyDictionary<string, string> Query,
                             IReadOnlyDictionary<string, string> Headers, string Body)
{
    public string Q(string key, string fallback = "") => Query.TryGetValue(key, out var v) ? v : fallback;
    public int QInt(string key, int fallback) => int.TryParse(Q(key), out var v) ? v : fallback;
    public string? Header(string name) => Headers.TryGetValue(name, out var v) ? v : null;
    /// <summary>The body parsed as JSON; null when it is empty or not JSON.</summary>
    public JsonNode? JsonBody() { try { return Body.Length == 0 ? null : JsonNode.Parse(Body); } catch (JsonException) { return null; } }

    public static Dictionary<string, string> ParseQuery(string q)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in q.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = part.IndexOf('=');
            string k = Dec(eq < 0 ? part : part[..eq]), v = eq < 0 ? "" : Dec(part[(eq + 1)..]);
            d[k] = d.TryGetValue(k, out var old) ? old + "," + v : v;
        }
        return d;
    }
    static string Dec(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));
}

public sealed record Response(int Status, string ContentType, byte[] Body, Dictionary<string, string>? Headers = null)
{
    static readonly JsonSerializerOptions Opts = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    public static Response Json(object o, int status = 200) => Text(o switch
    {
        string s => s,
        JsonNode n => n.ToJsonString(Opts),
        _ => JsonSerializer.Serialize(o, Opts),
    }, "application/json; charset=utf-8", status);
    public static Response Text(string s, string contentType = "text/plain; charset=utf-8", int status = 200) =>
        new(status, contentType, Encoding.UTF8.GetBytes(s));
    public static Response Xml(string s, int status = 200) => Text(s, "application/xml; charset=utf-8", status);
    public static Response Bytes(byte[] b, string contentType = "application/octet-stream") => new(200, contentType, b);
    public static Response NotFound(string message = "Not found") => Json(new { message }, 404);
}

/// <summary>Routes by host (exact, or "*.example.com") and a path regex anchored at both ends.
/// A handler may return null to let later routes try the same request.</summary>
public sealed class Router
{
    readonly List<(string Host, string? Method, Regex Path, Func<Request, Match, Response?> Handler)> _routes = [];
    public int Count => _routes.Count;

    public void Add(string host, string? method, string pathRegex, Func<Request, Match, Response?> handler) =>
        _routes.Add((host.ToLowerInvariant(), method?.ToUpperInvariant(),
                     new Regex("^(?:" + pathRegex + ")$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant), handler));

    public Response Handle(Request r)
    {
        string host = r.Host.ToLowerInvariant();
        foreach (var (h, method, path, handler) in _routes)
        {
            if (h != host && !(h.StartsWith("*.") && host.EndsWith(h[1..]))) continue;
            if (method != null && method != r.Method && !(method == "GET" && r.Method == "HEAD")) continue;
            var m = path.Match(r.Path);
            if (m.Success && handler(r, m) is { } resp) return resp;
        }
        return Response.NotFound($"No stand-in route for {r.Method} {r.Host}{r.Path}");
    }
}
