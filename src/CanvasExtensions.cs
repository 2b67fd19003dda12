using Avalonia.Controls;

namespace TalnoVio.Desktop;

public static class CanvasExtensions
{
    /// <summary>Places the control on its Canvas and returns it, for use inside Children.Add(…).</summary>
    public static T At<T>(this T control, double left, double top) where T : Control
    {
        Canvas.SetLeft(control, left);
        Canvas.SetTop(control, top);
        return control;
    }
}
