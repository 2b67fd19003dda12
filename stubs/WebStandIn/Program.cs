// The web stand-in: an HTTP proxy on 127.0.0.1 that answers as the public web services THRONE
// calls (no internet here). CONNECT host:443 is answered with TLS as that host, using a
// certificate signed by the stand-in's own CA (stubs/.certs/ca.pem); plain http:// requests come
// as absolute URIs. Route groups live in Routes/*.cs and are found by reflection.
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Text;
using WebStandIn;

int port = int.TryParse(args.FirstOrDefault() ?? Environment.GetEnvironmentVariable("STANDIN_PORT"), out var p) ? p : 18765;
var router = new Router();
var groups = typeof(Router).Assembly.GetTypes()
    .Where(t => t.Namespace == "WebStandIn.Routes" && t.IsAbstract && t.IsSealed).OrderBy(t => t.Name, StringComparer.Ordinal);
foreach (var t in groups)
    if (t.GetMethod("Register", BindingFlags.Public | BindingFlags.Static, [typeof(Router)]) is { } register)
    {
        register.Invoke(null, [router]);
        Server.Log("routes: " + t.Name);
    }
_ = Certs.Authority; // make or load the CA before the first client comes
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start(512);
Server.Log($"listening on 127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}, {router.Count} routes, data {Data.Root}, CA {Certs.CaFile}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => Server.Serve(client, router));
}

static class Server
{
    public static void Log(string s) => Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {s}");

    public static async Task Serve(TcpClient client, Router router)
    {
        using var _ = client;
        string? tlsHost = null;
        try
        {
            client.NoDelay = true;
            Stream s = client.GetStream();
            var r = new Reader(s);
            while (await r.Line() is { } line)
            {
                if (line.Length == 0) continue;
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length != 3 || !parts[2].StartsWith("HTTP/")) { await Write(s, Response.Text("Bad request line", status: 400), false, false); return; }
                string method = parts[0].ToUpperInvariant(), target = parts[1];
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                while (await r.Line() is { Length: > 0 } h)
                    if (h.IndexOf(':') is var c and > 0) headers[h[..c].Trim()] = h[(c + 1)..].Trim();

                // A real HTTP proxy would open a tunnel to the named host and relay bytes. Here no
                // tunnel is opened: TLS is ended locally as that host, and every later request on
                // the connection goes to the router.
                if (method == "CONNECT" && tlsHost == null)
                {
                    tlsHost = HostOnly(target);
                    await s.WriteAsync("HTTP/1.1 200 Connection Established\r\n\r\n"u8.ToArray());
                    var ssl = new SslStream(s, false);
                    // Only HTTP/1.1 is offered through ALPN, so a client that would use HTTP/2
                    // with the real service falls back to HTTP/1.1 here.
                    await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                    {
                        ServerCertificateContext = Certs.For(tlsHost),
                        ApplicationProtocols = [SslApplicationProtocol.Http11],
                        CertificateRevocationCheckMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck,
                    });
                    s = ssl;
                    r = new Reader(ssl);
                    continue;
                }

                if (headers.TryGetValue("Expect", out var expect) && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
                    await s.WriteAsync("HTTP/1.1 100 Continue\r\n\r\n"u8.ToArray());
                byte[] body = headers.TryGetValue("Transfer-Encoding", out var te) && te.Contains("chunked", StringComparison.OrdinalIgnoreCase)
                    ? await r.Chunked()
                    : headers.TryGetValue("Content-Length", out var cl) && int.TryParse(cl, out var n) && n > 0 ? await r.Bytes(n) : [];

                // Absolute URI (plain http through the proxy) or origin form (inside TLS).
                string host, pathQuery;
                if (!target.StartsWith('/') && Uri.TryCreate(target, UriKind.Absolute, out var uri)) { host = uri.Host; pathQuery = uri.PathAndQuery; }
                else { host = headers.TryGetValue("Host", out var hh) ? HostOnly(hh) : tlsHost ?? ""; pathQuery = target; }
                int qi = pathQuery.IndexOf('?');
                string rawPath = qi < 0 ? pathQuery : pathQuery[..qi], query = qi < 0 ? "" : pathQuery[qi..];
                var req = new Request(method, host.ToLowerInvariant(), Uri.UnescapeDataString(rawPath), Request.ParseQuery(query), headers, Encoding.UTF8.GetString(body));

                var sw = Stopwatch.StartNew();
                Response resp;
                try { resp = router.Handle(req); }
                catch (Exception ex)
                {
                    Log($"500 {method} {host}{pathQuery} handler failed: {ex}");
                    resp = Response.Json(new { message = "stand-in handler failed: " + ex.Message }, 500);
                }
                Log($"{resp.Status} {method} {host}{pathQuery} {resp.Body.Length}B {sw.ElapsedMilliseconds}ms");

                bool keep = parts[2] == "HTTP/1.1"
                    ? !(headers.TryGetValue("Connection", out var conn) && conn.Contains("close", StringComparison.OrdinalIgnoreCase))
                    : headers.TryGetValue("Connection", out var conn10) && conn10.Contains("keep-alive", StringComparison.OrdinalIgnoreCase);
                await Write(s, resp, keep, method == "HEAD");
                if (!keep) return;
            }
        }
        catch (AuthenticationException ex) { Log($"TLS as {tlsHost} failed: {ex.Message}{(ex.InnerException is { } i ? " / " + i.Message : "")}"); }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException or OperationCanceledException) { }
        catch (Exception ex) { Log($"connection error ({tlsHost}): {ex.GetType().Name}: {ex.Message}"); }
    }

    static string HostOnly(string hostPort)
    {
        if (hostPort.StartsWith('[')) return hostPort[1..hostPort.IndexOf(']')];
        int c = hostPort.LastIndexOf(':');
        return (c < 0 ? hostPort : hostPort[..c]).ToLowerInvariant();
    }

    static async Task Write(Stream s, Response resp, bool keep, bool head)
    {
        var sb = new StringBuilder($"HTTP/1.1 {resp.Status} {Reason(resp.Status)}\r\n");
        sb.Append($"Content-Type: {resp.ContentType}\r\nContent-Length: {resp.Body.Length}\r\n");
        sb.Append(keep ? "Connection: keep-alive\r\n" : "Connection: close\r\n");
        foreach (var (k, v) in resp.Headers ?? []) sb.Append($"{k}: {v}\r\n");
        sb.Append("\r\n");
        await s.WriteAsync(Encoding.UTF8.GetBytes(sb.ToString()));
        if (!head) await s.WriteAsync(resp.Body);
        await s.FlushAsync();
    }

    static string Reason(int status) => status switch
    {
        200 => "OK", 201 => "Created", 202 => "Accepted", 204 => "No Content", 301 => "Moved Permanently", 302 => "Found",
        304 => "Not Modified", 400 => "Bad Request", 401 => "Unauthorized", 403 => "Forbidden", 404 => "Not Found",
        405 => "Method Not Allowed", 409 => "Conflict", 422 => "Unprocessable Entity", 429 => "Too Many Requests",
        500 => "Internal Server Error", 503 => "Service Unavailable", _ => "Status",
    };
}

