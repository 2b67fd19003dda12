using System.Runtime.CompilerServices;
using TalnoVio.Strategies;

namespace TalnoVio.Desktop.Tests;

/// <summary>Points the program's user-data folder at a fresh temporary folder, and shared helpers.</summary>
static class TestEnv
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "throne-tests-" + Guid.NewGuid().ToString("N")[..8]);

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
        Environment.SetEnvironmentVariable("STUB_LOG", StubLog);
    }

    /// <summary>Where the desktop stand-ins (stubs/bin: xdg-open, notify-send, playerctl) record their calls.</summary>
    public static readonly string StubLog = Path.Combine(Home, "stubs.log");

    /// <summary>Waits (letting the UI thread run) until <paramref name="done"/> holds; fails after <paramref name="seconds"/>.</summary>
    public static async Task Until(Func<bool> done, int seconds = 30, Func<string>? seen = null)
    {
        for (var end = DateTime.Now.AddSeconds(seconds); !done(); await Task.Delay(25))
            Assert.True(DateTime.Now < end, "timed out waiting; seen: " + seen?.Invoke());
    }

    /// <summary>The stand-in program's log lines that mention <paramref name="text"/> (its calls to the desktop).</summary>
    public static async Task<string> Launched(string text)
    {
        await Until(() => File.Exists(StubLog) && File.ReadAllText(StubLog).Contains(text), 30);
        return File.ReadAllLines(StubLog).Last(l => l.Contains(text));
    }

    /// <summary>A fresh folder under the temporary home.</summary>
    public static string Dir(string name)
    {
        var d = Path.Combine(Home, name + "-" + Guid.NewGuid().ToString("N")[..6]);
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>Daily candles from closes (open = previous close, high/low ±1%).</summary>
    public static List<Candle> Candles(params double[] closes) =>
        closes.Select((c, i) => new Candle(new DateTime(2024, 1, 1).AddDays(i), i > 0 ? closes[i - 1] : c, c * 1.01, c * 0.99, c, 1_000_000)).ToList();
}
