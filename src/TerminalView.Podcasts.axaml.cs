/*
 * Handles episode button clicks in a desktop view by passing the button's address string to a
 * podcast request, and defines init-only models holding a show and its episodes for display.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Throne.Core.Podcasts;
using Throne.Core.Rooms;

namespace TalnoVio.Desktop;

public partial class TerminalView : UserControl
{
    public TerminalView() => InitializeComponent();

    private void Episode_Click(object? sender, RoutedEventArgs e)
    {
        // Only a Button whose Tag holds a string acts; other senders or tag types are ignored.
        if (sender is Button { Tag: string url })
            ThroneRoom.RequestPodcast(url);
    }
}

/// <summary>Models a podcast station shows in Broadcasting.</summary>
public sealed class PodcastShowModel
{
    public string Name { get; init; } = "";
    public string Blurb { get; init; } = "";
    public string Source { get; init; } = "";
    public string Desk { get; init; } = "";
    public Bitmap? Art { get; init; }
    public bool Updated { get; init; }
    /// <summary>
    /// Starts as an empty list, not null, when unset.
    /// </summary>
    public IReadOnlyList<PodcastEpisodeVm> Episodes { get; init; } = [];
}

public sealed class PodcastEpisodeVm
{
    public string Title { get; init; } = "";
    /// <summary>Pre-formatted: date · 42:10.</summary>
    public string When { get; init; } = "";
    public string Url { get; init; } = "";
}
