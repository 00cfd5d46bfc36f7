/*
 * Renders a 24-hour heatmap with one row for each of the first three StabilityMonitor names.
 * SetData replaces the per-minute records and the end time, then triggers a redraw. OnRender turns
 * each pixel of plot width into one column covering an equal slice of the day. It sums the sent,
 * lost and round-trip figures of the minutes in that slice and colours the cell by loss rate, then
 * by average round-trip time. A tick with a label is drawn every three hours, and the last tick
 * carries fixed text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using ValroRio.Core;

namespace ValroRio.Controls;

public sealed class StabilityStrip : FrameworkElement
{
    static readonly Brush NoData = Frozen(new SolidColorBrush(Color.FromRgb(15, 38, 56)));
    static readonly Brush Good = Frozen(new SolidColorBrush(Color.FromArgb(150, 0, 229, 255)));
    static readonly Brush Slow = Frozen(new SolidColorBrush(Color.FromArgb(200, 155, 140, 255)));
    static readonly Brush SomeLoss = Frozen(new SolidColorBrush(Color.FromRgb(255, 176, 32)));
    static readonly Brush BigLoss = Frozen(new SolidColorBrush(Color.FromRgb(255, 77, 106)));
    static readonly Brush LabelBrush = Frozen(new SolidColorBrush(Color.FromRgb(111, 147, 168)));
    static readonly Pen TickPen = Frozen(new Pen(new SolidColorBrush(Color.FromArgb(50, 0, 229, 255)), 1));
    static readonly Typeface Face = new("Bahnschrift, Segoe UI");

    /// <summary>
    /// Each Minute must be unique, because the dictionary built in OnRender rejects duplicate keys.
    /// Minutes must also have zero seconds to match the lookups.
    /// </summary>
    List<(DateTime Minute, StabilityMinute Data)> _data = new();
    DateTime _end = DateTime.Now;

    public void SetData(List<(DateTime, StabilityMinute)> data, DateTime end)
    {
        _data = data; _end = end; InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (w < 100 || h < 60) return;
        double ppd = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        double labelW = 84, padR = 4;
        double plotW = w - labelW - padR;
        int cols = Math.Max(1, (int)plotW);
        // Splits the height into three rows, leaving 12 pixels for the two 6 pixel gaps and 18
        // pixels below them for the time labels.
        double rowH = (h - 18 - 12) / 3;
        DateTime start = _end.AddHours(-24);
        var map = _data.ToDictionary(x => x.Minute, x => x.Data);

        for (int li = 0; li < 3; li++)
        {
            double top = li * (rowH + 6);
            var lbl = new FormattedText(StabilityMonitor.Names[li].ToUpperInvariant(),
                System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Face, 11, LabelBrush, ppd);
            dc.DrawText(lbl, new Point(0, top + rowH / 2 - lbl.Height / 2));
            for (int c = 0; c < cols; c++)
            {
                // Each column covers 1440 / cols minutes. For example, 720 columns give two
                // minutes per column.
                DateTime t0 = start.AddMinutes(1440.0 * c / cols);
                DateTime t1 = start.AddMinutes(1440.0 * (c + 1) / cols);
                int sent = 0, lost = 0; long rtt = 0;
                // Aggregate over those minutes
                for (DateTime m = new DateTime(t0.Year, t0.Month, t0.Day, t0.Hour, t0.Minute, 0);
                     m < t1; m = m.AddMinutes(1))
                    if (map.TryGetValue(m, out var sm)) { sent += sm.Sent[li]; lost += sm.Lost[li]; rtt += sm.RttSum[li]; }
                Brush b;
                if (sent == 0) b = NoData;
                else
                {
                    double loss = 100.0 * lost / sent;
                    // The average counts only replies that came back, and it is 0 when every probe
                    // was lost.
                    double avg = sent - lost > 0 ? (double)rtt / (sent - lost) : 0;
                    // Loss is checked first. For example, 2 lost out of 60 is 3.3 percent, which
                    // gives SomeLoss whatever the round-trip time.
                    b = loss >= 5 ? BigLoss : loss > 0 ? SomeLoss : avg > 100 ? Slow : Good;
                }
                // The 1.05 width lets neighbouring columns overlap slightly.
                dc.DrawRectangle(b, null, new Rect(labelW + c, top, 1.05, rowH));
            }
        }
        // This is the bottom edge of the third row.
        double axisY = 3 * rowH + 12;
        for (int i = 0; i <= 8; i++)
        {
            double x = labelW + plotW * i / 8;
            dc.DrawLine(TickPen, new Point(x, 0), new Point(x, axisY));
            // Eight 3-hour steps add up to the 24 hours of the plot.
            var t = start.AddHours(3 * i);
            var txt = new FormattedText(i == 8 ? "agora" : t.ToString("HH:mm"),
                System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Face, 10.5, LabelBrush, ppd);
            // Keeps each label inside the control and clear of the row names on the left.
            double tx = Math.Clamp(x - txt.Width / 2, labelW, w - txt.Width);
            dc.DrawText(txt, new Point(tx, axisY + 3));
        }
    }

    static T Frozen<T>(T f) where T : Freezable { f.Freeze(); return f; }
}
