using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using System.IO;
using System.Security;

namespace TalnoVio.Desktop;

// First-run dialog offering to install the app. Windows-only actions.
public partial class InstallWindow : Window
{
    public InstallWindow()
    {
        InitializeComponent();
        Sub.Text = "Just for you, no admin rights · takes a few seconds";
        ToolTip.SetTip(Sub, Installer.Dir);
    }

    private void Install_Click(object? sender, RoutedEventArgs e)
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            // The shortcut is requested only while the checkbox is both visible and ticked; a
            // hidden box counts as unticked even if it stays checked.
            Installer.Install(DesktopBox.IsVisible && DesktopBox.IsChecked == true);
            // Closing with true lets the caller tell a finished install from a decline or a
            // dismissal.
            Close(true);
        }
        // Catch only the failures a machine legitimately hits (disk full, file
        // locked, antivirus, missing access); anything else is a bug and propagates.
        catch (Exception ex) when (
            ex is IOException ||
            ex is UnauthorizedAccessException ||
            ex is SecurityException)
        {
            // The dialog stays open after a failure so the user can read the message and retry or
            // choose "Not now".
            Msg.Text = "Couldn't install: " + ex.Message;
        }
    }

    // "Not now" — remember the decline and close.
    private void Later_Click(object? sender, RoutedEventArgs e)
    {
        // The decline is only recorded on Windows; elsewhere the dialog just closes with false.
        if (OperatingSystem.IsWindows()) Installer.Decline();
        Close(false);
    }

    // No title bar — on Windows an undecorated window won't drag itself, so grab it.
    private void Chrome_Down(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }
}
