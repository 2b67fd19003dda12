#pragma warning disable 1591
#nullable disable

namespace TalnoVio.Desktop {
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Primitives;
    using Avalonia.Controls.Templates;
    using Avalonia.Data;
    using Avalonia.Input;
    using Avalonia.Interactivity;
    using Avalonia.Layout;
    using Avalonia.Markup.Xaml;
    using Avalonia.Markup.Xaml.MarkupExtensions;
    using Avalonia.Markup.Xaml.Styling;
    using Avalonia.Markup.Xaml.Templates;
    using Avalonia.Media;
    using Avalonia.Media.Immutable;
    
    
    public partial class ForexView : UserControl {
        
        #pragma warning disable CS0169, CS0649, CS1591, SA1400, SA1401
        private global::Avalonia.Controls.ItemsControl SessionList;
        
        private global::Avalonia.Controls.RadioButton GAll;
        
        private global::Avalonia.Controls.RadioButton GMaj;
        
        private global::Avalonia.Controls.RadioButton GMin;
        
        private global::Avalonia.Controls.RadioButton GExo;
        
        private global::Avalonia.Controls.RadioButton GMet;
        
        private global::Avalonia.Controls.ListBox PairList;
        
        private global::Avalonia.Controls.TextBlock PairTitle;
        
        private global::Avalonia.Controls.TextBlock PairSub;
        
        private global::Avalonia.Controls.TextBlock BidText;
        
        private global::Avalonia.Controls.TextBlock AskText;
        
        private global::Avalonia.Controls.TextBlock SpreadText;
        
        private global::Avalonia.Controls.TextBlock DayText;
        
        private global::Avalonia.Controls.RadioButton FxLine;
        
        private global::Avalonia.Controls.RadioButton FxCandles;
        
        private global::TalnoVio.Desktop.LineChart Chart;
        
        private global::Avalonia.Controls.RadioButton OpenTab;
        
        private global::Avalonia.Controls.RadioButton HistTab;
        
        private global::Avalonia.Controls.TextBlock PosSummary;
        
        private global::Avalonia.Controls.ListBox PosList;
        
        private global::Avalonia.Controls.Border ModeBadge;
        
        private global::Avalonia.Controls.TextBlock ModeText;
        
        private global::Avalonia.Controls.ComboBox ModeBox;
        
        private global::Avalonia.Controls.StackPanel OandaPanel;
        
        private global::Avalonia.Controls.TextBox OandaToken;
        
        private global::Avalonia.Controls.StackPanel LivePhrasePanel;
        
        private global::Avalonia.Controls.TextBox LivePhrase;
        
        private global::Avalonia.Controls.TextBlock BalText;
        
        private global::Avalonia.Controls.TextBlock EqText;
        
        private global::Avalonia.Controls.TextBlock MarginText;
        
        private global::Avalonia.Controls.TextBlock FreeText;
        
        private global::Avalonia.Controls.Button ResetSim;
        
        private global::Avalonia.Controls.TextBlock TicketTitle;
        
        private global::Avalonia.Controls.RadioButton BuySide;
        
        private global::Avalonia.Controls.RadioButton SellSide;
        
        private global::Avalonia.Controls.NumericUpDown LotsBox;
        
        private global::Avalonia.Controls.NumericUpDown SlBox;
        
        private global::Avalonia.Controls.NumericUpDown TpBox;
        
        private global::Avalonia.Controls.NumericUpDown RiskBox;
        
        private global::Avalonia.Controls.TextBlock TicketMath;
        
        private global::Avalonia.Controls.Button PlaceButton;
        
        private global::Avalonia.Controls.Border ConfirmBox;
        
        private global::Avalonia.Controls.TextBlock ConfirmText;
        
        private global::Avalonia.Controls.TextBlock TicketMsg;
        #pragma warning restore CS0169, CS0649, CS1591, SA1400, SA1401
        
