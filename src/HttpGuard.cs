namespace TalnoVio.Desktop;

/// <summary>Which failures of a web fetch a screen shows as "couldn't reach" and lets the user retry.</summary>
public static class HttpGuard
{
    /// <summary>Network errors, timeouts, broken connections and garbled answers.</summary>
    public static bool Recoverable(Exception ex) =>
        ex is HttpRequestException or TaskCanceledException or IOException or System.Text.Json.JsonException or System.Xml.XmlException;
}
