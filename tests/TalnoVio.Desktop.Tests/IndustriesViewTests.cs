/*
 * Tests the industries view in a headless window. Open records chart requests and short texts in
 * two lists, shows the view and awaits ActivateAsync so that rows, buzz and headlines are loaded.
 * The first test checks that rows are ordered by pulse score, that verdicts depend on rank and
 * sign, and that the group filter works. The second selects one industry and walks through its
 * detail panel, ticker chips, news link, short button and headline link.
 */
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace TalnoVio.Desktop.Tests;

/// <summary>The Industries screen as the main window joins it: OpenSymbol and MakeShort set, shown, then
/// ActivateAsync; basket returns from the Yahoo stand-in's monthly bars, buzz and headlines from its Google News.</summary>
public class IndustriesViewTests
{
    static async Task<(IndustriesView View, List<string> Charts, List<string> Shorts)> Open()
    {
        var (charts, shorts) = (new List<string>(), new List<string>());
        // MakeShort is given the method group shorts.Add, so every short request appends its text
        // for the assertion.
        var view = new IndustriesView { OpenSymbol = s => { charts.Add(s); return Task.CompletedTask; }, MakeShort = shorts.Add };
        new Window { Width = 1500, Height = 950, Content = view }.Show();
        await view.ActivateAsync();
        return (view, charts, shorts);
    }

    static T Get<T>(Control view, string name) where T : Control => view.FindControl<T>(name)!;
    /// <summary>
    /// Throws if ItemsSource is unset, so each list read here must already be bound once
    /// ActivateAsync finishes.
    /// </summary>
    static List<T> Rows<T>(Control view, string list) => Get<ItemsControl>(view, list).ItemsSource!.Cast<T>().ToList();
    static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public async Task IndustriesWithVerdictReturnsAndBuzz_AndTheGroupFilter()
    {
        var (view, _, _) = await Open();
        var rows = Rows<IndustryRow>(view, "IndustryList");
        // Both sides are sorted before the comparison, so the check is that each defined industry
        // appears once, whatever order the rows are shown in.
        Assert.Equal(IndustriesData.All.Select(i => i.Name).Order(), rows.Select(r => r.Name).Order());
        // Rows must come in descending pulse score; tied rows may be in any order, because only
        // the score sequence is compared.
        Assert.Equal(rows.Select(r => r.Pulse.Score).OrderDescending(), rows.Select(r => r.Pulse.Score));
        Assert.All(rows, r => Assert.All(new[] { r.M1, r.M3, r.Y1 }, v => Assert.Matches(@"^[+-]\d+\.\d%$", v)));
        // The brackets hold either "heavy coverage" or a percentage change, and one of three tone
        // words follows.
        Assert.All(rows, r => Assert.Matches(@"^\d+ stories/wk \((heavy coverage|[+-]?\d+%)\) · tone (positive|negative|mixed)$", r.Buzz));
        // In favor only from the top third with a positive score, out of favor only from the bottom third with a negative one.
        for (int i = 0; i < rows.Count; i++)
        {
            // An index below 9 is the top third and 18 or above is the bottom third; a hot verdict
            // also needs a positive score, a cold one a negative score, and every other row must
            // read NEUTRAL.
            if (rows[i].Verdict == "IN FAVOR 🔥") Assert.True(i < 9 && rows[i].Pulse.Score > 0);
            else if (rows[i].Verdict == "OUT OF FAVOR ❄") Assert.True(i >= 18 && rows[i].Pulse.Score < 0);
            else Assert.Equal("NEUTRAL", rows[i].Verdict);
        }
        // Running the queued dispatcher jobs makes a status update posted during loading land
        // before the text is read.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();   // whatever the load posted has run
        // The first and last rows are the hottest and coldest; the names are regex-escaped so
        // characters such as "(" or "+" match literally.
        Assert.Matches($@"^Hottest: {Regex.Escape(rows[0].Name)} · Coldest: {Regex.Escape(rows[^1].Name)} · updated \d\d:\d\d$", Get<TextBlock>(view, "StatusText").Text);

        // Setting IsChecked on the group's radio button is enough to refilter the list; no click
        // is raised.
        Get<WrapPanel>(view, "GroupBar").Children.OfType<RadioButton>().First(b => b.Content as string == "Hype themes").IsChecked = true;
        var hype = Rows<IndustryRow>(view, "IndustryList");
        Assert.Equal(9, hype.Count);
        Assert.All(hype, r => Assert.Equal("Hype themes", r.Pulse.Industry.Group));
    }

    [AvaloniaFact]
    public async Task AnIndustrysHeadlines_ATickerChipToItsChart_AllNews_AndMakeAShort()
    {
        var (view, charts, shorts) = await Open();
        var row = Rows<IndustryRow>(view, "IndustryList").First(r => r.Name == "Meme stocks");
        // The short button stays disabled until an industry is selected.
        Assert.False(Get<Button>(view, "ShortButton").IsEnabled);
        Get<ListBox>(view, "IndustryList").SelectedItem = row;

        Assert.Equal("Meme stocks · " + row.Verdict, Get<TextBlock>(view, "DetailTitle").Text);
        Assert.Contains("Basket: " + row.M1 + " (1M), " + row.M3 + " (3M), " + row.Y1 + " (1Y).", Get<TextBlock>(view, "DetailNote").Text);
        var heads = Rows<HeadlineRow>(view, "HeadlineList");
        Assert.NotEmpty(heads);
        // Each icon follows the sign of TrendsData.Tone on its title: green for positive, red for
        // negative, white for zero.
        Assert.All(heads, h => Assert.Equal(Math.Sign(TrendsData.Tone(h.Title)) switch { 1 => "🟢", -1 => "🔴", _ => "⚪" }, h.ToneIcon));
        Assert.All(heads, h => Assert.StartsWith("https://news.google.com/rss/articles/", h.Url));

        var chips = Get<WrapPanel>(view, "TickerChips").Children.OfType<Button>().ToList();
        // Only the text before the first space is compared, which is the ticker.
        Assert.Equal(["GME", "AMC"], chips.Select(c => ((string)c.Content!).Split(' ')[0]));
        Click(chips[1]);
        Assert.Equal(["AMC"], charts);

        Click(Get<Button>(view, "AllNewsButton"));
        // The search query is the industry name in lower case with its space escaped as %20.
        Assert.EndsWith("https://news.google.com/search?q=meme%20stocks", await TestEnv.Launched("news.google.com/search?q=meme"));
        Click(Get<Button>(view, "ShortButton"));
        // The short text turns the verdict into a phrase: IN gives heating up, OUT gives cooling
        // off, NEUTRAL gives a turning point.
        var verdict = row.Verdict.StartsWith("IN") ? "heating up" : row.Verdict.StartsWith("OUT") ? "cooling off" : "at a turning point";
        Assert.Equal(["Meme stocks is " + verdict], shorts);

        // Forces layout so the headline rows exist before their buttons are searched.
        view.UpdateLayout();
        Click(Get<ListBox>(view, "HeadlineList").GetVisualDescendants().OfType<Button>().First());
        Assert.EndsWith(heads[0].Url, await TestEnv.Launched(heads[0].Url));
    }
}
