using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace TalnoVio.Desktop;

public partial class MoneyView : UserControl
{
    // Section tabs on top, then one panel per section: trends, Shorts studio, posts, affiliate, outreach.
    private void InitializeComponent()
    {
        var scope = new NameScope();
        T Named<T>(T control, string name) where T : Control { control.Name = name; scope.Register(name, control); return control; }
        static T Styled<T>(T element, string cls) where T : StyledElement { element.Classes.Add(cls); return element; }
        static T Docked<T>(T control, Dock dock) where T : Control { DockPanel.SetDock(control, dock); return control; }
        static T InColumn<T>(T control, int column) where T : Control { Grid.SetColumn(control, column); return control; }
        static Border Card(Thickness padding, Control child) => Styled(new Border { Padding = padding, Child = child }, "card");
        static TextBlock Label(string text, Thickness margin = default) => Styled(new TextBlock { Text = text, Margin = margin }, "label");
        static TextBlock Note(string text, double size) => Styled(new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap }, "muted");
        static Button Btn(string cls, string text, EventHandler<RoutedEventArgs> click, Thickness margin = default)
        {
            var button = Styled(new Button { Content = text, Margin = margin }, cls);
            button.Click += click;
            return button;
        }
        static Button Wide(Button button)
        {
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.HorizontalContentAlignment = HorizontalAlignment.Center;
            return button;
        }
        Button Link(string text, string url, Thickness margin)
        {
            var button = Btn("btn", text, OpenUrl_Click, margin);
            button.Tag = url;
            return button;
        }
        RadioButton Tab(string name, string text, bool selected = false)
        {
            var tab = Styled(Named(new RadioButton { GroupName = "money", Content = text, FontSize = 13, IsChecked = selected }, name), "range");
            tab.IsCheckedChanged += Section_Changed;
            return tab;
        }
        Border TrendCard(int column, string title, string listName) => InColumn(Card(new Thickness(12), new DockPanel
        {
            Children = { Docked(Label(title, new Thickness(0, 0, 0, 6)), Dock.Top), Styled(Named(new ListBox(), listName), "rows") }
        }), column);

