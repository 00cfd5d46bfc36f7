/*
 * Draws a channel map for one Wi-Fi band, with one lobe per network. SetData filters the networks
 * by Band5 at call time, sorts them and asks for a repaint; OnRender then draws a dBm grid, a
 * channel axis and the lobes, with each lobe's height set by its RSSI and its SSID above the peak.
 * Band5 must be set before SetData, because changing Band5 alone neither re-filters the list nor
 * repaints.
 */
using ValroRio.Core;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace ValroRio.Controls;

/// <summary>
/// Mapa de canais da banda selecionada: um lóbulo por rede sobre o eixo de
/// canais, com altura pelo sinal (dBm) e o SSID acima do topo.
/// </summary>
public sealed class ChannelChart : FrameworkElement
{
    List<WifiNetwork> _nets = [];

    public bool Band5 { get; set; }

    public void SetData(IEnumerable<WifiNetwork> all)
    {
        // The band strings are matched literally, so networks with any other Band value are
        // dropped. Sorting puts unconnected networks first and weaker before stronger, so
        // connected and stronger lobes are painted last and sit on top.
        _nets = all.Where(n => Band5 ? n.Band == "5 GHz" : n.Band == "2,4 GHz")
            .OrderBy(n => n.Connected).ThenBy(n => n.Rssi).ToList();
        InvalidateVisual();
    }

    /// <summary>
    /// Vertical scale limits in dBm: -30 maps to the top of the plot and -95 to its bottom.
    /// </summary>
    const int Top = -30, Bottom = -95;

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        // Below 120×80 nothing is drawn at all.
        if (w < 120 || h < 80) return;
        // Painting the whole area with a transparent brush makes the element hit-testable
        // everywhere, not only where lobes are drawn.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));
        double dip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // Leaves 52 px on the left for the dBm labels, 6 px at the top and right, and 20 px at the
        // bottom for the channel labels.
        var plot = new Rect(52, 6, w - 52 - 6, h - 6 - 20);

        // RSSI is clamped to the scale before mapping. For example, -43 gives (-30+43)/65 = 0.2,
        // so it sits 20% down the plot.
        double Py(int rssi) => plot.Top + (Top - Math.Clamp(rssi, Bottom, Top)) / (double)(Top - Bottom) * plot.Height;
        FormattedText MakeText(string s, double size, Brush b) =>
            new(s, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Face, size, b, dip);

        // grade dBm a cada 10
        for (int d = -40; d >= -90; d -= 10)
        {
            double y = Py(d);
            dc.DrawLine(GridPen, new Point(plot.Left, y), new Point(plot.Right, y));
            var t = MakeText($"{d} dBm", 10, LabelBrush);
            dc.DrawText(t, new Point(52 - t.Width - 6, y - t.Height / 2));
        }

        // eixo de canais: 2,4 GHz lista CH1–CH13 em escala contínua;
        // 5 GHz lista os canais comuns e os em uso, um ao lado do outro.
        Func<double, double> X;
        IEnumerable<(double ch, string label)> ticks;
        double lobeHalf;
        if (!Band5)
        {
            // Maps channels -1 to 15 across the width, so channel 1 lands at 2/16 and channel 13
            // at 14/16. This leaves room for lobes that reach two channels beyond the first and
            // last ticks.
            X = ch => plot.Left + (ch + 1) / 16.0 * plot.Width;
            ticks = Enumerable.Range(1, 13).Select(c => ((double)c, c.ToString()));
            lobeHalf = 2.0;
        }
        else
        {
            // The common channels are always listed, plus any above 14 that are in use; each gets
            // an equal slot. Channel i in sorted order is centred at (i + 0.5) / count of the
            // width. A channel missing from the index maps to the left edge.
            var chans = Common5.Union(_nets.Select(n => n.Channel)).Where(c => c > 14).Distinct().Order().ToList();
            var index = chans.Select((c, i) => (c, i)).ToDictionary(x => x.c, x => x.i);
            X = ch => plot.Left + (index.TryGetValue((int)Math.Round(ch), out int i) ? i + .5 + (ch - Math.Round(ch)) : 0) / chans.Count * plot.Width;
            ticks = chans.Select(c => ((double)c, c.ToString()));
            lobeHalf = .42;
        }
        foreach (var (ch, s) in ticks)
        {
            var t = MakeText(s, 10, LabelBrush);
            dc.DrawText(t, new Point(X(ch) - t.Width / 2, plot.Bottom + 4));
        }

