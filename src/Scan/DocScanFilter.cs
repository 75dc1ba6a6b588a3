/*
 * Prepares scanned page images: ScanBitmap holds raw BGRA bytes so the work can run off the UI
 * thread. Warp cuts out a quadrilateral and straightens it with a homography, and Apply cleans the
 * result according to ScanMode. ToBitmap and Encode then turn the result into a frozen bitmap or
 * into file bytes. Quad corners are fractions of the image width and height, and the rotate
 * helpers keep a quad aligned when the image turns. Each stage returns a new buffer, except Apply
 * on Original, which returns its input.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PdfAnnotator.Scan;

/// <summary>扫描页的处理方式（设置里按名字存）。</summary>
public enum ScanMode { Original, Enhance, EnhanceSharpen, Gray, BlackWhite }

/// <summary>BGRA32 像素缓冲，后台线程可用。</summary>
public sealed class ScanBitmap
{
    public int Width { get; }
    public int Height { get; }
    /// <summary>B,G,R,A 顺序，行长 Width*4。</summary>
    public byte[] Pixels { get; }

    public ScanBitmap(int width, int height, byte[] pixels)
    {
        Width = width;
        Height = height;
        Pixels = pixels;
    }

    public static ScanBitmap FromSource(BitmapSource src)
    {
        // Any other pixel format is converted to BGRA32 first, so Pixels always holds 4 bytes per
        // pixel.
        var bgra = src.Format == PixelFormats.Bgra32 ? src : new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
        int w = bgra.PixelWidth, h = bgra.PixelHeight;
        var px = new byte[w * h * 4];
        bgra.CopyPixels(px, w * 4, 0);
        return new ScanBitmap(w, h, px);
    }
}

/// <summary>切边（透视拉正）、增强 / 灰度 / 黑白、编码。四角坐标按图宽高归一化，顺序为左上、右上、右下、左下。</summary>
public static class DocScanFilter
{
    private const int JpegQuality = 88;
    /// <summary>
    /// In BlackWhite mode, luma below this becomes black and anything else becomes white.
    /// </summary>
    private const int BlackThreshold = 160;

    public static Point[] FullQuad() => new[] { new Point(0, 0), new Point(1, 0), new Point(1, 1), new Point(0, 1) };

    public static bool IsFullQuad(Point[]? q)
    {
        if (q == null || q.Length != 4) return false;
        var full = FullQuad();
        for (int i = 0; i < 4; i++)
            if (Math.Abs(q[i].X - full[i].X) > 1e-6 || Math.Abs(q[i].Y - full[i].Y) > 1e-6) return false;
        return true;
    }

    /// <summary>图顺时针转 90° 后的四角（仍按左上起排）。</summary>
    public static Point[] RotateQuadCw(Point[] q) =>
        Enumerable.Range(0, 4).Select(i => { var p = q[(i + 3) % 4]; return new Point(1 - p.Y, p.X); }).ToArray();

    /// <summary>图逆时针转 90° 后的四角。</summary>
    public static Point[] RotateQuadCcw(Point[] q) =>
        Enumerable.Range(0, 4).Select(i => { var p = q[(i + 1) % 4]; return new Point(p.Y, 1 - p.X); }).ToArray();

    /// <summary>
    /// 把 src 四点映到 dst 四点的透视矩阵 h[0..7]：x' = (h0·u + h1·v + h2) / (h6·u + h7·v + 1)，
    /// y' = (h3·u + h4·v + h5) / (同分母)。四点退化时抛 InvalidOperationException。
    /// </summary>
    public static double[] Homography(Point[] src, Point[] dst)
    {
        // Cross-multiplying the formula above gives two rows per point pair, forming an 8×9
        // augmented system for the eight unknowns.
        var a = new double[8, 9];
        for (int i = 0; i < 4; i++)
        {
            double u = src[i].X, v = src[i].Y, x = dst[i].X, y = dst[i].Y;
            double[] r1 = { u, v, 1, 0, 0, 0, -u * x, -v * x, x };
            double[] r2 = { 0, 0, 0, u, v, 1, -u * y, -v * y, y };
            for (int k = 0; k < 9; k++) { a[2 * i, k] = r1[k]; a[2 * i + 1, k] = r2[k]; }
        }
        // 高斯消元（列主元）
        for (int c = 0; c < 8; c++)
        {
            int piv = c;
            for (int r = c + 1; r < 8; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[piv, c])) piv = r;
            // A near-zero pivot means the points fix no unique mapping, e.g. when three corners
            // lie on one line.
            if (Math.Abs(a[piv, c]) < 1e-12) throw new InvalidOperationException("degenerate quad");
            if (piv != c) for (int k = 0; k < 9; k++) (a[c, k], a[piv, k]) = (a[piv, k], a[c, k]);
            // Eliminates both above and below the pivot, so the left block ends up diagonal and
            // each unknown is the last column divided by its diagonal entry.
            for (int r = 0; r < 8; r++)
            {
                if (r == c) continue;
                double f = a[r, c] / a[c, c];
                if (f == 0) continue;
                for (int k = c; k < 9; k++) a[r, k] -= f * a[c, k];
            }
        }
        var h = new double[8];
        for (int i = 0; i < 8; i++) h[i] = a[i, 8] / a[i, i];
        return h;
    }

    /// <summary>把 quad 围住的部分拉成矩形；输出宽高取对边的平均长度，再按上限等比缩小。</summary>
    public static ScanBitmap Warp(ScanBitmap src, Point[] quad, double maxWidth, double maxHeight)
    {
        // The homography below maps the unit square onto these pixel corners, sending normalized
        // output coordinates straight to source pixels.
        var pts = quad.Select(p => new Point(p.X * src.Width, p.Y * src.Height)).ToArray();
        double Dist(Point p, Point q) => Math.Sqrt((p.X - q.X) * (p.X - q.X) + (p.Y - q.Y) * (p.Y - q.Y));
        double w = (Dist(pts[0], pts[1]) + Dist(pts[3], pts[2])) / 2;
        double h = (Dist(pts[0], pts[3]) + Dist(pts[1], pts[2])) / 2;
        // The scale never enlarges. Sides averaging 1000 by 1400 with limits of 800 by 800 give k
        // = min(1, 0.8, 0.571) = 0.571, so the output is 571 × 800.
        double k = Math.Min(1.0, Math.Min(maxWidth / Math.Max(1, w), maxHeight / Math.Max(1, h)));
        int ow = Math.Max(1, (int)Math.Round(w * k)), oh = Math.Max(1, (int)Math.Round(h * k));
        var hm = Homography(FullQuad(), pts);
        var sp = src.Pixels;
        int sw = src.Width, sh = src.Height, stride = sw * 4;
        var dp = new byte[ow * oh * 4];
        // Each row writes only its own slice of dp, so rows can run in parallel.
        Parallel.For(0, oh, y =>
        {
            // Samples at output pixel centres. The -0.5 below turns the mapped point into source
            // pixel-centre coordinates for bilinear interpolation, and clamping repeats the edge
            // pixels for points that fall outside.
            double v = (y + 0.5) / oh;
            for (int x = 0; x < ow; x++)
            {
                double u = (x + 0.5) / ow;
                double d = hm[6] * u + hm[7] * v + 1;
                double fx = (hm[0] * u + hm[1] * v + hm[2]) / d - 0.5;
                double fy = (hm[3] * u + hm[4] * v + hm[5]) / d - 0.5;
                fx = Math.Clamp(fx, 0, sw - 1);
                fy = Math.Clamp(fy, 0, sh - 1);
                int x0 = (int)fx, y0 = (int)fy;
                int x1 = Math.Min(x0 + 1, sw - 1), y1 = Math.Min(y0 + 1, sh - 1);
                double ax = fx - x0, ay = fy - y0;
                int o = (y * ow + x) * 4;
                for (int c = 0; c < 4; c++)
                {
                    double top = sp[y0 * stride + x0 * 4 + c] * (1 - ax) + sp[y0 * stride + x1 * 4 + c] * ax;
                    double bot = sp[y1 * stride + x0 * 4 + c] * (1 - ax) + sp[y1 * stride + x1 * 4 + c] * ax;
                    dp[o + c] = (byte)Math.Round(top * (1 - ay) + bot * ay);
                }
            }
        });
        return new ScanBitmap(ow, oh, dp);
    }

    /// <summary>按模式处理像素，返回新缓冲（原图不动）。</summary>
    public static ScanBitmap Apply(ScanBitmap src, ScanMode mode)
    {
        // Returns the same instance, not a copy.
        if (mode == ScanMode.Original) return src;
        var px = (byte[])src.Pixels.Clone();
        int n = src.Width * src.Height;
        if (mode == ScanMode.Gray)
        {
            for (int i = 0; i < n; i++) SetGray(px, i * 4, Luma(px, i * 4));
            return new ScanBitmap(src.Width, src.Height, px);
        }
        // 增强：每个通道除以局部纸色（分块取亮处），纸面变白、阴影变淡
        var bg = Background(src);
        for (int i = 0; i < n; i++)
            for (int c = 0; c < 3; c++)
                px[i * 4 + c] = (byte)Math.Min(255, px[i * 4 + c] * 255 / Math.Max(1, (int)bg[i * 3 + c]));
        var outBmp = new ScanBitmap(src.Width, src.Height, px);
        if (mode == ScanMode.EnhanceSharpen) outBmp = Sharpen(outBmp);
        // Thresholds the enhanced pixels in place. px is the buffer that outBmp wraps, so outBmp
        // sees the change.
        if (mode == ScanMode.BlackWhite)
            for (int i = 0; i < n; i++) SetGray(px, i * 4, Luma(px, i * 4) < BlackThreshold ? (byte)0 : (byte)255);
        return outBmp;
    }

    /// <summary>
    /// The integer weights for B, G and R sum to 256, so shifting right by 8 gives a value from 0
    /// to 255.
    /// </summary>
    private static byte Luma(byte[] p, int i) => (byte)((p[i] * 29 + p[i + 1] * 150 + p[i + 2] * 77) >> 8);

    private static void SetGray(byte[] p, int i, byte v) { p[i] = p[i + 1] = p[i + 2] = v; }

    /// <summary>每 32 像素一块取各通道第 90 百分位作纸色，再双线性铺回每个像素。</summary>
    private static byte[] Background(ScanBitmap src)
    {
        const int B = 32;
        int w = src.Width, h = src.Height, bw = (w + B - 1) / B, bh = (h + B - 1) / B;
        var grid = new byte[bw * bh * 3];
        var px = src.Pixels;
        Parallel.For(0, bh, by =>
        {
            var hist = new int[3, 256];
            for (int bx = 0; bx < bw; bx++)
            {
                Array.Clear(hist);
                int count = 0;
                for (int y = by * B; y < Math.Min(h, by * B + B); y++)
                    for (int x = bx * B; x < Math.Min(w, bx * B + B); x++)
                    {
                        int i = (y * w + x) * 4;
                        for (int c = 0; c < 3; c++) hist[c, px[i + c]]++;
                        count++;
                    }
                for (int c = 0; c < 3; c++)
                {
                    // Walks the histogram until 90% of the block's pixels are covered, e.g. 921 of
                    // 1024. If that count is never reached, v ends at 255.
                    int need = count * 9 / 10, acc = 0, v = 0;
                    for (; v < 255; v++) { acc += hist[c, v]; if (acc >= need) break; }
                    // The floor of 64 limits the gain in Apply to at most 255/64, about 4×.
                    grid[(by * bw + bx) * 3 + c] = (byte)Math.Max(v, 64);
                }
            }
        });
        var bg = new byte[w * h * 3];
        Parallel.For(0, h, y =>
        {
            // Block centres land on whole numbers, so y = 32 → 0.516, about halfway between blocks
            // 0 and 1. Edge pixels clamp to the first or last block.
            double gy = Math.Clamp((y + 0.5) / B - 0.5, 0, bh - 1);
            int y0 = (int)gy, y1 = Math.Min(y0 + 1, bh - 1);
            double ay = gy - y0;
            for (int x = 0; x < w; x++)
            {
                double gx = Math.Clamp((x + 0.5) / B - 0.5, 0, bw - 1);
                int x0 = (int)gx, x1 = Math.Min(x0 + 1, bw - 1);
                double ax = gx - x0;
                for (int c = 0; c < 3; c++)
                {
                    double top = grid[(y0 * bw + x0) * 3 + c] * (1 - ax) + grid[(y0 * bw + x1) * 3 + c] * ax;
                    double bot = grid[(y1 * bw + x0) * 3 + c] * (1 - ax) + grid[(y1 * bw + x1) * 3 + c] * ax;
                    bg[(y * w + x) * 3 + c] = (byte)(top * (1 - ay) + bot * ay);
                }
            }
        });
        return bg;
    }

    /// <summary>3×3 反锐化：原值 + (原值 − 邻域均值)。</summary>
    private static ScanBitmap Sharpen(ScanBitmap src)
    {
        int w = src.Width, h = src.Height;
        var s = src.Pixels;
        var d = (byte[])s.Clone();
        // Border rows and columns keep their copied values, and images two pixels high or less
        // skip the loop. Alpha is not sharpened.
        Parallel.For(1, Math.Max(1, h - 1), y =>
        {
            for (int x = 1; x < w - 1; x++)
                for (int c = 0; c < 3; c++)
                {
                    int sum = 0;
                    for (int dy = -1; dy <= 1; dy++)
                        for (int dx = -1; dx <= 1; dx++) sum += s[((y + dy) * w + x + dx) * 4 + c];
                    int v = s[(y * w + x) * 4 + c];
                    // v = 100 with a 3×3 mean of 120 gives 80, and the result is clamped to 0–255.
                    d[(y * w + x) * 4 + c] = (byte)Math.Clamp(v + (v - sum / 9), 0, 255);
                }
        });
        return new ScanBitmap(w, h, d);
    }

    /// <summary>显示用位图（已冻结，可跨线程）。</summary>
    public static BitmapSource ToBitmap(ScanBitmap img, ScanMode mode)
    {
        var bmp = BitmapSource.Create(img.Width, img.Height, 96, 96,
            mode == ScanMode.Original ? PixelFormats.Bgra32 : PixelFormats.Bgr32, null, img.Pixels, img.Width * 4);
        bmp.Freeze();
        return bmp;
    }

    /// <summary>做页面用的编码：黑白为 1 位 PNG，其余为 JPEG。</summary>
    public static byte[] Encode(ScanBitmap img, ScanMode mode)
    {
        BitmapSource bmp = ToBitmap(img, mode);
        BitmapEncoder enc;
        if (mode == ScanMode.BlackWhite)
        {
            enc = new PngBitmapEncoder();
            // The pixels already hold only 0 and 255 grey, so converting to one bit per pixel
            // loses nothing before PNG encoding.
            enc.Frames.Add(BitmapFrame.Create(new FormatConvertedBitmap(bmp, PixelFormats.BlackWhite, null, 0)));
        }
        else
        {
            enc = new JpegBitmapEncoder { QualityLevel = JpegQuality };
            // Gray is stored as 8-bit grey JPEG and the other modes as 24-bit colour without
            // alpha.
            var fmt = mode == ScanMode.Gray ? PixelFormats.Gray8 : PixelFormats.Bgr24;
            enc.Frames.Add(BitmapFrame.Create(new FormatConvertedBitmap(bmp, fmt, null, 0)));
        }
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }
}
