// Stands in for the podcasts on the Terminal's Watch & listen tab (stubs/data/podcasts/shows.json): NPR's
// Planet Money (https://feeds.npr.org/510289/podcast.xml) and The Indicator (/510325/podcast.xml), and
// Marketplace (https://www.marketplace.org/feed/podcast/marketplace/). Each feed is RSS 2.0 with iTunes
// tags: its ten latest episodes on the show's weekdays and New York time up to now, newest first, titled
// from the show's templates and topics by Prices.U(show + date); the artwork is a 64x64 PNG drawn in the
// show's colour and each episode's mp3 a few KB of silence (Live.Silence).
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Security;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace WebStandIn.Routes;

public static class Podcasts
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static void Register(Router r)
    {
        foreach (var s in Data.Json("podcasts", "shows.json").AsArray().Select(n => n!.AsObject()))
        {
            Uri feed = new((string)s["feed"]!), art = new((string)s["art"]!), audio = new((string)s["audio"]!);
            r.Add(feed.Host, "GET", Regex.Escape(feed.AbsolutePath.TrimEnd('/')) + "/?", (_, _) => Feed(s));
            r.Add(art.Host, "GET", Regex.Escape(art.AbsolutePath), (_, _) => Response.Bytes(Png(Convert.FromHexString((string)s["colour"]!)), "image/png"));
            r.Add(audio.Host, "GET", Regex.Escape(audio.AbsolutePath) + @"(\d{8})\.mp3", (_, m) =>
                Episodes(s, 60).Any(t => t.ToString("yyyyMMdd", Inv) == m.Groups[1].Value) ? Response.Bytes(Live.Silence(20), "audio/mpeg") : null);
        }
    }

    /// <summary>The show's episode times (New York) up to now, newest first, over the last <paramref name="days"/> days.</summary>
    static IEnumerable<DateTime> Episodes(JsonObject s, int days)
    {
        var now = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, Prices.NewYork);
        var at = TimeSpan.Parse((string)s["time"]!, Inv);
        return Enumerable.Range(0, days).Select(n => now.Date.AddDays(-n) + at)
            .Where(t => t <= now && ((string)s["days"]!).Contains((char)('0' + (int)t.DayOfWeek)));
    }

    static Response Feed(JsonObject s)
    {
        string E(string? v) => SecurityElement.Escape(v ?? "");
        string name = (string)s["title"]!, art = (string)s["art"]!;
        string[] titles = s["titles"]!.AsArray().Select(t => (string)t!).ToArray(), topics = s["topics"]!.AsArray().Select(t => (string)t!).ToArray();
        var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<rss version=\"2.0\" xmlns:itunes=\"http://www.itunes.com/dtds/podcast-1.0.dtd\">\n<channel>\n")
            .Append($"<title>{E(name)}</title>\n<link>{(string)s["link"]!}</link>\n<description>{E((string?)s["about"])}</description>\n<language>en</language>\n")
            .Append($"<itunes:author>{E((string?)s["author"])}</itunes:author>\n<itunes:image href=\"{art}\"/>\n<image><url>{art}</url><title>{E(name)}</title><link>{(string)s["link"]!}</link></image>\n");
        foreach (var t in Episodes(s, 60).Take(10))
        {
            string k = name + t.ToString("yyyyMMdd", Inv), url = (string)s["audio"]! + t.ToString("yyyyMMdd", Inv) + ".mp3";
            string title = titles[(int)(Prices.U(k + "t") * titles.Length)].Replace("{t}", topics[(int)(Prices.U(k + "p") * topics.Length)]);
            int min = (int)s["minutes"]![0]!, max = (int)s["minutes"]![1]!, secs = (int)((min + (max - min) * Prices.U(k + "d")) * 60);
            var off = Prices.NewYork.GetUtcOffset(t);
            string date = t.ToString("ddd, dd MMM yyyy HH:mm:ss ", Inv) + (off < TimeSpan.Zero ? "-" : "+") + off.ToString("hhmm", Inv);
            sb.Append($"<item>\n<title>{E(char.ToUpperInvariant(title[0]) + title[1..])}</title>\n<description>{E(name + ": " + title)}</description>\n<pubDate>{date}</pubDate>\n")
              .Append($"<guid isPermaLink=\"false\">{url}</guid>\n<enclosure url=\"{url}\" length=\"{secs * 16000}\" type=\"audio/mpeg\"/>\n")
              .Append($"<itunes:duration>{((bool)s["clock"]! ? TimeSpan.FromSeconds(secs).ToString(@"hh\:mm\:ss", Inv) : secs.ToString(Inv))}</itunes:duration>\n</item>\n");
        }
        return Response.Text(sb.Append("</channel>\n</rss>\n").ToString(), "application/rss+xml; charset=utf-8");
    }

    /// <summary>A 64x64 RGB PNG: the colour, with a lighter disc in the middle.</summary>
    static byte[] Png(byte[] rgb)
    {
        var raw = new MemoryStream();
        for (int y = 0; y < 64; y++)
        {
            raw.WriteByte(0); // filter: none
            for (int x = 0; x < 64; x++)
            {
                bool disc = (x - 31.5) * (x - 31.5) + (y - 31.5) * (y - 31.5) < 400;
                foreach (var c in rgb) raw.WriteByte(disc ? (byte)(c + (255 - c) * 3 / 5) : c);
            }
        }
        var z = new MemoryStream();
        using (var zs = new ZLibStream(z, CompressionLevel.Optimal, leaveOpen: true)) raw.WriteTo(zs);
        var png = new MemoryStream();
        png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);
        void Chunk(string type, byte[] data)
        {
            var body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            var n = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(n, (uint)data.Length); png.Write(n);
            png.Write(body);
            uint crc = ~0u;
            foreach (var b in body) { crc ^= b; for (int i = 0; i < 8; i++) crc = (crc >> 1) ^ (0xEDB88320u & (uint)-(int)(crc & 1)); }
            BinaryPrimitives.WriteUInt32BigEndian(n, ~crc); png.Write(n);
        }
        Chunk("IHDR", [0, 0, 0, 64, 0, 0, 0, 64, 8, 2, 0, 0, 0]); // 64x64, 8-bit RGB
        Chunk("IDAT", z.ToArray());
        Chunk("IEND", []);
        return png.ToArray();
    }
}
