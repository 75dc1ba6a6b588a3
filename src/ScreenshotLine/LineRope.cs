using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace PdfAnnotator.ScreenshotLine;

/// <summary>
/// 晾图架的绳子和夹子：一种样式一组尺寸（按 ItemH = 120 的基准量，LineWindow 乘 K 用），
/// 画在 <see cref="Layer"/> 上的一条下垂的绳，和每张图顶上的夹子。
/// 「Hemp」麻绳 + 木夹；「Washi」和纸细绳 + 绫裱（图四周留一圈绢边）。
/// </summary>
public sealed class LineRope
{
    /// <summary>菜单里的样式，按顺序；null 是分隔线。</summary>
    public static readonly IReadOnlyList<string?> Menu = new string?[] { "Hemp", "Washi" };

    /// <summary>绫裱的底色和描边。</summary>
    public static readonly Brush SilkBrush = Frozen(new SolidColorBrush(Color.FromRgb(0xEE, 0xE6, 0xD3)));
    public static readonly Brush SilkLine = Frozen(new SolidColorBrush(Color.FromArgb(0x66, 0x8A, 0x7A, 0x5C)));

    /// <summary>不认识的样式（旧设置、手改的文件）一律当麻绳。</summary>
    public static string Normalize(string? id) => Menu.Contains(id) && id is not null ? id : "Hemp";

    public static string Name(string id) => id switch
    {
        "Washi" => Localization.Loc.T("和纸细绳"),
        _ => Localization.Loc.T("麻绳"),
    };

    /// <summary>「绳子样式」子菜单：当前样式打勾，点了把样式 id 交给 pick。</summary>
    public static MenuItem StyleMenu(string current, Action<string> pick)
    {
        var menu = new MenuItem { Header = Localization.Loc.T("绳子样式") };
        foreach (var id in Menu)
        {
            if (id is null) { menu.Items.Add(new Separator()); continue; }
            var it = new MenuItem { Header = Name(id), IsCheckable = true, IsChecked = id == current };
            it.Click += (_, _) => pick(id);
            menu.Items.Add(it);
        }
        return menu;
    }

    public string Id { get; }

    /// <summary>图顶到挂点（绳上那一点）的距离。</summary>
    public double Grip { get; }
    /// <summary>图框顶上留给夹子的高度。</summary>
    public double FrameTop { get; }
    /// <summary>图下面还要留的高度（绫裱的下边）。</summary>
    public double Below { get; }
    public double SagScale { get; }
    public double BounceScale { get; }
    public double SwingScale { get; }
    /// <summary>图是否顺着绳子的斜度歪一点。</summary>
    public bool Tilt { get; }
    /// <summary>绫裱四边的宽度；null 是不裱，图自带圆角边框。</summary>
    public Thickness? Mount { get; }

    private readonly double _ropeTop;
    private readonly Path _line;
    private readonly double _thickness;
    private bool _active;

    /// <summary>绳子本身，LineWindow 每次重建都先把它放进画布。</summary>
    public UIElement Layer => _line;

    public LineRope(string id)
    {
        Id = Normalize(id);
        Brush stroke;
        if (Id == "Washi")
        {
            (Grip, FrameTop, Below, _ropeTop) = (4, 8, 6, 12);
            (SagScale, BounceScale, SwingScale, Tilt) = (0.7, 0.6, 0.5, false);
            Mount = new Thickness(6, 6, 6, 10);
            stroke = new SolidColorBrush(Color.FromRgb(0xF4, 0xEF, 0xE4));
            _thickness = 1.2;
        }
        else
        {
            (Grip, FrameTop, Below, _ropeTop) = (8, 12, 0, 14);
            (SagScale, BounceScale, SwingScale, Tilt) = (1, 1, 1, true);
            Mount = null;
            stroke = new SolidColorBrush(Color.FromRgb(0xB0, 0x8D, 0x5E));
            _thickness = 2.4;
        }
        _line = new Path
        {
            Stroke = stroke, StrokeThickness = _thickness, IsHitTestVisible = false,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 4, ShadowDepth = 1.5, Opacity = 0.35 },
        };
    }

    /// <summary>绳子两端离窗口顶边多高（随 K 缩放）。</summary>
    public double RopeY(double k) => _ropeTop * k;

    /// <summary>按当前宽度和下垂量重画：两端在 ropeY，正中最低，低 sag（与 LineWindow.RopeAt 同一条抛物线）。</summary>
    public void Update(double width, double ropeY, double sag)
    {
        var figure = new PathFigure { StartPoint = new Point(0, ropeY) };
        // A quadratic Bézier with its control point 2·sag below the ends peaks at sag at the middle.
        figure.Segments.Add(new QuadraticBezierSegment(new Point(width / 2, ropeY + 2 * sag), new Point(width, ropeY), true));
        _line.Data = new PathGeometry { Figures = { figure } };
    }

    /// <summary>新挂上一张：绳子被拽了一下，略微绷粗再回去。</summary>
    public void OnHang()
    {
        if (!_active) return;
        _line.BeginAnimation(Shape.StrokeThicknessProperty,
            new DoubleAnimation(_thickness * 1.35, _thickness, TimeSpan.FromSeconds(0.5)));
    }

    /// <summary>晾图架显示时开，收起或换样式时关；关着的绳子不做动画。</summary>
    public void SetActive(bool on)
    {
        _active = on;
        if (!on) _line.BeginAnimation(Shape.StrokeThicknessProperty, null);
    }

    /// <summary>一张图顶上的夹子，摆在图框（宽 w，图高 h）顶边正中，跨过绳子。</summary>
    public FrameworkElement MakeClip(double k, double w, double h, string path)
    {
        // The colour is picked from the file name so a given image keeps its clip across rebuilds.
        var hue = (uint)StringComparer.OrdinalIgnoreCase.GetHashCode(path) % 3;
        Color wood = hue switch { 0 => Color.FromRgb(0xC8, 0xA2, 0x6E), 1 => Color.FromRgb(0xB8, 0x8E, 0x58), _ => Color.FromRgb(0xD2, 0xB0, 0x80) };
        return new Border
        {
            Width = (Mount is null ? 9 : 6) * k,
            Height = (FrameTop - Grip + 10) * k,
            CornerRadius = new CornerRadius(2 * k),
            Background = Mount is null ? new SolidColorBrush(wood) : SilkLine,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, (Grip - 4) * k, 0, 0),
            IsHitTestVisible = false,
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 3, ShadowDepth = 1, Opacity = 0.3 },
        };
    }

    private static Brush Frozen(Brush b) { b.Freeze(); return b; }
}
