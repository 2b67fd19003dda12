using Avalonia.Controls;

namespace TalnoVio.Desktop;

/// <summary>
/// Hands-free running: with the window hidden to the tray the bot keeps trading. THRONE has no tray
/// icon, so nothing could show a hidden window's menu, quit it or switch hands-free on: the mode stays
/// off, closing the window quits, and there is no hands-free work for the live timer to tick.
/// </summary>
public static class HandsFree
{
    /// <summary>True when closing <paramref name="window"/> should only hide it; never without a tray.</summary>
    public static bool HideInsteadOfClose(Window window) => false;

    /// <summary>The hands-free pass of the live timer; with the mode off there is nothing to run.</summary>
    public static Task TickAsync(BotHost? host) => Task.CompletedTask;
}
