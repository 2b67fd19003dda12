using System.Diagnostics;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using TalnoVio.Sources;

namespace TalnoVio.Desktop.Tests;

/// <summary>The Money studio, a PRO screen created directly as the main window does behind the gate:
/// shown, then ActivateAsync(host); trends, movers and charts from the stand-in, the AI stand-in for scripts and pitches,
/// and the video made for real by espeak-ng and ffmpeg.</summary>
public class MoneyViewTests
{
    /// <summary>The view on a fresh host with an AI key whose smart-money cache holds one recent Congress buy and one sale.</summary>
    static async Task<MoneyView> Open()
    {
        var config = BotEngineTests.Config(c => c.Ai.AnthropicApiKey = "sk-ant-test");
        var house = Path.Combine(Path.GetDirectoryName(config)!, "cache", "house");
        Directory.CreateDirectory(house);
        File.WriteAllText(Path.Combine(house, "t.json"), JsonSerializer.Serialize(new List<CongressTrade>
        {
            new("Marisol Vega", "CA12", "Self", "Microsoft Corporation", "MSFT", true, "P", CongressSide.Buy,
                DateTime.Today.AddDays(-12), DateTime.Today.AddDays(-2), 50_001, 100_000, "$50,001 - $100,000"),
            new("Ann Sellers", "TX07", "Self", "Apple Inc.", "AAPL", true, "S", CongressSide.Sell,
                DateTime.Today.AddDays(-10), DateTime.Today.AddDays(-1), 250_001, 500_000, "$250,001 - $500,000"),
        }));
        var view = new MoneyView();
        new Window { Width = 1500, Height = 950, Content = view }.Show();
        await view.ActivateAsync(BotHost.Create(config, false, true));
        return view;
    }

