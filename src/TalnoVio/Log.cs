namespace TalnoVio;

/// <summary>
/// The bot's log: every line goes to the live log (through <see cref="Written"/>) and, once
/// <see cref="Dir"/> is set, to a daily file in that folder. Levels are TRADE, WARN, ERROR and INFO.
/// </summary>
public static class Log
{
    static readonly object Gate = new();

    /// <summary>Folder of the daily log files; null until the host sets it, and then nothing is written to disk.</summary>
    public static string? Dir { get; set; }

    /// <summary>(level, local time, message) for every line, raised on the calling thread.</summary>
    public static event Action<string, DateTime, string>? Written;

    public static void Info(string msg) => Write("INFO", msg);
    public static void Warn(string msg) => Write("WARN", msg);
    public static void Error(string msg) => Write("ERROR", msg);
    public static void Trade(string msg) => Write("TRADE", msg);

    /// <summary>A failure worth keeping but not worth alarming anyone about.</summary>
    public static void Note(Exception ex) => Write("WARN", $"{ex.GetType().Name}: {ex.Message}");

    static void Write(string level, string msg)
    {
        var now = DateTime.Now;
        if (Dir is { } dir)
        {
            try
            {
                lock (Gate)
                {
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(Path.Combine(dir, $"bot-{now:yyyy-MM-dd}.log"), $"{now:HH:mm:ss} {level,-5} {msg}{Environment.NewLine}");
                }
            }
            catch (IOException) { }
        }
        Written?.Invoke(level, now, msg);
    }
}
