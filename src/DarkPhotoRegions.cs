/*
 * Decides which image regions of a rendered page are photographs, so dark mode can dim them
 * instead of inverting them. Detect rotates each image box into display coordinates, drops
 * icon-sized boxes, merges fragments, drops page-sized results, and samples pixels through
 * IsPhoto. It returns up to eight of the largest photo rectangles, each grown by half a pixel.
 * InvertInPlace then walks a BGRA buffer row by row, scaling pixels inside those rectangles by Dim
 * and inverting all others. Enabled reads a user setting on every access, and Trace is an optional
 * sink for the classification log.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PdfAnnotator.Engine;

namespace PdfAnnotator;

/// <summary>
/// 深色模式下「照片保留」——不翻转 PDF 里的照片图像，只把这些矩形区域按原图压暗。检测：图像区域裁下来看像素（严格彩色→照片）。
/// </summary>
public static class DarkPhotoRegions
{
    public static bool Enabled => SettingsManager.Instance.DarkKeepPhotos;

    // 变暗系数：照片末态 = 原图 × Dim。
    public const double Dim = 0.8;

    /// <summary>
    /// Offset in the inversion 255 − p + 65p/255: black (0) becomes 255 and white (255) becomes 65,
    /// so white paper turns dark grey rather than pure black.
    /// </summary>
    private const int InvertOffset = 65;

    /// <summary>检测过程日志出口（诊断器注入）。</summary>
    public static Action<string>? Trace;

    /// <summary>栅格图（0..1/顶左归一化）→ 要压暗的矩形（归一化、顶左系）。</summary>
    public static Rect[] Detect(BitmapSource bitmap, IReadOnlyList<PdfBox> imageRegions, int rotation)
    {
        // No image boxes means nothing is kept, and the whole page is inverted.
        if (imageRegions.Count == 0) return Array.Empty<Rect>();
        int W = bitmap.PixelWidth, H = bitmap.PixelHeight;
        // Bitmaps under 8 pixels on either side are not examined at all.
        if (W < 8 || H < 8) return Array.Empty<Rect>();

        var list = new List<Rect>();                                       // 旋转到显示坐标
        foreach (var b in imageRegions)
        {
            var r = Rotate(new Rect(new Point(b.X0, b.Y0), new Point(b.X1, b.Y1)), rotation);
            // Icon-sized boxes are skipped before merging. On a 1000×1400 bitmap, a 0.04×0.04 box
            // is 40×56 pixels but covers only 0.0016 of the page, which is below 0.002, so it is
            // dropped.
            if (r.Width * W < 16 || r.Height * H < 16 || r.Width * r.Height < 0.002) continue;   // 图标级
            list.Add(r);
        }
        // Merging runs before the page-size cut, so fragments that join into a near-full-page
        // block are dropped by the next line.
        list = MergeTouching(list);                                        // 碎片拼回整张
        list.RemoveAll(r => r.Width * r.Height >= 0.7);                    // 整页大小的区域：照片不会铺满整页
        // IsPhoto reads 4 bytes per pixel as B, G, R, so every other format is converted to Bgra32
        // first.
        var src = bitmap.Format == PixelFormats.Bgra32 || bitmap.Format == PixelFormats.Pbgra32 || bitmap.Format == PixelFormats.Bgr32
            ? bitmap : new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
        var photos = list.Where(r => IsPhoto(src, r)).ToList();           // 逐块判定是否照片
        // A rectangle lying inside another photo is removed. Rect compares by value, so two
        // identical rectangles do not remove each other here.
        photos.RemoveAll(a => photos.Any(b => b != a && b.Contains(a)));   // 被更大的照片包含的（图标套在照片上）
        // Half a pixel in normalized units; for W = 1000 this is 0.0005.
        double hx = 0.5 / W, hy = 0.5 / H;
        return photos.OrderByDescending(r => r.Width * r.Height).Take(8).Select(r => new Rect(
            new Point(Math.Max(0, r.Left - hx), Math.Max(0, r.Top - hy)),
            new Point(Math.Min(1, r.Right + hx), Math.Min(1, r.Bottom + hy)))).ToArray();   // 最多取最大的 8 块；0.5 像素外扩：压暗边缘整圈盖住，不会露出原图原色
    }

    /// <summary>
    /// Rotation is normalized to 0..359, so −90 acts as 270; any angle that is not a multiple of 90
    /// returns r unchanged. At 90, (L .1, T .2, R .3, B .4) becomes (0.6, 0.1)–(0.8, 0.3).
    /// </summary>
    public static Rect Rotate(Rect r, int rotation) => (((rotation % 360) + 360) % 360) switch
    {
        90  => new Rect(new Point(1 - r.Bottom, r.Left), new Point(1 - r.Top, r.Right)),
        180 => new Rect(new Point(1 - r.Right, 1 - r.Bottom), new Point(1 - r.Left, 1 - r.Top)),
        270 => new Rect(new Point(r.Top, 1 - r.Right), new Point(r.Bottom, 1 - r.Left)),
        _ => r,
    };

    /// <summary>
    /// Edits the list in place. After each merge the scan restarts, because indices have shifted,
    /// and it repeats until a full pass merges nothing.
    /// </summary>
    private static List<Rect> MergeTouching(List<Rect> rects)              // 同一张照片被切成的碎片拼回整张（照片判定得看整张）
    {
        bool changed = true;
        while (changed && rects.Count > 1)
        {
            changed = false;
            for (int i = 0; i < rects.Count && !changed; i++)
                for (int j = i + 1; j < rects.Count; j++)
                {
                    var a = rects[i]; var b = rects[j];
                    // Grows a by 0.004 on each side in normalized units, so boxes separated by a
                    // hairline gap still count as neighbours.
                    var near = a; near.Inflate(0.004, 0.004);               // 近邻就拼：相邻碎片的边未必严格相交
                    if (!near.IntersectsWith(b)) continue;
                    var u = Rect.Union(a, b);
                    var inter = Rect.Intersect(a, b);
                    // Sum is the area the two boxes actually cover. Two 0.2×0.1 boxes side by side
                    // fill their 0.4×0.1 union and merge. Two 0.2×0.2 boxes meeting at a corner
                    // cover only 50% of their 0.4×0.4 union and stay separate.
                    double sum = a.Width * a.Height + b.Width * b.Height - (inter.IsEmpty ? 0 : inter.Width * inter.Height);
                    if (sum >= u.Width * u.Height * 0.85)                   // 两块基本铺满并集才拼
                    { rects[i] = u; rects.RemoveAt(j); changed = true; break; }
                }
        }
        return rects;
    }

    /// <summary>
    /// Samples at most a 48×48 grid of pixel centres inside r. It rejects mostly-white line art,
    /// accepts dark images, and otherwise looks at how many mid-tones there are and how
    /// concentrated the tone histogram is.
    /// </summary>
    private static bool IsPhoto(BitmapSource bmp, Rect r)                   // 严格彩色占比×色调多样性（粗采样，开销极小）
    {
        int W = bmp.PixelWidth, H = bmp.PixelHeight;
        // The rectangle is converted to pixel bounds and clamped, keeping it at least one pixel
        // wide and tall.
        int x0 = Math.Clamp((int)Math.Floor(r.Left * W), 0, W - 1), x1 = Math.Clamp((int)Math.Ceiling(r.Right * W), x0 + 1, W);
        int y0 = Math.Clamp((int)Math.Floor(r.Top * H), 0, H - 1), y1 = Math.Clamp((int)Math.Ceiling(r.Bottom * H), y0 + 1, H);
        int rw = x1 - x0, rh = y1 - y0, gx = Math.Min(48, rw), gy = Math.Min(48, rh);
        var buf = new byte[rw * 4];
        var hist = new Dictionary<int, int>();
        int total = 0, white = 0, mid = 0; long lumSum = 0;
        for (int j = 0; j < gy; j++)
        {
            int py = y0 + (int)((j + 0.5) * rh / gy);
            // Copies the full region width of the sampled row; only gx columns of it are then
            // read.
            bmp.CopyPixels(new Int32Rect(x0, py, rw, 1), buf, rw * 4, 0);
            for (int i = 0; i < gx; i++)
            {
                int o = (int)((i + 0.5) * rw / gx) * 4;
                int bl = buf[o], gg = buf[o + 1], rr = buf[o + 2];
                // Integer luma with 0.299/0.587/0.114 weights.
                int lum = (rr * 299 + gg * 587 + bl * 114) / 1000;
                int chroma = Math.Max(rr, Math.Max(gg, bl)) - Math.Min(rr, Math.Min(gg, bl));
                total++; lumSum += lum;
                // Near-white, low-chroma samples count as paper and are kept out of the mid-tone
                // count and the histogram.
                if (lum >= 225 && chroma <= 30) { white++; continue; }      // 线稿的主体是白纸
                if (lum > 60 && lum < 225) mid++;                            // 非白非黑里的中间调
                // 色调量化：B−L / R−L 各分 8 档 + 亮度分 64 档
                int db = Math.Clamp((bl - lum) / 32 + 4, 0, 7), dr = Math.Clamp((rr - lum) / 32 + 4, 0, 7);
                // The key packs luma/4 (0..63) above 3 bits each of blue and red offset. Pure red
                // (R 255, G 0, B 0) has lum 76, db = −76/32 + 4 = 2 and dr clamps to 7, giving
                // 19·64 + 2·8 + 7 = 1239.
                int key = (lum >> 2) << 6 | db << 3 | dr;
                hist[key] = hist.TryGetValue(key, out var c) ? c + 1 : 1;
            }
        }
        if (total == 0) return false;
        double whiteFrac = (double)white / total;
        string tag = $"[{r.X:F2},{r.Y:F2},{r.Width:F2},{r.Height:F2}] 白 {whiteFrac:F2}";
        // At 85% or more white the region is treated as line art on white paper.
        if (whiteFrac >= 0.85) { Trace?.Invoke(tag + " → 线稿"); return false; }   // 白页上的线稿：整张几乎全是白纸
        long avg = lumSum / total;                                              // 整块偏暗、几乎没有白：暗图
        // A region that is dark on average and has little white is accepted without the tone test.
        if (avg < 100 && whiteFrac < 0.2) { Trace?.Invoke(tag + " → 暗图"); return true; }
        // Here whiteFrac is below 0.85, so nonWhite is positive and the divisions below are
        // defined.
        int nonWhite = total - white;
        double midFrac = (double)mid / nonWhite;
        // Sum of the four most populated tone bins.
        int top = hist.Values.OrderByDescending(v => v).Take(4).Sum();
        double topFrac = (double)top / nonWhite;                                // 居前四种「非白」色调占非白区的比例
        // 照片：非白里中间调够多，且色调不集中在少数几种上
        bool isPhoto = (midFrac >= 0.4 && topFrac < 0.45) || (midFrac >= 0.9 && topFrac < Dim);
        Trace?.Invoke($"{tag} 非白里中间调 {midFrac:F2} 前四色 {topFrac:F2} 平均亮度 {avg} → {(isPhoto ? "照片" : "线稿")}");
        return isPhoto;
    }

    /// <summary>逐像素处理（BGRA）：照片区域内→原像素×Dim；其余→255−p+65p/255。</summary>
    public static void InvertInPlace(byte[] px, int width, int height, int stride, IReadOnlyList<Rect>? photos)
    {
        // One list is reused and cleared for each row, to avoid allocating per row.
        var spans = new List<(int, int)>();
        for (int y = 0; y < height; y++)
        {
            spans.Clear();
            if (photos != null)
            {
                double fy = (y + 0.5) / height;                              // 像素中心
                foreach (var r in photos)
                    if (fy >= r.Top && fy <= r.Bottom)
                        spans.Add(((int)Math.Ceiling(r.Left * width - 0.5), (int)Math.Floor(r.Right * width - 0.5) + 1));
            }
            int rowStart = y * stride;
            for (int x = 0; x < width; x++)
            {
                int i = rowStart + x * 4;
                bool keep = false;
                foreach (var (a, b) in spans) if (x >= a && x < b) { keep = true; break; }
                for (int k = 0; k < 3; k++)                                   // B G R，A 不碰
                {
                    int p = px[i + k];
                    // Alpha is left alone. Kept pixels truncate, so 200 becomes 160. Others invert
                    // with the offset, so 128 becomes 255 − 128 + 32 = 159.
                    px[i + k] = keep ? (byte)(p * Dim) : (byte)Math.Min(255, 255 - p + InvertOffset * p / 255);
                }
            }
        }
    }
}
