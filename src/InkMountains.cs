/*
 * Draws three translucent ridge layers in one ink color along the bottom of the element, with
 * heights scaled by SceneryHeight. Build samples each layer's height function across the width
 * into a frozen filled geometry and records that ridge's highest y. OnRender rebuilds these only
 * when the actual size differs from the size they were built for. It then fills each ridge several
 * times at small offsets with a vertical gradient that starts at that recorded top. Nothing is
 * drawn unless Ink is a SolidColorBrush with nonzero alpha.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace PdfAnnotator;

/// <summary>Layered ink mountains drawn as a backdrop, scaled to the window's height.</summary>
/// <remarks>
/// Each layer is a filled ridge whose ink fades from its highest point downward and is
/// softened by drawing it several times at small offsets. Ridges are rebuilt only when
/// the size changes.
/// </remarks>
public class InkMountains : FrameworkElement
{
    /// <summary>
    /// Passes per layer; the exponent 0.2 in OnRender is 1/5, so five passes of the per-pass alpha
    /// compose back to the layer's alpha.
    /// </summary>
    private const int SoftPasses = 5;

    private Size _builtFor;
    private Geometry[] _ridges;
    /// <summary>
    /// Smallest y, i.e. highest pixel, of each ridge, indexed like Layers.
    /// </summary>
    private double[] _tops;

    public static readonly DependencyProperty InkProperty =
        DependencyProperty.Register("Ink", typeof(Brush), typeof(InkMountains),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
    public Brush Ink { get => (Brush)GetValue(InkProperty); set => SetValue(InkProperty, value); }

    /// <summary>Global opacity multiplier.</summary>
    public double Strength { get; set; } = 1;

    /// <summary>Upper bound on the height the scenery may take.</summary>
    public double MaxScenery { get; set; } = 520;

    /// <summary>
    /// Baseline, peak heights and MistDepth are fractions of the scenery height, peak X and Width
    /// are fractions of the element width, Sharp is the peak falloff exponent, and Soft is the
    /// offset span in pixels.
    /// </summary>
    private sealed record Layer(
        double Baseline, (double X, double Width, double H)[] Peaks,
        double Sharp, double Rough, double Alpha, double MistDepth, double Soft, double Seed);

    // Drawn in this order.
    private static readonly Layer[] Layers =
    {
        new(0.100, new[] { (0.05, 0.035, 1.00), (0.115, 0.028, 0.72), (0.180, 0.040, 0.48),
                           (0.830, 0.030, 0.62), (0.900, 0.036, 0.95), (0.970, 0.030, 0.80) },
            3.0, 0.05, 0.075, 0.95, 7.0, 1.3),
        new(0.120, new[] { (0.000, 0.070, 0.62), (0.210, 0.050, 0.40), (0.760, 0.050, 0.46),
                           (1.000, 0.080, 0.66) },
            2.2, 0.10, 0.11, 0.62, 4.0, 4.7),
        new(0.060, new[] { (0.020, 0.140, 0.32), (0.640, 0.100, 0.16), (1.000, 0.120, 0.30) },
            2.0, 0.14, 0.15, 0.42, 2.5, 9.1),
    };

    public InkMountains()
    {
        IsHitTestVisible = false;
        CacheMode = new BitmapCache();
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (Ink is not SolidColorBrush { Color.A: > 0 } ink) return;

        double w = ActualWidth, h = ActualHeight;
        if (w < 1 || h < 1) return;
        // Builds on first render and again whenever the size changes.
        if (_ridges == null || _builtFor != new Size(w, h)) Build(w, h);

        double room = SceneryHeight(h);
        Color c = ink.Color;
        // For example, alpha 128 with brush opacity 1 and Strength 1 gives about 0.502.
        double ambient = c.A / 255.0 * ink.Opacity * Strength;

        // Softness follows the scenery height.
        double softScale = Math.Clamp(room / 300.0, 0.15, 1.5);

        for (int i = 0; i < Layers.Length; i++)
        {
            Layer L = Layers[i];
            double top = _tops[i];
            double mistEnd = Math.Min(h, top + L.MistDepth * room);
            double bodyAlpha = L.Alpha * ambient;

            // Per-pass opacity, faded by the mist over [top, mistEnd].
            double topAlpha = 1 - Math.Pow(1 - bodyAlpha, 0.2);

            var body = new LinearGradientBrush { MappingMode = BrushMappingMode.Absolute };
            body.StartPoint = new Point(0, top);
            // Keeps the gradient at least 1px long when mistEnd equals top.
            body.EndPoint = new Point(0, Math.Max(top + 1, mistEnd));
            const int steps = 8;
            for (int s = 0; s <= steps; s++)
            {
                double u = s / (double)steps;
                // Cosine fade from full alpha at top to zero at mistEnd; with the default pad
                // spread, the fill below mistEnd stays transparent.
                body.GradientStops.Add(new GradientStop(
                    WithAlpha(c, topAlpha * (0.5 + 0.5 * Math.Cos(Math.PI * u))), u));
            }
            body.Freeze();

            // Soft 7 at softScale 1 gives 1.75px between passes.
            double softBase = L.Soft * softScale / (SoftPasses - 1);
            for (int k = 0; k < SoftPasses; k++)
            {
                // Offsets alternate sides and grow downward, e.g. (0,0), (-0.875,1.75),
                // (1.75,3.5), (-2.625,5.25), (3.5,7).
                double p = (k % 2 == 0 ? 1 : -1) * k * softBase * 0.5;
                dc.PushTransform(new TranslateTransform(p, k * softBase));
                dc.DrawGeometry(body, null, _ridges[i]);
                dc.Pop();
            }
        }
    }

    /// <summary>Height available to the scenery.</summary>
    private double SceneryHeight(double h) => Math.Min(h * 0.62, MaxScenery);

    private void Build(double w, double h)
    {
        _builtFor = new Size(w, h);
        double room = SceneryHeight(h);
        _ridges = new Geometry[Layers.Length];
        _tops = new double[Layers.Length];

        // About one sample per 3px.
        int steps = Math.Clamp((int)(w / 3), 60, 900);
        for (int i = 0; i < Layers.Length; i++)
        {
            Layer L = Layers[i];
            var g = new StreamGeometry();
            double minY = h;
            using (StreamGeometryContext ctx = g.Open())
            {
                // Starts at the bottom-left corner; the closed figure returns there after the
                // bottom-right corner.
                ctx.BeginFigure(new Point(0, h), true, true);
                for (int s = 0; s <= steps; s++)
                {
                    double t = s / (double)steps;
                    // A Ridge value of 1 puts the point a full room above the bottom edge.
                    double y = h - room * Ridge(L, t);
                    if (y < minY) minY = y;
                    ctx.LineTo(new Point(t * w, y), isStroked: false, isSmoothJoin: true);
                }
                ctx.LineTo(new Point(w, h), false, false);
            }
            g.Freeze();
            _ridges[i] = g;
            _tops[i] = minY;
        }
    }

    /// <summary>Height of a layer at t ∈ [0,1] across the screen, unscaled by the room.</summary>
    private static double Ridge(Layer layer, double t)
    {
        double osc = 0;
        foreach ((double px, double pw, double ph) in layer.Peaks)
        {
            // Distance in peak widths, so Exp(-u^Sharp) is the peak's height at its center; Max
            // keeps the tallest peak rather than summing them.
            double u = Math.Abs(t - px) / pw;
            osc = Math.Max(osc, ph * Math.Exp(-Math.Pow(u, layer.Sharp)));
        }
        // 0.2 at mid-screen and 1 at either edge, pressing ridges low in the middle.
        double width = 0.2 + 0.8 * Math.Pow(Math.Abs(t - 0.5) * 2, 0.9);
        double n = layer.Seed;
        // The weights sum to 1, so noise stays within [-1, 1].
        double noise =
            0.50 * Math.Sin(t * 9 + n) +
            0.25 * Math.Sin(t * 23 + n * 2.1) +
            0.15 * (1 - 2 * Math.Abs(Math.Sin(t * 41 + n * 3.7))) +
            0.10 * Math.Sin(t * 97 + n * 5.3);
        double baseline = layer.Baseline * (1 + 0.5 * noise) + osc;
        // Clamps negative heights to the bottom edge.
        return Math.Max(0, baseline * width * (1 + layer.Rough * noise));
    }

    /// <summary>
    /// Clamps before scaling, so 0.0155 becomes byte 4.
    /// </summary>
    private static Color WithAlpha(Color c, double a)
        => Color.FromArgb((byte)Math.Round(Math.Clamp(a, 0, 1) * 255), c.R, c.G, c.B);
}
