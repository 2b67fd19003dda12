/*
 * Drives a tabbed money-making screen whose sections share one status line and one current story,
 * _story. Stories load once from the cache folder. Picking a story, a custom topic or a trending
 * item fills the title, script, description and tags boxes, and the AI button can overwrite them.
 * Trend feeds load only on the first visit to their section. The affiliate and outreach sections
 * each build text from a template or from the AI helper, then copy it, share it, or open it in the
 * mail client. ActivateAsync must supply the host before its config and cache folder are used;
 * until then the cache folder falls back to the user data path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;

namespace TalnoVio.Desktop;

/// <summary>Money tab: viral ideas, Shorts studio, free traffic, affiliate posts and outreach emails.</summary>
public partial class MoneyView : UserControl
{
    /// <summary>
    /// Set by ActivateAsync; stays null until then, so members that read config fall back to
    /// defaults.
    /// </summary>
    private BotHost? _host;
    /// <summary>
    /// Stories bound to StoryList; an empty list is the signal for ActivateAsync to load them.
    /// </summary>
    private List<Story> _stories = [];
    /// <summary>
    /// The story that scripts are written for, set either by a story selection or by a custom
    /// topic, whichever came last.
    /// </summary>
    private Story? _story;
    /// <summary>
    /// Path of the last video, read by OpenFolder_Click to choose which folder to open.
    /// </summary>
    private string? _lastVideo;

    /// <summary>
    /// After InitializeComponent, looks up each named control and stores it in the fields below,
    /// then installs code-built item templates and the voice list.
    /// </summary>
    public MoneyView()
    {
        InitializeComponent();
        // The null-forgiving operator assumes InitializeComponent has set up a name scope for this
        // control.
        var n = NameScope.GetNameScope(this)!;
        StatusText = n.Get<TextBlock>(nameof(StatusText)); MakeMsg = n.Get<TextBlock>(nameof(MakeMsg)); AffMsg = n.Get<TextBlock>(nameof(AffMsg)); OutMsg = n.Get<TextBlock>(nameof(OutMsg));
        ViralTab = n.Get<RadioButton>(nameof(ViralTab)); ShortsTab = n.Get<RadioButton>(nameof(ShortsTab)); PostsTab = n.Get<RadioButton>(nameof(PostsTab));
        AffTab = n.Get<RadioButton>(nameof(AffTab)); OutreachTab = n.Get<RadioButton>(nameof(OutreachTab));
        ViralSection = n.Get<DockPanel>(nameof(ViralSection)); ShortsSection = n.Get<Grid>(nameof(ShortsSection)); PostsSection = n.Get<Border>(nameof(PostsSection));
        AffSection = n.Get<Grid>(nameof(AffSection)); OutreachSection = n.Get<Grid>(nameof(OutreachSection)); FfmpegPanel = n.Get<Border>(nameof(FfmpegPanel));
        GoogleTrendList = n.Get<ListBox>(nameof(GoogleTrendList)); RedditList = n.Get<ListBox>(nameof(RedditList)); TwitsList = n.Get<ListBox>(nameof(TwitsList));
        WikiList = n.Get<ListBox>(nameof(WikiList)); StoryList = n.Get<ListBox>(nameof(StoryList)); PostList = n.Get<ListBox>(nameof(PostList));
        CustomTopic = n.Get<TextBox>(nameof(CustomTopic)); TitleBox = n.Get<TextBox>(nameof(TitleBox)); ScriptBox = n.Get<TextBox>(nameof(ScriptBox));
        DescBox = n.Get<TextBox>(nameof(DescBox)); TagsBox = n.Get<TextBox>(nameof(TagsBox)); AffTag = n.Get<TextBox>(nameof(AffTag));
        AffProduct = n.Get<TextBox>(nameof(AffProduct)); AffUrl = n.Get<TextBox>(nameof(AffUrl)); AffText = n.Get<TextBox>(nameof(AffText));
        OutType = n.Get<TextBox>(nameof(OutType)); OutCity = n.Get<TextBox>(nameof(OutCity)); OutBiz = n.Get<TextBox>(nameof(OutBiz)); OutEmail = n.Get<TextBox>(nameof(OutEmail));
        OutOffer = n.Get<TextBox>(nameof(OutOffer)); OutSender = n.Get<TextBox>(nameof(OutSender)); OutSubject = n.Get<TextBox>(nameof(OutSubject)); OutBody = n.Get<TextBox>(nameof(OutBody));
        AiWriteButton = n.Get<Button>(nameof(AiWriteButton)); MakeButton = n.Get<Button>(nameof(MakeButton));
        VoiceBox = n.Get<ComboBox>(nameof(VoiceBox)); Preview = n.Get<Image>(nameof(Preview));
        // The row builders of MoneyView.Rows.axaml.cs as the lists' templates.
        Resources["TrendTemplate"] = new FuncDataTemplate<TrendRow>((_, _) => BuildMoverRow());
        // Each template ignores its item and simply returns a freshly built control from the row
        // builder.
        StoryList.ItemTemplate = new FuncDataTemplate<Story>((_, _) => BuildStoryHeader());
        PostList.ItemTemplate = new FuncDataTemplate<PostRow>((_, _) => BuildCardRow());
        // The first voice is preselected, so a voice is chosen before the user touches the box.
        VoiceBox.ItemsSource = MoneyStudio.Voices();
        VoiceBox.SelectedIndex = 0;
    }

    // The 43 controls the code-built layout (MoneyView.cs) registers by name.
#nullable disable
    internal TextBlock StatusText, MakeMsg, AffMsg, OutMsg;
    internal RadioButton ViralTab, ShortsTab, PostsTab, AffTab, OutreachTab;
    internal DockPanel ViralSection;
    internal Grid ShortsSection, AffSection, OutreachSection;
    internal Border PostsSection, FfmpegPanel;
    internal ListBox GoogleTrendList, RedditList, TwitsList, WikiList, StoryList, PostList;
    internal TextBox CustomTopic, TitleBox, ScriptBox, DescBox, TagsBox, AffTag, AffProduct, AffUrl, AffText;
    internal TextBox OutType, OutCity, OutBiz, OutEmail, OutOffer, OutSender, OutSubject, OutBody;
    internal Button AiWriteButton, MakeButton;
    internal ComboBox VoiceBox;
    internal Image Preview;
#nullable restore

    /// <summary>
    /// Before a host exists, this falls back to a cache folder under the user data directory.
    /// </summary>
    private string CacheDir => _host?.CacheDir ?? Path.Combine(BotHost.UserDataDir, "cache");
    private string? AiKey => AiResearch.ApiKey(_host?.Config);
    /// <summary>
    /// Uses the configured model only when it is non-empty; a missing or empty setting falls back
    /// to the built-in default.
    /// </summary>
    private string AiModel => _host?.Config.Ai.Model is { Length: > 0 } m ? m : "claude-sonnet-5-5";

    /// <summary>
    /// Stores the host and refreshes the AI button and the ffmpeg panel on every call, but loads
    /// stories only when none are loaded yet.
    /// </summary>
    public async Task ActivateAsync(BotHost host)
    {
        _host = host;
        // AI is optional: the button stays greyed with instructions until a key exists.
        AiWriteButton.IsEnabled = AiKey != null;
        ToolTip.SetTip(AiWriteButton, AiKey != null ? "Claude writes a punchy script from the facts" : "Add an Anthropic key in Settings → AI research");
        // The setup panel is shown only when FindFfmpeg returns null.
        FfmpegPanel.IsVisible = MoneyStudio.FindFfmpeg() == null;
        if (_stories.Count == 0) await LoadStoriesAsync();
    }

    private async Task LoadStoriesAsync()
    {
        StatusText.Text = "Finding today's stories in your data…";
        // The new list replaces the old one, so the story list and the post list always reflect
        // the same fetch.
        _stories = await MoneyStudio.StoriesAsync(CacheDir);
        StoryList.ItemsSource = _stories;
        // Pairs each post with the share link that MoneyStudio.XIntent builds for it.
        PostList.ItemsSource = MoneyStudio.Posts(_stories).Select(p => new PostRow(p, MoneyStudio.XIntent(p))).ToList();
        StatusText.Text = _stories.Count > 0
            ? $"{_stories.Count} stories from Congress filings, insider buys and today's movers"
            : "No stories yet - open Smart money (Politicians / Insider buys) once to load filings.";
    }

    // ================= section toggle =================

    private void Section_Changed(object? sender, RoutedEventArgs e)
    {
        // Ignores the event from the button being unchecked, and returns while the section fields
        // are still null, which is the case if this fires before the constructor finishes
        // assigning them.
        if (sender is not RadioButton { IsChecked: true } || ShortsSection == null) return;
        ViralSection.IsVisible = sender == ViralTab;
        // Lazy-load: first visit to Trends pulls the feeds, not every app start
        if (ViralSection.IsVisible && GoogleTrendList.ItemsSource == null) _ = LoadTrendsAsync();
        ShortsSection.IsVisible = sender == ShortsTab;
        PostsSection.IsVisible = sender == PostsTab;
        AffSection.IsVisible = sender == AffTab;
        OutreachSection.IsVisible = sender == OutreachTab;
    }

    private void OpenUrl_Click(object? sender, RoutedEventArgs e)
    {
        // The button's Tag carries the URL to open.
        if (sender is Button { Tag: string url }) Shell.Open(url);
    }

    private async Task CopyAsync(string text)
    {
        // With no top level or clipboard, nothing is copied and the status is left unchanged.
        var cb = TopLevel.GetTopLevel(this)?.Clipboard;
        if (cb != null) { await cb.SetTextAsync(text); StatusText.Text = "Copied ✔"; }
    }

    private async void CopyText_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string s }) await CopyAsync(s);
    }

    private async void RefreshPosts_Click(object? sender, RoutedEventArgs e)
    {
        // Emptying the list first makes the reload unconditional, the same as a first load.
        _stories.Clear();
        await LoadStoriesAsync();
    }

    // ================= viral trends =================

    private async void RefreshTrends_Click(object? sender, RoutedEventArgs e) => await LoadTrendsAsync();

    private async Task LoadTrendsAsync()
    {
        StatusText.Text = "Pulling what's trending…";
        var stockTemplate = (Avalonia.Controls.Templates.IDataTemplate)Resources["TrendTemplate"]!;
        // Applies the stored template to all four trend lists on every load.
        foreach (var l in (ListBox[])[GoogleTrendList, RedditList, TwitsList, WikiList])
            l.ItemTemplate = stockTemplate;
        // All five fetches are started before any is awaited, so they run concurrently and the
        // total wait is roughly that of the slowest.
        var g = SafeFetchAsync(TrendsData.GoogleTrendsAsync);
        var redditStocks = SafeFetchAsync(() => TrendsData.RedditTickersAsync(false));
        var redditCrypto = SafeFetchAsync(() => TrendsData.RedditTickersAsync(true));
        var st = SafeFetchAsync(TrendsData.StockTwitsAsync);
        var w = SafeFetchAsync(TrendsData.WikipediaAsync);
        GoogleTrendList.ItemsSource = await g;
        RedditList.ItemsSource = await redditStocks;
        // The StockTwits list gets at most the first 10 crypto tickers from Reddit appended after
        // its own items.
        TwitsList.ItemsSource = (await st).Concat((await redditCrypto).Take(10)).ToList();
        WikiList.ItemsSource = await w;
        StatusText.Text = $"Trends updated {DateTime.Now:HH:mm}";
    }

    /// <summary>A trending item jumps to Shorts as that day's topic - main content plus a viral hook in one.</summary>
    private void TrendToShort_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string topic }) UseTopic(topic);
    }

    /// <summary>
    /// Turns a trending item into the Shorts topic, switches to the Shorts section and builds the
    /// story and script fields from it.
    /// </summary>
    public void UseTopic(string topic)
    {
        // If it looks like a ticker (short & all caps) treat it as one; otherwise use it as a search topic
        CustomTopic.Text = topic.Length <= 5 && topic.All(char.IsUpper) ? $"Why everyone is talking about ${topic} right now" : $"{topic} - what you need to know";
        ShortsTab.IsChecked = true;
        // Called directly with a null sender, so the text just written is processed as if the user
        // had pressed the button.
        CustomTopic_Click(null, new RoutedEventArgs());
        StatusText.Text = AiKey != null ? "Topic set - press 🤖 Write with AI for a researched script." : "Topic set - edit the script (add an AI key in Settings for auto-writing).";
    }

    // ================= shorts: stories =================

    private void Story_Selected(object? sender, SelectionChangedEventArgs e)
    {
        // A cleared selection leaves the current story and the boxes as they are.
        if (StoryList.SelectedItem is not Story s) return;
        _story = s;
        // Overwrites any edits in the four boxes with the template script.
        Fill(MoneyStudio.TemplateScript(s));
    }

    /// <summary>
    /// Creates a story from the free-text topic and fills the boxes with a placeholder script,
    /// description and hashtags.
    /// </summary>
    private void CustomTopic_Click(object? sender, RoutedEventArgs e)
    {
        var topic = (CustomTopic.Text ?? "").Trim();
        if (topic.Length == 0) return;
        // Takes the first standalone 1-5 letter uppercase word, with an optional $. "Why everyone
        // is talking about $NVDA right now" yields "NVDA", because "Why" is followed by lowercase
        // letters. No match leaves the ticker empty.
        var ticker = System.Text.RegularExpressions.Regex.Match(topic, @"\$?\b([A-Z]{1,5})\b").Groups[1].Value;
        _story = new Story("Markets", topic, ticker, [topic], topic);
        Fill(new ShortScript(topic, $"{topic}. Here's what you need to know. Follow for daily smart-money moves. Not financial advice.",
            $"{topic}\n\nNot financial advice. Data from public SEC & congressional filings.", "#stocks #investing #shorts"));
        StatusText.Text = "Custom topic set - write the script (AI recommended), then Make video.";
    }

    private void Fill(ShortScript s)
    {
        TitleBox.Text = s.Title;
        ScriptBox.Text = s.Script;
        DescBox.Text = s.Description;
        TagsBox.Text = s.Hashtags;
    }

    private void TemplateWrite_Click(object? sender, RoutedEventArgs e)
    {
        // Restores the template script for the current story, discarding manual edits.
        if (_story != null) Fill(MoneyStudio.TemplateScript(_story));
    }

    private async void AiWrite_Click(object? sender, RoutedEventArgs e)
    {
        var key = AiKey;
        if (key == null) { StatusText.Text = "Add an Anthropic API key in Settings → AI research first."; return; }
        // The current story wins over the list selection, so a custom topic is used even while a
        // list item is still highlighted.
        var story = _story ?? (StoryList.SelectedItem as Story);
        if (story == null) { StatusText.Text = "Pick a story (or set a custom topic) first."; return; }
        // Disabled during the request so it cannot be started twice; finally re-enables it whether
        // the call succeeds or fails.
        AiWriteButton.IsEnabled = false;
        StatusText.Text = "🤖 AI is writing + researching your script (10-30s)…";
        try
        {
            var script = await MoneyStudio.AiScriptAsync(key, AiModel, story);
            Fill(script);
            StatusText.Text = "🤖 Script written - press Make video.";
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or TaskCanceledException)
        {
            StatusText.Text = $"AI writing failed: {ex.Message}";
        }
        finally { AiWriteButton.IsEnabled = true; }
    }

    // ================= shorts: make the video =================

    private void OpenFolder_Click(object? sender, RoutedEventArgs e)
    {
        // Creating the folder first means there is a folder to open even before any video has been
        // made.
        Directory.CreateDirectory(MoneyStudio.OutputDir);
        var target = _lastVideo != null && File.Exists(_lastVideo) ? Path.GetDirectoryName(_lastVideo)! : (_lastVideo ?? MoneyStudio.OutputDir);
        Shell.Open(target);
    }

    /// <summary>
    /// Copies title, description and tags separated by blank lines, ready to paste into an upload
    /// form.
    /// </summary>
    private async void CopyMeta_Click(object? sender, RoutedEventArgs e)
        => await CopyAsync($"{TitleBox.Text}\n\n{DescBox.Text}\n\n{TagsBox.Text}");

    // ================= ffmpeg setup =================

    private void InstallFfmpeg_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // /k keeps the command window open so the user can see when winget finishes;
            // UseShellExecute gives it its own console.
            Process.Start(new ProcessStartInfo("cmd.exe", "/k winget install --id Gyan.FFmpeg -e") { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            MakeMsg.Text = $"Couldn't start winget: {ex.Message}";
            return;
        }
        MakeMsg.Text = "Installing ffmpeg in the window that opened. When it says 'Successfully installed', come back and press Make video.";
        MakeMsg.Foreground = Amber;
    }

    private async void PickFfmpeg_Click(object? sender, RoutedEventArgs e)
    {
        var top = TopLevel.GetTopLevel(this)!;
        // Lets the user point at an ffmpeg executable by hand when it is not found automatically.
        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Pick ffmpeg.exe", AllowMultiple = false });
        if (files.Count > 0)
        {
            // Null when the chosen file has no local file system path, in which case nothing is
            // saved.
            var local = files[0].TryGetLocalPath();
            if (local != null)
            {
                // Saves the chosen path, then re-runs FindFfmpeg so that the panel and the message
                // reflect its result.
                File.WriteAllText(Path.Combine(BotHost.UserDataDir, "ffmpeg-path.txt"), local);
                FfmpegPanel.IsVisible = MoneyStudio.FindFfmpeg() == null;
                MakeMsg.Text = FfmpegPanel.IsVisible ? "That file didn't work." : "ffmpeg found ✔";
            }
        }
    }

    // ================= affiliate rocket =================

    private string? AffLink() => MoneyStudio.AmazonLink((AffUrl.Text ?? "").Trim(), AffTag.Text ?? "");

    private void AffTemplate_Click(object? sender, RoutedEventArgs e)
    {
        var link = AffLink();
        if (link == null) { AffMsg.Text = "Paste an Amazon product link (with /dp/…) or a 10-character ASIN."; AffMsg.Foreground = Red; return; }
        // A missing tag is only a warning; the pitch is still generated with the link.
        if ((AffTag.Text ?? "").Trim().Length == 0)
        { AffMsg.Text = "Add your Associates tag or you won't get paid."; AffMsg.Foreground = Amber; }
        else AffMsg.Text = "";
        // The "this" fallback applies only when the text is null; an empty box passes an empty
        // product name.
        AffText.Text = MoneyStudio.TemplatePitch((AffProduct.Text ?? "this").Trim(), link);
    }

    private async void AffAi_Click(object? sender, RoutedEventArgs e)
    {
        var link = AffLink();
        if (link == null) { AffMsg.Text = "Paste an Amazon product link or ASIN first."; AffMsg.Foreground = Red; return; }
        var key = AiKey;
        if (key == null) { AffMsg.Text = "Add an Anthropic key in Settings → AI research (or use Template)."; AffMsg.Foreground = Amber; return; }
        AffMsg.Text = "Writing…"; AffMsg.Foreground = Muted;
        try
        {
            var body = await AiResearch.GenerateAsync(key, AiModel,
                "Write a short, honest, high-converting social post (under 240 characters before the link) recommending a product. No fake claims, no fake urgency, no invented reviews or prices. Plain text, 1-2 emojis max.",
                $"Product: {AffProduct.Text}");
            // The link, hashtag and disclosure are appended outside the AI text, so they appear
            // whatever the model returns.
            AffText.Text = $"{body.Trim()}\n\n👉 {link}\n\n#ad · As an Amazon Associate I earn from qualifying purchases.";
            AffMsg.Text = "";
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or TaskCanceledException)
        { AffMsg.Text = ex.Message; AffMsg.Foreground = Red; }
    }

    private void AffPost_Click(object? sender, RoutedEventArgs e)
    {
        // Only opens the share link when there is post text.
        if ((AffText.Text ?? "").Length > 0) Shell.Open(MoneyStudio.XIntent(AffText.Text!));
    }

    private async void AffCopy_Click(object? sender, RoutedEventArgs e) => await CopyAsync(AffText.Text ?? "");
    private void AffOpen_Click(object? sender, RoutedEventArgs e) { var l = AffLink(); if (l != null) Shell.Open(l); }

    // ================= outreach =================

    private void FindBiz_Click(object? sender, RoutedEventArgs e)
    {
        // With both boxes empty the trimmed query is just "in" (length 2) and no search opens;
        // "Plumber" with no city gives "Plumber in" (length 10), which is searched.
        var q = $"{OutType.Text} in {OutCity.Text}".Trim();
        if (q.Length > 3) Shell.Open("https://www.google.com/maps/search/" + Uri.EscapeDataString(q));
    }

    private void OutTemplate_Click(object? sender, RoutedEventArgs e)
    {
        var biz = (OutBiz.Text ?? "").Trim();
        if (biz.Length == 0) { OutMsg.Text = "Enter the business name."; OutMsg.Foreground = Red; return; }
        OutSubject.Text = $"Quick idea for {biz}";
        // The fallbacks replace only null text; empty boxes pass empty strings.
        OutBody.Text = MoneyStudio.TemplateEmail(biz, OutType.Text ?? "business", OutCity.Text ?? "your area", OutOffer.Text ?? "growing online", OutSender.Text ?? "");
        OutMsg.Text = "";
    }

    private async void OutAi_Click(object? sender, RoutedEventArgs e)
    {
        var biz = (OutBiz.Text ?? "").Trim();
        if (biz.Length == 0) { OutMsg.Text = "Enter the business name."; OutMsg.Foreground = Red; return; }
        var key = AiKey;
        if (key == null) { OutMsg.Text = "Add an Anthropic key in Settings → AI research (or use Template)."; OutMsg.Foreground = Amber; return; }
        OutMsg.Text = "Writing…"; OutMsg.Foreground = Muted;
        try
        {
            var body = await AiResearch.GenerateAsync(key, AiModel,
                "Write a short, friendly, personal cold email (under 120 words) from a freelancer to one local business. Specific, honest, no hype, no fake familiarity, one clear question at the end. Output only the email body, no subject line, no signature.",
                $"Business: {biz} ({OutType.Text}) in {OutCity.Text}\nOffer: {OutOffer.Text}");
            OutSubject.Text = $"Quick idea for {biz}";
            // Appends the sign-off with the sender name and an opt-out line below the AI body.
            OutBody.Text = body.Trim() + $"\n\nBest,\n{OutSender.Text}\n\n---\nIf you'd rather not hear from me, just reply \"no thanks\" and I won't email again.";
            OutMsg.Text = "";
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or TaskCanceledException)
        { OutMsg.Text = ex.Message; OutMsg.Foreground = Red; }
    }

    private void OutSend_Click(object? sender, RoutedEventArgs e)
    {
        var to = (OutEmail.Text ?? "").Trim();
        // The only address check is the presence of an '@'.
        if (!to.Contains('@')) { OutMsg.Text = "Enter their email address."; OutMsg.Foreground = Red; return; }
        // Each part is escaped so that '&', '?' or line breaks in the subject or body cannot break
        // the mailto query.
        Shell.Open($"mailto:{Uri.EscapeDataString(to)}?subject={Uri.EscapeDataString(OutSubject.Text ?? "")}&body={Uri.EscapeDataString(OutBody.Text ?? "")}");
        OutMsg.Text = "Opened in your email app - review and send. (US law: include your real address and honor opt-outs.)";
        OutMsg.Foreground = Muted;
    }

    private async void OutCopy_Click(object? sender, RoutedEventArgs e) => await CopyAsync((OutSubject.Text ?? "") + "\n\n" + (OutBody.Text ?? ""));

    /// <summary>
    /// Color.Parse throws on a string it cannot read as a colour.
    /// </summary>
    private static IBrush B(string hex) => new SolidColorBrush(Color.Parse(hex));
}
