// Stands in for the unitedstates project's public data, https://unitedstates.github.io: the current
// members of Congress (congress-legislators/legislators-current.json) and their portraits
// (images/congress/{size}/{bioguide}.jpg), from stubs/data/legislators/legislators.json.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace WebStandIn.Routes;

public static class Legislators
{
    public static IEnumerable<JsonNode> Members() => Data.Json("legislators", "legislators.json")["members"]!.AsArray().Select(m => m!);

    public static void Register(Router r)
    {
        r.Add("unitedstates.github.io", "GET", "/congress-legislators/legislators-current.json", (_, _) => Response.Json(new JsonArray(Members().Select(Expand).ToArray())));
        r.Add("unitedstates.github.io", "GET", "/images/congress/(225x275|450x550|original)/([A-Z]\\d{6})\\.jpg", (_, m) =>
        {
            string id = m.Groups[2].Value;
            bool known = Members().Any(x => (string?)x["id"] == id && (bool?)x["photo"] != false)
                || Data.Json("legislators", "legislators.json")["former_photos"]!.AsArray().Any(x => (string?)x == id);
            // Portraits are answered with PNG bytes under the .jpg path, where the real site
            // serves JPEG images.
            return known ? Response.Bytes(Png(id), "image/png") : Response.Text("<html><body>404 Not Found</body></html>", "text/html", 404);
        });
    }

    /// <summary>A member in the dataset's shape: id, name, bio and terms (each with type, dates, state, district for reps, party).</summary>
    static JsonNode Expand(JsonNode m)
    {
        var terms = m["terms"]!.AsArray().Select((t, i) =>
        {
            var start = DateTime.Today.AddYears(-2 * (m["terms"]!.AsArray().Count - i)).Year;
            var term = new JsonObject { ["type"] = (string?)t![0], ["start"] = $"{start}-01-03", ["end"] = $"{start + ((string?)t[0] == "sen" ? 6 : 2)}-01-03", ["state"] = (string?)t[1] };
            if ((string?)t[0] == "rep") term["district"] = (int?)t[2];
            else term["class"] = 1;
            term["party"] = (string?)t[3];
            return (JsonNode)term;
        }).ToArray();
        var name = new JsonObject { ["first"] = (string?)m["first"], ["last"] = (string?)m["last"], ["official_full"] = $"{m["first"]} {m["last"]}" };
        if (m["nickname"] is { } nick) name["nickname"] = (string?)nick;
        // The govtrack id comes from string.GetHashCode, which .NET randomizes per process, so it
        // changes between runs, unlike the dataset's fixed ids; gender is likewise always F and
        // every senator class 1.
        var id = new JsonObject { ["bioguide"] = (string?)m["id"], ["govtrack"] = 400000 + Math.Abs(((string)m["id"]!).GetHashCode() % 99999) };
        if (m["wiki"] is { } wiki) id["wikipedia"] = (string?)wiki;
        return new JsonObject { ["id"] = id, ["name"] = name, ["bio"] = new JsonObject { ["gender"] = "F" }, ["terms"] = new JsonArray(terms) };
    }

    /// <summary>A small portrait-sized PNG whose colours come from the key, so each person looks different.</summary>
    public static byte[] Png(string key)
    {
        const int w = 90, h = 110;
        var c = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        var raw = new byte[h * (1 + w * 3)];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                bool face = (x - 45) * (x - 45) + (y - 42) * (y - 42) * 2 < 700 || y > 80 && Math.Abs(x - 45) < y - 50;
                for (int k = 0; k < 3; k++) raw[y * (1 + w * 3) + 1 + x * 3 + k] = face ? (byte)(c[k + 3] / 2 + 100) : c[k];
            }
        var z = new MemoryStream();
        using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) zs.Write(raw);
        var png = new MemoryStream();
        png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        void Chunk(string type, byte[] data)
        {
            var t = Encoding.ASCII.GetBytes(type);
            png.Write(BitConverter.GetBytes(System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(data.Length)));
            png.Write(t); png.Write(data);
            uint crc = 0xFFFFFFFF;
            foreach (var b in t.Concat(data)) { crc ^= b; for (int i = 0; i < 8; i++) crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1)); }
            png.Write(BitConverter.GetBytes(System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(~crc)));
        }
        var ihdr = new byte[13];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(ihdr, w);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), h);
        ihdr[8] = 8; ihdr[9] = 2;
        Chunk("IHDR", ihdr); Chunk("IDAT", z.ToArray()); Chunk("IEND", []);
        return png.ToArray();
    }
}
