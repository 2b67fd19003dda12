/*
 * A bordered side panel that clears and rebuilds all of its content from the saved social links
 * whenever Build runs: on construction, whenever Discord is set, and after either Save button
 * stores a value. In Discord mode it shows invite and app buttons plus an invite editor that
 * checks the text before saving. Otherwise it shows X buttons, a draft-post button fed by
 * CurrentSymbol, and a handle editor. Each Save reloads the links before changing its one field,
 * and every button opens its address through Shell.Open.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace TalnoVio.Desktop;

public sealed class SocialPanel : Border
{
    private bool _discord;
    private readonly StackPanel _root = new() { Spacing = 10 };

    /// <summary>
    /// Builds an opaque solid brush from a hex string; Color.Parse throws if the string is
    /// malformed.
    /// </summary>
    private static IBrush B(string hex) => new SolidColorBrush(Color.Parse(hex), 1);

    /// <summary>
    /// Read only when the post button is clicked; if it is null or returns an empty string, the
    /// generic post text is used.
    /// </summary>
    public Func<string>? CurrentSymbol { get; set; }
    /// <summary>
    /// Any assignment recolors the border and rebuilds the content at once, even when the value is
    /// unchanged.
    /// </summary>
    public bool Discord { get => _discord; set { _discord = value; BorderBrush = B(value ? "#5865F2" : "#2A3340"); Build(); } }

    // X mark as a geometry, so it renders at any DPI (font glyphs can come out blank).
    public static readonly Geometry XLogo = Geometry.Parse("M18.244 2.25h3.308l-7.227 8.26 8.502 11.24H16.17l-5.214-6.817L4.99 21.75H1.68l7.73-8.835L1.254 2.25H8.08l4.713 6.231zm-1.161 17.52h1.833L7.084 4.126H5.117z");

    public SocialPanel()
    {
        Width = 360;
        Background = B("#0F141B");
        CornerRadius = new CornerRadius(12);
        BorderBrush = B("#2A3340");
        BorderThickness = new Thickness(1);
        Padding = new Thickness(16, 14);
        Child = _root;
        Build();
    }

    /// <summary>
    /// Shared factory for the full-width colored buttons; the sender and event args are dropped so
    /// callers pass a plain callback.
    /// </summary>
    private static Button Action(string text, string bg, string fg, Action click)
    {
        var b = new Button
        {
            Content = new TextBlock { Text = text },   // a TextBlock, so "_" in a handle is shown, not taken as an access key
            Background = B(bg), Foreground = B(fg),
            FontWeight = FontWeight.SemiBold,
            Padding = new Thickness(12, 8),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            CornerRadius = new CornerRadius(8)
        };
        b.Click += (_, _) => click();
        return b;
    }

    private void Build()
    {
        // Cleared first so a rebuild replaces the old controls instead of appending below them.
        _root.Children.Clear();
        var links = SocialLinks.Load();

        if (_discord)
        {
            _root.Children.Add(new TextBlock { Text = "Discord", FontSize = 17, FontWeight = FontWeight.Bold, Foreground = B("#8B95F7") });

            // The join button appears only once an invite has been saved.
            if (links.DiscordInvite.Length > 0)
                _root.Children.Add(Action("👑 Join our Discord", "#5865F2", "#FFFFFF", () => Shell.Open(links.DiscordInvite)));
            _root.Children.Add(Action("Open Discord", "#1F2533", "#E6EDF3", () => Shell.Open("https://discord.com/app")));

            // Set the invite per install (your own server each).
            _root.Children.Add(new TextBlock { Text = "YOUR SERVER INVITE LINK", Classes = { "label" }, Margin = new Thickness(0, 4, 0, 0) });
            var box = new TextBox { Text = links.DiscordInvite, Watermark = "https://discord.gg/yourserver" };
            var save = new Button { Content = "Save", Classes = { "btn" } };
            var msg = new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap };
            save.Click += (_, _) =>
            {
                // An empty box passes every check below and clears the stored invite.
                var v = (box.Text ?? "").Trim();
                if (v.Length > 0 && !v.StartsWith("http")) v = "https://" + v;
                if (v.Length > 0 && !v.Contains("discord.gg/") && !v.Contains("discord.com/invite/"))
                {
                    msg.Foreground = B("#F85149");
                    msg.Text = "That doesn't look like a Discord invite (discord.gg/… or discord.com/invite/…).";
                    return;
                }
                // Build replaces every control, so an earlier error message disappears after a
                // successful save.
                links = SocialLinks.Load(); links.DiscordInvite = v; links.Save(); Build();
            };
            // The box fills the star column, a 6-pixel column separates it from the button, and
            // the button sizes to its content.
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,6,Auto") };
            // The box needs no SetColumn call because controls default to column 0.
            row.Children.Add(box); Grid.SetColumn(save, 2); row.Children.Add(save);
            _root.Children.Add(row);
            _root.Children.Add(msg);
            _root.Children.Add(new TextBlock
            {
                Text = "In Discord: Server name → Invite people → Edit invite link → Expire after: Never, then copy the link here.",
                FontSize = 11, Foreground = B("#7D8590"), TextWrapping = TextWrapping.Wrap
            });
            return;
        }

        _root.Children.Add(new PathIcon { Data = XLogo, Width = 22, Height = 22, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Left });

        if (links.XHandle.Length > 0)
            _root.Children.Add(Action($"Open @{links.XHandle}", "#FFFFFF", "#000000", () => Shell.Open($"https://x.com/{links.XHandle}")));
        _root.Children.Add(Action("Open X", "#1F2533", "#E6EDF3", () => Shell.Open("https://x.com/home")));

        _root.Children.Add(Action("✍ Post this stock on X", "#1D9BF0", "#FFFFFF", () =>
        {
            var sym = CurrentSymbol?.Invoke();
            // A pair symbol keeps its first part, so "BTC/USD" gives "BTC", while "AAPL" stays as
            // is.
            var tag = string.IsNullOrEmpty(sym) ? "" : sym.Contains('/') ? sym.Split('/')[0] : sym;
            var txt = tag.Length > 0 ? $"Watching ${tag} on THRONE 👑📈" : "Trading with THRONE 👑📈 the people's money terminal";
            // Escaped so the "$", spaces and emoji survive as one query value.
            Shell.Open("https://x.com/intent/post?text=" + Uri.EscapeDataString(txt));
        }));
        _root.Children.Add(new TextBlock { Text = "Opens a draft in X; you review and post it yourself.", FontSize = 11, Foreground = B("#7D8590"), TextWrapping = TextWrapping.Wrap });

        // Change the account the handle button opens (per user).
        _root.Children.Add(new TextBlock { Text = "YOUR X HANDLE", Classes = { "label" }, Margin = new Thickness(0, 4, 0, 0) });
        var hbox = new TextBox { Text = links.XHandle, Watermark = "@yourhandle" };
        var hsave = new Button { Content = "Save", Classes = { "btn" } };
        hsave.Click += (_, _) => { links = SocialLinks.Load(); links.XHandle = (hbox.Text ?? "").Trim().TrimStart('@').Replace("https://x.com/", "").Replace("https://twitter.com/", "").Trim('/'); links.Save(); Build(); };
        var hrow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,6,Auto") };
        hrow.Children.Add(hbox); Grid.SetColumn(hsave, 2); hrow.Children.Add(hsave);
        _root.Children.Add(hrow);
    }
}
