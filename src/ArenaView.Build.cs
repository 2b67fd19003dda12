using System;
using System.Net.Http;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace TalnoVio.Desktop;

/// <summary>
/// THRONE's multi-agent arena.
///
/// BOARD, FEED, DEBATE and BUILD tabs.
/// BUILD  - a name and a sentence or two of strategy put a new agent in the race; its judgement
///          needs an Anthropic key in Settings.
/// </summary>
public partial class ArenaView : UserControl
{
    private static readonly IBrush Green = B("#22C55E"), Red = B("#F85149"), Amber = B("#F5B83D"), Muted = B("#7D8590"), Blue = B("#58A6FF");
    private static readonly string[] Palette = ["#F5B83D", "#22C55E", "#58A6FF", "#F85149", "#A371F7",
        "#3FB9C5", "#FF7AB6", "#9DA7B3", "#E3B341", "#7EE787", "#79C0FF", "#FFA657"];

    private void SetStatus(string message)
    {
        StatusText.Text = message;
    }

    // --------------------------------------------------------------------------------
    // Building your own. A name, a strategy, and it's in the race with $100,000. Its
    // judgement uses your own AI key.
    // --------------------------------------------------------------------------------
    private async void Create_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var name = NewName.Text?.Trim() ?? "";
        var strategy = NewPersona.Text?.Trim() ?? "";
        // A name of only spaces is refused because both fields are trimmed first; the strategy
        // must be at least 15 characters after trimming.
        if (name.Length == 0 || strategy.Length < 15)
        {
            BuildMsg.Foreground = Red;
            BuildMsg.Text = "Give it a name and describe the strategy in a sentence or two.";
            return;
        }

        // The arena is reloaded from disk just before adding, so the new agent is appended to the
        // latest saved state, not a cached copy.
        var state = Arena.Load();
        var agent = new ArenaAgent
        {
            Id = "my-" + Guid.NewGuid().ToString("N")[..8],
            Name = name,
            Emoji = string.IsNullOrEmpty(NewEmoji.Text) ? "🤖" : NewEmoji.Text.Trim(),
            Brain = "ai",            // the judgement uses YOUR key
            Custom = true,
            Persona = strategy,
            Bio = strategy,
        };
        state.Agents.Add(agent);
        Arena.Save(state);

        BuildMsg.Foreground = Green;
        // The agent is saved even without a key; only the message changes, telling the user to add
        // one.
        BuildMsg.Text = AiResearch.ApiKey(_host?.Config) is null
            ? $"{agent.Emoji} {name} joined the arena. Add an Anthropic key in Settings so it can trade."
            : $"{agent.Emoji} {name} joined the arena with $100,000. It trades in the next round.";
        // The fields clear only after a successful save, so a rejected entry keeps the user's
        // text.
        NewName.Text = "";
        NewPersona.Text = "";

        await RefreshAsync();
    }

    private void ArenaSave_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var state = Arena.Load();
        state.Enabled = ArenaOnBox.IsChecked == true;
        // An unparseable time falls back to 10:30; a parsed one is cut to hours and minutes, so
        // "9:05:30" is stored as "09:05" and any days part is dropped.
        state.RunAt = TimeSpan.TryParse(ArenaTimeBox.Text, out var t) ? $"{t.Hours:00}:{t.Minutes:00}" : "10:30";
        Arena.Save(state);
        BuildMsg.Foreground = Green;
        BuildMsg.Text = state.Enabled ? $"Saved. A round plays every day at {state.RunAt} while THRONE is open." : "Saved. Rounds only play when you press ▶.";
        // The refresh is not awaited; the save and message have already happened.
        _ = RefreshAsync();
    }
}