        /// <summary>
        /// All named fields are assigned inside BuildLayout, so nothing may read them before it has
        /// run.
        /// </summary>
        private void InitializeComponent() {
            BuildLayout();
        }
        
        private void BuildLayout() {
            // One name scope for the whole view. Each Register call below adds a named control to
            // it, and the scope is attached and frozen only at the end.
            var names = new NameScope();
            
            // Left column: sessions, pair filter, pair list
            SessionList = Register(names, new ItemsControl {
                [DockPanel.DockProperty] = Dock.Top,
                Margin = new Thickness(0, 0, 0, 10),
                ItemTemplate = new FuncDataTemplate<object>((item, scope) => BuildSessionRow()),
            }, "SessionList");
            
            // The five filter buttons share group "fxg", so checking one unchecks the others. All
            // is checked before the handler is attached below, so building the view raises no
            // Group_Changed.
            GAll = Register(names, GroupRadio("All"), "GAll");
            GAll.IsChecked = true;
            GMaj = Register(names, GroupRadio("Majors"), "GMaj");
            GMin = Register(names, GroupRadio("Minors"), "GMin");
            GExo = Register(names, GroupRadio("Exotic"), "GExo");
            GMet = Register(names, GroupRadio("Gold"), "GMet");
            foreach (var groupButton in new[] { GAll, GMaj, GMin, GExo, GMet }) {
                groupButton.IsCheckedChanged += Group_Changed;
            }
            
            // The template ignores its item argument, so any per-item content in the row has to
            // come from its inherited data context.
            PairList = Register(names, new ListBox {
                Classes = { "rows" },
                ItemTemplate = new FuncDataTemplate<object>((item, scope) => BuildQuoteRow()),
            }, "PairList");
            PairList.SelectionChanged += Pair_Selected;
            
            var sessionsCard = new Border {
                Classes = { "card" },
                Padding = new Thickness(12, 14, 12, 14),
                Child = new DockPanel {
                    Children = {
                        new TextBlock {
                            // Docked children stack from the top in order: title, session list,
                            // filter row. PairList, the last child, fills the rest of the card.
                            [DockPanel.DockProperty] = Dock.Top,
                            Classes = { "label" },
                            Text = "MARKET SESSIONS (FOREX TRADES 24/5)",
                            Margin = new Thickness(4, 0, 0, 6),
                        },
                        SessionList,
                        new UniformGrid {
                            [DockPanel.DockProperty] = Dock.Top,
                            Columns = 5,
                            Margin = new Thickness(0, 0, 0, 8),
                            Children = { GAll, GMaj, GMin, GExo, GMet },
                        },
                        PairList,
                    },
                },
            };
            
            // Middle column: quote header, chart, positions
            PairTitle = Register(names, new TextBlock {
                Text = "EUR/USD",
                FontSize = 26,
                FontWeight = FontWeight.Bold,
            }, "PairTitle");
            
            // Unnamed, so it is reached only through its Click handler, not by name lookup.
            var verdictButton = new Button {
                Classes = { "btn" },
                Content = "🧠 Verdict",
                Padding = new Thickness(10, 3, 10, 3),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                [ToolTip.TipProperty] = "AI news + chart call: long / short / stay out",
            };
            verdictButton.Click += Verdict_Click;
            
            PairSub = Register(names, new TextBlock { Classes = { "muted" }, FontSize = 12 }, "PairSub");
            
            // The comma list is a font fallback (first available wins), giving fixed-width digits
            // so bid and ask don't shift as quotes change.
            BidText = Register(names, new TextBlock {
                FontSize = 22,
                FontWeight = FontWeight.Bold,
                Foreground = new ImmutableSolidColorBrush(0xFFF85149),
                FontFamily = new FontFamily("Consolas,Menlo,monospace"),
            }, "BidText");
            AskText = Register(names, new TextBlock {
                FontSize = 22,
                FontWeight = FontWeight.Bold,
                Foreground = new ImmutableSolidColorBrush(0xFF22C55E),
                FontFamily = new FontFamily("Consolas,Menlo,monospace"),
            }, "AskText");
            SpreadText = Register(names, new TextBlock {
                FontSize = 22,
                FontWeight = FontWeight.Bold,
                Foreground = new ImmutableSolidColorBrush(0xFF9DA7B3),
            }, "SpreadText");
            DayText = Register(names, new TextBlock { FontSize = 22, FontWeight = FontWeight.Bold }, "DayText");
            
            var rangeButtons = new StackPanel {
                Orientation = Orientation.Horizontal,
                Spacing = 2,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            // Six chart ranges in group "fxr". Tag carries the label ("1D" … "5Y") for the shared
            // Range_Changed handler. 1D is checked before the handler is attached.
            foreach (var range in new[] { "1D", "1W", "1M", "3M", "1Y", "5Y" }) {
                var rangeButton = RangeRadio("fxr", range);
                rangeButton.Tag = range;
                if (range == "1D") {
                    rangeButton.IsChecked = true;
                }
                rangeButton.IsCheckedChanged += Range_Changed;
                rangeButtons.Children.Add(rangeButton);
            }
            
            // Line and Candles form their own group "fxt". Candles is the default, matching
            // Candles = true on the chart below, so change both together.
            FxLine = Register(names, RangeRadio("fxt", "📈 Line"), "FxLine");
            FxLine.IsCheckedChanged += Style_Changed;
            FxCandles = Register(names, RangeRadio("fxt", "🕯 Candles"), "FxCandles");
            FxCandles.IsChecked = true;
            FxCandles.IsCheckedChanged += Style_Changed;
            
            Chart = Register(names, new LineChart {
                Margin = new Thickness(0, 12, 0, 0),
                Candles = true,
                ShowVolume = false,
            }, "Chart");
            
            var quoteCard = new Border {
                Classes = { "card" },
                Padding = new Thickness(18, 14, 18, 14),
                Child = new DockPanel {
                    Children = {
                        new Grid {
                            // The header grid is docked on top, and Chart, the last child, takes
                            // the remaining height. Under "*,Auto" the quote texts stretch on the
                            // left while the range and style buttons size to their content on the
                            // right.
                            [DockPanel.DockProperty] = Dock.Top,
                            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                            Children = {
                                new StackPanel {
                                    Spacing = 2,
                                    Children = {
                                        new StackPanel {
                                            Orientation = Orientation.Horizontal,
                                            Spacing = 10,
                                            Children = { PairTitle, verdictButton },
                                        },
                                        PairSub,
                                        new StackPanel {
                                            Orientation = Orientation.Horizontal,
                                            Spacing = 16,
                                            Margin = new Thickness(0, 6, 0, 0),
                                            Children = {
                                                ValueCell("SELL (BID)", BidText),
                                                ValueCell("BUY (ASK)", AskText),
                                                ValueCell("SPREAD", SpreadText),
                                                ValueCell("TODAY", DayText),
                                            },
                                        },
                                    },
                                },
                                new StackPanel {
                                    [Grid.ColumnProperty] = 1,
                                    Spacing = 6,
                                    VerticalAlignment = VerticalAlignment.Top,
                                    Children = {
                                        rangeButtons,
                                        new StackPanel {
                                            Orientation = Orientation.Horizontal,
                                            Spacing = 2,
                                            HorizontalAlignment = HorizontalAlignment.Right,
                                            Children = { FxLine, FxCandles },
                                        },
                                    },
                                },
                            },
                        },
                        Chart,
                    },
                },
            };
            
            // Open and History tabs in group "fxp". Open is checked before its handler is
            // attached.
            OpenTab = Register(names, RangeRadio("fxp", "Open positions"), "OpenTab");
            OpenTab.IsChecked = true;
            OpenTab.IsCheckedChanged += PosTab_Changed;
            HistTab = Register(names, RangeRadio("fxp", "History"), "HistTab");
            HistTab.IsCheckedChanged += PosTab_Changed;
            
            // Column 1 of the "Auto,*" header grid: tabs on the left, summary right-aligned in the
            // remaining width.
            PosSummary = Register(names, new TextBlock {
                [Grid.ColumnProperty] = 1,
                Classes = { "muted" },
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
            }, "PosSummary");
            
            PosList = Register(names, new ListBox {
                Classes = { "rows" },
                ItemTemplate = new FuncDataTemplate<object>((item, scope) => BuildLaneRow()),
            }, "PosList");
            
            var positionsCard = new Border {
                [Grid.RowProperty] = 2,
                Classes = { "card" },
                Padding = new Thickness(14, 12, 14, 12),
                Child = new DockPanel {
                    Children = {
                        new Grid {
                            [DockPanel.DockProperty] = Dock.Top,
                            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                            Margin = new Thickness(0, 0, 0, 6),
                            Children = {
                                new StackPanel {
                                    Orientation = Orientation.Horizontal,
                                    Spacing = 2,
                                    Children = { OpenTab, HistTab },
                                },
                                PosSummary,
                            },
                        },
                        PosList,
                    },
                },
            };
            
            // Sits in column 2 of the outer grid. Rows "*,14,230": the quote card in row 0 takes
            // all spare height, then a 14 px gap, then the positions card fixed at 230 px in row
            // 2.
            var middle = new Grid {
                [Grid.ColumnProperty] = 2,
                RowDefinitions = new RowDefinitions("*,14,230"),
                Children = { quoteCard, positionsCard },
            };
            
            // Right column: account and order ticket
            ModeText = Register(names, new TextBlock { FontSize = 10, FontWeight = FontWeight.Bold }, "ModeText");
            // Column 1 of the "*,Auto" header in the account card, to the right of the FOREX
            // ACCOUNT label.
            ModeBadge = Register(names, new Border {
                [Grid.ColumnProperty] = 1,
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(7, 2, 7, 2),
                Child = ModeText,
            }, "ModeBadge");
            
            // Item order fixes SelectedIndex: 0 simulated, 1 OANDA practice, 2 OANDA live. Index 0
            // is set before Mode_Changed is attached, so startup raises no mode change.
            ModeBox = Register(names, new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch }, "ModeBox");
            ModeBox.Items.Add(new ComboBoxItem { Content = "🎮 SIMULATED ($10K practice money)" });
            ModeBox.Items.Add(new ComboBoxItem { Content = "🧪 OANDA practice account" });
            ModeBox.Items.Add(new ComboBoxItem { Content = "💵 OANDA live (real money)" });
            ModeBox.SelectedIndex = 0;
            ModeBox.SelectionChanged += Mode_Changed;
            
            var signupButton = new Button { Classes = { "btn" }, Content = "Open OANDA sign-up" };
            signupButton.Click += OandaSignup_Click;
            
            // PasswordChar masks the token on screen only; Text still holds it in full.
            OandaToken = Register(names, new TextBox { PasswordChar = '•', Watermark = "OANDA API token" }, "OandaToken");
            
            // The watermark is the exact phrase the warning above asks the user to type; keep the
            // two texts identical.
            LivePhrase = Register(names, new TextBox { Watermark = "I accept that I can lose real money" }, "LivePhrase");
            // Starts hidden. It sits inside OandaPanel, so it shows only when both panels are
            // visible.
            LivePhrasePanel = Register(names, new StackPanel {
                Spacing = 4,
                IsVisible = false,
                Children = {
                    new TextBlock {
                        FontSize = 11.5,
                        Foreground = new ImmutableSolidColorBrush(0xFFF85149),
                        TextWrapping = TextWrapping.Wrap,
                        Text = "Live trading uses real money and forex is leveraged: you can lose more than you expect, fast. Type exactly: I accept that I can lose real money",
                    },
                    LivePhrase,
                },
            }, "LivePhrasePanel");
            
            var connectButton = new Button {
                Classes = { "go" },
                Content = "Connect",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
            };
            connectButton.Click += OandaConnect_Click;
            
            // Starts hidden, matching simulated mode being selected at startup.
            OandaPanel = Register(names, new StackPanel {
                Spacing = 6,
                IsVisible = false,
                Children = {
                    new TextBlock {
                        Classes = { "muted" },
                        FontSize = 11,
                        TextWrapping = TextWrapping.Wrap,
                        Text = "OANDA is a regulated forex broker with a free practice account. Sign up at oanda.com, then My Services → Manage API Access → Generate a token, and paste it here.",
                    },
                    signupButton,
                    OandaToken,
                    LivePhrasePanel,
                    connectButton,
                },
            }, "OandaPanel");
            
            BalText = Register(names, new TextBlock { FontSize = 17, FontWeight = FontWeight.Bold }, "BalText");
            EqText = Register(names, new TextBlock { FontSize = 17, FontWeight = FontWeight.Bold }, "EqText");
            MarginText = Register(names, new TextBlock { FontSize = 14, FontWeight = FontWeight.SemiBold }, "MarginText");
            FreeText = Register(names, new TextBlock { FontSize = 14, FontWeight = FontWeight.SemiBold }, "FreeText");
            
            // The two-column grid fills row by row, balance and equity first. Their bottom margins
            // separate that row from the margin row.
            var balanceCell = ValueCell("BALANCE", BalText);
            balanceCell.Margin = new Thickness(0, 0, 0, 6);
            var equityCell = ValueCell("EQUITY", EqText);
            equityCell.Margin = new Thickness(0, 0, 0, 6);
            
            ResetSim = Register(names, new Button {
                Classes = { "btn" },
                Content = "↺ Reset practice account to $10K",
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Left,
            }, "ResetSim");
            ResetSim.Click += ResetSim_Click;
            
            TicketTitle = Register(names, new TextBlock {
                Text = "New trade",
                FontSize = 16,
                FontWeight = FontWeight.Bold,
            }, "TicketTitle");
            
            // Side picker in group "fxside". BUY is checked before Ticket_Changed is attached, and
            // both buttons stretch to fill their half of the two-column grid.
            BuySide = Register(names, RangeRadio("fxside", "BUY / LONG"), "BuySide");
            BuySide.IsChecked = true;
            BuySide.HorizontalAlignment = HorizontalAlignment.Stretch;
            BuySide.HorizontalContentAlignment = HorizontalAlignment.Center;
            BuySide.IsCheckedChanged += Ticket_Changed;
            SellSide = Register(names, RangeRadio("fxside", "SELL / SHORT"), "SellSide");
            SellSide.HorizontalAlignment = HorizontalAlignment.Stretch;
            SellSide.HorizontalContentAlignment = HorizontalAlignment.Center;
            SellSide.IsCheckedChanged += Ticket_Changed;
            
            // Lots run from 0.01 (1,000 units) to 100 in 0.01 steps. At 1 lot = 100,000 units, as
            // the label says, the default 0.10 is 10,000 units.
            LotsBox = Register(names, new NumericUpDown {
                Minimum = 0.01m,
                Maximum = 100m,
                Increment = 0.01m,
                Value = 0.10m,
                FormatString = "0.00",
            }, "LotsBox");
            LotsBox.ValueChanged += Lots_Changed;
            
            // Stop-loss in pips, from 0 to 5000 in steps of 5. It shares Lots_Changed with lots
            // and take-profit, so a change to any of the three raises the same handler. The
            // default 20 against take-profit 40 starts at one pip risked for two targeted.
            SlBox = Register(names, new NumericUpDown {
                Minimum = 0m,
                Maximum = 5000m,
                Increment = 5m,
                Value = 20m,
                FormatString = "0",
            }, "SlBox");
            SlBox.ValueChanged += Lots_Changed;
            
            TpBox = Register(names, new NumericUpDown {
                Minimum = 0m,
                Maximum = 5000m,
                Increment = 5m,
                Value = 40m,
                FormatString = "0",
            }, "TpBox");
            TpBox.ValueChanged += Lots_Changed;
            
            // Placed in column 2 of the "*,8,*" grid below. The stop-loss cell stays in column 0,
            // leaving an 8 px gutter between them.
            var takeProfitCell = ValueCell("TAKE-PROFIT (PIPS)", TpBox);
            takeProfitCell[Grid.ColumnProperty] = 2;
            
            // Risk amount in dollars, from 1 to 1,000,000. No ValueChanged handler is attached
            // here.
            RiskBox = Register(names, new NumericUpDown {
                Width = 110,
                Minimum = 1m,
                Maximum = 1000000m,
                Increment = 10m,
                Value = 50m,
                FormatString = "0",
            }, "RiskBox");
            
            var sizeItButton = new Button {
                Classes = { "btn" },
                Content = "Size it",
                Padding = new Thickness(10, 3, 10, 3),
                FontSize = 12,
                [ToolTip.TipProperty] = "Sets the lot size so hitting your stop-loss loses about this much",
            };
            sizeItButton.Click += SizeIt_Click;
            
            TicketMath = Register(names, new TextBlock {
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Foreground = new ImmutableSolidColorBrush(0xFF9DA7B3),
            }, "TicketMath");
            
            // The button reads "Review order". ConfirmBox, holding Cancel and Confirm, starts
            // hidden below it.
            PlaceButton = Register(names, new Button {
                Classes = { "go" },
                Content = "Review order",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
            }, "PlaceButton");
            PlaceButton.Click += Place_Click;
            
            ConfirmText = Register(names, new TextBlock {
                TextWrapping = TextWrapping.Wrap,
                FontWeight = FontWeight.SemiBold,
            }, "ConfirmText");
            
            var cancelButton = new Button {
                Classes = { "btn" },
                Content = "Cancel",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 5, 0),
            };
            cancelButton.Click += Cancel_Click;
            
