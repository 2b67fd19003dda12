/*
 * Drives the arena screen. RefreshAsync reloads the saved arena state, writes a status line,
 * rebuilds the leaderboard rows, and then redraws the race and agent panels. Play_Click plays one
 * round while showing progress text, then refreshes the screen, including after a caught failure.
 * Debate_Click asks the agents about a typed topic and lists their stances. Each handler disables
 * its own button while it works.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System.Net.Http;
using System.Text.Json;

namespace TalnoVio.Desktop;

public partial class ArenaView : UserControl
{
    async Task RefreshAsync()
    {
        var state = Arena.Load();
        // The stored day must use the same yyyy-MM-dd form, or the round never counts as done for
        // today.
        var roundDoneToday = state.LastRoundDay == DateTime.Today.ToString("yyyy-MM-dd");
        PlayButton.IsEnabled = !Arena.IsRunning;
        // Counts distinct date keys across all agents, so keys {d1,d2} and {d2,d3} give 3 days.
        var days = state.Agents.SelectMany(a => a.Equity.Keys).Distinct().Count();
        StatusText.Text = Arena.IsRunning
            ? "A round is being played…"
            : $"{state.Agents.Count} agents · {days} trading day(s) so far · "
              + $"{(roundDoneToday ? "today's round is done" : state.Enabled ? $"next round today at {state.RunAt}" : "auto-rounds off")}"
              + " · paper money";
        var board = Arena.Leaderboard(state);
        _loading = true;
        // Ranks 1–3 get medals and amber, and later ranks show their number. The benchmark agent
        // shows "-" against SPY and carries false in the flag after Points. A zero Sharpe or no
        // closed trades also show "-".
        BoardList.ItemsSource = board.Select(x => new ArenaBoardRow(
            x.Agent.Id,
            x.Rank == 1 ? "🥇" : x.Rank == 2 ? "🥈" : x.Rank == 3 ? "🥉" : x.Rank.ToString(),
            x.Rank <= 3 ? Amber : Muted,
            x.Agent.Emoji, x.Agent.Name, x.Agent.Bio.Length > 0 ? x.Agent.Bio : x.Agent.Persona,
            $"${x.EquityNow:N0}",
            $"{x.ReturnPct:+0.00;-0.00}%", x.ReturnPct >= 0 ? Green : Red,
            x.Agent.Brain == "benchmark" ? "-" : $"{x.VsSpyPct:+0.0;-0.0}%",
            x.VsSpyPct >= 0 ? Green : Red,
            x.Sharpe == 0 ? "-" : x.Sharpe.ToString("0.00"),
            $"{x.MaxDdPct:0.0}%",
            x.Closed == 0 ? "-" : $"{x.WinRatePct:0}%",
            x.Points.ToString("N0"),
            x.Agent.Brain != "benchmark",
            x.Agent.Copy,
            x.Agent.CopyUsd)).ToList();
        _loading = false;
        DrawRace(state);
        ShowAgent(state);
        await Task.CompletedTask;
    }

    async void Play_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_host is null) { StatusText.Text = "The bot couldn't load - check Settings."; return; }
        // RefreshAsync re-enables the button from Arena.IsRunning, not this handler.
        PlayButton.IsEnabled = false;
        // Progress posts each message through the context captured here, so status updates reach
        // the UI thread.
        var progress = new Progress<string>(m => { StatusText.Text = m; });
        try
        {
            await Arena.RunRoundAsync(_host, progress);
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or IOException)
        {
            // Surface it rather than dying with a fault log nobody reads.
            StatusText.Text = "Round failed: " + ex.Message;
        }
        await RefreshAsync();
    }

    async void Debate_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var topic = DebateBox.Text?.Trim() ?? "";
        if (topic.Length == 0) return;
        DebateButton.IsEnabled = false;
        DebateMsg.Text = "The agents are arguing…";
        DebateList.ItemsSource = null;
        try
        {
            var rows = await Arena.DebateAsync(_host, topic);
            DebateList.ItemsSource = rows.Select(x => new ArenaDebateRow(
                x.Agent.Emoji, x.Agent.Name, x.Stance,
                x.Stance == "BUY" ? Green : x.Stance == "SELL" ? Red : x.Stance == "VERDICT" ? Amber : Muted,
                x.Argument)).ToList();
            DebateMsg.Text = "Not financial advice - it's a debate.";
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or TaskCanceledException or JsonException)
        {
            DebateMsg.Text = ex.Message;
        }
        finally
        {
            // Runs on success and on caught errors, so the button comes back either way.
            DebateButton.IsEnabled = true;
        }
    }
}
