using Avalonia;
using Avalonia.Media;

namespace TalnoVio.Desktop;

public sealed partial class LineChart
{
    /// <summary>Candle bodies with wicks (or OHLC bars: a high-low stem with the open ticked left and
    /// the close right), green when a bar closes at or above its open, and the volume pane of height
    /// <paramref name="volH"/> ending at <paramref name="bottom"/> when it is shown.</summary>
    private static void DrawCandles(DrawingContext ctx, IReadOnlyList<ChartPoint> pts, double slot, double w, double bottom, double volH,
        Func<int, double> X, Func<double, double> Y, Func<int, double> Open, Func<int, double> High, Func<int, double> Low, bool bars)
    {
        IBrush up = new SolidColorBrush(Up), down = new SolidColorBrush(Down);
        double body = Math.Clamp(slot * 0.7, 1, 24), stroke = Math.Clamp(slot * 0.12, 1, 2);
        double maxVol = volH > 0 ? pts.Max(p => p.Volume) : 0;
        for (int i = 0; i < pts.Count; i++)
        {
            double o = Open(i), c = pts[i].Value, x = X(i);
            var brush = c >= o ? up : down;
            var pen = new Pen(brush, stroke);
            if (maxVol > 0 && pts[i].Volume > 0)
            {
                double vh = pts[i].Volume / maxVol * volH;
                ctx.FillRectangle(new SolidColorBrush(c >= o ? Up : Down, 0.45), new Rect(x - body / 2, bottom - vh, body, vh));
            }
            ctx.DrawLine(pen, new Point(x, Y(High(i))), new Point(x, Y(Low(i))));
            if (bars)
            {
                ctx.DrawLine(pen, new Point(x - body / 2, Y(o)), new Point(x, Y(o)));
                ctx.DrawLine(pen, new Point(x, Y(c)), new Point(x + body / 2, Y(c)));
            }
            else
            {
                // A flat bar still shows a one-pixel body.
                double top = Y(Math.Max(o, c));
                ctx.FillRectangle(brush, new Rect(x - body / 2, top, body, Math.Max(1, Y(Math.Min(o, c)) - top)));
            }
        }
    }
}
