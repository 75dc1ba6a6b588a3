/*
 * Paints a soft drop shadow and up to two outline rings around an element sized to a page, drawing
 * mostly outside its own bounds at negative coordinates and past ActualWidth/ActualHeight.
 * OnRender lays eight gradient brushes and a solid brush around the page rectangle, pulling the
 * top band down by OffsetY and pushing the bottom band down by the same amount. EnsureBrushes
 * builds those brushes from ShadowColor, freezes them and keeps them in static fields shared by
 * every instance. DrawRing then draws the 1px rings, picking EdgeBrush or CurrentBrush from
 * IsCurrent and CurrentGap.
 */
using System.Windows;
using System.Windows.Media;

namespace PdfAnnotator;

/// <summary>
/// 页面阴影：四边用线性渐变、四角用径向渐变画出向外渐隐的软阴影，
/// 页面底边下方另有一条 OffsetY 高的实色带；可选再画当前页边框环。
/// </summary>
public class PageShadow : FrameworkElement
{
    // 当前页边框：CurrentGap 是边框环与页边的间隙；Gap=0 只画单层实边框。
    public static readonly DependencyProperty IsCurrentProperty = DependencyProperty.Register(
        nameof(IsCurrent), typeof(bool), typeof(PageShadow),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty CurrentBrushProperty = DependencyProperty.Register(
        nameof(CurrentBrush), typeof(Brush), typeof(PageShadow),
        new FrameworkPropertyMetadata((Brush?)null,
            FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty CurrentGapProperty = DependencyProperty.Register(
        nameof(CurrentGap), typeof(double), typeof(PageShadow),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// Width in pixels of each fading band outside the page; with the default 9 and OffsetY 2, the
    /// top band shows 7px and the bottom band starts 2px below the page.
    /// </summary>
    public static readonly DependencyProperty SpreadProperty = DependencyProperty.Register(
        nameof(Spread), typeof(double), typeof(PageShadow),
        new FrameworkPropertyMetadata(9.0, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty OffsetYProperty = DependencyProperty.Register(
        nameof(OffsetY), typeof(double), typeof(PageShadow),
        new FrameworkPropertyMetadata(2.0, FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// The default alpha 36 is the strength right at the page edge, which Stops then fades outward.
    /// </summary>
    public static readonly DependencyProperty ShadowColorProperty = DependencyProperty.Register(
        nameof(ShadowColor), typeof(Color), typeof(PageShadow),
        new FrameworkPropertyMetadata(Color.FromArgb(36, 0, 0, 0), FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// Paints the 1px ring flush with the page whenever the current-page ring is not using that
    /// spot; null draws no edge ring.
    /// </summary>
    public static readonly DependencyProperty EdgeBrushProperty = DependencyProperty.Register(
        nameof(EdgeBrush), typeof(Brush), typeof(PageShadow),
        new FrameworkPropertyMetadata((Brush?)null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Color the cached brushes were last built for. One cache serves all instances, so instances
    /// with different ShadowColor values rebuild it each time they render in turn.
    /// </summary>
    private static Color _cachedColor;
    private static Brush? _left, _right, _top, _bottom;
    private static Brush? _topLeft, _topRight, _bottomLeft, _bottomRight;
    private static Brush? _solid;

    public bool IsCurrent { get => (bool)GetValue(IsCurrentProperty); set => SetValue(IsCurrentProperty, value); }
    public Brush? CurrentBrush { get => (Brush?)GetValue(CurrentBrushProperty); set => SetValue(CurrentBrushProperty, value); }
    public double CurrentGap { get => (double)GetValue(CurrentGapProperty); set => SetValue(CurrentGapProperty, value); }
    public double Spread { get => (double)GetValue(SpreadProperty); set => SetValue(SpreadProperty, value); }
    public double OffsetY { get => (double)GetValue(OffsetYProperty); set => SetValue(OffsetYProperty, value); }
    public Color ShadowColor { get => (Color)GetValue(ShadowColorProperty); set => SetValue(ShadowColorProperty, value); }
    public Brush? EdgeBrush { get => (Brush?)GetValue(EdgeBrushProperty); set => SetValue(EdgeBrushProperty, value); }

    /// <summary>
    /// Hit testing is off so clicks reach the elements under the shadow.
    /// </summary>
    public PageShadow() => IsHitTestVisible = false;

    /// <summary>
    /// Fades from full alpha at 0 to 42% at 0.35, 12% at 0.7 and transparent at 1; alpha is
    /// truncated, so the default 36 gives 36, 15, 4, 0.
    /// </summary>
    private static GradientStopCollection Stops(Color c)
    {
        var s = new GradientStopCollection();
        s.Add(new GradientStop(c, 0));
        s.Add(new GradientStop(Color.FromArgb((byte)(c.A * 0.42), c.R, c.G, c.B), 0.35));
        s.Add(new GradientStop(Color.FromArgb((byte)(c.A * 0.12), c.R, c.G, c.B), 0.7));
        s.Add(new GradientStop(Color.FromArgb(0, c.R, c.G, c.B), 1));
        return s;
    }

    /// <summary>
    /// Points are relative to the filled rectangle, so from is the side touching the page and to is
    /// the outer side, and one brush fits any band size.
    /// </summary>
    private static Brush Edge(Point from, Point to, Color c)
    {
        var b = new LinearGradientBrush(Stops(c), from, to);
        b.Freeze();
        return b;
    }

    /// <summary>
    /// With radius 1 in relative units, the fade reaches zero at the two far sides of the
    /// spread-by-spread square.
    /// </summary>
    private static Brush Corner(Point origin, Color c)
    {
        // 角块用径向渐变（Center=GradientOrigin=页角, RadiusX=RadiusY=1），
        // 与相邻两边的羽化色自然衔接。
        var b = new RadialGradientBrush(Stops(c))
        {
            Center = origin, GradientOrigin = origin, RadiusX = 1, RadiusY = 1
        };
        b.Freeze();
        return b;
    }

    private static void EnsureBrushes(Color c)
    {
        // 四个边缘 + 四个拐角过渡画刷全部冻结在静态缓存里、颜色不变不重建。
        if (_left != null && _cachedColor == c) return;
        _cachedColor = c;
        // Each gradient starts on the side facing the page: left runs from x=1 to 0, top from y=1
        // to 0, and each corner brush is centred on its corner nearest the page.
        _left = Edge(new Point(1, 0), new Point(0, 0), c);
        _right = Edge(new Point(0, 0), new Point(1, 0), c);
        _top = Edge(new Point(0, 1), new Point(0, 0), c);
        _bottom = Edge(new Point(0, 0), new Point(0, 1), c);
        _topLeft = Corner(new Point(1, 1), c);
        _topRight = Corner(new Point(0, 1), c);
        _bottomLeft = Corner(new Point(1, 0), c);
        _bottomRight = Corner(new Point(0, 0), c);
        var solid = new SolidColorBrush(c);
        solid.Freeze();
        _solid = solid;
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (w <= 0 || h <= 0) return;
        var c = ShadowColor;
        if (c.A > 0) // A=0 即关闭阴影；边框环仍由当前页/EdgeBrush 绘制。
        {
            EnsureBrushes(c);
            // topPx is how much of the top band shows above the page: with Spread 9 and OffsetY 2
            // it is 7.
            double spread = Spread, dy = OffsetY, topPx = spread - dy;
            // The top band and its corners are drawn from y=dy-spread down to y=dy, so this clip
            // keeps only the part above y=0 and hides the dy pixels that would lie under the page.
            dc.PushClip(new RectangleGeometry(new Rect(-spread, -topPx, w + 2 * spread, topPx)));
            dc.DrawRectangle(_top!, null, new Rect(0, dy - spread, w, spread));
            dc.DrawRectangle(_topLeft!, null, new Rect(-spread, dy - spread, spread, spread));
            dc.DrawRectangle(_topRight!, null, new Rect(w, dy - spread, spread, spread));
            dc.Pop();
            dc.DrawRectangle(_left!, null, new Rect(-spread, 0, spread, h));
            dc.DrawRectangle(_right!, null, new Rect(w, 0, spread, h));
            // Below the bottom edge, a dy-high strip is filled with the full shadow color and
            // flanked by the side gradients, so the bottom fade starts dy lower than the page
            // edge.
            dc.DrawRectangle(_solid!, null, new Rect(0, h, w, dy));
            dc.DrawRectangle(_left!, null, new Rect(-spread, h, spread, dy));
            dc.DrawRectangle(_right!, null, new Rect(w, h, spread, dy));
            // The bottom band and its corners start at h+dy, so the shadow reaches Spread+OffsetY
            // below the page.
            dc.DrawRectangle(_bottom!, null, new Rect(0, h + dy, w, spread));
            dc.DrawRectangle(_bottomLeft!, null, new Rect(-spread, h + dy, spread, spread));
            dc.DrawRectangle(_bottomRight!, null, new Rect(w, h + dy, spread, spread));
        }
        // 间隙=0 时当前页边框直接画在页边；间隙>0 时页边画 EdgeBrush，外圈再画当前页边框。
        var currentBrush = IsCurrent ? CurrentBrush : null;
        double gap = Math.Max(0, CurrentGap);
        // Example: current with gap 0 draws only CurrentBrush at the edge; current with gap 3
        // draws EdgeBrush at the edge (if set) and CurrentBrush 3px further out; not current draws
        // only EdgeBrush.
        var ringBrush = currentBrush != null && gap == 0 ? currentBrush : EdgeBrush;
        if (ringBrush != null)
            DrawRing(dc, ringBrush, w, h, 0);
        if (currentBrush != null && gap > 0)
            DrawRing(dc, currentBrush, w, h, gap);
    }

    /// <summary>
    /// Each line is 1px wide and sits gap pixels outside the page. Top and bottom lines span the
    /// width plus both corners, and the side lines fill the height between them; with gap 3 the top
    /// line covers y -4 to -3.
    /// </summary>
    private static void DrawRing(DrawingContext dc, Brush brush, double w, double h, double gap)
    {
        double o = gap + 1; // 1 px 宽的线画在页边外 gap 处
        dc.DrawRectangle(brush, null, new Rect(-o, -o, w + 2 * o, 1));
        dc.DrawRectangle(brush, null, new Rect(-o, h + gap, w + 2 * o, 1));
        dc.DrawRectangle(brush, null, new Rect(-o, -gap, 1, h + 2 * gap));
        dc.DrawRectangle(brush, null, new Rect(w + gap, -gap, 1, h + 2 * gap));
    }
}
