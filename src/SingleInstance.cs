using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;

namespace TalnoVio.Desktop;

/// <summary>
/// Keeps exactly one THRONE running at a time — double-clicking the shortcut again must not
/// spawn a second window fighting for the same bot, reconnect socket and accounts file.
///
/// Usage in Program.cs Main():
///   if (!SingleInstance.TryClaim()) { SingleInstance.Send("activate"); return; }
///   ... BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
///   (in ShutdownRequested) SingleInstance.Release();
///
/// The mutex is per-user (Local\ on Windows) so two Windows users can each run their own copy.
/// The pipe carries commands from a second launch to the already-running window so it can
/// surface itself rather than the user thinking the app is broken.
/// </summary>
public static class SingleInstance
{
    // Per-user on every OS — UserName has no backslash, so the pipe keeps working on Linux/macOS
    // where named pipes are real filesystem paths.
    private static readonly string Id = "THRONE-" + new string(Environment.UserName.Where(char.IsLetterOrDigit).ToArray());
    private static Mutex? _mutex;

    /// <summary>Commands received from other launches while this one is running.</summary>
    public static event Action<string>? Received;

    /// <summary>
    /// True if this process now owns the single-instance slot. False means another copy is running.
    /// <para>
    /// <paramref name="waitForPrevious"/>: normally a second launch while a copy is up is a *mistake*,
    /// so it exits. But the in-app auto-update exits and relaunches in quick succession — the old
    /// copy can still be shutting down (sockets closing, roost dumping) for a few seconds when the
    /// new one starts, and without waiting it would hand off to the outgoing window and quit.
    /// So we wait for the mutex to come free instead of assuming the other instance is permanent.
    /// </para></summary>
    public static bool TryClaim(bool waitForPrevious = false)
    {
        // Creating the named mutex and asking for ownership in one call lets a single check decide
        // who runs first.
        _mutex = new Mutex(initiallyOwned: true, name: Id, out bool owned);
        if (owned)
        {
            // Only the owner listens, so at most one pipe server per user exists.
            ListenAsync();
            return true;
        }
        if (!waitForPrevious) return false;
        try
        {
            // Give the old process time to actually exit. If it genuinely won't, the caller
            // falls through to the normal "send activate, then quit" path.
            if (_mutex.WaitOne(TimeSpan.FromSeconds(8)))
            {
                ListenAsync();
                return true;
            }
        }
        catch (AbandonedMutexException) { ListenAsync(); return true; } // previous owner crashed — we inherit the slot
        return false;
    }

    public static void Release()
    {
        // ReleaseMutex throws ApplicationException when this thread doesn't own it, for example
        // after a failed claim; that is ignored so Dispose still runs.
        try { _mutex?.ReleaseMutex(); } catch (ApplicationException) { }
        _mutex?.Dispose();
        _mutex = null;
    }

    /// <summary>Hand a message to the running instance (fire-and-forget, short timeout so a hung
    /// listener can never stop this launch from exiting).</summary>
    public static void Send(string message)
    {
        try
        {
            // Let the already-running process bring its window to the foreground.
            if (OperatingSystem.IsWindows()) AllowSetForegroundWindow(-1);
            using var pipe = new NamedPipeClientStream(".", Id, PipeDirection.Out);
            // 3-second cap so a launch with no listening copy still exits.
            pipe.Connect(3000);
            using var w = new StreamWriter(pipe);
            w.WriteLine(message);
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException) { }
    }

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);

    private static async Task ListenAsync()
    {
        while (true)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream(Id, PipeDirection.In,
                    maxNumberOfServerInstances: 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                // One server instance at a time: each connection handles a single line, then the
                // loop creates a fresh server.
                await pipe.WaitForConnectionAsync();
                using var r = new StreamReader(pipe);
                var msg = await r.ReadLineAsync();
                // Raised on the listener's thread, not the UI thread, so handlers must marshal UI
                // work themselves.
                if (msg is not null) Received?.Invoke(msg);
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException)
            {
                // A stale pipe from a crashed instance — back off briefly and try again.
                await Task.Delay(500);
            }
        }
    }
}