        if (_nets.Count == 0)
        {
            var v = MakeText("Nenhuma rede nesta banda", 12, LabelBrush);
            dc.DrawText(v, new Point(plot.Left + plot.Width / 2 - v.Width / 2, plot.Top + plot.Height / 2 - v.Height / 2));
            return;
        }

        int sig = 0;
        // Networks with channel 0 or below get no lobe, though they still count toward the
        // empty-band check above.
        foreach (var n in _nets.Where(n => n.Channel > 0))
        {
            // A connected network is always cyan. The others take the seven palette colours in
            // drawing order, and only they advance the counter.
            var color = n.Connected ? Cyan : Palette[sig++ % Palette.Length];
            double yp = Py(n.Rssi);
            double x1, x2, xa, xb; // lóbulo: largura do canal, topo na largura transmitida
            if (!Band5)
            {
                x1 = X(n.Channel - lobeHalf); x2 = X(n.Channel + lobeHalf);
                xa = X(n.Channel - 1); xb = X(n.Channel + 1);
            }
            else
            {
                // Each 5 GHz lobe is 0.84 of a slot wide at the base and 0.44 of a slot at its
                // flat top.
                double slot = plot.Width / Math.Max(1, ticks.Count()); // largura de um canal no eixo
                double cx = X(n.Channel);
                x1 = cx - slot * lobeHalf; x2 = cx + slot * lobeHalf;
                xa = cx - slot * 0.22; xb = cx + slot * 0.22;
            }
            // The inner Bezier control point sits 30% of the way from the base corner toward the
            // top corner, which shapes the flanks.
            double curve = 0.3;

            var geo = new StreamGeometry();
            using (var g = geo.Open())
            {
                // The figure is left open, but because it is filled, the fill closes along the
                // baseline while no stroke is drawn there.
                g.BeginFigure(new Point(x1, plot.Bottom), isFilled: true, isClosed: false);
                g.BezierTo(new Point(x1 + (xa - x1) * curve, yp), new Point(xa, yp), new Point(xa, yp), isStroked: true, isSmoothJoin: true);
                g.LineTo(new Point(xb, yp), isStroked: true, isSmoothJoin: true);
                g.BezierTo(new Point(xb, yp), new Point(x2 - (x2 - xb) * curve, yp), new Point(x2, plot.Bottom), isStroked: true, isSmoothJoin: true);
            }
            geo.Freeze();

            // Connected networks get a denser fill (alpha 60 vs 28), an opaque outline (255 vs
            // 170) and a thicker pen (2.2 vs 1.2).
            var fill = new SolidColorBrush(Color.FromArgb(n.Connected ? (byte)60 : (byte)28, color.R, color.G, color.B));
            var pen = new Pen(new SolidColorBrush(Color.FromArgb(n.Connected ? (byte)255 : (byte)170, color.R, color.G, color.B)), n.Connected ? 2.2 : 1.2);
            fill.Freeze(); pen.Freeze();
            dc.DrawGeometry(fill, pen, geo);

            // SSID acima do topo do lóbulo
            string ssid = n.SsidText.Length > 18 ? n.SsidText[..17] + "…" : n.SsidText;
            var t = MakeText(ssid, n.Connected ? 11.5 : 10, pen.Brush);
            // The label is kept inside the plot, so it does not rise above the top for signals
            // near -30 dBm.
            dc.DrawText(t, new Point((xa + xb) / 2 - t.Width / 2, Math.Max(plot.Top, yp - t.Height - 1)));
        }
    }

    /// <summary>
    /// Freezes a freezable and returns it, so the static brushes and pens can be built inline.
    /// </summary>
    static T Frozen<T>(T f) where T : Freezable { f.Freeze(); return f; }

    static readonly Color Cyan = Color.FromRgb(0, 229, 255);
    static readonly Color[] Palette = [
        Color.FromRgb(155, 140, 255), Color.FromRgb(255, 176, 32), Color.FromRgb(61, 255, 162),
        Color.FromRgb(255, 77, 106), Color.FromRgb(77, 163, 255), Color.FromRgb(255, 122, 217), Color.FromRgb(200, 255, 77)];
    static readonly Brush LabelBrush = Frozen(new SolidColorBrush(Color.FromRgb(111, 147, 168)));
    static readonly Pen GridPen = Frozen(new Pen(new SolidColorBrush(Color.FromArgb(28, 0, 229, 255)), 1) { DashStyle = new DashStyle(new double[] { 2, 4 }, 0) });
    static readonly Typeface Face = new("Bahnschrift, Segoe UI");
    static readonly int[] Common5 = [36, 40, 44, 48, 52, 56, 60, 64, 100, 149, 153, 157, 161, 165];
}
