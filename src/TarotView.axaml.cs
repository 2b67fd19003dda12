/*
 * Builds radio buttons for each spread and for the suit filter, storing the choices in fields and
 * calling ResetStage or ShowMeanings when a selection changes. A name and birth date profile is
 * read once from a pipe-separated text file in the user data folder. Later edits to either field
 * rebuild the numerology line and save the file again. The ask section keeps a chat of bubbles:
 * AskPositions chooses the position labels, AskDeck shuffles the full or major-only deck, and
 * DrawForQuestion pairs each label with a shuffled card before ShowAskCards renders them.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;

namespace TalnoVio.Desktop;

/// <summary>
/// Tarot & Oracle. A spread reader with card chips, reversals, card meanings,
/// numerology and an ask chat that draws cards for a question.
/// </summary>
public partial class TarotView : UserControl
{
    private BotHost? _host;
    private TarotReading? _reading;
    private TarotCard? _quizCard;
    private int _quizStreak;

    private static IBrush B(string hex) => new SolidColorBrush(Color.Parse(hex), 1);

    /// <summary>
    /// Clamping the combo index means no selection (-1) uses the first theme, and any index past
    /// the end uses the last one.
    /// </summary>
    private (string back1, string back2, string accent) DeckTheme => Themes[System.Math.Clamp(ThemeBox.SelectedIndex, 0, Themes.Length - 1)];

    public TarotView()
    {
        InitializeComponent();

        foreach (var s in Tarot.Spreads)
        {
            // Field initializers run before the constructor body, so _spread already holds
            // Spreads[3] here and that spread starts checked.
            var rb = new RadioButton { Content = $"{s.Emoji}  {s.Name} · {s.Positions.Length}", Tag = s, IsChecked = s == _spread, GroupName = "spread", FontSize = 13 };
            ToolTip.SetTip(rb, s.Blurb);
            rb.IsCheckedChanged += (_, _) =>
            {
                // IsCheckedChanged also fires on the button being unchecked, so only the newly
                // checked button updates the spread.
                if (rb.IsChecked == true)
                {
                    _spread = s;
                    TickerRow.IsVisible = s.Id == "market";
                    ResetStage();
                }
            };
            SpreadList.Children.Add(rb);
        }

        foreach (var suit in new[] { "All", "Major", "Wands", "Cups", "Swords", "Pentacles" })
        {
            var rb = new RadioButton { Content = suit, Classes = { "range" }, IsChecked = suit == "All", GroupName = "suit", FontSize = 12 };
            rb.IsCheckedChanged += (_, _) => { if (rb.IsChecked == true) { _suitFilter = suit; ShowMeanings(); } };
            SuitChips.Children.Add(rb);
        }

        ResetStage();
    }

    /// <summary>
    /// Tarot.Spreads must hold at least four entries, or this initializer throws when the view is
    /// built.
    /// </summary>
    private TarotSpread _spread = Tarot.Spreads[3];
    private readonly List<TarotDraw> _picked = new();
    private string _suitFilter = "All";
    bool _profileLoaded;

    public void SetHost(BotHost host) => _host = host;

    // ===================================================================== profile
    private static string ProfilePath => Path.Combine(BotHost.UserDataDir, "oracle-profile.txt");

    private void LoadOracleProfile()
    {
        // The guard keeps the handlers below from being attached a second time; repeated calls
        // would otherwise save and recompute twice per edit.
        if (_profileLoaded) return;
        _profileLoaded = true;
        try
        {
            if (File.Exists(ProfilePath))
            {
                var p = File.ReadAllText(ProfilePath).Split('|');
                // The list pattern needs exactly two parts, so any other count leaves both fields
                // unset. The date is parsed with the invariant culture to match the yyyy-MM-dd
                // text SaveProfile writes, and a date that fails to parse still keeps the name.
                if (p is [var name, var dob]) { AskName.Text = name; if (System.DateTime.TryParse(dob, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)) AskDob.SelectedDate = d; }
            }
        }
        catch (IOException) { }

        // The handlers are attached after the loaded values are set, so loading the date does not
        // trigger an immediate save.
        AskDob.SelectedDateChanged += (_, _) => { ShowNumbers(); SaveProfile(); };
        AskName.LostFocus += (_, _) => { ShowNumbers(); SaveProfile(); };
        ShowNumbers();
        if (_chat.Count == 0)
            AddBubble(false, "Welcome. Hold your question in mind and ask me anything. I'll draw the cards and read them with your numbers. (Add your birthday on the left for a personal numerology reading.)");
    }

    private void SaveProfile()
    {
        try
        {
            Directory.CreateDirectory(BotHost.UserDataDir);
            // With no date the file holds "name|", which still splits into two parts; the empty
            // date then fails to parse on load.
            File.WriteAllText(ProfilePath, AskName.Text?.Trim() + "|" + AskDob.SelectedDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        }
        catch (IOException) { }
    }

    private string NumbersLine()
    {
        if (AskDob.SelectedDate is not { } dob) return "";
        int life = Tarot.LifePath(dob), year = Tarot.PersonalYear(dob);
        // Digits are summed until one digit remains, but master numbers 11, 22 and 33 stop the
        // loop: 29 gives 11, while 48 gives 12 and then 3.
        int Reduce(int n) { while (n > 9 && n != 11 && n != 22 && n != 33) n = n.ToString().Sum(c => c - '0'); return n; }
        // Example: personal year 5 in December on the 28th gives Reduce(12)=3 and Reduce(10)=1, so
        // 5+3+1 makes a 9 day.
        int today = Reduce(year + Reduce(System.DateTime.Today.Month) + Reduce(System.DateTime.Today.Day.ToString().Sum(c => c - '0')));
        string name = AskName.Text?.Trim() ?? "";
        // A name with fewer than two letters yields 0, which drops the Expression part from the
        // line.
        int expr = name.Count(char.IsLetter) >= 2 ? Tarot.Expression(name) : 0;
        return $"Life Path {life} ({NumberName(life)}) · Personal Year {year} · Today is a {today} day" + (expr > 0 ? $" · Expression {expr} ({NumberName(expr)})" : "");
    }

    /// <summary>
    /// An empty line clears the label instead of showing the emoji by itself.
    /// </summary>
    private void ShowNumbers() => AskNumbers.Text = NumbersLine() is { Length: > 0 } n ? "🔢 " + n : "";

    // ==================================================================== ask
    readonly List<(bool User, string Text)> _chat = new();
    /// <summary>
    /// Not readonly because DrawForQuestion replaces the whole list.
    /// </summary>
    List<(TarotDraw Card, string Position)> _askDraw = new();
    string? _askPending;

    private void AskReset_Click(object? sender, RoutedEventArgs e)
    {
        _chat.Clear(); _askDraw.Clear(); _askPending = null;
        AskChat.Children.Clear(); AskCards.Children.Clear(); AskFan.Children.Clear();
        AskPickTitle.IsVisible = false; AskButton.IsEnabled = true;
        AddBubble(false, "A fresh start. What would you like to ask?");
    }

    private void AskBox_KeyDown(object? sender, global::Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key == global::Avalonia.Input.Key.Enter) Ask_Click(sender, e);
    }

    private void AddBubble(bool user, string text)
    {
        var b = new Border
        {
            Background = B(user ? "#1E2A3A" : "#1A1530"),
            BorderBrush = B(user ? "#2A3A50" : "#5A3E9A"),
            BorderThickness = new global::Avalonia.Thickness(1),
            CornerRadius = new global::Avalonia.CornerRadius(12),
            Padding = new global::Avalonia.Thickness(14, 10),
            MaxWidth = 760,
            HorizontalAlignment = user ? global::Avalonia.Layout.HorizontalAlignment.Right : global::Avalonia.Layout.HorizontalAlignment.Left,
            Child = new TextBlock { Text = (user ? "" : "✨ ") + text, TextWrapping = global::Avalonia.Media.TextWrapping.Wrap, FontSize = 13, LineHeight = 20 }
        };
        AskChat.Children.Add(b);
        // Posting at Background priority lets the new bubble be laid out before scrolling, so the
        // view reaches its true end.
        Dispatcher.UIThread.Post(() => AskScroll.ScrollToEnd(), DispatcherPriority.Background);
    }

    /// <summary>Position labels for the selected ask spread.</summary>
    private string[] AskPositions() => AskSpread.SelectedIndex switch
    {
        0 => ["The answer"],
        2 => ["Where you are", "What's behind it", "Hidden factor", "Advice", "Likely outcome"],
        3 => Tarot.Spreads.First(s => s.Id == "universal").Positions,
        4 => Tarot.Spreads.First(s => s.Id == "celtic").Positions,
        _ => ["Situation", "Challenge", "Advice"],
    };

    /// <summary>
    /// Choice 3 keeps only major cards, matching the universal spread's positions returned for the
    /// same index.
    /// </summary>
    private List<TarotCard> AskDeck() => Tarot.Shuffle(AskSpread.SelectedIndex == 3 ? Tarot.Deck.Where(c => c.Major) : Tarot.Deck);

    /// <summary>
    /// Cards shrink from 92 to 74 wide once either the draw or the chosen spread has more than five
    /// positions.
    /// </summary>
    private double AskCardWidth => _askDraw.Count <= 5 && AskPositions().Length <= 5 ? 92 : 74;

    private void ShowAskCards()
    {
        AskCards.Children.Clear();
        foreach (var (d, pos) in _askDraw)
        {
            // This treats CardId as the card's index in Tarot.Deck.
            AskCards.Children.Add(Slot(Face(Tarot.Deck[d.CardId], d.Reversed, AskCardWidth), pos + (d.Reversed ? "\n↺ reversed" : ""), false));
        }
    }

    private void DrawForQuestion()
    {
        var deck = AskDeck();
        // Position i gets card i of the shuffled deck, so the deck must hold at least as many
        // cards as positions; each card is reversed with a 30% chance.
        _askDraw = AskPositions().Select((pos, i) => (new TarotDraw { CardId = deck[i].Id, Reversed = System.Random.Shared.NextDouble() < .3 }, pos)).ToList();
        ShowAskCards();

    }
}
