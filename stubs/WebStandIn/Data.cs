// Reads the stand-in's data files under stubs/data/ (or $STANDIN_DATA).
using System.Text;
using System.Text.Json.Nodes;

namespace WebStandIn;

public static class Data
{
    /// <summary>The stubs/data folder: $STANDIN_DATA, else the first folder up from the program
    /// that holds both "data" and "WebStandIn".</summary>
    public static readonly string Root = FindRoot();
    /// <summary>stubs/.certs: the CA files and the log (git-ignored).</summary>
    public static string CertDir => Environment.GetEnvironmentVariable("STANDIN_CERTS")
        ?? System.IO.Path.Combine(Directory.GetParent(Root)!.FullName, ".certs");

    static string FindRoot()
    {
        if (Environment.GetEnvironmentVariable("STANDIN_DATA") is { Length: > 0 } env) return System.IO.Path.GetFullPath(env);
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (Directory.Exists(System.IO.Path.Combine(d.FullName, "data")) && Directory.Exists(System.IO.Path.Combine(d.FullName, "WebStandIn")))
                return System.IO.Path.Combine(d.FullName, "data");
        throw new DirectoryNotFoundException("stubs/data not found above " + AppContext.BaseDirectory + "; set STANDIN_DATA");
    }

    public static string Path(params string[] parts) => System.IO.Path.Combine([Root, .. parts]);
    public static bool Exists(params string[] parts) => File.Exists(Path(parts));
    public static string Text(params string[] parts) => File.ReadAllText(Path(parts));
    public static JsonNode Json(params string[] parts) => JsonNode.Parse(Text(parts))!;
    /// <summary>Every file in a data folder (e.g. "sec", "form4"), sorted by name.</summary>
    public static string[] Files(params string[] parts) =>
        Directory.Exists(Path(parts)) ? Directory.GetFiles(Path(parts)).Order(StringComparer.Ordinal).ToArray() : [];

    /// <summary>A CSV file with a header row: one case-insensitive dictionary per row. Fields may
    /// be quoted ("a, b" and "" for a quote inside).</summary>
    public static List<Dictionary<string, string>> Csv(params string[] parts)
    {
        var lines = File.ReadAllLines(Path(parts)).Where(l => l.Trim().Length > 0).Select(Split).ToList();
        if (lines.Count == 0) return [];
        var head = lines[0];
        return lines.Skip(1).Select(f => head.Select((h, i) => (h, v: i < f.Count ? f[i] : ""))
            .ToDictionary(x => x.h.Trim(), x => x.v, StringComparer.OrdinalIgnoreCase)).ToList();
    }

    static List<string> Split(string line)
    {
        var fields = new List<string>(); var sb = new StringBuilder(); bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (quoted)
            {
                if (c != '"') sb.Append(c);
                else if (i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                else quoted = false;
            }
            else if (c == '"') quoted = true;
            else if (c == ',') { fields.Add(sb.ToString()); sb.Clear(); }
            else sb.Append(c);
        }
        fields.Add(sb.ToString());
        return fields;
    }
}
