/*
 * Shows a byte-per-second throughput as a 270° arc gauge. Setting Value adds a sample to a
 * 60-sample window, recomputes the scale from that window's peak, and animates a private Display
 * property toward the new value. Each change to Display runs Redraw, which fills the arc to
 * Display/scale and formats the text. The track and ticks are built once on Loaded from the size
 * at that moment. The rings spin only while the gauge is visible, and Accent recolours every part.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace ValroRio.Controls;

/// <summary>Velocímetro: arco de 270°, escala adaptativa pelo pico recente e agulha suavizada, com anéis decorativos girando.</summary>
public partial class HudGauge : UserControl
{
    /// <summary>
    /// Angles are in degrees. With WPF's y axis pointing down, 135° is lower-left, and a clockwise
    /// sweep of 270° ends at 45°, lower-right.
    /// </summary>
    const double StartAngle = 135, Sweep = 270;
    bool _mini;
    readonly Queue<double> _recent = new();
    /// <summary>
    /// 1.25e6 bytes/s is 10 Mbps, the same floor that OnValue applies.
    /// </summary>
    double _scale = 1.25e6;

    public HudGauge()
    {
        InitializeComponent();
        ApplyAccent();
        // Static geometry needs a known size, so it waits for Loaded; after that, visibility
        // changes start or stop the spin.
        Loaded += (_, _) => { DrawStatic(); Redraw(); Spin(IsVisible); };
        IsVisibleChanged += (_, e) => Spin((bool)e.NewValue);
    }

    public bool Mini
    {
        get => _mini;
        set
        {
            _mini = value;
            LabelText.FontSize = value ? 22 : 11;
            ValueText.FontSize = value ? 58 : 34;
            UnitText.FontSize = value ? 22 : 12;
            ScaleText.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
            Arc.StrokeThickness = Track.StrokeThickness = value ? 13 : 7;
            Ticks.StrokeThickness = value ? 2.2 : 1.2;
            RingA.StrokeThickness = value ? 2 : 1;
        }
    }

    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }
    public static readonly DependencyProperty LabelProperty
        = DependencyProperty.Register(nameof(Label), typeof(string), typeof(HudGauge),
            new PropertyMetadata("", (d, e) => ((HudGauge)d).LabelText.Text = (string)e.NewValue));

    public Color Accent
    {
        get => (Color)GetValue(AccentProperty);
        set => SetValue(AccentProperty, value);
    }
    public static readonly DependencyProperty AccentProperty
        = DependencyProperty.Register(nameof(Accent), typeof(Color), typeof(HudGauge),
            new PropertyMetadata(Color.FromRgb(0, 229, 255), (d, _) => ((HudGauge)d).ApplyAccent()));

    /// <summary>Vazão em bytes/s.</summary>
    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }
    public static readonly DependencyProperty ValueProperty
        = DependencyProperty.Register(nameof(Value), typeof(double), typeof(HudGauge),
            new PropertyMetadata(0d, (d, e) => ((HudGauge)d).OnValue((double)e.NewValue)));

    // valor exibido (animado em direção a Value)
    static readonly DependencyProperty DisplayProperty
        = DependencyProperty.Register("Display", typeof(double), typeof(HudGauge),
            new PropertyMetadata(0d, (d, _) => ((HudGauge)d).Redraw()));

    public void Reset()
    {
        _recent.Clear();
        _scale = 1.25e6;
        // The running animation has to be removed first, or it would keep overriding the local
        // value of 0. Setting Value to 0 then calls OnValue only if Value was not already 0.
        BeginAnimation(DisplayProperty, null);
        SetValue(DisplayProperty, 0d);
        Value = 0;
    }

    void ApplyAccent()
    {
        var c = Accent;
        var brush = new SolidColorBrush(c);
        brush.Freeze();
        RingA.Stroke = brush;
        RingB.Stroke = brush;
        Ticks.Stroke = brush;
        Track.Stroke = brush;
        Arc.Stroke = brush;
        ValueText.Foreground = brush;
        // Both glows use the accent colour with zero depth, so they appear as halos rather than
        // offset shadows.
        Arc.Effect = new DropShadowEffect { Color = c, BlurRadius = 16, ShadowDepth = 0, Opacity = 0.9 };
        ValueText.Effect = new DropShadowEffect { Color = c, BlurRadius = 12, ShadowDepth = 0, Opacity = 0.6 };
    }

    void Spin(bool on)
    {
        if (on)
        {
            // Ring A turns clockwise once every 24 s and ring B counter-clockwise once every 40 s.
            // Passing null below stops both.
            RotA.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, TimeSpan.FromSeconds(24)) { RepeatBehavior = RepeatBehavior.Forever });
            RotB.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(360, 0, TimeSpan.FromSeconds(40)) { RepeatBehavior = RepeatBehavior.Forever });
            return;
        }
        RotA.BeginAnimation(RotateTransform.AngleProperty, null);
        RotB.BeginAnimation(RotateTransform.AngleProperty, null);
    }

    void OnValue(double v)
    {
        _recent.Enqueue(v);
        while (_recent.Count > 60) _recent.Dequeue();
        // escala pelo pico das últimas amostras (em bits), com mínimo de 10 Mbps
        double peakBits = Math.Max(1e7, _recent.Max() * 8 * 1.1);
        _scale = Nice(peakBits) / 8;
        // With no From value, each animation starts from the current Display, so rapid updates
        // continue smoothly.
        var anim = new DoubleAnimation(v, TimeSpan.FromMilliseconds(650))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        };
        BeginAnimation(DisplayProperty, anim);
        ScaleText.Text = "ESCALA " + ValroRio.Core.Format.Bits(_scale).ToUpperInvariant();
    }

    void Redraw()
    {
        // Radius is zero or less when the smaller side is 60 px or under.
        if (Radius <= 0) return;
        double display = (double)GetValue(DisplayProperty);
        double fraction = Math.Clamp(display / _scale, 0, 1);
        // Near-zero fractions draw nothing, because an arc whose start and end coincide would
        // collapse.
        Arc.Data = fraction < 0.002 ? Geometry.Empty : ArcGeometry(fraction);

        double bits = display * 8;
        double shown;
        string unit;
        // For example, 2.5e6 bytes/s is 2e7 bits, which shows as "20.0" Mbps. Values of 100 or
        // more drop the decimal.
        if (bits >= 1e9) { shown = bits / 1e9; unit = "Gbps"; }
        else if (bits >= 1e6) { shown = bits / 1e6; unit = "Mbps"; }
        else { shown = bits / 1000; unit = "Kbps"; }
        ValueText.Text = shown.ToString(shown >= 100 ? "0" : "0.0", CultureInfo.CurrentCulture);
        UnitText.Text = unit;
    }

    /// <summary>
    /// An explicit Width or Height is preferred, because ActualWidth and ActualHeight can be 0
    /// before layout.
    /// </summary>
    double W => !double.IsNaN(Width) ? Width : ActualWidth;
    double H => !double.IsNaN(Height) ? Height : ActualHeight;
    /// <summary>
    /// The 30 px margin leaves room for the tick marks, which reach out to r + 17.
    /// </summary>
    double Radius => Math.Min(W, H) / 2 - 30;
    Point Center => new(W / 2, H / 2);

    Point At(double angleDeg, double r)
    {
        double a = angleDeg * Math.PI / 180;
        return new Point(Center.X + r * Math.Cos(a), Center.Y + r * Math.Sin(a));
    }

    Geometry ArcGeometry(double fraction)
    {
        double r = Radius;
        double end = StartAngle + Sweep * fraction;
        var fig = new PathFigure { StartPoint = At(StartAngle, r), IsClosed = false, IsFilled = false };
        // The large-arc flag is required once the sweep passes 180°, or WPF would draw the short
        // way round.
        fig.Segments.Add(new ArcSegment(At(end, r), new Size(r, r), 0, Sweep * fraction > 180, SweepDirection.Clockwise, true));
        var geo = new PathGeometry(new[] { fig });
        geo.Freeze();
        return geo;
    }

    void DrawStatic()
    {
        if (Radius <= 0) return;
        Track.Data = ArcGeometry(1);
        var group = new GeometryGroup();
        double r = Radius;
        // Draws 37 ticks 7.5° apart, with every sixth one (seven in all) longer as a major tick.
        for (int i = 0; i <= 36; i++)
        {
            double a = StartAngle + Sweep * i / 36;
            bool major = i % 6 == 0;
            group.Children.Add(new LineGeometry(At(a, r + 9), At(a, r + (major ? 17 : 13))));
        }
        group.Freeze();
        Ticks.Data = group;
    }

    // arredonda para cima na sequência 1 / 2 / 2,5 / 5 / 10
    static double Nice(double v)
    {
        // For example, 4.4e7 gives a magnitude of 1e7 and f = 4.4, which rounds up to 5, so the
        // result is 5e7. The input must be positive; OnValue always passes at least 1e7.
        double mag = Math.Pow(10, Math.Floor(Math.Log10(v)));
        double f = v / mag;
        return (f <= 1 ? 1 : f <= 2 ? 2 : f <= 2.5 ? 2.5 : f <= 5 ? 5 : 10) * mag;
    }
}
