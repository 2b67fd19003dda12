namespace TalnoVio.Desktop;

/// <summary>One-line descriptions of failed web fetches for status lines.</summary>
public static class NetDebug
{
    /// <summary>"Couldn't reach Yahoo (HTTP 503)", "(timed out)" or the error's first line.</summary>
    public static string Line(string what, Exception ex) => what + " (" + ex switch
    {
        HttpRequestException { StatusCode: { } code } => $"HTTP {(int)code}",
        TaskCanceledException => "timed out",
        _ => ex.Message.Split('\n')[0].Trim(),
    } + ").";
}
