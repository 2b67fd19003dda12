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
