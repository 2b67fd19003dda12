/*
 * Builds the row visuals and row models for the dirty-money view. RowTemplates creates controls in
 * code and fills them through bindings against each item. The spend row sends its click to the
 * root view's OpenUrl_Click, with the item's Url held in Tag. MarketRowMapper and
 * PharmaRowFormatter turn quote tuples and company records into display rows, using placeholders
 * when data is absent. PharmaLoader fetches recalls, news and companies and writes them into the
 * view's lists. After companies it renders them and, when lobbying totals are stale, starts a
 * background refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace TalnoVio.Desktop;

public partial class DirtyMoneyView : UserControl
{
    private partial class RowTemplates
    {
        /// <summary>
        /// Returns a full-width button whose content is a two-column grid. The star column holds
        /// the headline and detail line, and the Auto column holds the amount, so long text wraps
        /// or trims while the amount keeps its width.
        /// </summary>
        public static object BuildSpendRow(IServiceProvider serviceProvider)
        {
            // The root object is the view that loaded this template, and its click handler is
            // attached to the button below.
            DirtyMoneyView? view = RootView(serviceProvider);

            var button = new Button
            {
                Background = new ImmutableSolidColorBrush(16777215u),
                BorderThickness = new Thickness(0.0, 0.0, 0.0, 0.0),
                Padding = new Thickness(0.0, 4.0, 0.0, 4.0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            // Tag carries the row's Url, so the one shared click handler can tell which row was
            // pressed from the sender.
            button.Bind(Control.TagProperty, new Binding("Url"));
            button.AddHandler(Button.ClickEvent, view!.OpenUrl_Click, RoutingStrategies.Direct | RoutingStrategies.Bubble);

            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            button.Content = grid;

            var details = new StackPanel();
            grid.Children.Add(details);

            // The headline is made of inline runs in this order: spender, arrow, action, a space
            // and candidate. This lets the action run take its own colour from ActionFg while the
            // rest keeps the headline style.
            var headline = new TextBlock
            {
                FontSize = 12.5,
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            details.Children.Add(headline);

            var spender = new Run();
            spender.Bind(Run.TextProperty, new Binding("Spender"));
            headline.Inlines!.Add(spender);

            headline.Inlines.Add(new Run
            {
                Text = " → ",
                Foreground = new ImmutableSolidColorBrush(4286416272u)
            });

            var action = new Run();
            action.Bind(Run.TextProperty, new Binding("Action"));
            action.Bind(TextElement.ForegroundProperty, new Binding("ActionFg"));
            headline.Inlines.Add(action);

            headline.Inlines.Add(new Run { Text = " " });

            var candidate = new Run();
            candidate.Bind(Run.TextProperty, new Binding("Candidate"));
            headline.Inlines.Add(candidate);

            // CharacterEllipsis keeps the detail line to a single trimmed line, unlike the
            // wrapping headline above it.
            var line = new TextBlock
            {
                FontSize = 11.0,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            line.Bind(TextBlock.TextProperty, new Binding("Line"));
            line.Classes.Add("muted");
            details.Children.Add(line);

            var amount = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                FontSize = 14.0,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10.0, 0.0, 0.0, 0.0)
            };
            Grid.SetColumn(amount, 1);
            amount.Bind(TextBlock.TextProperty, new Binding("Amount"));
            grid.Children.Add(amount);

            return button;
        }

        /// <summary>
        /// Returns null when the provider is null or offers no IRootObjectProvider. The cast throws
        /// if the root object is some other type.
        /// </summary>
        private static DirtyMoneyView? RootView(IServiceProvider serviceProvider)
        {
            var provider = serviceProvider?.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider;
            return (DirtyMoneyView?)provider?.RootObject;
        }

        /// <summary>
        /// Uses the same star/Auto layout as the spend row, but with plain bound text for Name and
        /// Total and no click handling.
        /// </summary>
        public static object BuildTotalRow(IServiceProvider serviceProvider)
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0.0, 4.0, 0.0, 4.0)
            };

            var name = new TextBlock
            {
                FontSize = 12.0,
                TextWrapping = TextWrapping.Wrap
            };
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            grid.Children.Add(name);

            var total = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                Margin = new Thickness(8.0, 0.0, 0.0, 0.0)
            };
            Grid.SetColumn(total, 1);
            total.Bind(TextBlock.TextProperty, new Binding("Total"));
            grid.Children.Add(total);

            return grid;
        }
    }

    private static class MarketRowMapper
    {
        /// <summary>
        /// The tuple holds symbol, name and reason, plus an optional quote. Without a quote, price
        /// shows a dash, change is empty and the brush is Red, since up requires a quote. For
        /// example, ChangePct 1.234 gives "+1.23%" in Green, -0.5 gives "-0.50%" in Red, and 0.0
        /// gives "+0.00%" and counts as up.
        /// </summary>
        internal static DarkMarketRow ToDarkMarketRow(((string, string, string), TerminalData.LiteQuote?) x)
        {
            string symbol = x.Item1.Item1;
            string name = x.Item1.Item2;
            string why = x.Item1.Item3;
            TerminalData.LiteQuote? quote = x.Item2;
            string price = ((quote != null) ? TerminalData.FormatPrice(symbol, quote.Price) : "—");
            string change = ((quote != null) ? $"{quote.ChangePct:+0.00;-0.00}%" : "");
            bool up = quote != null && quote.ChangePct >= 0.0;
            return new DarkMarketRow(symbol, name, why, price, change, up ? Green : Red);
        }
    }

    private sealed class PharmaRowFormatter
    {
        public SolidColorBrush muted;

        /// <summary>
        /// Gives Green for positive values and Red for negative ones, and falls back to muted for
        /// zero or a missing value.
        /// </summary>
        internal IBrush Tone(double? v)
        {
            if (v.HasValue && v.GetValueOrDefault() > 0.0)
            {
                return Green;
            }
            if (v.HasValue && v.GetValueOrDefault() < 0.0)
            {
                return Red;
            }
            return muted;
        }

        internal PharmaViewRow ToViewRow(PharmaRow c)
        {
            // A negative Lobbying value marks totals not yet loaded, so the text shows a counting
            // message instead of the filings count. An empty ticker drops the prefix. For example,
            // ticker "ABC" with Filings 12 and Lobbying 5 gives "ABC · 12 lobbying filings".
            string secondary = ((c.Ticker.Length > 0) ? (c.Ticker + " · ") : "") + ((c.Lobbying < 0.0) ? "counting lobbying filings…" : $"{c.Filings} lobbying filings");
            string ret1M = TalnoVio.Desktop.DirtyMoneyView.Pct(c.Ret1M);
            IBrush ret1MBrush = Tone(c.Ret1M);
            string ret1Y = TalnoVio.Desktop.DirtyMoneyView.Pct(c.Ret1Y);
            IBrush ret1YBrush = Tone(c.Ret1Y);
            // A negative value shows "loading…", a positive one is formatted as money, and zero
            // shows a dash.
            string lobbying = ((c.Lobbying < 0.0) ? "loading…" : ((c.Lobbying > 0.0) ? Watchdog.Money(c.Lobbying) : "—"));
            return new PharmaViewRow(c.Name, c.Ticker, secondary, ret1M, ret1MBrush, ret1Y, ret1YBrush, lobbying);
        }
    }

    private sealed class PharmaLoader
    {
        public TalnoVio.Desktop.DirtyMoneyView view;

        public SolidColorBrush amber;

        public SolidColorBrush muted;

        public SolidColorBrush text;

        internal async Task LoadRecallsAsync()
        {
            // Only network, cancellation, JSON and missing-key failures are caught. They leave the
            // list's current items in place, and any other exception propagates.
            try
            {
                List<DrugRecall> recalls = await PharmaData.RecallsAsync();
                view.RecallList.ItemsSource = recalls.Select((DrugRecall r) => new RecallRow(r.Class.Length > 0 ? r.Class : "Recall", (r.Class == "Class I") ? Red : ((r.Class == "Class II") ? amber : muted), r.Firm, r.BigPharma ? amber : text, r.Reason, (r.Date == DateTime.MinValue) ? "" : r.Date.ToString("MMM d, yyyy"), r.Product)).ToList();
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is JsonException || ex is KeyNotFoundException)
            {
            }
        }

        internal async Task LoadNewsAsync()
        {
            // Network, cancellation and XML parse failures are caught and leave the news list as
            // it was.
            try
            {
                List<FeedItem> items = await PharmaData.NewsAsync();
                // Each item's time is shown as relative text via Watchdog.Ago, and the Url is kept
                // on the row for opening.
                view.PharmaNews.ItemsSource = items.Select((FeedItem n) => new NewsItemRow(n.Tag, n.Title, n.Source, Watchdog.Ago(n.Time), n.Url)).ToList();
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is XmlException)
            {
            }
        }

        internal async Task LoadCompaniesAsync()
        {
            // This call has no catch here, unlike the recall and news loaders, so a failure
            // reaches the caller.
            // The rows are stored before rendering because RenderPharma reads them from the view.
            view._pharmaRows = await PharmaData.CompaniesAsync();
            view.RenderPharma();
            // When lobbying totals are stale, the status gets a suffix and a refresh starts
            // without being awaited. When they are fresh, the suffix is cleared.
            bool fresh = PharmaData.LobbyingFresh;
            view.PharmaStatus(fresh ? "" : " · updating lobbying totals in the background…");
            if (!fresh)
            {
                view.RefreshPharmaLobbyingAsync();
            }
        }
    }
}
