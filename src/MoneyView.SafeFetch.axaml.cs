using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace TalnoVio.Desktop;

public partial class MoneyView : UserControl
{
    // ------------------------------------------------------- theme brushes

    private static readonly IBrush Green = B("#22C55E");
    private static readonly IBrush Red = B("#F85149");
    private static readonly IBrush Amber = B("#F5B83D");
    private static readonly IBrush Muted = B("#7D8590");

    /// <summary>
    /// Each source query is wrapped so a network failure (timeout / DNS /
    /// HTTP 403 / 429) or a malformed response returns an empty row list
    /// instead of throwing. A throw escaping a UI-thread callback would be
    /// an unobserved task exception and would take the whole launcher down.
    /// </summary>
    internal static async System.Threading.Tasks.Task<List<TrendRow>> SafeFetchAsync(System.Func<System.Threading.Tasks.Task<List<TrendRow>>> f)
    {
        // Only the exception types caught below become an empty list; any other exception still
        // reaches the caller.
        try
        {
            // f is invoked inside the try, so a throw before its first await is caught too.
            return await f();
        }
        catch (HttpRequestException)
        {
            // A new list on every failure, so callers never share one instance.
            return new List<TrendRow>();
        }
        catch (TaskCanceledException)
        {
            // HttpClient reports a timeout as TaskCanceledException, so timeouts land here rather
            // than above.
            return new List<TrendRow>();
        }
        catch (System.Text.Json.JsonException)
        {
            return new List<TrendRow>();
        }
        catch (System.Xml.XmlException)
        {
            return new List<TrendRow>();
        }
        catch (KeyNotFoundException)
        {
            // JsonElement.GetProperty throws this when a property is absent.
            return new List<TrendRow>();
        }
        catch (InvalidOperationException)
        {
            // Covers reading a JSON value as the wrong kind, such as GetString on a number.
            return new List<TrendRow>();
        }
    }
}
