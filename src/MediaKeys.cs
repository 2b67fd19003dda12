using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace TalnoVio.Desktop;

// Media keys — what the engine sends to "press play/skip" on whatever's playing
// (Spotify / YouTube). Windows: keybd_event. Linux: MPRIS via playerctl, which
// drives any MPRIS-compliant player (Spotify, browser YouTube, VLC, …).
// macOS: AppleScript commands sent to the running player.
public static class MediaKeys
{
    private const uint KeyUp = 0x0002;

    public enum K : byte { Next = 0xB0, Prev = 0xB1, PlayPause = 0xB3, Mute = 0xAD, VolDown = 0xAE, VolUp = 0xAF }

    [DllImport("user32.dll")]
    private static extern void keybd_event(byte vk, byte scan, uint flags, UIntPtr extra);

    public static void Send(K key)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // A key press is a down event followed by an up event with the KeyUp flag; without
                // the second call the key would read as held.
                keybd_event((byte)key, 0, 0, UIntPtr.Zero);
                keybd_event((byte)key, 0, KeyUp, UIntPtr.Zero);
                return;
            }
            // Mute has no entry in either table: on macOS it yields an empty command and nothing
            // is sent, while on Linux it falls through to "status", which leaves playback
            // unchanged.
            string cmd = OperatingSystem.IsMacOS()
                ? key switch { K.PlayPause => "playpause", K.Next => "next track", K.Prev => "previous track",
                               K.VolUp => "set sound volume to (sound volume + 10)", K.VolDown => "set sound volume to (sound volume - 10)", _ => "" }
                : key switch { K.PlayPause => "play-pause", K.Next => "next", K.Prev => "previous",
                               K.VolUp => "volume 0.1+", K.VolDown => "volume 0.1-", _ => "status" };
            if (cmd.Length == 0) return;
            if (OperatingSystem.IsMacOS())
            {
                // Tell the common macOS players (Spotify, Music) directly, whichever is running.
                foreach (string app in new[] { "Spotify", "Music" })
                    Run("osascript", "-e", $"if application \"{app}\" is running then tell application \"{app}\" to {cmd}");
            }
            else Run("playerctl", cmd.Split(' '));   // MPRIS: play-pause, next, previous, volume, status
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // keybd_event returns void so it can't "fail" — but Run shells out, and any failure there
            // (playerctl not installed, process start fail) would otherwise crash the caller.
        }
    }

    private static void Run(string exe, params string[] args)
    {
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        // The process is started without waiting for it to exit; only the handle is released, and
        // its exit code and output are never read.
        Process.Start(psi)?.Dispose();
    }
}
