/*
 * Shows an about dialog whose constructor fills its text fields from version, licensing and
 * install state. It also lets the user open the guide or data folder, install through a modal
 * InstallWindow, or uninstall with two clicks. Installed and Uninstalled record what happened and
 * can be read after the window closes.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;

namespace TalnoVio.Desktop;

public partial class AboutWindow : Window
{
    public bool Installed { get; private set; }
    public bool Uninstalled { get; private set; }
    /// <summary>
    /// Set by the first Uninstall click so the next click performs the removal; nothing here resets
    /// it.
    /// </summary>
    private bool _confirmUninstall;

    public AboutWindow() : this("") { }

    public AboutWindow(string mode)
    {
        InitializeComponent();
        VersionText.Text = "v" + AppInfo.Version;
        var li = Licensing.Current;
        // Free tier shows FREE, marked when the key expired; other tiers show badge and owner,
        // plus an "until" date only when Expires has a value.
        LicenseText.Text = li.Effective == LicenseTier.Free ? (li.Expired ? "FREE (key expired)" : "FREE")
            : li.Badge + " · " + li.Owner + (li.Expires is { } x ? $" · until {x:MMM d, yyyy}" : "");
        ModeText.Text = mode.Length > 0 ? mode : "—";
        // The install is Windows-only; elsewhere THRONE runs from where it was unpacked.
        InstallText.Text = Installer.IsInstalled ? "Yes · " + Installer.Dir
            : (OperatingSystem.IsWindows() ? "No · running from " : "Runs from ") + AppContext.BaseDirectory;
        DataText.Text = BotHost.UserDataDir;
        // Install is offered only on Windows before installing; Uninstall shows whenever
        // installed, though its handler returns early off Windows.
        InstallButton.IsVisible = OperatingSystem.IsWindows() && !Installer.IsInstalled;
        UninstallButton.IsVisible = Installer.IsInstalled;
    }

    private void DragWindow(object sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) BeginMoveDrag(e);
    }

    private void Guide_Click(object sender, RoutedEventArgs e) =>
        Shell.Open("https://docs.example/guide");
    private void Data_Click(object sender, RoutedEventArgs e)
    {
        // Creating the folder first means there is a folder to open on first use.
        System.IO.Directory.CreateDirectory(BotHost.UserDataDir);
        Shell.Open(BotHost.UserDataDir);
    }
    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        // Installed is set and this window closed only when the install dialog returns true.
        if (await new InstallWindow().ShowDialog<bool>(this)) { Installed = true; Close(); }
    }
    private void Uninstall_Click(object sender, RoutedEventArgs e)
    {
        if (!OperatingSystem.IsWindows()) return;
        // Two clicks: the first asks for confirmation, the second removes.
        if (!_confirmUninstall)
        {
            _confirmUninstall = true;
            Msg.Foreground = Brushes.Orange;
            Msg.Text = "Press Uninstall again to remove THRONE from this PC. "
                     + "Your settings, keys and history in Documents\\TalnoVio are kept.";
            return;
        }
        Installer.Uninstall();
        Uninstalled = true;
        Msg.Foreground = Brushes.LightGreen;
        Msg.Text = "THRONE was uninstalled. It closes when you press Close.";
        // Both buttons hide so this window cannot start another install or uninstall.
        UninstallButton.IsVisible = InstallButton.IsVisible = false;
    }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
