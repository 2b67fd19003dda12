/*
 * Shows the current license state and lets the user activate or remove a key. The constructor
 * subscribes Refresh to Licensing.Changed and then renders once, so each later change redraws the
 * heading, subtitle, tier line, colours and deactivate button. The click handlers pass work to
 * Licensing and show the message or outcome in Msg.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace TalnoVio.Desktop;

public partial class LicenseView : UserControl
{
    /// <summary>
    /// Creates a new brush on each call; Color.Parse throws if the hex string is malformed.
    /// </summary>
    static IBrush B(string hex) => new SolidColorBrush(Color.Parse(hex));

    public LicenseView()
    {
        InitializeComponent();
        Licensing.Changed += Refresh;
        Refresh();
    }

    public void ShowLocked(string feature)
    {
        Refresh();
        // Runs after Refresh so this text replaces the default subtitle; for Pro or God the
        // "Licensed to" line stays.
        if (!Licensing.IsPro) SubText.Text = feature + " is a PRO feature. Enter a license key to unlock it.";
        Msg.Text = "";
    }

    void Refresh()
    {
        var li = Licensing.Current;
        HeadText.Text = li.Effective == LicenseTier.God ? "👑 GOD MODE" : li.Effective == LicenseTier.Pro ? "THRONE PRO" : "Unlock THRONE PRO";
        SubText.Text = li.Effective == LicenseTier.Free ? "Everything below the line needs a PRO key." : "Licensed to " + li.Owner + ".";
        // An expired key still reports Effective as Free, so the expiry date is shown in place of
        // the plain FREE label.
        TierText.Text = li.Effective == LicenseTier.God ? "👑 GOD key · " + li.Owner + " · never expires · every feature unlocked"
                      : li.Effective == LicenseTier.Pro ? "PRO · " + li.Owner + " · " + (li.Expires == null ? "lifetime" : "valid until " + li.Expires.Value.ToString("MMM d, yyyy"))
                      : li.Expired ? $"Your key expired on {li.Expires:MMM d, yyyy} - running as FREE" : "FREE version";
        TierText.Foreground = li.Effective == LicenseTier.God ? B("#F5C84C") : li.Effective == LicenseTier.Pro ? B("#22C55E") : B("#9DA7B3");
        TierBox.Background = li.Effective == LicenseTier.God ? B("#33280F") : li.Effective == LicenseTier.Pro ? B("#14321F") : B("#1C2430");
        // Also visible for an expired key, so it can be removed even though the effective tier is
        // Free.
        DeactivateButton.IsVisible = li.Effective != LicenseTier.Free || li.Expired;
    }

    void Activate_Click(object? s, RoutedEventArgs e)
    {
        var ok = Licensing.Activate(KeyBox.Text ?? "", out var msg);
        Msg.Text = msg;
        Msg.Foreground = ok ? B("#22C55E") : B("#F85149");
        // Cleared only on success, so a rejected key stays in the box for editing.
        if (ok) KeyBox.Text = "";
    }

    void Deactivate_Click(object? s, RoutedEventArgs e)
    {
        Licensing.Deactivate();
        Msg.Text = "License removed from this PC.";
        Msg.Foreground = B("#9DA7B3");
    }
}
