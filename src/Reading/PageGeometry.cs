// 书内显示坐标（页内的显示像素）和 PDF 页面坐标（左上原点、y 向下、单位是点）之间的换算，
// 页面的 /Rotate 也在这里一起处理。批注框/选区/笔迹的命中都从这儿走。
using System.Windows;

namespace PdfAnnotator.Reading;

public static class PageGeometry
{
    /// 1 PDF 点 = 1.3333…Logical（96dpi 下）。
    public const double LogicalPerPt = 96.0 / 72.0;

    /// 返回 0 表示页面基准尺寸还没填上——调用方先撞零就不做换算。
    public static double PdfToDisplayScale(PdfPageViewModel vm)
    {
        // At 90 or 270 degrees the displayed width comes from the unrotated height, so the base
        // side is swapped to match PageWidth.
        var baseWidth = vm.Rotation is 90 or 270 ? vm.BaseLogicalHeight : vm.BaseLogicalWidth;
        if (baseWidth <= 0) return 0;
        // E.g. PageWidth 408 and base width 816 give 408/816 × 96/72 ≈ 0.667 display units per PDF
        // point.
        return vm.PageWidth / baseWidth * LogicalPerPt;
    }

    /// PDF 点空间的 Rect 先乘 S，再按 /Rotate 换到显示坐标：
    /// 点 (x, y) → (90: W−y, x) /(180: W−x, H−y) /(270: y, H−x)。
    /// W/H 是旋转后的显示宽高（PdfPageViewModel.PageWidth/PageHeight）。
    public static Rect PdfRectToDisplay(PdfPageViewModel vm, Rect r)
    {
        var scale = PdfToDisplayScale(vm);
        var l = r.Left * scale;
        var t = r.Top * scale;
        var rw = r.Width * scale;
        var rh = r.Height * scale;
        var W = vm.PageWidth;
        var H = vm.PageHeight;
        // For 90 and 270 the scaled width and height swap places, because the rect is turned on
        // its side.
        return vm.Rotation switch
        {
            90 => new Rect(W - t - rh, l, rh, rw),
            180 => new Rect(W - l - rw, H - t - rh, rw, rh),
            270 => new Rect(t, H - l - rw, rh, rw),
            _ => new Rect(l, t, rw, rh),
        };
    }

    /// PdfRectToDisplay 的反向：页内显示坐标的点 → PDF 点。比例还没算出来时返回 (0, 0)。
    public static Point DisplayPointToPdf(PdfPageViewModel vm, Point p)
    {
        var scale = PdfToDisplayScale(vm);
        // A zero scale would otherwise divide by zero below; callers receive the origin instead.
        if (scale <= 0) return new Point(0, 0);
        var W = vm.PageWidth;
        var H = vm.PageHeight;
        double x, y;
        switch (vm.Rotation)
        {
            // This undoes the forward 90 case: display X = W − y and Y = x, so x = Y and y = W −
            // X, still in scaled units.
            case 90:  (x, y) = (p.Y, W - p.X); break;
            case 180: (x, y) = (W - p.X, H - p.Y); break;
            case 270: (x, y) = (H - p.Y, p.X); break;
            default:  (x, y) = (p.X, p.Y); break;
        }

        // Dividing by the same scale used in PdfToDisplayScale turns the scaled coordinates back
        // into points.
        return new Point(x / scale, y / scale);
    }

    /// PDF 点空间的 Rect ↔ Logical 空间的 Rect，只差 LogicalPerPt 这一个比例。
    public static Rect PdfToLogical(Rect r) => new(r.X * LogicalPerPt, r.Y * LogicalPerPt,
                                                  r.Width * LogicalPerPt, r.Height * LogicalPerPt);

    /// <summary>
    /// This is the exact inverse of PdfToLogical: it divides by the same 4/3 factor.
    /// </summary>
    public static Rect LogicalToPdf(Rect r) => new(r.X / LogicalPerPt, r.Y / LogicalPerPt,
                                                  r.Width / LogicalPerPt, r.Height / LogicalPerPt);
}
