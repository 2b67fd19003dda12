/*
 * Drives the Trending screen headlessly and checks what each section shows. Open builds the view
 * with callbacks that record chart requests and post topics into lists, shows it in a window, then
 * awaits ActivateAsync. The helpers read a named ItemsControl's ItemsSource, find a button in the
 * first realized row after a layout pass, and switch sections by checking a tab and then polling
 * until its list fills. The tests check row counts, source labels, metric formats and filtering,
 * and that row buttons reach the desktop launcher log, OpenSymbol or MakePost.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace TalnoVio.Desktop.Tests;

/// <summary>The Trending screen as the main window joins it: OpenSymbol and MakePost set, shown, then ActivateAsync;
/// Reddit, Google Trends, Hacker News, ApeWisdom, CoinGecko and Imgflip answered by the stand-in.</summary>
public class TrendingViewTests
{
    /// <summary>
    /// Returns the view with the two lists its callbacks append to; OpenSymbol records the symbol
    /// and completes at once, so chart requests can be counted without opening a chart.
    /// </summary>
    static async Task<(TrendingView View, List<string> Charts, List<string> Posts)> Open()
    {
        var (charts, posts) = (new List<string>(), new List<string>());
        var view = new TrendingView { OpenSymbol = s => { charts.Add(s); return Task.CompletedTask; }, MakePost = posts.Add };
        // Showing the window puts the view in a visual tree, which the layout pass and
        // ContainerFromIndex in RowButton rely on to find realized rows.
        new Window { Width = 1500, Height = 950, Content = view }.Show();
        await view.ActivateAsync();
        return (view, charts, posts);
    }

    static T Get<T>(Control view, string name) where T : Control => view.FindControl<T>(name)!;
    /// <summary>
    /// A list with no ItemsSource yet gives an empty list instead of null, so count checks can poll
    /// before a section has loaded.
    /// </summary>
    static List<T> Rows<T>(Control view, string list) => Get<ItemsControl>(view, list).ItemsSource?.Cast<T>().ToList() ?? [];
    static string Status(Control view) => Get<TextBlock>(view, "StatusText").Text ?? "";
    /// <summary>
    /// Raises Click directly, so the button's Click handlers run without any pointer input.
    /// </summary>
    static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>The button <paramref name="content"/> in the first row of <paramref name="list"/>.</summary>
    static Button RowButton(Control view, string list, string content)
    {
        // The layout pass realizes the rows, so ContainerFromIndex(0) finds the first row's
        // container.
        view.UpdateLayout();
        return Get<ItemsControl>(view, list).ContainerFromIndex(0)!.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == content);
    }

    /// <summary>Checks a section's tab (as a click does) and waits for its list.</summary>
    static async Task<List<ViralRow>> Tab(Control view, string tab, string list)
    {
        Get<RadioButton>(view, tab).IsChecked = true;
        // Any row at all counts as loaded; on timeout the status text is put into the failure
        // message.
        await TestEnv.Until(() => Rows<object>(view, list).Count > 0, seen: () => Status(view));
        return Rows<ViralRow>(view, list);
    }

    [AvaloniaFact]
    public async Task EachSectionFilled_MemesBySubredditWithoutNsfw_TickerToChart_AndOpen()
    {
        var (view, charts, _) = await Open();
        var searches = Rows<ViralRow>(view, "SearchList");
        Assert.Equal(20, searches.Count);
        Assert.All(searches, r => Assert.Equal("Google Trends", r.Source));
        // Metrics read like "200K+ searches": digits, then K or M, then "+ searches".
        Assert.Matches(@"^\d+[KM]\+ searches$", searches[0].Metric);
        Assert.InRange(Rows<ViralRow>(view, "RedditTopList").Count, 20, 25);
        var hn = Rows<ViralRow>(view, "HnList");
        Assert.Equal(15, hn.Count);
        Assert.All(hn, r => Assert.Matches(@"^▲ \d+$", r.Metric));
        // Clicking Open on the first Hacker News row goes to the desktop opener, whose latest log
        // line naming the URL ends with a space and that URL.
        Click(RowButton(view, "HnList", "Open"));
        Assert.EndsWith(" " + hn[0].Url, await TestEnv.Launched(hn[0].Url));

        var memes = await Tab(view, "MemesTab", "MemeGrid");
        // Memes come from five subreddits only, and any title containing "NSFW", "too dank" or
        // "rules" is left out.
        Assert.All(memes, r => Assert.Contains(r.Source, new[] { "r/memes", "r/dankmemes", "r/me_irl", "r/wholesomememes", "r/ProgrammerHumor" }));
        Assert.DoesNotContain(memes, r => r.Title.Contains("NSFW") || r.Title.Contains("too dank") || r.Title.Contains("rules"));
        // Changing the source reloads the grid; the wait ends once every row is from
        // r/wholesomememes, and images are polled on their own because they arrive after the rows.
        Get<ComboBox>(view, "MemeSource").SelectedIndex = 3;
        await TestEnv.Until(() => Rows<ViralRow>(view, "MemeGrid").All(r => r.Source == "r/wholesomememes"), seen: () => Status(view));
        var wholesome = Rows<ViralRow>(view, "MemeGrid");
        Assert.Equal(2, wholesome.Count);
        await TestEnv.Until(() => wholesome.All(r => r.Image != null), seen: () => string.Join(", ", wholesome.Select(r => r.ImageUrl)));

        var posts = await Tab(view, "PostsTab", "PostsList");
        Assert.True(posts.Select(r => r.Source).Distinct().Count() > 5);
        Assert.DoesNotContain(posts, r => r.Title.Contains("NSFW") || r.Title.Contains("too dank"));

        Get<RadioButton>(view, "StocksTab").IsChecked = true;
        await TestEnv.Until(() => Rows<object>(view, "WsbList").Count > 0, seen: () => Status(view));
        // The Stocks wait is on WsbList, and by then TickerList already holds its 30 rows; those
        // rows are read as TrendRow, not ViralRow.
        var tickers = Rows<TrendRow>(view, "TickerList");
        Assert.Equal(30, tickers.Count);
        Assert.Matches(@"^#1 [A-Z]+$", tickers[0].Title);
        Assert.All(Rows<ViralRow>(view, "WsbList"), r => Assert.Contains(r.Source, new[] { "r/wallstreetbets", "r/stocks", "r/pennystocks" }));
        Assert.DoesNotContain(Rows<ViralRow>(view, "WsbList"), r => r.Title == "Daily Discussion Thread");
        // Selecting a ticker passes its Topic to OpenSymbol once, and the view then clears the
        // selection.
        Get<ListBox>(view, "TickerList").SelectedItem = tickers[2];
        await TestEnv.Until(() => charts.Count == 1);
        Assert.Equal(tickers[2].Topic, charts[0]);
        Assert.Null(Get<ListBox>(view, "TickerList").SelectedItem);

        var coins = await Tab(view, "CoinsTab", "CoinList");
        // CoinGecko rows come first, labelled "#1", "#2" and on in order, each with a signed 24h
        // change such as "+3.4% 24h"; every row after them is a Reddit mention.
        var gecko = coins.TakeWhile(r => r.Source.StartsWith("CoinGecko")).ToList();
        Assert.Equal(Enumerable.Range(1, gecko.Count).Select(n => "CoinGecko trending #" + n), gecko.Select(r => r.Source));
        Assert.All(gecko, r => Assert.Matches(@"^[+-]\d+\.\d% 24h$", r.Metric));
        Assert.All(coins.Skip(gecko.Count), r => Assert.Equal("Reddit mentions", r.Source));
        Assert.True(gecko.Count >= 10 && coins.Count > gecko.Count);
        await TestEnv.Until(() => Rows<object>(view, "CryptoPostList").Count > 0, seen: () => Status(view));

        var templates = await Tab(view, "TemplatesTab", "TemplateGrid");
        Assert.Equal(20, templates.Count);
        // Templates come sorted by Score, highest first.
        Assert.Equal(templates.Select(t => t.Score).OrderDescending(), templates.Select(t => t.Score));
        Assert.All(templates, t => Assert.StartsWith("https://imgflip.com/memegenerator/", t.Url));
        Assert.StartsWith("Updated ", Status(view));
    }

    [AvaloniaFact]
    public async Task PostAboutItHandsTheRowsTopicOn()
    {
        var (view, _, posts) = await Open();
        var top = Rows<ViralRow>(view, "RedditTopList")[0];
        // Each button hands a topic to MakePost in click order: a Reddit row gives its title, and
        // a template gives its title followed by " meme".
        Click(RowButton(view, "RedditTopList", "✍ Post about it"));
        var templates = await Tab(view, "TemplatesTab", "TemplateGrid");
        Click(RowButton(view, "TemplateGrid", "✍ Use it"));
        Assert.Equal([top.Title, templates[0].Title + " meme"], posts);
    }
}
