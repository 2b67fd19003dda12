using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace TalnoVio.Desktop.Tests;

/// <summary>The Music flyout: MusicPanel created as the main window's MusicButton flyout holds it, with Navigate set,
/// shown; music-service.txt starts empty. Media keys go to playerctl (the stand-in records them).</summary>
public class MusicPanelTests
{
    static List<Button> Buttons(Control root)
    {
        root.UpdateLayout();
        return root.GetVisualDescendants().OfType<Button>().ToList();
    }
    static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    static Button Btn(Control root, string content) => Buttons(root).First(b => b.Content as string == content);

    [AvaloniaFact]
    public async Task PickAService_MediaKeys_SearchQuickMixAndLiveTv()
    {
        Directory.CreateDirectory(BotHost.UserDataDir);
        File.Delete(Path.Combine(BotHost.UserDataDir, "music-service.txt"));
        var navigated = new List<string>();
        var panel = new MusicPanel { Navigate = navigated.Add };
        new Window { Width = 500, Height = 700, Content = panel }.Show();

        Click(Buttons(panel).First(b => b.Content is StackPanel s && s.Children.OfType<TextBlock>().Any(t => t.Text == "YouTube Music")));
        Assert.Equal("ytmusic", File.ReadAllText(Path.Combine(BotHost.UserDataDir, "music-service.txt")));
        Assert.EndsWith(" https://music.youtube.com/", await TestEnv.Launched("https://music.youtube.com/"));

        foreach (var (key, command) in new[] { ("⏮", "previous"), ("⏭", "next"), ("⏯", "play-pause"), ("🔉", "volume 0.1-"), ("🔊", "volume 0.1+") })
        {
            Click(Btn(panel, key));
            Assert.Equal("playerctl " + command, await TestEnv.Launched("playerctl " + command));
        }

        panel.GetVisualDescendants().OfType<TextBox>().Single().Text = "lo-fi & jazz";
        Click(Btn(panel, "Search"));
        await TestEnv.Launched("https://music.youtube.com/search?q=lo-fi%20%26%20jazz");
        Click(Btn(panel, "🎷 Late-night jazz"));
        await TestEnv.Launched("https://music.youtube.com/search?q=late%20night%20jazz");
        Click(Btn(panel, "📺 Live market TV & podcasts (Terminal → Watch & listen)"));
        Assert.Equal(["throne://tab/Terminal"], navigated);

        // The choice is remembered: a new panel starts on it.
        var again = new MusicPanel();
        new Window { Width = 500, Height = 700, Content = again }.Show();
        Buttons(again);
        again.GetVisualDescendants().OfType<TextBox>().Single().Text = "remembered";
        Click(Btn(again, "Search"));
        await TestEnv.Launched("https://music.youtube.com/search?q=remembered");
    }
}