/// <summary>Buffered reads of lines and byte counts from a connection.</summary>
sealed class Reader(Stream s)
{
    readonly byte[] _buf = new byte[16384];
    int _pos, _len;

    async Task<bool> Fill() { _pos = 0; _len = await s.ReadAsync(_buf); return _len > 0; }

    public async Task<string?> Line()
    {
        var sb = new StringBuilder();
        while (true)
        {
            if (_pos == _len && !await Fill()) return sb.Length > 0 ? sb.ToString() : null;
            int i = Array.IndexOf(_buf, (byte)'\n', _pos, _len - _pos);
            int end = i < 0 ? _len : i;
            sb.Append(Encoding.Latin1.GetString(_buf, _pos, end - _pos));
            _pos = i < 0 ? _len : i + 1;
            if (i >= 0) return sb.ToString().TrimEnd('\r');
            if (sb.Length > 65536) throw new InvalidDataException("header line too long");
        }
    }

    public async Task<byte[]> Bytes(int n)
    {
        if (n > 64 << 20) throw new InvalidDataException("body too large");
        var b = new byte[n];
        for (int got = 0; got < n;)
        {
            if (_pos == _len && !await Fill()) throw new EndOfStreamException();
            int k = Math.Min(n - got, _len - _pos);
            Array.Copy(_buf, _pos, b, got, k);
            _pos += k; got += k;
        }
        return b;
    }

    public async Task<byte[]> Chunked()
    {
        var ms = new MemoryStream();
        while (true)
        {
            int size = Convert.ToInt32((await Line() ?? "0").Split(';')[0].Trim(), 16);
            if (size == 0) { while (await Line() is { Length: > 0 }) { } return ms.ToArray(); }
            ms.Write(await Bytes(size));
            await Line();
        }
    }
}
