/*
 * Shows an animated splash screen. A 16 ms timer runs from window open to close and derives every
 * frame from the time elapsed since construction: a sweeping bar, a pulsing glow and crown, and a
 * rotating status message. Text passed to SetStatus is overwritten on the next tick.
 */
using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;

namespace TalnoVio.Desktop;

public partial class SplashWindow : Window
{
    private readonly DispatcherTimer _anim = new() { Interval = TimeSpan.FromMilliseconds(16) };
    private readonly DateTime _start = DateTime.Now;
    private static readonly string[] Steps =
    {
        "Loading markets…",
        "Waking up the bots…",
        "Checking the smart money…",
        "Polishing the crown…",
    };

    public SplashWindow()
    {
        InitializeComponent();
        VersionText.Text = "v" + AppInfo.Version;
        _anim.Tick += (_, _) =>
        {
            double t = (DateTime.Now - _start).TotalSeconds;
            // moving sheen sweeping left to right, looping
            double w = Bar.Parent is Avalonia.Controls.Border b ? b.Bounds.Width : 500;
            // The bar starts 140 px left of the parent, moves 380 px/s and wraps after w+140 px;
            // with w=500 and t=1 the offset is 240.
            Bar.Margin = new Avalonia.Thickness(((t * 380) % (w + 140)) - 140, 0, 0, 0);
            double p = 0.5 + 0.5 * Math.Sin(t * 3.0);                 // 0..1 pulse
            Glow.Opacity = 0.22 + 0.25 * p;
            Crown.RenderTransform = new Avalonia.Media.ScaleTransform(1 + 0.03 * p, 1 + 0.03 * p);
            // Each message is shown for 0.9 s, so t=2 selects step 2.
            int step = (int)(t / 0.9) % Steps.Length;
            StatusText.Text = Steps[step];
        };
        Opened += (_, _) => _anim.Start();
        Closed += (_, _) => _anim.Stop();
    }

    public void SetStatus(string s) => StatusText.Text = s;
}
