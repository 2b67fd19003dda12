/*
 * Drives the tarot view's sections: a card reading, the daily card, a searchable card-meaning
 * grid, a meaning quiz, numerology cards and the reading history. A reading runs in order: ShowFan
 * lays out a shuffled deck, PickCard fills one slot per spread position, Reveal_Click saves the
 * reading, and ShowRevealed turns the slots face up and adds the meaning rows. The picked draws,
 * current reading, quiz card, streak and suit filter are shared state in this class. The saved
 * store from Tarot.Load is re-read and written back each time readings or the best quiz streak
 * change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TalnoVio.Strategies;

namespace TalnoVio.Desktop;

public partial class TarotView : UserControl
{
    // ---- reading ----

    private void ShowFan()
    {
        // Each call reshuffles the deck for the current spread and rebuilds the fan from scratch,
        // so earlier buttons and their handlers are dropped.
        var deck = Tarot.Shuffle(Tarot.DeckFor(_spread));
        StageTitle.Text = $"Pick {_spread.Positions.Length} card{(_spread.Positions.Length > 1 ? "s" : "")}";
        StageSub.Text = "Go with your gut. Click the cards that call to you.";
        Fan.Children.Clear();
        // Larger decks get narrower card backs so the fan fits; the negative left margin then
        // overlaps each card with the one before, e.g. 46 × 0.28 ≈ 12.9 px.
        var overlap = deck.Count > 30 ? 46.0 : 64.0;
        foreach (var card in deck)
        {
            var back = Back(overlap);
            var btn = new Button { Content = back, Padding = new Thickness(0), Background = Brushes.Transparent,
                                   Margin = new Thickness(-overlap * 0.28, 4, 0, 4), Cursor = new Cursor(StandardCursorType.Hand) };
            // Hovering raises the card 10 px, and leaving clears the transform so it drops back.
            btn.PointerEntered += (_, _) => btn.RenderTransform = new TranslateTransform(0, -10);
            btn.PointerExited += (_, _) => btn.RenderTransform = null;
            btn.Click += (_, _) => PickCard(btn, card);
            Fan.Children.Add(btn);
        }
    }

    private void PickCard(Button btn, TarotCard card)
    {
        // Ignores clicks once every position is filled, so the draw list never grows past the
        // spread's position count.
        if (_picked.Count >= _spread.Positions.Length) return;
        // Disabling and fading the clicked card stops the same card from being picked twice.
        btn.IsEnabled = false;
        btn.Opacity = 0.12;
        // Each pick has a 30% chance of being reversed, except in the daily spread, where cards
        // are always upright.
        var reversed = _spread.Id != "daily" && Random.Shared.NextDouble() < 0.30;
        _picked.Add(new TarotDraw { CardId = card.Id, Reversed = reversed });
        var idx = _picked.Count - 1;
        // Replaces the child at the new draw's index, so Picked must already hold one child per
        // position before picking starts.
        Picked.Children[idx] = Slot(Back(96), _spread.Positions[idx], zen: false);
        var left = _spread.Positions.Length - _picked.Count;
        if (left > 0) { StageTitle.Text = $"Pick {left} more"; }
        else
        {
            // When the last card is picked the fan is cleared, leaving Reveal as the only way
            // forward.
            Fan.Children.Clear();
            StageTitle.Text = "Your cards are chosen";
            StageSub.Text = "Take a breath, then reveal them.";
            RevealButton.IsVisible = true;
        }
    }

    private void Reveal_Click(object? sender, RoutedEventArgs e)
    {
        RevealButton.IsVisible = false;
        // The draws are copied into a new list, so later changes to _picked do not alter the saved
        // reading.
        _reading = new TarotReading
        {
            Time = DateTime.Now, Spread = _spread.Name, Question = QuestionBox.Text?.Trim() ?? "",
            Cards = _picked.ToList()
        };
        // For the market spread the ticker is prefixed in brackets; Trim drops the trailing space
        // on an empty question, e.g. ticker "aapl" and no question give "[AAPL]".
        if (_spread.Id == "market")
            _reading.Question = $"[{TickerBox.Text?.Trim().ToUpperInvariant()}] {_reading.Question}".Trim();

        // The reading is appended to the stored list and saved before any card is shown.
        var store = Tarot.Load();
        store.Readings.Add(_reading);
        Tarot.Save(store);
        ShowRevealed(animate: true);
    }

    /// <summary>
    /// Runs as async void so the reveal can pause between cards without blocking the UI; it returns
    /// early if no reading exists yet.
    /// </summary>
    private async void ShowRevealed(bool animate)
    {
        if (_reading == null) return;
        var zen = ZenBox.IsChecked == true;
        StageTitle.Text = _spread.Emoji + " " + _spread.Name;
        StageSub.Text = _reading.Question.Length > 0 ? "“" + _reading.Question + "”" : "Your reading";
        Meanings.Children.Clear();

        for (var i = 0; i < _reading.Cards.Count; i++)
        {
            var d = _reading.Cards[i];
            var card = Tarot.Deck[d.CardId];
            // With animation on, each card waits 420 ms before turning over, so a three-card
            // spread takes about 1.3 s to reveal.
            if (animate) await Task.Delay(420);
            // Zen mode passes zen so slot labels are set smaller; in that mode the meaning rows
            // below are skipped as well.
            Picked.Children[i] = Slot(Face(card, d.Reversed, 96), _spread.Positions[i] + (d.Reversed ? "\n↺ reversed" : ""), zen);
        }

        // The yes/no spread reads its answer only from the first card, and YES, NO and any other
        // answer each get their own text and background colours.
        if (_spread.Id == "yesno")
        {
            var d = _reading.Cards[0];
            var answer = Tarot.YesNo(Tarot.Deck[d.CardId], d.Reversed);
            AnswerText.Text = answer;
            AnswerText.Foreground = answer == "YES" ? Green : answer == "NO" ? Red : Amber;
            AnswerBox.Background = answer == "YES" ? B("#14321F") : answer == "NO" ? B("#3A1518") : B("#33280F");
            AnswerBox.IsVisible = true;
        }

        // The market chart check is awaited before the meaning rows, so in the market spread those
        // rows appear only after the chart text is set.
        if (_spread.Id == "market") await ShowChartTruthAsync();

        if (!zen)
            for (var i = 0; i < _reading.Cards.Count; i++)
                Meanings.Children.Add(MeaningRow(
                    _spread.Positions[i], Tarot.Deck[_reading.Cards[i].CardId],
                    _reading.Cards[i].Reversed, moneyFirst: _spread.Id is "money" or "market"));

        AiButton.IsVisible = true;
        // An AI text already stored on the reading is shown straight away rather than fetched
        // again.
        if (_reading.Ai.Length > 0) { AiText.Text = _reading.Ai; AiBox.IsVisible = true; }
    }

    /// <summary>
    /// Builds one row: a small card face in the first column, a 14 px gap, and the text stack in
    /// the stretching third column.
    /// </summary>
    private Control MeaningRow(string position, TarotCard c, bool reversed, bool moneyFirst)
    {
        var text = new StackPanel { Spacing = 3 };
        text.Children.Add(new TextBlock { Text = position.ToUpperInvariant(), Classes = { "label" } });
        text.Children.Add(new TextBlock { Text = c.Name + (reversed ? " · reversed" : ""), FontSize = 16, FontWeight = FontWeight.Bold });
        text.Children.Add(new TextBlock { Text = c.Keywords, Foreground = Amber, FontSize = 12 });
        text.Children.Add(new TextBlock { Text = reversed ? c.Reversed : c.Upright, TextWrapping = TextWrapping.Wrap, FontSize = 13 });
        text.Children.Add(new TextBlock { Text = "💰 " + c.Money, TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = moneyFirst ? Green : Muted });

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,14,*") };
        grid.Children.Add(Face(c, reversed, 54));
        Grid.SetColumn(text, 2);
        grid.Children.Add(text);

        return new Border { Background = B("#121821"), CornerRadius = new CornerRadius(10), Padding = new Thickness(12), Child = grid };
    }

    /// <summary>
    /// Compares the last drawn card with a year of daily prices for the entered ticker; fewer than
    /// 60 candles counts as no history.
    /// </summary>
    private async Task ShowChartTruthAsync()
    {
        var sym = TickerBox.Text?.Trim().ToUpperInvariant() ?? "";
        ChartBox.IsVisible = true;
        ChartText.Text = "Checking what " + sym + "'s chart says…";
        try
        {
            var candles = await History.DailyAsync(sym, "1y");
            if (candles.Count < 60) { ChartText.Text = "Couldn't find price history for " + sym + "."; return; }
            var close = candles.Select(c => c.Close).ToArray();
            var last = close[^1];
            // Only the final value of the 50-day average and the 14-period RSI is used.
            var sma50 = Indicators.Sma(close, 50)[^1];
            var rsi = Indicators.Rsi(close, 14)[^1];
            // The change over about three months compares the last close with the close 63 bars
            // earlier, clamped to the first bar, e.g. 110 against 100 gives +10.0%.
            var three = (last / close[Math.Max(0, close.Length - 64)] - 1) * 100;
            // Uptrend needs the price above its 50-day average and a positive three-month change,
            // downtrend needs both the other way, and anything else is reported as mixed.
            var up = last > sma50 && three > 0;
            var down = last < sma50 && three < 0;
            var lastCard = Tarot.Deck[_reading!.Cards[^1].CardId];
            // Only the last card's orientation sets the lean: reversed means caution, upright a
            // hopeful outcome.
            var cardLean = _reading!.Cards[^1].Reversed ? "caution" : "a hopeful outcome";

            ChartText.Text = $"📈 The real chart for {sym}: {last:N2}, {three:+0.0;-0.0}% over 3 months, {(last > sma50 ? "above" : "below")} its 50-day average, RSI {rsi:0}.\n" +
                             $"The cards ({lastCard.Name}) lean toward {cardLean}; the chart shows {(up ? "an uptrend" : down ? "a downtrend" : "a mixed picture")}. " +
                             $"When they disagree, trust the chart. 😉 For fun only, not financial advice.";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or KeyNotFoundException)
        {
            // Network, timeout, JSON and missing-key failures are caught and shown as a message;
            // any other exception still propagates.
            ChartText.Text = "Couldn't load " + sym + "'s chart right now.";
        }
    }

    private void ShowDaily()
    {
        // Shows the card Tarot.DailyCard returns, at a larger 190 px size, with its reversed or
        // upright meaning.
        var card = Tarot.DailyCard();
        var c = Tarot.Deck[card.CardId];
        DailyCardHost.Children.Clear();
        DailyCardHost.Children.Add(Face(c, card.Reversed, 190));
        DailyDate.Text = "YOUR CARD FOR " + DateTime.Today.ToString("dddd, MMMM d").ToUpperInvariant();
        DailyName.Text = c.Name + (card.Reversed ? " (reversed)" : "");
        DailyKeys.Text = c.Keywords;
        DailyText.Text = card.Reversed ? c.Reversed : c.Upright;
        DailyMoney.Text = "💰 " + c.Money;
    }

    private void MeaningSearch_Changed(object? sender, TextChangedEventArgs e) => ShowMeanings();

    /// <summary>
    /// Returns without doing anything while MeaningGrid is null, then rebuilds the whole grid on
    /// every search change.
    /// </summary>
    private void ShowMeanings()
    {
        if (MeaningGrid == null) return;
        var q = MeaningSearch.Text?.Trim() ?? "";
        MeaningGrid.Children.Clear();
        // A card is shown when the suit filter is "All" or matches its suit, and when the query is
        // empty or appears, ignoring case, in its name or keywords.
        foreach (var c in Tarot.Deck.Where(c => (_suitFilter == "All" || c.Suit == _suitFilter)
                                                && (q.Length == 0 || c.Name.Contains(q, StringComparison.OrdinalIgnoreCase) || c.Keywords.Contains(q, StringComparison.OrdinalIgnoreCase))))
        {
            var text = new StackPanel { Spacing = 3, Width = 300 };
            text.Children.Add(new TextBlock { Text = c.Name, FontWeight = FontWeight.Bold, FontSize = 15 });
            text.Children.Add(new TextBlock { Text = c.Keywords, Foreground = Amber, FontSize = 11.5, TextWrapping = TextWrapping.Wrap });
            text.Children.Add(new TextBlock { Text = "▲ " + c.Upright, FontSize = 12, TextWrapping = TextWrapping.Wrap });
            text.Children.Add(new TextBlock { Text = "▼ " + c.Reversed, FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = B("#C9D1D9") });
            text.Children.Add(new TextBlock { Text = "💰 " + c.Money, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Foreground = Green });

            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,12,Auto") };
            // Meaning cards are always drawn upright, because both meanings are listed as text.
            grid.Children.Add(Face(c, false, 78));
            Grid.SetColumn(text, 2);
            grid.Children.Add(text);

            MeaningGrid.Children.Add(new Border { Classes = { "card" }, Padding = new Thickness(12), Margin = new Thickness(0, 0, 12, 12), Child = grid });
        }
    }

    // ---- quiz ----

    private void NextQuiz()
    {
        // Picks a random card, shows its face, and resets the result, options and Next button for
        // a new question.
        _quizCard = Tarot.Deck[Random.Shared.Next(Tarot.Deck.Count)];
        QuizCardHost.Children.Clear();
        QuizCardHost.Children.Add(Face(_quizCard, false, 170));
        QuizQ.Text = $"What does {_quizCard.Name} mean when it's upright?";
        // The best streak is read from the saved store, so it carries over between sessions.
        QuizScore.Text = $"STREAK {_quizStreak} · BEST {Tarot.Load().QuizBest}";
        QuizResult.Text = "";
        QuizNext.IsVisible = false;
        QuizOptions.Children.Clear();

        // 4 options: the right card + 3 from the same suit or the same rank
        var choices = Tarot.Deck.Where(c => c.Id != _quizCard.Id && c.Suit == _quizCard.Suit || c.Rank == _quizCard.Rank && c.Id != _quizCard.Id)
                                .OrderBy(_ => Random.Shared.Next()).Take(3).ToList();
        // The right card is added after the distractors are taken, then all options are shuffled
        // again so its place varies; if fewer than three cards share the suit or rank, fewer
        // options appear.
        choices.Add(_quizCard);
        foreach (var c in choices.OrderBy(_ => Random.Shared.Next()))
        {
            var btn = new Button
            {
                Content = new TextBlock { Text = c.Upright, TextWrapping = TextWrapping.Wrap },
                Classes = { "btn" },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(12, 8),
                Tag = c
            };
            // Each button's Tag holds its card, which Answer compares against the quiz card by
            // reference to find the right option.
            btn.Click += (_, _) => Answer(btn, c);
            QuizOptions.Children.Add(btn);
        }
    }

    private void Answer(Button btn, TarotCard chosen)
    {
        // Once Next is visible the question is answered, so further clicks are ignored until
        // NextQuiz hides it again.
        if (QuizNext.IsVisible || _quizCard == null) return;
        var correct = chosen.Id == _quizCard.Id;
        foreach (var b in QuizOptions.Children.OfType<Button>())
        {
            if (b.Tag == _quizCard) b.BorderBrush = Green;
            // Only the right option and the clicked one get a border; the right one is green, and
            // a wrong click is then turned red.
            b.BorderThickness = new Thickness(b.Tag == _quizCard || b == btn ? 2 : 0);
        }
        if (!correct) btn.BorderBrush = Red;

        // A correct answer adds one to the streak and a wrong one resets it to zero.
        _quizStreak = correct ? _quizStreak + 1 : 0;
        var store = Tarot.Load();
        // The store is written only when the streak beats the saved best.
        if (_quizStreak > store.QuizBest) { store.QuizBest = _quizStreak; Tarot.Save(store); }
        QuizResult.Foreground = correct ? Green : Red;
        QuizResult.Text = correct
            ? "✔ Correct! Keywords: " + _quizCard.Keywords + "."
            : $"✘ Not quite. {_quizCard.Name} means: {_quizCard.Upright} (That one was {chosen.Name}.)";
        QuizScore.Text = $"STREAK {_quizStreak} · BEST {store.QuizBest}";
        QuizNext.IsVisible = true;
    }

    private void QuizNext_Click(object? sender, RoutedEventArgs e) => NextQuiz();

    // ---- numerology ----

    private void Num_Click(object? sender, RoutedEventArgs e)
    {
        NumMsg.Text = "";
        NumCards.Children.Clear();
        // Nothing is computed without a birth date; the message and earlier cards are already
        // cleared.
        if (NumDob.SelectedDate is not { } dob) { NumMsg.Text = "Pick your date of birth."; return; }

        var name = NumName.Text?.Trim() ?? "";
        var rows = new List<(string, int, string)> { ("LIFE PATH", Tarot.LifePath(dob), "Who you are on your journey (from your birth date).") };
        // Name-based numbers need at least two letters in the name; otherwise only life path and
        // personal year appear.
        if (name.Count(char.IsLetter) >= 2)
        {
            rows.Add(("EXPRESSION", Tarot.Expression(name), "Your natural talents (from your full name)."));
            rows.Add(("SOUL URGE", Tarot.SoulUrge(name), "What your heart wants (from the vowels in your name)."));
        }
        var year = Tarot.PersonalYear(dob);

        foreach (var (title, n, note) in rows)
        {
            // A number with no entry falls back to empty name, text and money strings, so the card
            // still shows the number.
            var (nm, txt, mon) = Tarot.Numbers.GetValueOrDefault(n, ("", "", ""));
            NumCards.Children.Add(NumCard(title, n, nm, note + " " + txt, "💰 " + mon));
        }
        // The personal year card has no name or money line, because NumCard skips empty strings.
        NumCards.Children.Add(NumCard($"PERSONAL YEAR {DateTime.Today.Year}", year, "", Tarot.YearMeaning.GetValueOrDefault(year, ""), ""));
    }

    private Control NumCard(string title, int n, string name, string text, string money)
    {
        var p = new StackPanel { Spacing = 4, Width = 250 };
        p.Children.Add(new TextBlock { Text = title, Classes = { "label" } });
        p.Children.Add(new TextBlock { Text = n.ToString(), FontSize = 46, FontWeight = FontWeight.Black, Foreground = B(DeckTheme.accent) });
        if (name.Length > 0) p.Children.Add(new TextBlock { Text = name, FontWeight = FontWeight.Bold, FontSize = 15 });
        p.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 12.5 });
        if (money.Length > 0) p.Children.Add(new TextBlock { Text = money, TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = Green });
        return new Border { Classes = { "card" }, Padding = new Thickness(16), Margin = new Thickness(0, 0, 12, 12), Child = p };
    }

    // ---- history ----

    private void ShowHistory()
    {
        var store = Tarot.Load();
        // Readings are listed newest first, with reversed cards marked by ↺.
        HistoryList.ItemsSource = store.Readings.AsEnumerable().Reverse().Select(r => new TarotHistoryRow(
            r.Time.ToString("ddd MMM d, h:mm tt"),
            r.Spread,
            r.Question.Length > 0 ? "“" + r.Question + "”" : "(no question)",
            string.Join(" · ", r.Cards.Select(d => Tarot.Deck[d.CardId].Name + (d.Reversed ? " ↺" : "")))
        )).ToList();
        // An empty store shows a single placeholder row in place of an empty list.
        if (store.Readings.Count == 0)
            HistoryList.ItemsSource = new[] { new TarotHistoryRow("No readings yet", "", "Do a reading and it's saved here.", "") };
    }
}
