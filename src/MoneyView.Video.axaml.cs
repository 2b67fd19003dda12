/*
 * Turns the written script into a vertical short video. It records a voiceover into a new
 * timestamped folder, renders one slide per script chunk (with a price chart when history loads),
 * and saves the post text. If ffmpeg is found, it joins the slides and audio into an MP4. The
 * button stays disabled for the whole run and is re-enabled in finally.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using TalnoVio.Strategies;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace TalnoVio.Desktop;

public partial class MoneyView : UserControl
{
    // --- 3. The video -----------------------------------------------------

    private async void MakeVideo_Click(object? sender, RoutedEventArgs e)
    {
        var script = (ScriptBox.Text ?? "").Trim();
        // Trimmed scripts under 20 characters, including empty text, are rejected before any
        // folder is created.
        if (script.Length < 20)
        {
            MakeMsg.Text = "Write or generate a script first.";
            MakeMsg.Foreground = Red;
            return;
        }
        MakeButton.IsEnabled = false;
        // The second-resolution stamp names both the output folder and the MP4 file.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        var dir = Path.Combine(MoneyStudio.OutputDir, stamp);
        Directory.CreateDirectory(dir);
        try
        {
            MakeMsg.Text = "🎙 Recording voiceover…";
            MakeMsg.Foreground = Muted;
            var (audio, seconds) = await MoneyStudio.VoiceAsync(script, dir, VoiceBox.SelectedItem as string ?? "");

            MakeMsg.Text = "🖼 Rendering slides…";
            var ticker = _story?.Ticker ?? "";
            IReadOnlyList<double>? closes = null;
            if (ticker.Length > 0)
            {
                try
                {
                    // Keeps at most the last 126 daily closes from the one-year history for the
                    // slide chart.
                    closes = (await History.DailyAsync(ticker, "1y")).TakeLast(126).Select(c => c.Close).ToList();
                }
                // Without price history the slides simply go without a chart.
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or KeyNotFoundException) { }
            }

            // Each slide stays on screen in proportion to its share of the words.
            var chunks = MoneyStudio.Chunks(script);
            var words = chunks.Select(c => (double)c.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length).ToList();
            // The floor of 1 keeps the division below finite when no chunk has any words.
            var total = Math.Max(1d, words.Sum());
            // Example: a 30 s voiceover with chunks of 40, 10 and 50 words gives 12 s, 3 s and 15
            // s. Each slide gets at least 1.2 s, so the total can run longer than the audio.
            var durations = words.Select(w => Math.Max(1.2, seconds * w / total)).ToList();
            var slides = new List<string>();
            for (int i = 0; i < chunks.Count; i++)
            {
                // The two-digit number keeps slide files in order when sorted by name.
                var path = Path.Combine(dir, $"slide{i + 1:00}.png");
                MoneyStudio.RenderSlide(path, chunks[i], i, chunks.Count, ticker, closes, _story?.Kind ?? "Markets");
                slides.Add(path);
            }
            Preview.Source = new Bitmap(slides[0]);
            await File.WriteAllTextAsync(Path.Combine(dir, "post.txt"), $"{TitleBox.Text}\n\n{DescBox.Text}\n\n{TagsBox.Text}");

            var ffmpeg = MoneyStudio.FindFfmpeg();
            if (ffmpeg == null)
            {
                FfmpegPanel.IsVisible = true;
                MakeMsg.Text = $"Made {slides.Count} slides + a {seconds:0}s voiceover (no ffmpeg, so no MP4 yet). Folder opened.";
                MakeMsg.Foreground = Amber;
                // Without ffmpeg, _lastVideo points at the folder rather than at an MP4.
                _lastVideo = dir;
                Shell.Open(dir);
                return;
            }

            MakeMsg.Text = "🎬 Building the MP4…";
            _lastVideo = await MoneyStudio.BuildVideoAsync(ffmpeg, slides, durations, audio, Path.Combine(dir, "short-" + stamp + ".mp4"));
            MakeMsg.Text = $"✔ Video ready ({seconds:0}s, 1080×1920). Upload it to YouTube Shorts, TikTok and Reels - then 📋 Copy text for the caption.";
            MakeMsg.Foreground = Green;
            Log.Info("🎬 Short made: " + TitleBox.Text);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or Win32Exception)
        {
            // The folder and any files made before the failure are left in place.
            MakeMsg.Text = "Couldn't make the video: " + ex.Message;
            MakeMsg.Foreground = Red;
        }
        finally { MakeButton.IsEnabled = true; }
    }
}
