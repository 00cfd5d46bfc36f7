/*
 * Draws a scrolling chart of two rate series, download in cyan and upload in amber, as filled
 * areas with outlines. Push appends one sample to each series, trims both to Capacity and asks for
 * a redraw. OnRender then finds one vertical scale that fits both series, draws grid lines and
 * rate labels when ShowLabels is set, and hands each series to DrawSeries. Samples are
 * right-aligned, so the newest value always sits at the right edge and older values scroll left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using ValroRio.Core;

namespace ValroRio.Controls;

public sealed class LiveChart : FrameworkElement
{
    public int Capacity { get; set; } = 120;
    public bool ShowLabels { get; set; } = true;
    /// <summary>
    /// Push adds one value to each list and trims both to the same limit, so the two lists stay the
    /// same length and share x positions.
    /// </summary>
    readonly List<double> _down = new(), _up = new();

    public void Push(double downBps, double upBps)
    {
        _down.Add(downBps);
        _up.Add(upBps);
        while (_down.Count > Capacity) _down.RemoveAt(0);
        while (_up.Count > Capacity) _up.RemoveAt(0);
        // Requests a new OnRender pass so the added sample shows up.
        InvalidateVisual();
    }

    public void Clear() { _down.Clear(); _up.Clear(); InvalidateVisual(); }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        // Below 20 pixels in either direction nothing is drawn, not even the transparent
        // background.
        if (w < 20 || h < 20) return;
        // The transparent rectangle makes the whole area respond to hit testing, not only the
        // painted lines.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));

        // DefaultIfEmpty stops Max from throwing on an empty list, and the floor of 1 keeps later
        // divisions by max finite.
        double max = Math.Max(1, Math.Max(_down.DefaultIfEmpty(0).Max(), _up.DefaultIfEmpty(0).Max()));
        // Rounds the scale up so each quarter gridline gets a round label. For example, a peak of
        // 730 becomes Nice(5840) = 10000, and 10000 / 8 = 1250, so the labels read 0, 312.5, 625,
        // 937.5 and 1250.
        max = Nice(max * 8) / 8;
        // Leaves an 84 pixel left margin for the rate labels, or only 2 pixels when labels are
        // off.
        double inset = ShowLabels ? 84 : 2;
        var plot = new Rect(inset, 6, Math.Max(1, w - inset - 4), Math.Max(1, h - 12));

        if (ShowLabels) {
        double ppd = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        for (int i = 0; i <= 4; i++)
        {
            double y = plot.Bottom - plot.Height * i / 4;
            // The i == 0 line is the bottom axis and uses the stronger pen.
            dc.DrawLine(i == 0 ? AxisPen : GridPen, new Point(plot.Left, y), new Point(plot.Right, y));
            var t = new FormattedText(Format.Bits(max * i / 4), System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, Face, 10.5, LabelBrush, ppd);
            // Right-aligns each label 10 pixels left of the plot and centres it on its gridline.
            dc.DrawText(t, new Point(inset - t.Width - 10, y - t.Height / 2));
        }
        for (int s = 30; s < Capacity; s += 30)
        {
            // Uses the same spacing as DrawSeries, so each vertical line marks 30, 60 and further
            // samples back from the newest. With Capacity 120 the first line sits 30/119 of the
            // width from the right edge.
            double x = plot.Right - plot.Width * s / (Capacity - 1);
            dc.DrawLine(GridPen, new Point(x, plot.Top), new Point(x, plot.Bottom));
        }
        }

        DrawSeries(dc, _down, plot, max, DownFill, DownGlow, DownPen);
        DrawSeries(dc, _up, plot, max, UpFill, UpGlow, UpPen);
    }

    void DrawSeries(DrawingContext dc, List<double> data, Rect r, double max, Brush? fill, Pen glow, Pen pen)
    {
        if (data.Count < 2) return;
        // Spacing comes from Capacity, not from the sample count, so a half-full buffer fills only
        // the right half of the plot.
        double step = r.Width / Math.Max(1, Capacity - 1);
        double x0 = r.Right - (data.Count - 1) * step;
        // Values above max are clamped to the top edge of the plot.
        Point P(int i) => new(x0 + i * step, r.Bottom - Math.Min(1, data[i] / max) * r.Height);

        var fg = new StreamGeometry();
        using (var c = fg.Open())
        {
            // The closed fill figure starts on the baseline under the first sample, runs through
            // every sample and ends on the baseline at the right edge, where the last sample also
            // lies.
            c.BeginFigure(new Point(x0, r.Bottom), true, true);
            for (int i = 0; i < data.Count; i++) c.LineTo(P(i), false, false);
            c.LineTo(new Point(r.Right, r.Bottom), false, false);
        }
        fg.Freeze();
        dc.DrawGeometry(fill, null, fg);

        var line = new StreamGeometry();
        using (var c = line.Open())
        {
            c.BeginFigure(P(0), false, false);
            for (int i = 1; i < data.Count; i++) c.LineTo(P(i), true, true);
        }
        line.Freeze();
        // The wide, faint glow pen is drawn first so the thin pen lands on top of it.
        if (ShowLabels) dc.DrawGeometry(null, glow, line);
        dc.DrawGeometry(null, pen, line);
        // Marks the newest sample with a small dot.
        if (ShowLabels) dc.DrawEllipse(pen.Brush, null, P(data.Count - 1), 3, 3);
    }

    static Brush Fill(Color c)
    {
        // The gradient runs from alpha 90 at the top down to fully transparent at the bottom.
        var g = new LinearGradientBrush(Color.FromArgb(90, c.R, c.G, c.B), Color.FromArgb(0, c.R, c.G, c.B), 90);
        g.Freeze(); return g;
    }
    static double Nice(double v)
    {
        // Rounds v up to 1, 2, 5 or 10 times its power of ten. For example, 5840 gives p = 1000
        // and n = 5.84, which rounds up to 10000. v must be positive, and here it is always at
        // least 8.
        double p = Math.Pow(10, Math.Floor(Math.Log10(v)));
        double n = v / p;
        return (n <= 1 ? 1 : n <= 2 ? 2 : n <= 5 ? 5 : 10) * p;
    }
    /// <summary>
    /// Freezing makes the shared static brushes and pens immutable and usable from any thread.
    /// </summary>
    static T Frozen<T>(T f) where T : Freezable { f.Freeze(); return f; }

    static readonly Color Cyan = Color.FromRgb(0, 229, 255), Amber = Color.FromRgb(255, 176, 32);
    static readonly Brush DownFill = Fill(Cyan), UpFill = Fill(Amber);
    static readonly Pen DownPen = Frozen(new Pen(new SolidColorBrush(Cyan), 1.6) { LineJoin = PenLineJoin.Round });
    static readonly Pen UpPen = Frozen(new Pen(new SolidColorBrush(Amber), 1.6) { LineJoin = PenLineJoin.Round });
    static readonly Pen DownGlow = Frozen(new Pen(new SolidColorBrush(Color.FromArgb(45, 0, 229, 255)), 7) { LineJoin = PenLineJoin.Round });
    static readonly Pen UpGlow = Frozen(new Pen(new SolidColorBrush(Color.FromArgb(45, 255, 176, 32)), 7) { LineJoin = PenLineJoin.Round });
    static readonly Pen GridPen = Frozen(new Pen(new SolidColorBrush(Color.FromArgb(28, 0, 229, 255)), 1) { DashStyle = new DashStyle(new[] { 2.0, 4.0 }, 0) });
    static readonly Pen AxisPen = Frozen(new Pen(new SolidColorBrush(Color.FromArgb(70, 0, 229, 255)), 1));
    static readonly Brush LabelBrush = Frozen(new SolidColorBrush(Color.FromRgb(111, 147, 168)));
    static readonly Typeface Face = new("Cascadia Mono, Consolas");
}
