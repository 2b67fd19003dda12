/*
 * Drives the tarot screen: an oracle panel that answers a question from an automatic draw or from
 * cards picked out of a fanned deck, a section switcher that shows one panel at a time, and a
 * spread stage whose Shuffle animation ends by showing the fan. Face and Back build themed card
 * visuals from a single width, with the height always 1.7 times that width. Slot wraps a card with
 * its position label. Fields such as _askPending, _askDraw, _chat, _reading and _spread are shared
 * across these methods, so ResetStage clears the stage before each new shuffle.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace TalnoVio.Desktop;

public partial class TarotView : UserControl
{
    // -------- AI oracle: ask a question, the cards (and your readings) answer --------
    private void StartAskPick(string question)
    {
        // Setting _askPending first makes Ask_Click ignore new questions until the pick ends, and
        // the Ask button stays disabled for the same span.
        _askPending = question;
        AskButton.IsEnabled = false;
        var positions = AskPositions();
        // The previous draw is discarded so the user's picks fill it from empty.
        _askDraw = [];
        AskCards.Children.Clear();
        var w = AskCardWidth;
        // Each position gets a dim placeholder numbered from 1, sized from AskCardWidth at the
        // usual 1.7 height ratio.
        foreach (var (p, i) in positions.Select((p, i) => (p, i)))
        {
            AskCards.Children.Add(Slot(
                new Border { Width = w, Height = w * 1.7, CornerRadius = new CornerRadius(8), BorderBrush = Muted, BorderThickness = new Thickness(1), Opacity = 0.4,
                    Child = new TextBlock { Text = (i + 1).ToString(), FontSize = 22, Foreground = Muted, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } },
                p, false));
        }
        // Three positions read "Pick 3 cards" and one reads "Pick 1 card".
        AskPickTitle.Text = $"Pick {positions.Length} card{(positions.Length > 1 ? "s" : "")} - go with your gut";
        AskPickTitle.IsVisible = true;
        AskFan.Children.Clear();
        var deck = AskDeck();
        // Decks over 30 cards use narrower backs (40 instead of 56). The negative left margin of
        // 0.28 times that width makes neighbours overlap, e.g. 40 * 0.28 = 11.2 units.
        var overlap = deck.Count > 30 ? 40d : 56d;
        foreach (var c in deck)
        {
            var btn = new Button { Content = Back(overlap), Padding = new Thickness(0), Background = Brushes.Transparent, Margin = new Thickness(-overlap * 0.28, 3, 0, 3), Cursor = new global::Avalonia.Input.Cursor(global::Avalonia.Input.StandardCursorType.Hand) };
            // Hovering lifts a card 8 units up, and leaving clears the transform again.
            btn.PointerEntered += (_, _) => btn.RenderTransform = new TranslateTransform(0, -8);
            btn.PointerExited += (_, _) => btn.RenderTransform = null;
            // Each handler captures its own card c and the shared positions array, so AskPickCard
            // knows which card was chosen and how many slots need filling.
            btn.Click += (_, _) => AskPickCard(btn, c, positions);
            AskFan.Children.Add(btn);
        }
    }

    private void Ask_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Null text becomes empty and is rejected on the next line. A pick still in progress also
        // blocks a new question.
        var question = AskBox.Text?.Trim() ?? "";
        if (question.Length == 0 || _askPending != null) return;
        AskBox.Text = "";
        AddBubble(true, question);
        // New cards are drawn when the user asks for them, when no draw exists yet, or when the
        // chat is empty. Otherwise a follow-up question is answered against the previous draw.
        var keep = AskNewCards.IsChecked == true || _askDraw.Count == 0 || _chat.Count == 0;
        _chat.Add((true, question));
        if (keep)
        {
            // In pick-your-own mode the method returns before AnswerAsync, so the answer is left
            // to the pick flow. The question is already recorded in _chat.
            if (AskPickOwn.IsChecked == true) { StartAskPick(question); return; }
            DrawForQuestion();
        }
        AnswerAsync(question);
    }

    /// <summary>
    /// Builds a text reading from _askDraw alone: one line per card with position, name, reversed
    /// mark and the matching meaning, then a mood sentence, optional advice and an optional numbers
    /// note.
    /// </summary>
    private string LocalReading(string numbers)
    {
        var lines = _askDraw.Select(x =>
        {
            var c = Tarot.Deck[x.Card.CardId];
            return $"{x.Position}: {c.Name}{(x.Card.Reversed ? " (reversed)" : "")}. {(x.Card.Reversed ? c.Reversed : c.Upright)}";
        }).ToList();
        var majors = _askDraw.Count(x => Tarot.Deck[x.Card.CardId].Major);
        var rev = _askDraw.Count(x => x.Card.Reversed);
        // Both tests are strict majorities, and reversal is checked first. With 5 cards, 3
        // reversed gives 6 > 5 and the blocked mood wins. With 2 reversed and 3 majors, the
        // turning-point mood applies. An empty draw makes both tests false and gives the practical
        // mood.
        var mood = rev * 2 > _askDraw.Count ? "Several reversed cards: something is blocked or needs rethinking before you push ahead."
            : majors * 2 > _askDraw.Count ? "Mostly Major Arcana: this is a bigger turning point than it looks."
            : "The cards lean practical: steady, everyday choices will decide this.";
        // Only a position named exactly "Advice" adds this sentence, and it always quotes the
        // upright meaning, even for a reversed card. With no such position the pattern fails and
        // advice stays empty.
        var advice = _askDraw.FirstOrDefault(x => x.Position == "Advice").Card is { } adviceCard ? " The advice card, " + Tarot.Deck[adviceCard.CardId].Name + ", says: " + Tarot.Deck[adviceCard.CardId].Upright : "";
        // An empty numbers string adds nothing to the reading.
        var note = numbers.Length > 0 ? "\n\n🔢 " + numbers + "." : "";
        return string.Join("\n", lines) + "\n\n" + mood + advice + note;
    }

    // -------- section switching: Tarot / Meanings / Quiz --------
    public void SelectSection(string name)
    {
        (name switch { "daily" => DailyTab, "meanings" => MeaningsTab, "quiz" => QuizTab, "numerology" => NumTab, "history" => HistoryTab, _ => ReadTab })
            .IsChecked = true;
    }

    public void StartMarketReading(string symbol)
    {
        ReadTab.IsChecked = true;
        // The market spread is found by Id among the RadioButtons tagged with a TarotSpread. If
        // none matches, the current spread stays selected.
        var marketTab = SpreadList.Children.OfType<RadioButton>().FirstOrDefault(r => r.Tag is TarotSpread spread && spread.Id == "market");
        if (marketTab != null) marketTab.IsChecked = true;
        TickerBox.Text = symbol;
        // Shuffle is invoked directly with a null sender. Shuffle_Click itself rejects a blank
        // ticker for the market spread.
        Shuffle_Click(null, new global::Avalonia.Interactivity.RoutedEventArgs());
    }

    public Task ActivateAsync()
    {
        // Only the daily card is refreshed. The work is synchronous, so an already completed task
        // is returned.
        if (DailySection.IsVisible) ShowDaily();
        return Task.CompletedTask;
    }

    private void Section_Changed(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The unchecked event from the radio losing selection is ignored, and the null check skips
        // events raised before the sections exist.
        if (sender is not RadioButton { IsChecked: true } rb || ReadSection == null) return;
        ReadSection.IsVisible = rb == ReadTab;
        AskSection.IsVisible = rb == AskTab;
        // LoadOracleProfile runs on every switch to the Ask section, not just the first.
        if (AskSection.IsVisible) LoadOracleProfile();
        DailySection.IsVisible = rb == DailyTab;
        MeaningsSection.IsVisible = rb == MeaningsTab;
        QuizSection.IsVisible = rb == QuizTab;
        NumSection.IsVisible = rb == NumTab;
        HistorySection.IsVisible = rb == HistoryTab;
        if (DailySection.IsVisible) ShowDaily();
        // The meanings grid is built lazily, only when it is still empty. The quiz likewise starts
        // only when no card is current.
        if (MeaningsSection.IsVisible && MeaningGrid.Children.Count == 0) ShowMeanings();
        if (QuizSection.IsVisible && _quizCard is null) NextQuiz();
        if (HistorySection.IsVisible) ShowHistory();
    }

    private Control Face(TarotCard c, bool reversed, double w)
    {
        var t = DeckTheme;
        var accent = B(t.accent);
        // Major Arcana get a larger symbol: at w = 100 the size is 42 against 34 for minors.
        var artSize = w * (c.Major ? 0.42 : 0.34);
        var art = new TextBlock { Text = c.Symbol, FontSize = artSize, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, RenderTransform = reversed ? new RotateTransform(180) : null };
        var mid = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        mid.Children.Add(art);
        // Minor cards of rank 2 to 10 show one pip dot per rank. Ranks outside that range show no
        // dots.
        if (!c.Major && c.Rank >= 2 && c.Rank <= 10)
            mid.Children.Add(new TextBlock { Text = string.Concat(Enumerable.Repeat("•", c.Rank)), Foreground = accent, FontSize = w * 0.08, HorizontalAlignment = HorizontalAlignment.Center });
        var onCards = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        // Font floors keep small cards readable: at w = 60, 60 * 0.1 = 6 is raised to 9.
        onCards.Children.Add(new TextBlock { Text = c.Numeral, Foreground = accent, FontSize = Math.Max(9, w * 0.1), FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Center });
        Grid.SetRow(mid, 1);
        onCards.Children.Add(mid);
        var title = new TextBlock { Text = c.Name.ToUpperInvariant(), Foreground = TextFg, FontSize = Math.Max(8, w * 0.075), FontWeight = FontWeight.SemiBold, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center };
        Grid.SetRow(title, 2);
        onCards.Children.Add(title);
        var outer = new Border
        {
            Width = w,
            Height = w * 1.7,
            CornerRadius = new CornerRadius(w * 0.08),
            Padding = new Thickness(w * 0.05),
            Background = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative), GradientStops = { new GradientStop(Color.Parse(t.back1), 0), new GradientStop(Color.Parse(t.back2), 1) } },
            BoxShadow = BoxShadows.Parse("0 4 14 0 #80000000"),
            Child = new Border
            {
                BorderBrush = accent, // inner gilt rule
                BorderThickness = new Thickness(1.4),
                CornerRadius = new CornerRadius(w * 0.06),
                Padding = new Thickness(w * 0.04),
                Child = onCards,
            }
        };
        // The tooltip repeats the name, the reversed state and the keywords, since the upside-down
        // symbol alone can be hard to read.
        ToolTip.SetTip(outer, c.Name + (reversed ? " (reversed)" : "") + "\n" + c.Keywords);
        return outer;
    }

    /// <summary>
    /// The back uses the face's proportions, with the gradient mirrored as back2, back1, back2 so
    /// it is symmetric.
    /// </summary>
    private Control Back(double w)
    {
        var t = DeckTheme;
        var accent = B(t.accent);
        return new Border
        {
            Width = w,
            Height = w * 1.7,
            CornerRadius = new CornerRadius(w * 0.08),
            Padding = new Thickness(w * 0.06),
            Background = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative), GradientStops = { new GradientStop(Color.Parse(t.back2), 0), new GradientStop(Color.Parse(t.back1), 0.5), new GradientStop(Color.Parse(t.back2), 1) } },
            BoxShadow = BoxShadows.Parse("0 3 10 0 #80000000"),
            Child = new Border
            {
                BorderBrush = accent,
                BorderThickness = new Thickness(1.2),
                CornerRadius = new CornerRadius(w * 0.05),
                Child = new Grid // starry sigil on the back
                {
                    Children = {
                        new TextBlock { Text = "☾ ✶ ☽", Foreground = accent, FontSize = w * 0.2, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
                        new TextBlock { Text = "✦", Foreground = accent, Opacity = 0.6, FontSize = w * 0.14, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top },
                        new TextBlock { Text = "✦", Foreground = accent, Opacity = 0.6, FontSize = w * 0.14, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom },
                    }
                }
            }
        };
    }

    /// <summary>
    /// Slot width is at least 120, so labels wrap in a readable column even under narrow cards. The
    /// zen style uses a smaller label.
    /// </summary>
    private static Control Slot(Control card, string label, bool zen = false) =>
        new StackPanel
        {
            Margin = new Thickness(8),
            Spacing = 6,
            Width = Math.Max(card.Width, 120),
            Children =
            {
                new Panel { HorizontalAlignment = HorizontalAlignment.Center, Children = { card } },
                new TextBlock { Text = label, FontSize = zen ? 10.5 : 11.5, Foreground = Muted, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap },
            }
        };

    private void ResetStage()
    {
        // A null Fan means the XAML parts are not loaded yet.
        if (Fan == null) return;
        _picked.Clear();
        _reading = null;
        Fan.Children.Clear();
        Picked.Children.Clear();
        Meanings.Children.Clear();
        AnswerBox.IsVisible = ChartBox.IsVisible = AiBox.IsVisible = RevealButton.IsVisible = AiButton.IsVisible = false;
        StageTitle.Text = _spread.Emoji + " " + _spread.Name;
        StageSub.Text = _spread.Blurb + " Focus on your question, then press Shuffle.";
        // The placeholders are 96 by 163, matching a 96-wide card at the 1.7 ratio (96 * 1.7 =
        // 163.2).
        foreach (var (p, i) in _spread.Positions.Select((p, i) => (p, i)))
            Picked.Children.Add(Slot(new Border { Width = 96, Height = 163, CornerRadius = new CornerRadius(8), BorderBrush = Muted, BorderThickness = new Thickness(1), Opacity = 0.4,
                Child = new TextBlock { Text = (i + 1).ToString(), FontSize = 26, Foreground = Muted, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } }, p, false));
    }

    private void Theme_Changed(object? sender, global::Avalonia.Controls.SelectionChangedEventArgs e)
    {
        if (Fan == null) return; // fires during InitializeComponent
        if (_reading != null) ShowRevealed(false); // reveal once, in the new theme
        if (DailySection.IsVisible) ShowDaily();
        if (MeaningsSection.IsVisible) ShowMeanings();
    }

    private void Zen_Changed(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_reading != null) ShowRevealed(false); // reveal once, in the new style
    }

    private void Shuffle_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        ResetStage();
        // The reset runs first, so a rejected market shuffle still leaves an empty stage showing
        // the hint.
        if (_spread.Id == "market" && string.IsNullOrWhiteSpace(TickerBox.Text)) { StageSub.Text = "Type a stock or coin on the left first."; return; }
        // The button stays disabled until the timer finishes, so a second click cannot start
        // another timer.
        ShuffleButton.IsEnabled = false;
        StageTitle.Text = "🔀 Shuffling…";
        StageSub.Text = "Keep your question in mind.";
        // Cards waft and scatter inside the stage.
        ShuffleCanvas.Height = 190;
        ShuffleCanvas.Children.Clear();
        var backs = Enumerable.Range(0, 9).Select(_ => Back(90)).ToList();
        foreach (var cb in backs) ShuffleCanvas.Children.Add(cb);
        int ticks = 0;
        // cx centres a 90-wide back, but is never below 200, because Bounds can be 0 before
        // layout.
        double cx = Math.Max(200, ShuffleCanvas.Bounds.Width / 2 - 45);
        var t = new global::Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(70) };
        t.Tick += (_, _) =>
        {
            ticks++;
            foreach (var cb in backs)
            {
                // Random offsets of -110 to 109 are scaled by sin(ticks / 3), so the scatter
                // widens and narrows over time. At tick 0 it would be 0; at tick 5 sin(1.67) ≈
                // 0.995 gives almost the full spread.
                Canvas.SetLeft(cb, cx + Random.Shared.Next(-110, 110) * Math.Sin(ticks / 3.0));
                Canvas.SetTop(cb, 10 + Random.Shared.Next(0, 20));
                cb.RenderTransform = new RotateTransform(Random.Shared.Next(-14, 14));
            }
            // 22 ticks at 70 ms is about 1.5 seconds. The timer then stops, the canvas collapses,
            // and the fan is shown.
            if (ticks >= 22)
            {
                t.Stop();
                ShuffleCanvas.Children.Clear();
                ShuffleCanvas.Height = 0; // compact again
                ShuffleButton.IsEnabled = true;
                ShowFan();
            }
        };
        t.Start();
    }
}
