// Stands in for the live streams on the Terminal's Watch & listen tab: YouTube channel live pages,
// https://www.youtube.com/@{handle}/live, for the channels of stubs/data/live/channels.csv (on air on its
// weekdays between its hours in its zone; the show on now is its list dealt over those hours), with
// "isLiveNow" true or false in ytInitialPlayerResponse; and NPR's news stream,
// https://npr-ice.streamguys1.com/live.mp3, a few KB of silent MP3 frames.
using System.Globalization;
using System.Net;
using System.Text.Json.Nodes;

namespace WebStandIn.Routes;

public static class Live
{
    public static void Register(Router r)
    {
        r.Add("www.youtube.com", "GET", "/@([^/]+)/live", (_, m) => Channel(m.Groups[1].Value));
        r.Add("npr-ice.streamguys1.com", "GET", "/live.mp3", (_, _) => Response.Bytes(Silence(10), "audio/mpeg") with
        {
            Headers = new() { ["icy-name"] = "NPR News", ["icy-br"] = "128", ["Cache-Control"] = "no-cache" },
        });
    }

    /// <summary>MPEG-1 layer III frames (128 kbit/s, 44.1 kHz) of silence, 417 bytes each.</summary>
    public static byte[] Silence(int frames)
    {
        var b = new byte[417 * frames];
        for (int i = 0; i < b.Length; i += 417) { b[i] = 0xFF; b[i + 1] = 0xFB; b[i + 2] = 0x90; b[i + 3] = 0x64; }
        return b;
    }

    static Response? Channel(string handle)
    {
        if (Data.Csv("live", "channels.csv").FirstOrDefault(c => c["handle"].Equals(handle, StringComparison.OrdinalIgnoreCase)) is not { } c) return null;
        var now = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZoneInfo.FindSystemTimeZoneById(c["zone"]));
        int from = int.Parse(c["from"]), to = int.Parse(c["to"]);
        var shows = c["shows"].Split('|');
        bool live = c["days"].Contains((char)('0' + (int)now.DayOfWeek)) && now.Hour >= from && now.Hour < to;
        string show = shows[Math.Clamp((now.Hour - from) * shows.Length / (to - from), 0, shows.Length - 1)];
        string title = live ? c["title"].Replace("{show}", show).Replace("{date}", now.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture)) : c["name"];
        string id = Convert.ToBase64String(BitConverter.GetBytes(Prices.U(handle + now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + show)))[..11].Replace('+', '-').Replace('/', '_');
        var player = new JsonObject
        {
            ["playabilityStatus"] = new JsonObject { ["status"] = live ? "OK" : "LIVE_STREAM_OFFLINE" },
            ["videoDetails"] = new JsonObject { ["videoId"] = id, ["title"] = title, ["author"] = c["name"], ["isLive"] = live, ["isLiveContent"] = true },
            ["microformat"] = new JsonObject { ["playerMicroformatRenderer"] = new JsonObject { ["liveBroadcastDetails"] = new JsonObject { ["isLiveNow"] = live } } },
        };
        string t = WebUtility.HtmlEncode(title);
        return Response.Text($"<!DOCTYPE html><html lang=\"en\"><head><title>{t} - YouTube</title><meta name=\"title\" content=\"{t}\">"
            + $"<link rel=\"canonical\" href=\"https://www.youtube.com/watch?v={id}\"></head><body><script>var ytInitialPlayerResponse = {player.ToJsonString()};</script></body></html>",
            "text/html; charset=utf-8");
    }
}
