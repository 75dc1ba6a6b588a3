/*
 * Computes where one page lands on the printable area, and parses page-range text into zero-based
 * indices. Place turns the display rotation into quarter turns and swaps width and height for odd
 * turns. It may add a quarter turn so the page matches the paper's orientation, then scales by the
 * chosen mode and centres the result. ParsePageRange returns null as soon as any segment fails.
 */
using System.Globalization;

namespace PdfAnnotator.Printing;

/// <summary>一页在可打印区内的落点（像素，含整数四舍五入后的量）与它的旋转。</summary>
public readonly record struct PagePlacement(int X, int Y, int Width, int Height, int Rotate);

/// <summary>
/// 打印「分页 + 旋转 + 缩放」一页落到纸上的全部数字。
/// 旋转以 90° 为单位（0–3），落点用旋转后的逻辑宽高算。
/// </summary>
public static class PrintLayout
{
    /// <summary>把一页的宽高（单位 pt）换算成放到纸上要用的数字。</summary>
    public static PagePlacement Place(double widthPt, double heightPt, int displayRotation, PaperMetrics paper, PrintOptions options)
    {
        // Reduces any angle, negative ones included, to quarter turns 0–3: -90 becomes 270, then
        // 3; a non-multiple such as 45 truncates to 0.
        int rotate = ((displayRotation % 360) + 360) % 360 / 90;

        double logW = widthPt, logH = heightPt;
        if (rotate % 2 == 1)
        {
            (logW, logH) = (logH, logW);
        }

        // 自动方向：横页配横纸、竖页配竖纸，需要时旋转 90°。
        if (options.Orientation == PrintOrientation.Auto)
        {
            // The 1% margin keeps near-square pages unrotated: a 600×595 pt page passes neither
            // test.
            bool wantLandscape = logW > logH * 1.01;
            bool wantPortrait = logH > logW * 1.01;
            if ((wantLandscape && !paper.IsLandscape) || (wantPortrait && paper.IsLandscape))
            {
                // Adding 3 mod 4 steps back one quarter turn, so 0 becomes 3 and 1 becomes 0.
                rotate = (rotate + 3) % 4; // 再转 90°
                (logW, logH) = (logH, logW);
            }
        }

        // 1:1 时在纸上多大（设备像素）；适合整页据此算缩放。
        double poMaxW = logW / 72.0 * paper.DpiX;
        // Converts points to device pixels: 612 pt at 600 dpi is 612/72*600 = 5100 px.
        double poMaxH = logH / 72.0 * paper.DpiY;
        // Takes the tighter axis ratio so the whole page fits; it exceeds 1 when the page is
        // smaller than the area.
        double fitScale = Math.Min(paper.PrintableWidth / poMaxW, paper.PrintableHeight / poMaxH);

        // Shrink never enlarges, and Custom is a percentage clamped to 1..1000, so 150 gives 1.5.
        double scale = options.Scale switch
        {
            PrintScaleMode.Fit => fitScale,
            PrintScaleMode.Shrink => Math.Min(1.0, fitScale),
            PrintScaleMode.Custom => Math.Clamp(options.CustomScale, 1, 1000) / 100.0,
            _ => 1.0, // Actual
        };

        int drawW = Math.Max(1, (int)Math.Round(poMaxW * scale));
        int drawH = Math.Max(1, (int)Math.Round(poMaxH * scale));
        int placeX, placeY;
        // Centring on the printable area applies only when the page was scaled to fit. Otherwise
        // the page is centred on the physical sheet, and subtracting the offsets converts that to
        // printable-area coordinates, which go negative if the page overflows.
        if (options.Scale == PrintScaleMode.Fit || (options.Scale == PrintScaleMode.Shrink && scale < 1.0))
        {
            placeX = (paper.PrintableWidth - drawW) / 2;
            placeY = (paper.PrintableHeight - drawH) / 2;
        }
        else
        {
            // 其余情况：按物理纸张居中
            placeX = (paper.PhysicalWidth - drawW) / 2 - paper.OffsetX;
            placeY = (paper.PhysicalHeight - drawH) / 2 - paper.OffsetY;
        }

        return new PagePlacement(placeX, placeY, drawW, drawH, rotate);
    }

    /// <summary>
    /// 「1-3,5」→ 从 0 起算的页索引，按输入顺序给出（不去重，倒序区间倒着给）。
    /// 任何一段不是页码或页码区间、或有页超出 1..pageCount，就 null。全角逗号/连字号照用。
    /// </summary>
    public static List<int>? ParsePageRange(string text, int pageCount)
    {
        var result = new List<int>();
        // Full-width and other comma, dash and tilde variants become ASCII comma and hyphen before
        // splitting, and empty pieces are dropped.
        var parts = text
            .Replace('，', ',')
            .Replace('、', ',')
            .Replace('；', ',')
            .Replace(';', ',')
            .Replace('～', '-')
            .Replace('~', '-')
            .Replace('—', '-')
            .Replace('–', '-')
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0)
        {
            return null;
        }

        foreach (var part in parts)
        {
            // Only the first hyphen splits, so "1-2-3" leaves "2-3" on the right, which fails to
            // parse and gives null.
            int dash = part.IndexOf('-');
            int a, b;
            if (dash < 0)
            {
                if (!TryPage(part, out a))
                {
                    return null;
                }

                b = a;
            }
            else
            {
                string left = part[..dash].Trim();
                string right = part[(dash + 1)..].Trim();
                // Open ends default to the first and last page: "-3" means 1..3 and "5-" means
                // 5..pageCount.
                if (left.Length == 0)
                {
                    a = 1;
                }
                else if (!TryPage(left, out a))
                {
                    return null;
                }

                if (right.Length == 0)
                {
                    b = pageCount;
                }
                else if (!TryPage(right, out b))
                {
                    return null;
                }
            }

            if (a < 1 || b < 1 || a > pageCount || b > pageCount)
            {
                return null;
            }

            if (a <= b)
            {
                for (int p = a; p <= b; p++)
                {
                    result.Add(p - 1);
                }
            }
            else
            {
                // Descending ranges come out reversed: "5-3" gives indices 4, 3, 2.
                for (int p = a; p >= b; p--)
                {
                    result.Add(p - 1);
                }
            }
        }

        return result.Count == 0 ? null : result;
    }

    /// <summary>只认 ASCII 数字、不带符号（NumberStyles.None 拒绝任何空白与正负号）。</summary>
    private static bool TryPage(string s, out int page) =>
        int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out page);
}
