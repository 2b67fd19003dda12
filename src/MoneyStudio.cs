/*
 * Builds short-form finance content from recent trade data and turns it into a vertical video.
 * StoriesAsync collects Story records from congressional trades, insider buys and daily gainers.
 * TemplateScript or AiScriptAsync turns a story into a ShortScript, and Posts makes short social
 * text. VoiceAsync writes the script to a file and synthesizes speech with the operating system's
 * speech tool. Chunks splits the script into captions, and RenderSlide draws each caption as a
 * 1080x1920 PNG. BuildVideoAsync then uses the ffmpeg binary found by FindFfmpeg to join the
 * slides with the audio.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http.Json;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using TalnoVio.Sources;
using Avalonia.Platform.Storage;
using Path = System.IO.Path;

namespace TalnoVio.Desktop;

/// <summary>Content studio: it turns real filings into Shorts scripts, pitches, and emails with AI, renders bold finance charts and slides, and synthesizes a voiceover — then hands you an editor-ready MP4.</summary>
public static class MoneyStudio
{
    /// <summary>
    /// AiScriptAsync appends this same sentence as its own literal, so editing this constant does
    /// not change the AI path.
    /// </summary>
    public const string Disclaimer = "Not financial advice. Data from public SEC & congressional filings.";
    public const string AffiliateDisclosure = "#ad · As an Amazon Associate I earn from qualifying purchases.";

    public static string OutputDir => Path.Combine(BotHost.UserDataDir, "videos");

    // ---------- stories from live filings ----------
    public static async Task<List<Story>> StoriesAsync(string cacheDir)
    {
        var stories = new List<Story>();
        try
        {
            // Each source is wrapped in its own try, so an I/O or JSON failure here still lets the
            // movers below be added; up to 4 + 4 + 3 = 11 stories come back, and the list can be
            // empty.
            var (members, insiders) = SmartMoneyIndex.Recent(cacheDir, 14, 7);
            foreach (var c in members.Where(c => c.Side == CongressSide.Buy && c.Ticker.Length > 0)
                         .OrderByDescending(c => c.AmountHigh).Take(4))
                stories.Add(new Story("Congress", $"{c.Member} bought {c.Ticker}", c.Ticker,
                    [$"{c.Member} ({c.StateDst}) reported buying {c.Ticker} - {c.Asset}", $"Size: {c.AmountText}",
                     $"Traded {c.TradeDate:MMM d}, disclosed {c.Filed:MMM d} ({(c.Filed - c.TradeDate).Days} days later)"],
                    $"A member of Congress just disclosed a {c.AmountText} bet on {c.Ticker}."));
            // Headline amounts are scaled to millions with one decimal, e.g. Bought 2,500,000
            // gives "$2.5M".
            foreach (var i in insiders.Where(i => i.Bought > 0)
                         .OrderByDescending(i => i.Bought).Take(4))
                stories.Add(new Story("Insider", $"{i.Role} buys ${i.Bought / 1_000_000m:0.0}M of {i.Ticker}", i.Ticker,
                    [$"{i.Owner}, {i.Role} of {i.Company}, bought ${i.Bought:N0} of their own stock",
                     i.AvgBuyPrice > 0 ? $"About {i.BuyShares:N0} shares at ~${i.AvgBuyPrice:N2}" : $"{i.BuyShares:N0} shares",
                     i.TradeDate is { } d ? $"Bought on {d:MMM d}, filed with the SEC" : "Filed with the SEC"],
                    $"The {i.Role.ToLowerInvariant()} of {i.Company} just put ${i.Bought / 1_000_000m:0.0} million of their own money into the stock."));
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException) { }
        try
        {
            // Only the exception types listed in the filter are swallowed here; any other
            // exception from MoversAsync reaches the caller.
            var movers = await TerminalData.MoversAsync("day_gainers", 3);
            foreach (var m in movers.Take(3))
                stories.Add(new Story("Movers", $"{m.Symbol} {m.ChangePct:+0.0}% today", m.Symbol,
                    [$"{m.Name} ({m.Symbol}) jumped {m.ChangePct:0.0}% today",
                     m.RelVolume > 0 ? $"Volume ran {m.RelVolume:0.0}x its normal level" : "Heavy trading",
                     $"Price now ${m.Price:N2}"],
                    $"{m.Symbol} ripped {m.ChangePct:0.0}% today - here's what we know."));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or KeyNotFoundException) { }
        return stories;
    }

    // ---------- AI content (falls back to templates) ----------
    public static ShortScript TemplateScript(Story s)
    {
        // Each fact loses its trailing periods before ". " is added, so facts that already end in
        // a period do not produce "..".
        var body = new StringBuilder();
        body.Append(s.Hook).Append(' ');
        foreach (var f in s.Facts) body.Append(f.TrimEnd('.')).Append(". ");
        body.Append(s.Kind switch
        {
            "Congress" => "Congress has to disclose trades, but they get up to 45 days. Watch what they buy, not what they say. ",
            "Insider" => "Insiders sell for lots of reasons, but they only buy for one: they think the stock is going up. ",
            _ => "Big moves on big volume often keep running - or reverse hard. Watch the next few days. ",
        });
        body.Append("Follow for daily smart-money moves. Not financial advice.");
        // Dots are stripped for the hashtag, e.g. ticker "BRK.B" becomes "#BRKB"; an empty ticker
        // adds no ticker tag.
        var tag = s.Ticker.Length > 0 ? "#" + s.Ticker.Replace(".", "") + " " : "";
        // The title is capped at 95 characters including the appended emoji and ellipsis.
        return new ShortScript(Truncate(s.Headline + " 👀", 95), body.ToString(),
            $"{s.Headline}.\n\n{string.Join("\n", s.Facts)}\n\n{Disclaimer}", $"{tag}#stocks #investing #stockmarket #shorts #money");
    }

    public static async Task<ShortScript> AiScriptAsync(string apiKey, string model, Story s)
    {
        // The prompt context holds only the story's kind, headline and facts, which the system
        // prompt tells the model to stick to.
        var ctx = $"Story type: {s.Kind}\nHeadline: {s.Headline}\nFacts:\n- " + string.Join("\n- ", s.Facts);
        var text = await AiResearch.GenerateAsync(apiKey, model,
            """
            You write viral, accurate 40-50 second YouTube Shorts / TikTok scripts about stocks for retail investors.
            Rules: hook in the first sentence, short punchy sentences, only use the facts given (never invent numbers),
            no buy/sell recommendations, end with "Follow for daily smart-money moves. Not financial advice."
            Reply as JSON only: {"title": "...(max 90 chars)", "script": "...(110-140 words)", "description": "...", "hashtags": "#a #b #c"}
            """, ctx);
        // The greedy pattern takes everything from the first "{" to the last "}". If there is no
        // brace, the result is empty, Parse throws, and the template fallback below is used.
        var json = Regex.Match(text, @"\{[\s\S]*\}").Value;
        try
        {
            using var doc = JsonDocument.Parse(json);
            // A missing key yields an empty string rather than failing, so a partial reply still
            // makes a script with blank fields.
            string S(string k) => doc.RootElement.TryGetProperty(k, out var v) ? v.GetString() ?? "" : "";
            var desc = S("description");
            // The disclaimer is added only when the model's description does not already mention
            // financial advice, which avoids printing it twice.
            if (!desc.Contains("financial advice", StringComparison.OrdinalIgnoreCase))
                desc += "\n\nNot financial advice. Data from public SEC & congressional filings.";
            return new ShortScript(Truncate(S("title"), 95), S("script"), desc, S("hashtags"));
        }
        catch (JsonException) { return TemplateScript(s) with { Script = text }; }
    }

    public static List<string> Posts(List<Story> stories)
    {
        return stories.Select(s =>
        {
            // The first fact is skipped because it mostly restates the headline that already opens
            // the post.
            var body = s.Kind switch
            {
                "Congress" => $"🏛 {s.Headline}\n\n{string.Join("\n", s.Facts.Skip(1))}\n\nCongress gets up to 45 days to disclose. Watch the trades, not the speeches.\n\n${s.Ticker} #stocks",
                "Insider" => $"🔥 {s.Headline}\n\n{string.Join("\n", s.Facts.Skip(1))}\n\nInsiders sell for many reasons. They buy for one.\n\n${s.Ticker} #stocks",
                _ => $"🚀 {s.Headline}\n\n{string.Join("\n", s.Facts.Skip(1))}\n\n${s.Ticker} #stocks",
            };
            // Posts are capped at 280 characters, with the last one replaced by an ellipsis when
            // cut.
            return Truncate(body, 280);
        }).ToList();
    }

    /// <summary>
    /// The text is percent-encoded so newlines, "$" and "#" survive as one query parameter.
    /// </summary>
    public static string XIntent(string text) =>
        "https://x.com/intent/post?text=" + Uri.EscapeDataString(text);

    // ---------- Amazon affiliate helpers (no API needed) ----------
    private static string Truncate(string s, int n) => s.Length > n ? s[..(n - 1)] + "…" : s;

    /// <summary>
    /// Returns null when no 10-character uppercase alphanumeric ID is found.
    /// </summary>
    public static string? AmazonLink(string urlOrAsin, string tag)
    {
        // The ID must follow "/dp/", "/gp/product/" or the start of the input, and be followed by
        // "/", "?" or the end. A bare "B0ABCDEFGH" therefore matches, while a lowercase ID does
        // not.
        var asin = Regex.Match(urlOrAsin, @"(?:/dp/|/gp/product/|^)([A-Z0-9]{10})(?:[/?]|$)").Groups[1].Value;
        // A blank tag yields a link with no query string; otherwise the trimmed tag is escaped.
        return asin.Length == 10 ? $"https://www.amazon.com/dp/{asin}" + (tag.Trim().Length > 0 ? $"?tag={Uri.EscapeDataString(tag.Trim())}" : "") : null;
    }

    public static string TemplatePitch(string product, string link) =>
        $"Found my new favorite: {product} 🔥\n\nWhy it's worth it: solid reviews, fair price, does exactly what it says.\n\n👉 {link}\n\n{AffiliateDisclosure}";

    public static string TemplateEmail(string business, string type, string city, string offer, string sender) =>
        $"Hi {business} team,\n\nI came across {business} while looking at {type.ToLowerInvariant()}s in {city} and liked what I saw. " +
        $"I help local businesses like yours with {offer}.\n\nWould you be open to a quick 10-minute call this week? " +
        $"I can share a couple of ideas specific to {business} - no obligation.\n\nBest,\n{sender}\n\n---\nIf you'd rather not hear from me, just reply \"no thanks\" and I won't email again.";

    // ---------- voice (native OS TTS, zero cost) ----------
    public static async Task<(string File, double Seconds)> VoiceAsync(string script, string dir, string voice)
    {
        // Creating the folder first lets the script file and audio be written into a directory
        // that may not exist yet.
        Directory.CreateDirectory(dir);
        var txt = Path.Combine(dir, "script.txt");
        await File.WriteAllTextAsync(txt, script);
        if (OperatingSystem.IsMacOS())
        {
            var aiff = Path.Combine(dir, "voice.aiff");
            await RunAsync("say", $"-o \"{aiff}\" -f \"{txt}\"");
            // Duration is estimated at 2.6 words per second rather than read from the AIFF, e.g. a
            // 130-word script counts as 50 seconds.
            return (aiff, script.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length / 2.6);
        }
        var wav = Path.Combine(dir, "voice.wav");
        if (OperatingSystem.IsLinux())
        {
            // espeak-ng (Debian package espeak-ng) reads the script file and writes the WAV itself.
            await RunAsync("espeak-ng", $"-w \"{wav}\" -f \"{txt}\"");
            return (wav, WavSeconds(wav));
        }
        // Single quotes are doubled because each value sits in a PowerShell single-quoted string.
        // A failed SelectVoice is ignored, so an unknown name falls back to the default voice.
        var ps = $"Add-Type -AssemblyName System.Speech\n$s = New-Object System.Speech.Synthesis.SpeechSynthesizer\ntry {{ $s.SelectVoice('{voice.Replace("'", "''")}') }} catch {{}}\n$s.Rate = 1\n$s.SetOutputToWaveFile('{wav.Replace("'", "''")}')\n$s.Speak([IO.File]::ReadAllText('{txt.Replace("'", "''")}'))\n$s.Dispose()";
        // -EncodedCommand takes Base64 of UTF-16LE text, which is why Encoding.Unicode is used.
        // This keeps the multi-line script away from command-line quoting.
        await RunAsync("powershell", "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(ps)));
        return (wav, WavSeconds(wav));
    }

    public static string[] Voices()
    {
        // Outside Windows the voice name is not used, because macOS 'say' and Linux espeak-ng run
        // with their default voice.
        if (!OperatingSystem.IsWindows()) return ["Default"];
        // These names feed SelectVoice in VoiceAsync, which ignores the selection when a voice is
        // not installed.
        return ["Microsoft David Desktop", "Microsoft Zira Desktop"];
    }

    /// <summary>
    /// Assumes the canonical 44-byte WAV header, with the byte rate at offset 28, e.g. a
    /// 320,044-byte file at 32,000 bytes per second gives 10 seconds. A zero byte rate yields 0.
    /// </summary>
    private static double WavSeconds(string path)
    {
        using var fs = File.OpenRead(path);
        using var br = new BinaryReader(fs);
        fs.Seek(28, SeekOrigin.Begin);
        var byteRate = br.ReadInt32();
        return byteRate > 0 ? (fs.Length - 44) / (double)byteRate : 0;
    }

    /// <summary>
    /// Returns standard output and throws on a nonzero exit code, using the last non-blank stderr
    /// line as the message.
    /// </summary>
    private static async Task<string> RunAsync(string exe, string args)
    {
        var psi = new ProcessStartInfo(exe, args) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("Couldn't start " + exe + ".");
        // Stderr is drained at the same time as stdout, so a child that fills one pipe cannot
        // block waiting on the other.
        var err = p.StandardError.ReadToEndAsync();
        var outp = await p.StandardOutput.ReadToEndAsync();
        await p.WaitForExitAsync();
        if (p.ExitCode != 0)
        {
            var e = await err;
            throw new InvalidOperationException(Path.GetFileName(exe) + " failed: " + e.Split('\n').LastOrDefault(l => l.Trim().Length > 0));
        }
        return outp;
    }

    // ---------- slides & video (finance-styled) ----------
    private static IBrush B(string hex) => new SolidColorBrush(Color.Parse(hex));

    /// <summary>
    /// Splits after ".", "!" or "?" followed by whitespace, then keeps joining sentences onto the
    /// previous chunk while the combined space-separated word count stays at 16 or below. For
    /// example, "Stock jumped." (2) and "Volume ran high." (3) become one caption.
    /// </summary>
    public static List<string> Chunks(string script)
    {
        var sents = Regex.Split(script.Trim(), @"(?<=[.!?])\s+").Where(s => s.Trim().Length > 0).ToList();
        var chunks = new List<string>();
        foreach (var s in sents)
        {
            // Only the last chunk is ever extended, so sentence order is kept and a single
            // sentence over 16 words stays whole.
            if (chunks.Count > 0 && chunks[^1].Split(' ').Length + s.Split(' ').Length <= 16) chunks[^1] += " " + s;
            else chunks.Add(s);
        }
        return chunks;
    }

    public static void RenderSlide(string path, string caption, int index, int total, string ticker, IReadOnlyList<double>? chart, string kind)
    {
        // The accent colors the badge only; the chart line color depends on whether the series
        // rose.
        var accent = kind switch { "Congress" => "#58A6FF", "Insider" => "#F5B83D", _ => "#22C55E" };
        var g = new Grid { Width = 1080, Height = 1920, Background = B("#0B0F14") };
        // Rows are badge, chart, caption and footer. The chart row is star-sized, so it keeps its
        // space even when no chart is drawn.
        g.RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto");

        // badge
        var top = new StackPanel { Margin = new Thickness(70, 110, 70, 0), Spacing = 18 };
        top.Children.Add(new Border
        {
            Background = B(accent), CornerRadius = new CornerRadius(14), Padding = new Thickness(26, 10), HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock { Text = kind.ToUpperInvariant() + " ALERT", FontSize = 44, FontWeight = FontWeight.Bold, Foreground = B("#0B0F14") },
        });
        top.Children.Add(new TextBlock { Text = ticker.Length > 0 ? "$" + ticker : "MARKETS", FontSize = 150, FontWeight = FontWeight.Black, Foreground = Brushes.White });
        g.Children.Add(top);

        // chart card
        if (chart is { Count: > 2 })
        {
            var canvas = new Canvas { Width = 940, Height = 520, Margin = new Thickness(70, 40, 70, 0), VerticalAlignment = VerticalAlignment.Top };
            var min = chart.Min(); var max = chart.Max();
            // A flat series would divide by zero, so the range is forced to 1 and every point
            // lands at y = 500.
            if (max <= min) max = min + 1;
            // X spreads over 940 px, and Y maps min..max to 500..20, so higher values sit higher.
            // For example, [10, 15, 20] gives (0,500), (470,260), (940,20).
            var pts = chart.Select((v, i) => new Point(i * 940.0 / (chart.Count - 1), 500 - (v - min) / (max - min) * 480)).ToList();
            var up = chart[^1] >= chart[0];
            canvas.Children.Add(new Polyline { Points = pts, Stroke = up ? B("#22C55E") : B("#F85149"), StrokeThickness = 9 });
            // The percentage compares the last value to the first, e.g. 10 to 20 gives "+100%".
            canvas.Children.Add(new TextBlock { Text = $"6 months {(chart[^1] / chart[0] - 1) * 100:+0;-0}%", FontSize = 46, FontWeight = FontWeight.Bold, Foreground = up ? B("#22C55E") : B("#F85149"), [ Canvas.TopProperty ] = 0d });
            Grid.SetRow(canvas, 1);
            g.Children.Add(canvas);
        }

        // caption card
        var card = new Border
        {
            Margin = new Thickness(60, 0, 60, 60), Background = B("#121821"), CornerRadius = new CornerRadius(30), Padding = new Thickness(50, 44),
            Child = new TextBlock { Text = caption, FontSize = caption.Length > 110 ? 58 : 68, FontWeight = FontWeight.Bold, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, LineHeight = caption.Length > 110 ? 76 : 88 },
        };
        Grid.SetRow(card, 2);
        g.Children.Add(card);

        // footer
        var foot = new Grid { Margin = new Thickness(70, 0, 70, 120), ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        foot.Children.Add(new TextBlock { Text = "Not financial advice", FontSize = 34, Foreground = B("#7D8590") });
        foot.Children.Add(new TextBlock { Text = $"{index + 1}/{total}", FontSize = 34, Foreground = B("#7D8590"), [ Grid.ColumnProperty ] = 1 });
        Grid.SetRow(foot, 3);
        g.Children.Add(foot);

        // The grid is never in a window, so it must be measured and arranged by hand before it can
        // render at full size.
        g.Measure(new Size(1080, 1920)); g.Arrange(new Rect(0, 0, 1080, 1920));
        var bmp = new RenderTargetBitmap(new PixelSize(1080, 1920));
        // The bitmap is disposed even when Save throws.
        try { bmp.Render(g); bmp.Save(path); } finally { bmp.Dispose(); }
    }

    /// <summary>
    /// Search order is a path in the user's override file, then PATH, then fixed install locations,
    /// then a recursive search of package folders. Returns null if nothing is found.
    /// </summary>
    public static string? FindFfmpeg()
    {
        var overridden = Path.Combine(BotHost.UserDataDir, "ffmpeg-path.txt");
        // The override is used only when the file names a path that exists; otherwise the search
        // continues.
        if (File.Exists(overridden) && File.ReadAllText(overridden).Trim() is { Length: > 0 } o && File.Exists(o)) return o;
        var name = OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            if (dir.Length > 0 && File.Exists(Path.Combine(dir, name))) return Path.Combine(dir, name);
        foreach (var p in new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WinGet", "Links", "ffmpeg.exe"), "/opt/homebrew/bin/ffmpeg", "/usr/local/bin/ffmpeg" })
            if (File.Exists(p)) return p;
        var winget = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WinGet", "Packages");
        if (Directory.Exists(winget))
            foreach (var d in Directory.GetDirectories(winget, "Gyan.FFmpeg*"))
                if (Directory.GetFiles(d, "ffmpeg.exe", SearchOption.AllDirectories).FirstOrDefault() is { } f) return f;
        return null;
    }

    /// <summary>
    /// Needs at least one slide and at least as many durations as slides; an empty slide list
    /// throws at slides[^1].
    /// </summary>
    public static async Task<string> BuildVideoAsync(string ffmpeg, List<string> slides, List<double> durations, string audio, string outPath)
    {
        var listPath = Path.Combine(Path.GetDirectoryName(outPath)!, "slides.txt");
        var sb = new StringBuilder();
        for (var i = 0; i < slides.Count; i++)
            sb.Append($"file '{slides[i].Replace("\\", "/").Replace("'", @"'\''")}'\nduration {durations[i].ToString("0.###", CultureInfo.InvariantCulture)}\n");
        // The last slide is listed again with no duration, because the concat demuxer only honours
        // a final duration when another entry follows it.
        sb.Append($"file '{slides[^1].Replace("\\", "/").Replace("'", @"'\''")}'\n");
        await File.WriteAllTextAsync(listPath, sb.ToString());
        // -shortest ends the output at whichever stream, slides or audio, runs out first.
        await RunAsync(ffmpeg, $"-y -f concat -safe 0 -i \"{listPath}\" -i \"{audio}\" -vf \"fps=30,format=yuv420p\" -c:v libx264 -preset veryfast -crf 22 -c:a aac -b:a 160k -shortest \"{outPath}\"");
        return outPath;
    }
}