        var tabStrip = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFF121821),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(3),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 2,
                Children =
                {
                    Tab("ViralTab", "🔥 Go viral"),
                    Tab("ShortsTab", "🎬 Shorts studio", true),
                    Tab("PostsTab", "📣 Post generator"),
                    Tab("AffTab", "🛍 Affiliate"),
                    Tab("OutreachTab", "✉ Outreach")
                }
            }
        };
        if (Application.Current is { } app && app.TryFindResource("CardBorder", out var cardBorder) && cardBorder is IBrush cardBrush) tabStrip.BorderBrush = cardBrush;
        var header = Docked(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"), Margin = new Thickness(0, 0, 0, 14),
            Children =
            {
                tabStrip,
                InColumn(Styled(Named(new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0), TextTrimming = TextTrimming.CharacterEllipsis }, "StatusText"), "muted"), 1)
            }
        }, Dock.Top);

        var viral = Named(new DockPanel
        {
            IsVisible = false,
            Children =
            {
                Docked(Styled(new Border
                {
                    Padding = new Thickness(14, 10), Margin = new Thickness(0, 0, 0, 14),
                    Child = new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        Children =
                        {
                            new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Text = "🔥 Ride what's already blowing up: post within hours of a trend. Hook in the first 2 seconds, one idea per video, post daily at the same time (12pm or 6pm ET), reply to every early comment. Hit 🎬 on anything below to turn it into a Short." },
                            InColumn(Btn("go", "↻ Refresh trends", RefreshTrends_Click, new Thickness(12, 0, 0, 0)), 1)
                        }
                    }
                }, "card"), Dock.Top),
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,12,*,12,*,12,*"),
                    Children =
                    {
                        TrendCard(0, "GOOGLE · TRENDING SEARCHES (US)", "GoogleTrendList"),
                        TrendCard(2, "REDDIT · MOST-MENTIONED STOCKS", "RedditList"),
                        TrendCard(4, "STOCKTWITS · TRENDING + REDDIT CRYPTO", "TwitsList"),
                        TrendCard(6, "WIKIPEDIA · MOST READ YESTERDAY", "WikiList")
                    }
                }
            }
        }, "ViralSection");

        var storyList = Styled(Named(new ListBox(), "StoryList"), "rows");
        storyList.SelectionChanged += Story_Selected;
        var aiWrite = InColumn(Named(Btn("btn", "🤖 Write with AI", AiWrite_Click), "AiWriteButton"), 1);
        aiWrite.Padding = new Thickness(10, 3); aiWrite.FontSize = 12;
        var templateWrite = InColumn(Btn("btn", "Template", TemplateWrite_Click, new Thickness(6, 0, 0, 0)), 2);
        templateWrite.Padding = new Thickness(10, 3); templateWrite.FontSize = 12;
        var shorts = Named(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("320,14,*,14,300"),
            Children =
            {
                Card(new Thickness(14), new DockPanel
                {
                    Children =
                    {
                        Docked(Label("1 · PICK A STORY (FROM YOUR DATA)", new Thickness(0, 0, 0, 6)), Dock.Top),
                        Docked(new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 0, 0, 8),
                            Children =
                            {
                                Named(new TextBox { Watermark = "…or type any topic" }, "CustomTopic"),
                                InColumn(Btn("btn", "Use", CustomTopic_Click, new Thickness(6, 0, 0, 0)), 1)
                            }
                        }, Dock.Top),
                        storyList
                    }
                }),
                InColumn(Card(new Thickness(14), new DockPanel
                {
                    Children =
                    {
                        Docked(new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), Margin = new Thickness(0, 0, 0, 6),
                            Children = { Styled(new TextBlock { Text = "2 · SCRIPT (EDIT ANYTHING)", VerticalAlignment = VerticalAlignment.Center }, "label"), aiWrite, templateWrite }
                        }, Dock.Top),
                        Docked(Named(new TextBox { Watermark = "Title", Margin = new Thickness(0, 0, 0, 6) }, "TitleBox"), Dock.Top),
                        Docked(new StackPanel
                        {
                            Spacing = 6, Margin = new Thickness(0, 8, 0, 0),
                            Children =
                            {
                                Named(new TextBox { Watermark = "Description", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 90 }, "DescBox"),
                                Named(new TextBox { Watermark = "#hashtags" }, "TagsBox")
                            }
                        }, Dock.Bottom),
                        Named(new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, FontSize = 14, Watermark = "Pick a story, then Template or Write with AI" }, "ScriptBox")
                    }
                }), 2),
                InColumn(Card(new Thickness(14), new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        Label("3 · MAKE THE VIDEO"),
                        new TextBlock { Text = "Voice", FontSize = 12 },
                        Named(new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch }, "VoiceBox"),
                        Named(Wide(Btn("go", "🎬 Make video (1080×1920)", MakeVideo_Click)), "MakeButton"),
                        Named(new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap }, "MakeMsg"),
                        Named(new Border
                        {
                            Background = new ImmutableSolidColorBrush(0xFF33280F), CornerRadius = new CornerRadius(8), Padding = new Thickness(10), IsVisible = false,
                            Child = new StackPanel
                            {
                                Spacing = 6,
                                Children =
                                {
                                    new TextBlock { Foreground = new ImmutableSolidColorBrush(0xFFF5B83D), FontSize = 12, TextWrapping = TextWrapping.Wrap, Text = "Making the MP4 needs ffmpeg (free, open source). Without it you still get the slides + voiceover to drop into CapCut." },
                                    Wide(Btn("btn", "Install ffmpeg (opens winget)", InstallFfmpeg_Click)),
                                    Wide(Btn("btn", "I have it - pick ffmpeg.exe", PickFfmpeg_Click))
                                }
                            }
                        }, "FfmpegPanel"),
                        Named(new Image { Height = 300, Stretch = Stretch.Uniform }, "Preview"),
                        Label("4 · POST IT (YOU UPLOAD)", new Thickness(0, 4, 0, 0)),
                        new UniformGrid
                        {
                            Columns = 2,
                            Children =
                            {
                                Btn("btn", "📂 Open folder", OpenFolder_Click, new Thickness(0, 0, 3, 3)),
                                Btn("btn", "📋 Copy text", CopyMeta_Click, new Thickness(3, 0, 0, 3)),
                                Link("YouTube Studio", "https://studio.youtube.com", new Thickness(0, 0, 3, 0)),
                                Link("TikTok upload", "https://www.tiktok.com/upload", new Thickness(3, 0, 0, 0))
                            }
                        },
                        Note("Upload from your own account. Fully automated bot posting (like MoneyPrinterV2's browser bots) breaks YouTube/X rules and gets channels banned.", 10.5)
                    }
                }), 4)
            }
        }, "ShortsSection");

        var postList = Styled(Named(new ListBox(), "PostList"), "rows");
        var posts = Named(Styled(new Border
        {
            Padding = new Thickness(16), IsVisible = false,
            Child = new DockPanel
            {
                Children =
                {
                    Docked(new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 0, 0, 10),
                        Children =
                        {
                            Styled(new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Text = "Ready-to-post smart-money updates from today's data. 'Post on X' opens X with the text filled in - you hit Post. Daily posting builds a following you can monetize (subs, sponsors, affiliates)." }, "muted"),
                            InColumn(Btn("go", "↻ Refresh", RefreshPosts_Click, new Thickness(10, 0, 0, 0)), 1)
                        }
                    }, Dock.Top),
                    postList
                }
            }
        }, "card"), "PostsSection");

        var affiliate = Named(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("380,14,*"), IsVisible = false,
            Children =
            {
                Card(new Thickness(16), new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        Label("AMAZON AFFILIATE PITCH"),
                        Note("Sign up free at affiliate-program.amazon.com to get your tag (like yourname-20). You earn a % of anything people buy through your link.", 11.5),
                        Named(new TextBox { Watermark = "Your Associates tag (yourname-20)" }, "AffTag"),
                        Named(new TextBox { Watermark = "Product name (e.g. Kindle Paperwhite)" }, "AffProduct"),
                        Named(new TextBox { Watermark = "Amazon product link or ASIN" }, "AffUrl"),
                        new UniformGrid
                        {
                            Columns = 2,
                            Children =
                            {
                                Btn("go", "Template pitch", AffTemplate_Click, new Thickness(0, 0, 3, 0)),
                                Btn("btn", "🤖 AI pitch", AffAi_Click, new Thickness(3, 0, 0, 0))
                            }
                        },
                        Named(new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap }, "AffMsg")
                    }
                }),
                InColumn(Card(new Thickness(16), new DockPanel
                {
                    Children =
                    {
                        Docked(new StackPanel
                        {
                            Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 10, 0, 0),
                            Children = { Btn("go", "Post on X", AffPost_Click), Btn("btn", "Copy", AffCopy_Click), Btn("btn", "Open link", AffOpen_Click) }
                        }, Dock.Bottom),
                        Docked(Label("PITCH (THE #AD DISCLOSURE IS REQUIRED BY THE FTC AND AMAZON)", new Thickness(0, 0, 0, 8)), Dock.Top),
                        Named(new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, FontSize = 14 }, "AffText")
                    }
                }), 2)
            }
        }, "AffSection");

        var outreach = Named(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("380,14,*"), IsVisible = false,
            Children =
            {
                Card(new Thickness(16), new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        Label("LOCAL BUSINESS OUTREACH"),
                        Note("Sell a service (websites, social media, ads, cleaning…) to local businesses. Find them on Maps, write a personal email, send it yourself - one at a time beats spam.", 11.5),
                        Named(new TextBox { Watermark = "Business type (e.g. dentist, gym, pizza)" }, "OutType"),
                        Named(new TextBox { Watermark = "City" }, "OutCity"),
                        Wide(Btn("btn", "🗺 Find businesses on Google Maps", FindBiz_Click)),
                        Named(new TextBox { Watermark = "Business name" }, "OutBiz"),
                        Named(new TextBox { Watermark = "Their email" }, "OutEmail"),
                        Named(new TextBox { Watermark = "What you offer (e.g. a new website that books appointments)" }, "OutOffer"),
                        Named(new TextBox { Watermark = "Your name, phone, business address" }, "OutSender"),
                        new UniformGrid
                        {
                            Columns = 2,
                            Children =
                            {
                                Btn("go", "Template email", OutTemplate_Click, new Thickness(0, 0, 3, 0)),
                                Btn("btn", "🤖 AI email", OutAi_Click, new Thickness(3, 0, 0, 0))
                            }
                        },
                        Named(new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap }, "OutMsg")
                    }
                }),
                InColumn(Card(new Thickness(16), new DockPanel
                {
                    Children =
                    {
                        Docked(new StackPanel
                        {
                            Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 10, 0, 0),
                            Children = { Btn("go", "Open in my email", OutSend_Click), Btn("btn", "Copy", OutCopy_Click) }
                        }, Dock.Bottom),
                        Docked(Named(new TextBox { Watermark = "Subject", Margin = new Thickness(0, 0, 0, 8) }, "OutSubject"), Dock.Top),
                        Named(new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, FontSize = 14 }, "OutBody")
                    }
                }), 2)
            }
        }, "OutreachSection");

        Content = new DockPanel { Children = { header, new Panel { Children = { viral, shorts, posts, affiliate, outreach } } } };
        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }
}