            var confirmButton = new Button {
                Classes = { "go" },
                Content = "Confirm",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(5, 0, 0, 0),
            };
            confirmButton.Click += Confirm_Click;
            
            ConfirmBox = Register(names, new Border {
                IsVisible = false,
                Background = new ImmutableSolidColorBrush(0xFF0B0F14),
                BorderBrush = new ImmutableSolidColorBrush(0xFF2A3441),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12),
                Child = new StackPanel {
                    Spacing = 8,
                    Children = {
                        ConfirmText,
                        new UniformGrid {
                            Columns = 2,
                            Children = { cancelButton, confirmButton },
                        },
                    },
                },
            }, "ConfirmBox");
            
            TicketMsg = Register(names, new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap }, "TicketMsg");
            
            // Column 4 of the outer grid. The ScrollViewer lets the tall ticket scroll when the
            // window is shorter than its content.
            var accountCard = new Border {
                [Grid.ColumnProperty] = 4,
                Classes = { "card" },
                Padding = new Thickness(14),
                Child = new ScrollViewer {
                    Content = new StackPanel {
                        Spacing = 8,
                        Children = {
                            new Grid {
                                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                                Children = {
                                    new TextBlock {
                                        Classes = { "label" },
                                        Text = "FOREX ACCOUNT",
                                        VerticalAlignment = VerticalAlignment.Center,
                                    },
                                    ModeBadge,
                                },
                            },
                            ModeBox,
                            OandaPanel,
                            new UniformGrid {
                                Columns = 2,
                                Children = {
                                    balanceCell,
                                    equityCell,
                                    ValueCell("MARGIN USED", MarginText),
                                    ValueCell("FREE MARGIN", FreeText),
                                },
                            },
                            ResetSim,
                            new Border {
                                Height = 1,
                                Background = new ImmutableSolidColorBrush(0xFF2A3340),
                                Margin = new Thickness(0, 4, 0, 4),
                            },
                            TicketTitle,
                            new UniformGrid {
                                Columns = 2,
                                Children = { BuySide, SellSide },
                            },
                            Label("SIZE (LOTS: 1 = 100,000 units · 0.1 mini · 0.01 micro)"),
                            LotsBox,
                            new Grid {
                                ColumnDefinitions = new ColumnDefinitions("*,8,*"),
                                Children = {
                                    ValueCell("STOP-LOSS (PIPS)", SlBox),
                                    takeProfitCell,
                                },
                            },
                            new Border {
                                Background = new ImmutableSolidColorBrush(0xFF0F141B),
                                CornerRadius = new CornerRadius(8),
                                Padding = new Thickness(10, 8, 10, 8),
                                Child = new StackPanel {
                                    Spacing = 4,
                                    Children = {
                                        new TextBlock {
                                            Text = "🧮 Risk calculator",
                                            FontWeight = FontWeight.Bold,
                                            FontSize = 12.5,
                                        },
                                        new StackPanel {
                                            Orientation = Orientation.Horizontal,
                                            Spacing = 6,
                                            Children = {
                                                new TextBlock {
                                                    Text = "Risk $",
                                                    VerticalAlignment = VerticalAlignment.Center,
                                                    FontSize = 12,
                                                },
                                                RiskBox,
                                                sizeItButton,
                                            },
                                        },
                                    },
                                },
                            },
                            TicketMath,
                            PlaceButton,
                            ConfirmBox,
                            TicketMsg,
                            new TextBlock {
                                Classes = { "muted" },
                                FontSize = 10.5,
                                TextWrapping = TextWrapping.Wrap,
                                Text = "Forex is leveraged (up to 50:1 on majors in the US), so small moves make big gains or losses. Always use a stop-loss. Most retail forex traders lose money. Not financial advice.",
                            },
                        },
                    },
                },
            };
            
            // Outer grid "300,14,*,14,340": the sessions card is in column 0 (300 px), the middle
            // takes the spare width in column 2, and the account card is in column 4 (340 px).
            // Columns 1 and 3 are 14 px gaps. Changing these definitions means updating each
            // card's Grid.ColumnProperty.
            Content = new Grid {
                ColumnDefinitions = new ColumnDefinitions("300,14,*,14,340"),
                Children = { sessionsCard, middle, accountCard },
            };
            
            // Attaches the scope so name lookups from this view find the registered controls.
            // Complete then closes it, so every Register call must come before this point.
            NameScope.SetNameScope(this, names);
            names.Complete();
        }
        
        /// <summary>
        /// Sets Name and registers under the same string so the control's Name and the scope lookup
        /// agree. Each name may appear only once per scope.
        /// </summary>
        private static T Register<T>(INameScope names, T control, string name) where T : StyledElement {
            control.Name = name;
            names.Register(name, control);
            return control;
        }
        
        private static TextBlock Label(string text) {
            return new TextBlock { Classes = { "label" }, Text = text };
        }
        
        /// <summary>
        /// Returns the StackPanel itself so callers can set its margin or grid placement.
        /// </summary>
        private static StackPanel ValueCell(string label, Control value) {
            return new StackPanel { Children = { Label(label), value } };
        }
        
        /// <summary>
        /// GroupName alone decides which buttons exclude each other, so each set uses its own name:
        /// fxr, fxt, fxp, fxside and fxg.
        /// </summary>
        private static RadioButton RangeRadio(string group, object content) {
            return new RadioButton { Classes = { "range" }, GroupName = group, Content = content };
        }
        
        /// <summary>
        /// A smaller font, because five of these share one row in the 300 px left column.
        /// </summary>
        private static RadioButton GroupRadio(object content) {
            var button = RangeRadio("fxg", content);
            button.FontSize = 11;
            return button;
        }
    }
}
