/*
 * Handles the Oracle card draw, the Oracle's replies and the AI interpretation of a spread for
 * TarotView. A click on a fanned card goes to AskPickCard, which fills the next position slot.
 * When every position is filled, it calls AnswerAsync. AnswerAsync builds a reply from the drawn
 * cards, numerology and recent chat, either through the AI or through LocalReading, then posts it
 * and saves it as a new reading. RunAi separately interprets the current _reading and writes the
 * text back into the stored copy. The methods share _askPending, _askDraw, _chat, _reading and
 * _spread.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace TalnoVio.Desktop
{
    public partial class TarotView : UserControl
    {
        /// <summary>
        /// Builds one history row as a bold "When · Spread" title, then the question in italics,
        /// then the muted card list. The bindings are by property name, so they must match
        /// TarotHistoryRow's properties.
        /// </summary>
        static readonly FuncDataTemplate<TarotHistoryRow> HistoryRowTemplate = new((_, _) =>
        {
            var when = new Run();
            when.Bind(Run.TextProperty, new Binding("When"));
            var spread = new Run();
            spread.Bind(Run.TextProperty, new Binding("Spread"));
            var title = new TextBlock { FontWeight = FontWeight.Bold };
            title.Inlines!.Add(when);
            title.Inlines.Add(new Run(" · "));
            title.Inlines.Add(spread);
            var question = new TextBlock { FontStyle = FontStyle.Italic, Foreground = Brush.Parse("#C9D1D9"), TextWrapping = TextWrapping.Wrap };
            question.Bind(TextBlock.TextProperty, new Binding("Question"));
            var cards = new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap };
            cards.Classes.Add("muted");
            cards.Bind(TextBlock.TextProperty, new Binding("Cards"));
            return new StackPanel { Margin = new Thickness(0, 5), Spacing = 2, Children = { title, question, cards } };
        });

        async void AskPickCard(Button btn, TarotCard c, string[] positions)
        {
            var q = _askPending;
            // Ignores clicks when no question is pending or when every position already has a
            // card.
            if (q == null || _askDraw.Count >= positions.Length) return;
            btn.IsEnabled = false;
            btn.Opacity = 0.12;
            // Each drawn card has a 30% chance of being reversed.
            var d = new TarotDraw { CardId = c.Id, Reversed = Random.Shared.NextDouble() < 0.30 };
            // The pick count is the index of the next position. AskCards must already hold one
            // placeholder child per position, because slot j is replaced rather than appended.
            int j = _askDraw.Count;
            _askDraw.Add((d, positions[j]));
            AskCards.Children[j] = Slot(Face(c, d.Reversed, AskCardWidth), positions[j] + (d.Reversed ? "\n↺ reversed" : ""));
            int left = positions.Length - _askDraw.Count;
            // With three positions, the first pick leaves 2, so the title reads "Pick 2 more" and
            // the method returns early.
            if (left > 0) { AskPickTitle.Text = $"Pick {left} more"; return; }
            AskFan.Children.Clear();
            AskPickTitle.IsVisible = false;
            // Cleared before the await, so clicks that arrive while the reply is generated fail
            // the guard above.
            _askPending = null;
            await AnswerAsync(q);
        }

        async void RunAi()
        {
            if (_reading == null) return;
            var apiKey = AiResearch.ApiKey(_host?.Config);
            AiBox.IsVisible = true;
            // Without a key, the box shows a hint and the button is left enabled.
            if (apiKey == null)
            {
                AiText.Text = "Add an Anthropic API key in Settings → AI to get a personal interpretation that weaves all your cards together.";
                return;
            }
            AiButton.IsEnabled = false;
            AiText.Text = "🔮 Reading the cards…";
            // Positions are matched to cards by index, so the spread needs at least as many
            // positions as the reading has cards.
            var lines = _reading.Cards.Select((d, i) => $"{_spread.Positions[i]}: {Tarot.Deck[d.CardId].Name}{(d.Reversed ? " (reversed)" : "")} - {Tarot.Deck[d.CardId].Keywords}");
            try
            {
                var text = await AiResearch.GenerateAsync(apiKey,
                    _host?.Config.Ai.Model is { Length: > 0 } model ? model : "claude-sonnet-5-5",
                    "You are a warm, insightful tarot reader. Interpret the spread as a whole story in 150-250 words of plain text (no markdown), speaking to the querent as 'you'. Tie each position to the question, notice patterns (many Majors, a dominant suit, reversals), and end with one practical suggestion. Tarot is for reflection and entertainment: if the question is about money, investing or health, say briefly that the cards are not advice.",
                    $"Spread: {_spread.Name}\nQuestion: {(_reading.Question.Length > 0 ? _reading.Question : "(general reading)")}\nCards:\n{string.Join("\n", lines)}");
                AiText.Text = text;
                _reading.Ai = text;
                var s = Tarot.Load();
                // The stored reading is found by exact Time. If none matches, only the in-memory
                // _reading keeps the text.
                var saved = s.Readings.FirstOrDefault(r => r.Time == _reading.Time);
                if (saved != null)
                {
                    saved.Ai = text;
                    Tarot.Save(s);
                }
            }
            catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or InvalidOperationException or TaskCanceledException)
            {
                // Only these three exception types are caught, and their message replaces the text
                // in the box.
                AiText.Text = ex.Message;
            }
            finally
            {
                // Runs after success and after a caught failure alike, so the button never stays
                // disabled after those outcomes.
                AiButton.IsEnabled = true;
            }
        }

        async Task AnswerAsync(string q)
        {
            // The button stays disabled until the reply has been posted.
            AskButton.IsEnabled = false;
            var numbers = NumbersLine();
            var cards = string.Join("\n", _askDraw.Select(x => { var c = Tarot.Deck[x.Card.CardId]; return $"- {x.Position}: {c.Name}{(x.Card.Reversed ? " (reversed)" : "")} - {c.Keywords}. {(x.Card.Reversed ? c.Reversed : c.Upright)}"; }));
            string reply;
            var apiKey = AiResearch.ApiKey(_host?.Config);
            if (apiKey is null)
            {
                reply = LocalReading(numbers) + "\n\n(Add an Anthropic API key in Settings → AI for a personal reading that answers your exact question.)";
            }
            else
            {
                // Sends only the last ten messages, each prefixed by speaker role, to keep the
                // prompt bounded.
                var history = string.Join("\n", _chat.TakeLast(10).Select(m => (m.User ? "Querent: " : "Oracle: ") + m.Text));
                try
                {
                    reply = await AiResearch.GenerateAsync(apiKey,
                        _host?.Config.Ai.Model is { Length: > 0 } model ? model : "claude-sonnet-5-5",
                        "You are THRONE's Oracle: a warm, wise tarot reader who also reads numerology. Answer the querent's latest question by weaving together the drawn cards (by position) and their numerology, in 120-220 words of plain text (no markdown). Be specific to their question, kind and honest, end with one practical step. Keep continuity with the conversation. Tarot is for reflection: don't make medical, legal or investment decisions for them - if asked, offer perspective and suggest a professional or THRONE's research tools.",
                        $"Today: {DateTime.Today:dddd, MMMM d, yyyy}\nNumerology: {(numbers.Length > 0 ? numbers : "not given")}\nCards on the table:\n{cards}\n\nConversation so far:\n{history}\n\nAnswer the latest question.");
                }
                catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or InvalidOperationException or TaskCanceledException)
                {
                    // A failed call still yields an answer: the error text followed by the offline
                    // reading.
                    reply = $"The connection to the AI faltered ({ex.Message}). Here's what the cards say on their own:\n\n{LocalReading(numbers)}";
                }
            }
            // The reply goes into _chat so that the next question's history includes it.
            _chat.Add((false, reply));
            AddBubble(false, reply);
            AskButton.IsEnabled = true;
            var s = Tarot.Load();
            // The store is reloaded before the add and save, so each answer is appended as its own
            // "Ask the Oracle" reading next to the readings already saved.
            s.Readings.Add(new TarotReading { Time = DateTime.Now, Spread = "Ask the Oracle", Question = q, Cards = _askDraw.Select(x => x.Card).ToList(), Ai = reply });
            Tarot.Save(s);
        }
    }
}
