using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace TalnoVio.Desktop.Tests;

/// <summary>The Discord and X flyouts: SocialPanel created as the main window's flyout buttons hold it (with
/// Discord=True for Discord, CurrentSymbol for X), shown; social.json starts empty.</summary>
public class SocialPanelTests
{
    /// <summary>
    /// Deleting social.json makes each panel start with no saved links. The directory is created
    /// first so the delete has a folder to look in.
    /// </summary>
    static SocialPanel Open(Func<SocialPanel> make)
    {
        Directory.CreateDirectory(BotHost.UserDataDir);
        File.Delete(Path.Combine(BotHost.UserDataDir, "social.json"));
        // Created after the delete, so the panel loads empty.
        var panel = make();
        new Window { Width = 500, Height = 600, Content = panel }.Show();
        return panel;
    }

    static List<T> All<T>(Control root) where T : Control
    {
        root.UpdateLayout();
        return root.GetVisualDescendants().OfType<T>().ToList();
    }
    /// <summary>
    /// Content is either a string or a TextBlock.
    /// </summary>
    static string? Label(Button b) => b.Content as string ?? (b.Content as TextBlock)?.Text;
    static void Click(Control root, string content) =>
        All<Button>(root).First(b => Label(b) == content).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    /// <summary>The text the button draws: an access-key "_" is left out of it.</summary>
    static string Shown(Button b) =>
        string.Concat(All<TextBlock>(b).Single().TextLayout.TextLines.SelectMany(l => l.TextRuns).Select(r => r.Text.ToString()));

    [AvaloniaFact]
    public async Task Discord_ABadInviteIsRefused_AGoodOneIsSavedAndJoined()
    {
        var panel = Open(() => new SocialPanel { Discord = true });
        // No invite is saved yet, so there is no join button.
        Assert.DoesNotContain(All<Button>(panel), b => Label(b) == "👑 Join our Discord");
        Click(panel, "Open Discord");
        await TestEnv.Launched("https://discord.com/app");

        // A non-Discord URL is refused and nothing is saved.
        All<TextBox>(panel).Single().Text = "https://example.com/throne";
        Click(panel, "Save");
        Assert.Contains("That doesn't look like a Discord invite (discord.gg/… or discord.com/invite/…).", All<TextBlock>(panel).Select(t => t.Text));
        Assert.Equal("", SocialLinks.Load().DiscordInvite);

        All<TextBox>(panel).Single().Text = "discord.gg/throne";
        Click(panel, "Save");
        Assert.Equal("https://discord.gg/throne", SocialLinks.Load().DiscordInvite);
        Assert.Equal("https://discord.gg/throne", All<TextBox>(panel).Single().Text);
        Click(panel, "👑 Join our Discord");
        Assert.EndsWith(" https://discord.gg/throne", await TestEnv.Launched("https://discord.gg/throne"));
    }

    [AvaloniaFact]
    public async Task X_SaveAHandle_OpenIt_AndPostTheCurrentStock()
    {
        // Both panels load before any save, so both start empty.
        var discord = Open(() => new SocialPanel { Discord = true });
        var panel = Open(() => new SocialPanel { CurrentSymbol = () => "BTC/USD" });
        // A profile URL with a trailing slash is saved as the bare handle.
        All<TextBox>(panel).Single().Text = "https://x.com/throne_fan/";
        Click(panel, "Save");
        Assert.Equal("throne_fan", SocialLinks.Load().XHandle);
        // The underscore in the handle must be drawn, not taken as an access key.
        Assert.Equal("Open @throne_fan", Shown(All<Button>(panel).First(b => Label(b) == "Open @throne_fan")));
        Click(panel, "Open @throne_fan");
        Assert.EndsWith(" https://x.com/throne_fan", await TestEnv.Launched("https://x.com/throne_fan"));
        All<TextBox>(discord).Single().Text = "discord.gg/throne";   // each flyout saves only its own field
        Click(discord, "Save");
        Assert.Equal("throne_fan", SocialLinks.Load().XHandle);
        // Saving here keeps the invite the other panel saved, so this panel doesn't write back a
        // stale copy of it.
        Click(panel, "Save");
        Assert.Equal("https://discord.gg/throne", SocialLinks.Load().DiscordInvite);
        Click(panel, "✍ Post this stock on X");
        // The symbol's base becomes a cashtag, and the whole text is URL-escaped.
        var url = "https://x.com/intent/post?text=" + Uri.EscapeDataString("Watching $BTC on THRONE 👑📈");
        Assert.EndsWith(" " + url, await TestEnv.Launched(url));   // other tests post to X at the same time
    }
}