    static T Get<T>(Control view, string name) where T : Control => view.FindControl<T>(name)!;
    static List<T> Rows<T>(Control view, string list) => Get<ItemsControl>(view, list).ItemsSource?.Cast<T>().ToList() ?? [];
    static string Text(Control view, string name) => Get<Control>(view, name) switch { TextBlock t => t.Text ?? "", TextBox b => b.Text ?? "", _ => "" };
    static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    static Button ButtonOf(Control c, string content) => c.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == content);

    /// <summary>The button <paramref name="content"/> in row <paramref name="index"/> of <paramref name="list"/>.</summary>
    static Button RowButton(Control view, string list, int index, string content)
    {
        view.UpdateLayout();
        return Get<ItemsControl>(view, list).ContainerFromIndex(index)!.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == content);
    }

    [AvaloniaFact]
    public async Task RefreshTrends_FillsTheFourFeeds_AndAClapperboardMakesItTheShortsTopic()
    {
        var view = await Open();
        Get<RadioButton>(view, "ViralTab").IsChecked = true;
        Assert.True(Get<DockPanel>(view, "ViralSection").IsVisible && !Get<Grid>(view, "ShortsSection").IsVisible);
        await TestEnv.Until(() => Rows<TrendRow>(view, "WikiList").Count > 0, seen: () => Text(view, "StatusText"));
        Click(ButtonOf(view, "↻ Refresh trends"));
        await TestEnv.Until(() => Text(view, "StatusText").StartsWith("Trends updated "), seen: () => Text(view, "StatusText"));

        var google = Rows<TrendRow>(view, "GoogleTrendList");
        Assert.Equal(20, google.Count);
        Assert.All(google, r => Assert.Matches(@"^\d+[KM]\+ searches$", r.Metric));
        var reddit = Rows<TrendRow>(view, "RedditList");
        Assert.Equal(30, reddit.Count);
        Assert.Matches(@"^#1 [A-Z]+$", reddit[0].Title);
        Assert.All(reddit, r => Assert.StartsWith("https://apewisdom.io/stocks/", r.Url));
        // StockTwits' trending symbols, then at most ten of ApeWisdom's crypto tickers.
        var twits = Rows<TrendRow>(view, "TwitsList");
        var crypto = twits.SkipWhile(r => r.Metric == "trending").ToList();
        Assert.True(twits.Count > crypto.Count && crypto.Count == 10);
        Assert.All(crypto, r => Assert.Contains(" mentions (", r.Metric));
        Assert.All(Rows<TrendRow>(view, "WikiList"), r => Assert.Matches(@"^[\d,]+ views$", r.Metric));

        var w = Rows<TrendRow>(view, "WikiList").FindIndex(r => r.Topic.Contains(' '));
        var wiki = Rows<TrendRow>(view, "WikiList")[w];
        Click(RowButton(view, "WikiList", w, "🎬"));
        Assert.True(Get<RadioButton>(view, "ShortsTab").IsChecked == true && Get<Grid>(view, "ShortsSection").IsVisible);
        Assert.Equal(wiki.Topic + " - what you need to know", Text(view, "CustomTopic"));
        Assert.Equal(wiki.Topic + " - what you need to know", Text(view, "TitleBox"));
        Click(RowButton(view, "RedditList", 0, "🎬"));
        Assert.Equal($"Why everyone is talking about ${reddit[0].Topic} right now", Text(view, "CustomTopic"));
    }

    [AvaloniaFact]
    public async Task AStory_ToAnAiScript_ThenVoiceSlidesAndAnMp4()
    {
        var view = await Open();
        var stories = Rows<Story>(view, "StoryList");
        Assert.Equal("Marisol Vega bought MSFT", stories[0].Headline);
        Assert.Equal(["Congress", "Movers", "Movers", "Movers"], stories.Select(s => s.Kind));
        Assert.Matches(@"^4 stories from Congress", Text(view, "StatusText"));

        Get<ListBox>(view, "StoryList").SelectedItem = stories[1];
        Assert.Equal(MoneyStudio.TemplateScript(stories[1]).Script, Text(view, "ScriptBox"));
        Click(Get<Button>(view, "AiWriteButton"));
        await TestEnv.Until(() => Text(view, "StatusText") == "🤖 Script written - press Make video.", seen: () => Text(view, "StatusText"));
        Assert.Equal(stories[1].Headline, Text(view, "TitleBox"));
        Assert.StartsWith(stories[1].Headline + ". " + stories[1].Facts[0], Text(view, "ScriptBox"));
        Assert.Contains("Not financial advice.", Text(view, "DescBox"));

        Click(Get<Button>(view, "MakeButton"));
        await TestEnv.Until(() => Get<Button>(view, "MakeButton").IsEnabled && Text(view, "MakeMsg").Length > 0 && !Text(view, "MakeMsg").EndsWith("…"),
            seconds: 120, seen: () => Text(view, "MakeMsg"));
        var folder = Directory.GetDirectories(MoneyStudio.OutputDir).OrderBy(d => d).Last();
        Assert.True(File.Exists(Path.Combine(folder, "voice.wav")) && File.Exists(Path.Combine(folder, "slide01.png")));
        if (MoneyStudio.FindFfmpeg() is null)
        {
            Assert.StartsWith("Made ", Text(view, "MakeMsg"));
            Assert.EndsWith("(no ffmpeg, so no MP4 yet). Folder opened.", Text(view, "MakeMsg"));
            return;
        }
        Assert.Matches(@"^✔ Video ready \(\d+s, 1080×1920\)", Text(view, "MakeMsg"));
        var mp4 = Directory.GetFiles(folder, "short-*.mp4").Single();
        var probe = Process.Start(new ProcessStartInfo("ffprobe", $"-v error -select_streams v:0 -show_entries stream=width,height -of csv=p=0 \"{mp4}\"") { RedirectStandardOutput = true })!;
        Assert.Equal("1080,1920", (await probe.StandardOutput.ReadToEndAsync()).Trim());
    }

    [AvaloniaFact]
    public async Task PostsFromTheStories_PostOnXOpensTheIntent()
    {
        var view = await Open();
        Get<RadioButton>(view, "PostsTab").IsChecked = true;
        var posts = Rows<PostRow>(view, "PostList");
        Assert.Equal(4, posts.Count);
        Assert.StartsWith("🏛 Marisol Vega bought MSFT\n\nSize: $50,001 - $100,000\n", posts[0].Text);
        Assert.EndsWith("$MSFT #stocks", posts[0].Text);
        Assert.All(posts.Skip(1), p => Assert.StartsWith("🚀 ", p.Text));
        Assert.All(posts, p => Assert.True(p.Text.Length <= 280));
        Click(RowButton(view, "PostList", 0, "Post on X"));
        Assert.EndsWith(" https://x.com/intent/post?text=" + Uri.EscapeDataString(posts[0].Text),
            await TestEnv.Launched("x.com/intent/post?text=%F0%9F%8F%9B%20Marisol"));
    }

    [AvaloniaFact]
    public async Task AffiliateLink_CarriesTheTagAndAsin_InTheTemplateAndAiPitch()
    {
        var view = await Open();
        Get<RadioButton>(view, "AffTab").IsChecked = true;
        Get<TextBox>(view, "AffProduct").Text = "Kindle Paperwhite";
        Get<TextBox>(view, "AffUrl").Text = "https://www.amazon.com/Kindle-Paperwhite/dp/B0CFPJYX7P/ref=sr_1_1";
        Click(ButtonOf(view, "Template pitch"));
        Assert.Equal("Add your Associates tag or you won't get paid.", Text(view, "AffMsg"));
        Get<TextBox>(view, "AffTag").Text = "yourname-20";
        Click(ButtonOf(view, "Template pitch"));
        const string link = "https://www.amazon.com/dp/B0CFPJYX7P?tag=yourname-20";
        Assert.Equal("", Text(view, "AffMsg"));
        Assert.StartsWith("Found my new favorite: Kindle Paperwhite 🔥", Text(view, "AffText"));
        Assert.Contains("👉 " + link + "\n\n#ad · As an Amazon Associate", Text(view, "AffText"));

        Click(ButtonOf(view, "🤖 AI pitch"));
        await TestEnv.Until(() => Text(view, "AffText").Contains("Product: Kindle Paperwhite"), seen: () => Text(view, "AffMsg"));
        Assert.EndsWith("\n\n👉 " + link + "\n\n#ad · As an Amazon Associate I earn from qualifying purchases.", Text(view, "AffText"));
        var aff = Get<Grid>(view, "AffSection");
        Click(ButtonOf(aff, "Open link"));
        Assert.EndsWith(" " + link, await TestEnv.Launched(link));
        Click(ButtonOf(aff, "Post on X"));
        await TestEnv.Launched("x.com/intent/post?text=" + Uri.EscapeDataString(Text(view, "AffText"))[..60]);

        Get<TextBox>(view, "AffUrl").Text = "https://www.amazon.com/s?k=kindle";
        Click(ButtonOf(view, "Template pitch"));
        Assert.Equal("Paste an Amazon product link (with /dp/…) or a 10-character ASIN.", Text(view, "AffMsg"));
    }

    [AvaloniaFact]
    public async Task Outreach_MapsSearch_TemplateEmail_AndTheMailtoLink()
    {
        var view = await Open();
        Get<RadioButton>(view, "OutreachTab").IsChecked = true;
        Get<TextBox>(view, "OutType").Text = "Dentist";
        Get<TextBox>(view, "OutCity").Text = "Austin";
        Click(ButtonOf(view, "🗺 Find businesses on Google Maps"));
        Assert.EndsWith(" https://www.google.com/maps/search/Dentist%20in%20Austin", await TestEnv.Launched("maps/search/Dentist"));

        Click(ButtonOf(view, "Template email"));
        Assert.Equal("Enter the business name.", Text(view, "OutMsg"));
        Get<TextBox>(view, "OutBiz").Text = "Bright Smiles";
        Get<TextBox>(view, "OutOffer").Text = "a website that books appointments";
        Get<TextBox>(view, "OutSender").Text = "Sam Lee, 555-0100";
        Click(ButtonOf(view, "Template email"));
        Assert.Equal("Quick idea for Bright Smiles", Text(view, "OutSubject"));
        Assert.StartsWith("Hi Bright Smiles team,\n\nI came across Bright Smiles while looking at dentists in Austin", Text(view, "OutBody"));
        Assert.Contains("I help local businesses like yours with a website that books appointments.", Text(view, "OutBody"));

        Click(ButtonOf(view, "Open in my email"));
        Assert.Equal("Enter their email address.", Text(view, "OutMsg"));
        Get<TextBox>(view, "OutEmail").Text = "office@brightsmiles.test";
        Click(ButtonOf(view, "Open in my email"));
        var mail = $"mailto:office%40brightsmiles.test?subject=Quick%20idea%20for%20Bright%20Smiles&body={Uri.EscapeDataString(Text(view, "OutBody"))}";
        Assert.EndsWith(" " + mail, await TestEnv.Launched("mailto:office%40brightsmiles.test"));
        Assert.StartsWith("Opened in your email app", Text(view, "OutMsg"));
    }
}
