/*
 * Builds a fixed-width Avalonia panel that lets the user pick one of four music services,
 * remembers the pick in a text file under the user data directory, and opens home pages, typed
 * searches or preset "quick mix" searches for that service. The constructor loads the saved pick
 * before building the service row so the right button is highlighted. Clicking a service button
 * updates _current, saves it, rebuilds the row and opens the service. The search and mix buttons
 * read _current when clicked, so they follow the latest pick, while the transport buttons call
 * MediaKeys.Send whatever service is chosen.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace TalnoVio.Desktop;

/// <summary>Music companion. The relationship with the services is deliberately LIGHT-touch:
///   • Spotify / Apple Music / YouTube Music / YouTube are opened in their own official app or website —
///     you sign in there, with them, exactly as you already do. THRONE never sees or stores a music
///     password; it has no account to even ask for.
///   • While that service is playing, the CONTROLS send the same media keys your keyboard's play/pause or
///     track buttons send, so one panel controls whatever is playing.
/// No OAuth client id or developer credentials are required for any of this.</summary>
public sealed class MusicPanel : Border
{
    /// <summary>
    /// Order matters: Services[0] is the fallback Load returns when no valid saved Id exists. Only
    /// the first entry has a non-empty AppUri, so it is the only one Open tries as an app. Each
    /// Search escapes the query, e.g. "late night jazz" becomes "late%20night%20jazz" in the URL.
    /// </summary>
    public static readonly Service[] Services =
    {
        new("spotify", "Spotify", "🟢", "#1DB954", "https://open.spotify.com/", "spotify:",
            q => "https://open.spotify.com/search/" + Uri.EscapeDataString(q)),
        new("apple", "Apple Music", "🍎", "#FA2D48", "https://music.apple.com/", "",
            q => "https://music.apple.com/us/search?term=" + Uri.EscapeDataString(q)),
        new("ytmusic", "YouTube Music", "🔴", "#FF0033", "https://music.youtube.com/", "",
            q => "https://music.youtube.com/search?q=" + Uri.EscapeDataString(q)),
        new("youtube", "YouTube", "▶", "#FF0000", "https://www.youtube.com/", "",
            q => "https://www.youtube.com/results?search_query=" + Uri.EscapeDataString(q))
    };

    /// <summary>
    /// Id is the value Save writes and Load matches. Color is a hex string that B parses for the
    /// selected button. An empty AppUri means Open goes straight to Home.
    /// </summary>
    public sealed record Service(string Id, string Name, string Emoji, string Color, string Home,
                                 string AppUri, Func<string, string> Search);

    /// <summary>
    /// Never null after construction, because Load always returns an element of Services.
    /// </summary>
    private Service _current;
    private readonly StackPanel _serviceRow;
    private readonly TextBox _search;
    /// <summary>
    /// Builds a new brush on every call; Color.Parse throws on malformed hex, so every colour
    /// string passed here must be valid.
    /// </summary>
    private static IBrush B(string hex) => new SolidColorBrush(Color.Parse(hex));
    /// <summary>
    /// Recomputed on each access, so it follows BotHost.UserDataDir at the moment of use.
    /// </summary>
    private static string PrefPath => Path.Combine(BotHost.UserDataDir, "music-service.txt");
    /// <summary>
    /// Optional callback; if it is unset, the feeds button does nothing.
    /// </summary>
    public Action<string>? Navigate { get; set; }

    public MusicPanel()
    {
        _serviceRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        _search = new TextBox { Watermark = "Search songs, artists, playlists…", Width = 300 };
        // Must run before BuildServices, which compares each service with _current.Id to pick the
        // highlighted button.
        _current = Load();
        Width = 420;
        Background = B("#0F141B"); CornerRadius = new CornerRadius(12);
        BorderBrush = B("#2A3340"); BorderThickness = new Thickness(1); Padding = new Thickness(16, 14);

        var stack = new StackPanel { Spacing = 10 };
        stack.Children.Add(new TextBlock { Text = "🎧 Music", FontSize = 16, FontWeight = FontWeight.Bold });
        stack.Children.Add(_serviceRow);

        // Transport — works on whatever is currently playing.
        var transport = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center };
        // Each tuple is glyph, media key and tooltip; the play/pause glyph gets a larger font,
        // wider padding and the "go" class.
        foreach (var (g, key, tip) in new[] {
            ("⏮", MediaKeys.K.Prev, "Previous"), ("⏯", MediaKeys.K.PlayPause, "Play / pause"),
            ("⏭", MediaKeys.K.Next, "Next"), ("🔉", MediaKeys.K.VolDown, "Volume down"),
            ("🔊", MediaKeys.K.VolUp, "Volume up"), ("🔇", MediaKeys.K.Mute, "Mute") })
        {
            var b = new Button { Content = g, FontSize = g == "⏯" ? 20 : 16, Padding = new Thickness(g == "⏯" ? 16 : 11, 6) };
            b.Classes.Add(g == "⏯" ? "go" : "btn");
            ToolTip.SetTip(b, tip + " (works with whatever is playing)");
            // The foreach variable is fresh on each iteration, so each button's lambda sends its
            // own key.
            b.Click += (_, _) => MediaKeys.Send(key);
            transport.Children.Add(b);
        }
        stack.Children.Add(transport);

        // Search
        var srow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var go = new Button { Content = "Search" }; go.Classes.Add("btn");
        go.Click += (_, _) => DoSearch();
        // Enter in the box runs the same DoSearch as the Search button.
        _search.KeyDown += (_, e) => { if (e.Key == Key.Enter) DoSearch(); };
        srow.Children.Add(_search); srow.Children.Add(go);
        stack.Children.Add(srow);

        // Quick mixes
        var mixesLabel = new TextBlock { Text = "QUICK MIXES" }; mixesLabel.Classes.Add("label");
        stack.Children.Add(mixesLabel);
        var chips = new WrapPanel();
        foreach (var (name, query) in Mixes)
        {
            var c = new Button { Content = name, Padding = new Thickness(10, 4), FontSize = 12, Margin = new Thickness(0, 0, 6, 6) };
            c.Classes.Add("btn");
            // The query goes through the current service's Search, so the same mix opens on
            // whichever service is selected when it is clicked.
            c.Click += (_, _) => Shell.Open(_current.Search(query));
            chips.Children.Add(c);
        }
        stack.Children.Add(chips);

        var feeds = new Button { Content = "📺 Live market TV & podcasts (Terminal → Watch & listen)", FontSize = 12, HorizontalAlignment = HorizontalAlignment.Left };
        feeds.Classes.Add("btn");
        // Passes a fixed route string to the host; the null-conditional call makes this a no-op
        // when Navigate is unset.
        feeds.Click += (_, _) => Navigate?.Invoke("throne://tab/Terminal");
        stack.Children.Add(feeds);

        // The honest account note.
        stack.Children.Add(new TextBlock
        {
            Text = "🔒 Safe by design: THRONE never asks for your music passwords. It opens the official app or website, where you sign in with the service itself. The buttons above just send your keyboard's media keys.",
            FontSize = 11, Foreground = B("#7D8590"), TextWrapping = TextWrapping.Wrap
        });
        Child = stack;
        BuildServices();
    }

    private void BuildServices()
    {
        // The row is rebuilt on every selection, so clearing first keeps buttons from piling up.
        _serviceRow.Children.Clear();
        foreach (var s in Services)
        {
            bool on = s.Id == _current.Id;
            var b = new Button
            {
                Padding = new Thickness(10, 6), CornerRadius = new CornerRadius(8),
                Background = on ? B(s.Color) : B("#1A212B"),
                Foreground = on ? Brushes.White : B("#C9D1D9"),
                Content = new StackPanel { Spacing = 1, Children = { new TextBlock { Text = s.Emoji, HorizontalAlignment = HorizontalAlignment.Center },
                                                                     new TextBlock { Text = s.Name, FontSize = 11, FontWeight = FontWeight.SemiBold } } }
            };
            ToolTip.SetTip(b, "Open " + s.Name);
            // Order: set the pick, persist it, rebuild so the highlight moves, then open. A failed
            // save is swallowed, so opening still happens.
            b.Click += (_, _) => { _current = s; Save(s); BuildServices(); Open(s); };
            _serviceRow.Children.Add(b);
        }
    }

    private static readonly (string, string)[] Mixes =
    {
        ("🎧 Lo-fi focus", "lofi beats to study to"),
        ("📈 Trading focus", "deep focus music for work"),
        ("🔥 Hip-hop hustle", "hip hop workout motivation"),
        ("💰 Money motivation", "money motivation rap playlist"),
        ("🎻 Classical deep work", "classical music for concentration"),
        ("⚡ EDM energy", "edm energy mix"),
        ("🎷 Late-night jazz", "late night jazz"),
        ("🌧 Rain & ambient", "rain sounds ambient")
    };

    /// <summary>Prefer the native app when it is installed — Spotify's. Everything else uses the site.</summary>
    private static void Open(Service s)
    {
        // The OperatingSystem.IsWindows check guards the Windows-only registry call; any other
        // platform, or a missing handler, uses the website.
        if (s.AppUri.Length > 0 && OperatingSystem.IsWindows() && SpotifyInstalled())
        {
            // UseShellExecute lets the OS hand the URI to its registered handler; a Win32Exception
            // from that launch falls back to Home.
            try { Process.Start(new ProcessStartInfo(s.AppUri) { UseShellExecute = true }); return; }
            catch (System.ComponentModel.Win32Exception) { /* fall through to the website */ }
        }
        Shell.Open(s.Home);
    }

    /// <summary>Spotify registers a <c>spotify:</c> URI handler when its desktop app is installed.</summary>
    [SupportedOSPlatform("windows")]
    private static bool SpotifyInstalled()
    {
        // OpenSubKey returns null when the key is absent; the using disposes the key once it is
        // checked.
        try { using var k = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey("spotify"); return k != null; }
        catch (System.Security.SecurityException) { return false; }
    }

    private void DoSearch()
    {
        // Null text becomes empty, and input that is only whitespace opens Home instead of an
        // empty search; "  miles davis " searches "miles davis".
        var q = _search.Text?.Trim() ?? "";
        Shell.Open(q.Length > 0 ? _current.Search(q) : _current.Home);
    }

    private static Service Load()
    {
        try
        {
            // A missing file gives "", which matches no Id and so yields Services[0]; Trim drops a
            // trailing newline from an edited file.
            var id = File.Exists(PrefPath) ? File.ReadAllText(PrefPath).Trim() : "";
            return Services.FirstOrDefault(s => s.Id == id) ?? Services[0];
        }
        catch (IOException) { return Services[0]; }
    }
    private static void Save(Service s)
    {
        // CreateDirectory does nothing if the folder already exists; an IOException is swallowed,
        // so the pick just isn't remembered.
        try { Directory.CreateDirectory(BotHost.UserDataDir); File.WriteAllText(PrefPath, s.Id); }
        catch (IOException) { }
    }
}
