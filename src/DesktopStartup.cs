using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

namespace TalnoVio.Desktop;

/// <summary>
/// The desktop start (App.DesktopStartup): the splash, on Windows the install offer while THRONE is not
/// installed and the offer was not declined, then the main window. A link a second launch hands over
/// (SingleInstance) and the start link (throne://…) are taken to the window.
/// </summary>
public static class DesktopStartup
{
    public static string? StartupLink { get; set; }

    public static void Run(IClassicDesktopStyleApplicationLifetime desktop) => _ = RunAsync(desktop);

    private static async Task RunAsync(IClassicDesktopStyleApplicationLifetime desktop)
    {
        var splash = new SplashWindow();
        splash.Show();
        // The splash draws a frame before the main window is built, which holds the UI thread for a while.
        await Avalonia.Rendering.Composition.ElementComposition.GetElementVisual(splash)!.Compositor.RequestCompositionBatchCommitAsync().Rendered;
        if (OperatingSystem.IsWindows() && !Installer.IsInstalled && !Installer.Declined
            && await new InstallWindow().ShowDialog<bool>(splash))
        {
            Installer.LaunchInstalled();
            desktop.Shutdown();
            return;
        }
        var window = new MainWindow();
        desktop.MainWindow = window;
        // The pipe's messages arrive on its own thread.
        SingleInstance.Received += message => Dispatcher.UIThread.Post(() => window.HandleExternal(message));
        window.Opened += (_, _) =>
        {
            splash.Close();
            if (StartupLink is { } link) window.NavigateTo(link);
        };
        window.Show();
    }
}
