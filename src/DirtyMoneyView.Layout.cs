using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace TalnoVio.Desktop
{
    public partial class DirtyMoneyView : UserControl
    {
        private static void Populate(IServiceProvider serviceProvider, DirtyMoneyView view)
        {
            var nameScope = new NameScope();

            T Named<T>(T control, string name) where T : Control
            {
                control.Name = name;
                nameScope.Register(name, control);
                return control;
            }

            IDataTemplate Rows(Func<IServiceProvider, object> build) =>
                new FuncDataTemplate<object>((_, _) => (Control)build(serviceProvider));

            ListBox RowList(string name, Func<IServiceProvider, object> build) =>
                Named(new ListBox { Classes = { "rows" }, ItemTemplate = Rows(build) }, name);

            RadioButton Tab(string name, string content, bool isChecked = false)
            {
                var tab = Named(new RadioButton { Classes = { "range" }, GroupName = "dm", Content = content, FontSize = 13 }, name);
                if (isChecked)
                    tab.IsChecked = true;
                tab.IsCheckedChanged += view.Section_Changed;
                return tab;
            }

            static TextBlock Label(string text, double bottom) =>
                new TextBlock { [DockPanel.DockProperty] = Dock.Top, Classes = { "label" }, Text = text, Margin = new Thickness(0, 0, 0, bottom) };

            static TextBlock Note(string text, Thickness margin) =>
                new TextBlock { [DockPanel.DockProperty] = Dock.Top, Classes = { "muted" }, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = margin, Text = text };

            static Border Card(params Control[] content)
            {
                var dock = new DockPanel();
                dock.Children.AddRange(content);
                return new Border { Classes = { "card" }, Padding = new Thickness(14), Child = dock };
            }

            // Section tabs, status line and refresh button
            var tabs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
            tabs.Children.Add(Tab("PacTab", "💵 Super PACs & dark money", isChecked: true));
            tabs.Children.Add(Tab("LobbyTab", "🏛 Lobbying"));
            tabs.Children.Add(Tab("WalletsTab", "🚫 Sanctioned wallets"));
            tabs.Children.Add(Tab("PharmaTab", "💊 Big Pharma"));
            tabs.Children.Add(Tab("EconTab", "📉 Dark economy"));
            tabs.Children.Add(Tab("EnforceTab", "⚖ Busts & sanctions news"));

            var tabStrip = new Border
            {
                Background = new ImmutableSolidColorBrush(0xFF121821),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(3),
                Child = tabs
            };
            if (view.TryFindResource("CardBorder", out var cardBorder) || Application.Current?.TryFindResource("CardBorder", out cardBorder) == true)
                tabStrip.BorderBrush = cardBorder as IBrush;

            var refresh = new Button { [Grid.ColumnProperty] = 2, Classes = { "btn" }, Content = "↻ Refresh" };
            refresh.Click += view.Refresh_Click;

            var header = new Grid { [DockPanel.DockProperty] = Dock.Top, ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(0, 0, 0, 14) };
            header.Children.Add(tabStrip);
            header.Children.Add(Named(new TextBlock
            {
                [Grid.ColumnProperty] = 1,
                Classes = { "muted" },
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(16, 0, 16, 0),
                TextTrimming = TextTrimming.CharacterEllipsis
            }, "StatusText"));
            header.Children.Add(refresh);

            // Outside spending
            var getKey = Named(new Button
            {
                Classes = { "go" },
                Content = "🔑 Get a free key (1 min)",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center
            }, "GetFecKeyButton");
            getKey.Click += view.GetFecKey_Click;

            var saveKey = new Button { [Grid.ColumnProperty] = 1, Classes = { "btn" }, Content = "Save & test", Margin = new Thickness(6, 0, 0, 0) };
            saveKey.Click += view.SaveFecKey_Click;

            var keyRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            keyRow.Children.Add(Named(new TextBox { PasswordChar = '•', Watermark = "Paste your api.data.gov key" }, "FecKeyBox"));
            keyRow.Children.Add(saveKey);

            var keyPanel = new StackPanel { [DockPanel.DockProperty] = Dock.Bottom, Spacing = 4, Margin = new Thickness(0, 8, 0, 0) };
            keyPanel.Children.Add(Named(new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.SemiBold }, "FecKeyStatus"));
            keyPanel.Children.Add(Named(new TextBlock
            {
                Classes = { "muted" },
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Text = "The shared demo key allows ~30 lookups an hour for everyone. A free personal key gives 1,000/hour: press the button, enter your email, and the key arrives by email in about a minute. Paste it here:"
            }, "FecKeyHelp"));
            keyPanel.Children.Add(getKey);
            keyPanel.Children.Add(keyRow);

            var pacSection = Named(new Grid { ColumnDefinitions = new ColumnDefinitions("2*,14,*") }, "PacSection");
            pacSection.Children.Add(Card(
                Note("Outside spending (FEC 'independent expenditures'): Super PACs and groups - including 'dark money' nonprofits that don't have to name donors - spending $50K+ for or against candidates. Click to see the spender on fec.gov.", new Thickness(2, 0, 2, 8)),
                RowList("PacList", BuildPacRow)));
            var spenders = Card(
                Label("BIGGEST SPENDERS (RECENT)", 8),
                keyPanel,
                Named(new ItemsControl { ItemTemplate = Rows(BuildSpenderRow) }, "SpenderList"));
            Grid.SetColumn(spenders, 2);
            pacSection.Children.Add(spenders);

            // Lobbying
            var lobbySection = Named(Card(
                Note("Newest federal lobbying reports (Senate Lobbying Disclosure Act): which companies pay which lobbying firms, how much, and on what issues. Click for the filing.", new Thickness(2, 0, 2, 8)),
                RowList("LobbyList", BuildLobbyRow)), "LobbySection");
            lobbySection.IsVisible = false;

            // Sanctioned wallets
            var walletFilter = Named(new TextBox
            {
                [Grid.ColumnProperty] = 1,
                Width = 240,
                Margin = new Thickness(10, 0, 0, 0),
                Watermark = "Filter (Lazarus, Garantex, ETH…)"
            }, "WalletFilter");
            walletFilter.TextChanged += view.WalletFilter_Changed;

            var walletHeader = new Grid { [DockPanel.DockProperty] = Dock.Top, ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 0, 0, 8) };
            walletHeader.Children.Add(new TextBlock
            {
                Classes = { "muted" },
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Text = "Crypto addresses the US Treasury has sanctioned (OFAC SDN list): North Korean hackers, ransomware gangs, cartels, mixers, sanctioned exchanges. Check a wallet to see if money is still sitting there or moving - follow it on the explorer. (Never send funds to these addresses: it's illegal for US persons.)"
            });
            walletHeader.Children.Add(walletFilter);

            var walletsSection = Named(Card(walletHeader, RowList("WalletList", BuildWalletRow)), "WalletsSection");
            walletsSection.IsVisible = false;

            // Big Pharma
            var pharmaHeader = new Grid { [DockPanel.DockProperty] = Dock.Top, ColumnDefinitions = new ColumnDefinitions("*,70,70,100"), Margin = new Thickness(8, 0, 8, 4) };
            pharmaHeader.Children.Add(new TextBlock { Classes = { "label" }, Text = "COMPANY" });
            pharmaHeader.Children.Add(new TextBlock { [Grid.ColumnProperty] = 1, Classes = { "label" }, Text = "1 MONTH" });
            pharmaHeader.Children.Add(new TextBlock { [Grid.ColumnProperty] = 2, Classes = { "label" }, Text = "1 YEAR" });
            pharmaHeader.Children.Add(new TextBlock { [Grid.ColumnProperty] = 3, Classes = { "label" }, Text = "LOBBYING", HorizontalAlignment = HorizontalAlignment.Right });

            var pharmaList = RowList("PharmaList", BuildPharmaRow);
            pharmaList.SelectionChanged += view.Pharma_Selected;

            var pharmaCard = Card(
                Label("BIG PHARMA · STOCKS & LOBBYING THIS YEAR", 4),
                Note("Lobbying = disclosed federal lobbying spend so far this year (Senate LDA: in-house spend + fees paid to outside firms). Click a company for its chart.", new Thickness(0, 0, 0, 8)),
                pharmaHeader,
                pharmaList);
            Grid.SetRowSpan(pharmaCard, 3);

            var recallCard = Card(
                Label("FDA DRUG RECALLS (NEWEST) · CLASS I = MOST DANGEROUS", 6),
                RowList("RecallList", BuildRecallRow));
            Grid.SetColumn(recallCard, 2);

            var pharmaNewsCard = Card(
                Label("PRICE HIKES · SETTLEMENTS · LAWSUITS · FDA · LOBBYING NEWS", 6),
                RowList("PharmaNews", BuildPharmaNewsRow));
            Grid.SetRow(pharmaNewsCard, 2);
            Grid.SetColumn(pharmaNewsCard, 2);

            var pharmaSection = Named(new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,14,*"),
                RowDefinitions = new RowDefinitions("*,14,*"),
                IsVisible = false
            }, "PharmaSection");
            pharmaSection.Children.Add(pharmaCard);
            pharmaSection.Children.Add(recallCard);
            pharmaSection.Children.Add(pharmaNewsCard);

            // Dark economy
            var darkMarketList = RowList("DarkMarketList", BuildDarkMarketRow);
            darkMarketList.SelectionChanged += view.DarkMarket_Selected;

            var statsCard = Card(
                Label("THE SIZE OF THE DARK ECONOMY (OFFICIAL & INDUSTRY ESTIMATES)", 4),
                Note("Latest published figures from the UN, ILO, OECD, CDC and blockchain analysts. Click a figure for the source (newer reports may have updated numbers).", new Thickness(0, 0, 0, 8)),
                RowList("DarkStatsList", BuildDarkStatRow));
            Grid.SetColumn(statsCard, 2);

            var econSection = Named(new Grid { ColumnDefinitions = new ColumnDefinitions("*,14,*"), IsVisible = false }, "EconSection");
            econSection.Children.Add(Card(
                Label("LIVE MARKETS THAT DIRTY MONEY & SANCTIONS MOVE", 4),
                Note("Legal, public prices that react to sanctions, smuggling, capital flight and illicit flows. Click to chart.", new Thickness(0, 0, 0, 8)),
                darkMarketList));
            econSection.Children.Add(statsCard);

            // Busts & sanctions news
            var enforceSection = Named(Card(
                Note("DOJ prosecutions (laundering, fraud, bribery, sanctions evasion), new Treasury sanctions, and dark-money / money-laundering news.", new Thickness(2, 0, 2, 8)),
                RowList("EnforceList", BuildEnforceRow)), "EnforceSection");
            enforceSection.IsVisible = false;

            var sections = new Panel();
            sections.Children.Add(pacSection);
            sections.Children.Add(lobbySection);
            sections.Children.Add(walletsSection);
            sections.Children.Add(pharmaSection);
            sections.Children.Add(econSection);
            sections.Children.Add(enforceSection);

            var root = new DockPanel();
            root.Children.Add(header);
            root.Children.Add(sections);
            view.Content = root;

            NameScope.SetNameScope(view, nameScope);
            nameScope.Complete();
        }
    }
}
