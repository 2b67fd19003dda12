using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace TalnoVio.Desktop;

/// <summary>
/// The Bots panel — a curated catalog of proven trading-bot presets the user
/// can apply in one click, instead of hand-authoring a rule set.
/// </summary>
public partial class BotsView : UserControl
{
    public BotsView()
    {
        InitializeComponent();
        Catalog.ItemsSource = BotCatalog.Presets;
        LoadDiag();
    }

    /// <summary>Shared one-shot loader — re-opening the panel (or another
    /// control calling <see cref="PrimeDiag"/>) reuses it instead of
    /// starting a second probe while the first is still in flight.</summary>
    private static Task<(int v, string idx)>? _diagLoaded;

    /// <summary>
    /// Both probes run together on one pool thread; the hardware index is turned into text there so
    /// the UI only assigns a string.
    /// </summary>
    private static Task<(int v, string idx)> StartLoad()
        => Task.Run(() => (InstanceIdentity.VpnLikelyConnected(),
                           InstanceIdentity.HardwareIndex().ToString()));

    private void LoadDiag()
    {
        // Only the first caller starts the probe; later calls, including PrimeDiag, reuse the same
        // task even after it has finished.
        _diagLoaded ??= StartLoad();
        // The continuation is attached per call, so every panel instance gets its own UI update
        // from the one shared probe; a faulted or cancelled probe leaves the pill and index
        // untouched, and the failed task stays cached, so later opens never retry.
        _diagLoaded.ContinueWith(t =>
        {
            if (!t.IsCompletedSuccessfully) return;
            var (v, idx) = t.Result;
            // Continuations run on a pool thread, so control updates must be posted back to the UI
            // thread.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // The pill shows only for a positive value; zero or a negative value hides it.
                VpnPill.IsVisible = v > 0;
                HwIndex.Text = idx;
            });
        });
    }

    /// <summary>Optional warm-up from <see cref="MainWindow"/> so this panel's
    /// fields are usually filled the instant it opens — the probe still runs
    /// off the UI thread either way.</summary>
    public static void PrimeDiag() => _diagLoaded ??= StartLoad();

    private void UsePreset_Click(object? sender, RoutedEventArgs e)
    {
        // A Tag that is not an int (binding not yet resolved, or a null Index) is ignored rather
        // than treated as preset 0.
        if (sender is not Button b || b.Tag is not int i) return;
        // Assumes Index matches the preset's position in BotCatalog.Presets; if the two drift
        // apart, a different preset is saved or the lookup throws outside the try.
        var bot = BotCatalog.Presets[i];
        try
        {
            // Only the save is guarded; a failure reports the message but leaves the previous
            // status colour in place.
            var p = RulesStorage.SaveBotPreset(bot.Rules);
            // Saving does not change the running bot, which is why the message asks for Stop then
            // Start.
            hostStatus.Text = $"✓ \"{bot.Name}\" applied to this bot ({p}) — click Stop then Start so it takes effect";
            hostStatus.Foreground = new Avalonia.Media.SolidColorBrush(
                Avalonia.Media.Color.Parse("#10B981"));
        }
        catch (Exception ex)
        {
            hostStatus.Text = "Couldn't apply preset: " + ex.Message;
        }
    }
}
