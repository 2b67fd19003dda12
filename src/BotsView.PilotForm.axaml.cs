/*
 * Drives the autopilot and trader-following sections of BotsView. It provides a shared badge row
 * template, a loader that fills the autopilot form from one saved state, and two checkbox
 * handlers. LoadPilotAsync reads Autopilot.Load() once, sets every control, the state line and the
 * history list from that snapshot, and then hands off to the run detail and holdings views. Each
 * trader toggle finds the trader by the checkbox Tag and returns early if the saved flag already
 * matches. Otherwise it saves the change and awaits ConfigChanged when a handler is attached.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace TalnoVio.Desktop;

/// <summary>Interactive sections: follow a trader, the autopilot settings and its run history.</summary>
public partial class BotsView : UserControl
{
    /// <summary>Row template: name and detail line on the left, a coloured badge on the right.</summary>
    private static readonly FuncDataTemplate<object> BadgeRowTemplate = new((_, _) =>
    {
        // The star column takes the remaining width, so long names and detail lines trim with an
        // ellipsis, while the Auto column sizes to the badge text.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 6) };

        var text = new StackPanel();
        var name = new TextBlock { FontWeight = FontWeight.Bold, TextTrimming = TextTrimming.CharacterEllipsis };
        // These bindings resolve by property name against each row's item, which must expose Name,
        // Line, Badge, BadgeBg and BadgeFg.
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        text.Children.Add(name);
        var line = new TextBlock { Classes = { "muted" }, FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis };
        line.Bind(TextBlock.TextProperty, new Binding("Line"));
        text.Children.Add(line);
        grid.Children.Add(text);

        var badge = new Border
        {
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(7, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 0, 0),
        };
        Grid.SetColumn(badge, 1);
        badge.Bind(Border.BackgroundProperty, new Binding("BadgeBg"));
        var badgeText = new TextBlock { FontSize = 10.5, FontWeight = FontWeight.Bold };
        badgeText.Bind(TextBlock.TextProperty, new Binding("Badge"));
        badgeText.Bind(TextBlock.ForegroundProperty, new Binding("BadgeFg"));
        badge.Child = badgeText;
        grid.Children.Add(badge);

        return grid;
    });

    /// <summary>Fills the autopilot form, its state line, the run history and the holdings from the saved state.</summary>
    private async Task LoadPilotAsync()
    {
        var state = Autopilot.Load();
        var s = state.Settings;
        PilotOnBox.IsChecked = s.Enabled;
        // Index 0 is auto-execute and index 1 is suggest-only.
        PilotModeBox.SelectedIndex = s.AutoExecute ? 0 : 1;
        PilotBudgetBox.Value = s.Budget;
        PilotPerTradeBox.Value = s.MaxPerTrade;
        PilotTradesBox.Value = s.MaxTradesPerDay;
        PilotTimeBox.Text = s.RunAt;
        PilotStopBox.Value = (decimal)s.StopLossPct;
        PilotKillBox.Value = (decimal)s.KillSwitchPct;
        // Any style other than Careful or Aggressive, including an empty one, selects index 1, the
        // middle option.
        PilotStyleBox.SelectedIndex = s.Style switch
        {
            "Careful" => 0,
            "Aggressive" => 2,
            _ => 1,
        };
        PilotStocksBox.IsChecked = s.AllowStocks;
        PilotCryptoBox.IsChecked = s.AllowCrypto;
        PilotFxBox.IsChecked = s.AllowForex;
        PilotFxRiskBox.Value = (decimal)s.FxRiskPct;
        PilotResumeButton.IsVisible = state.Paused;
        PilotRunButton.IsEnabled = !Autopilot.IsRunning;

        // Paused takes precedence over Enabled. A paused pilot shows red even when it is enabled.
        PilotStateBox.Background = state.Paused ? B("#3A1518") : s.Enabled ? GreenBg : MutedBg;
        // Today's date is formatted as yyyy-MM-dd, so LastRunDay matches only if it is stored in
        // that same format. With no host, the mode label reads "current".
        PilotStateText.Text = state.Paused
            ? "⛔ " + state.PauseReason
            : !s.Enabled
                ? "OFF · turn it on and Save, or press Run now to try one review."
                : $"ON · {(s.AutoExecute ? "trading" : "suggesting")} daily at {s.RunAt} in {_host?.ModeLabel ?? "current"} mode · {(state.LastRunDay == DateTime.Today.ToString("yyyy-MM-dd") ? "today's review done" : "next review today")}";
        PilotStateText.Foreground = state.Paused ? Red : s.Enabled ? Green : Muted;

        // Each run is paired with its original index before reversing, so the newest run is listed
        // first while its row still points into state.Runs. Only actions whose Result is exactly
        // "done" count as trades.
        PilotHistory.ItemsSource = state.Runs
            .Select((r, i) => (Run: r, Index: i))
            .Reverse()
            .Select(x => new PilotRunRow(
                x.Index,
                x.Run.Time.ToString("ddd MMM d · h:mm tt"),
                $"{x.Run.Actions.Count(a => a.Result == "done")} trade(s) · {x.Run.Summary}"))
            .ToList();

        // The remembered selection is kept if it is still in range; otherwise the newest run is
        // shown. For example, with 3 runs and a stored index of 5, index 2 is shown. With no runs,
        // -1 is passed.
        ShowPilotRun(state, _pilotRunIndex >= 0 && _pilotRunIndex < state.Runs.Count ? _pilotRunIndex : state.Runs.Count - 1);
        await ShowPilotHoldingsAsync(state);
    }

    /// <summary>Enables/disables copying for one trader from the list view.</summary>
    private async void TraderCopyToggled(object? sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox { Tag: string addr } cb) return;
        var on = cb.IsChecked == true;
        // If no saved trader has this address, the lookup yields null, which never equals on, so
        // the save still runs.
        if (SavedTraders().FirstOrDefault(t => t.Address == addr)?.Copy == on) return;
        // Every saved entry with this address is updated, duplicates included.
        SaveTraders(l => { foreach (var t in l.Where(t => t.Address == addr)) t.Copy = on; });
        StatusText.Text = on ? "Copying: their new long entries/exits on coins Alpaca lists will be copied while the bot runs (shorts are alert-only)." : "Copying off.";
        if (ConfigChanged != null) await ConfigChanged();
    }

    /// <summary>Toggles whether we alert when this trader trades (the bot does the scanning).</summary>
    private async void TraderAlertsToggled(object? sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox { Tag: string addr } cb) return;
        var on = cb.IsChecked == true;
        // Same guard as for copying: an unchanged Alerts value skips both the save and the
        // ConfigChanged call.
        if (SavedTraders().FirstOrDefault(t => t.Address == addr)?.Alerts == on) return;
        SaveTraders(l => { foreach (var t in l.Where(t => t.Address == addr)) t.Alerts = on; });
        if (ConfigChanged != null) await ConfigChanged();
    }
}
