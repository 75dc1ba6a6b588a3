/*
 * Finds the rectangles of a rendered page tile that hold real photographs, so that dark mode can
 * dim them instead of inverting them. Detect maps the page's image boxes into the tile's
 * normalized coordinates and drops the tiny ones. It merges neighbours with MergeTouching, removes
 * near-full-page boxes, then samples each remaining candidate with IsPhoto. InvertInPlace takes
 * the resulting list and inverts BGRA pixels everywhere except inside those rectangles, where it
 * only scales them by Dim. When Trace is set, each IsPhoto decision is reported to it as one line.
 */
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PdfAnnotator.Engine;

namespace PdfAnnotator;

/// <summary>暗色模式: 找出原始图像区里的真实照片。</summary>
public static class DarkPhotoRegions
{
    public static bool Enabled => SettingsManager.Instance.DarkKeepPhotos;

    /// <summary>照片区不取反, 只按此系数整体压暗。</summary>
    public const double Dim = 0.8;
    /// <summary>
    /// With this offset white does not go fully black: 0 maps to 255, 255 maps to 65, and mid-gray
    /// 128 maps to 127 + 8320/255 = 159.
    /// </summary>
    private const int InvertOffset = 65;                        // 取反值 = 255 - 原亮度 + 此值*原亮度/255

    /// <summary>非 null 时 IsPhoto 会逐次写一行判定轨迹到它。</summary>
    public static System.Action<string>? Trace;

    /// <summary>返回图块归一化坐标系(当前页显示坐标系)下的照片区, 已按旋转变换。</summary>
    public static Rect[] Detect(BitmapSource bitmap, IReadOnlyList<PdfBox> imageRegions, int rotation)
    {
        // With no image regions the method returns early, without reading the bitmap.
        if (imageRegions.Count == 0) return Array.Empty<Rect>();
        int w0 = bitmap.PixelWidth, h0 = bitmap.PixelHeight;
        if (w0 < 8 || h0 < 8) return Array.Empty<Rect>();
        // 1) 把图像区用页面旋转映射进图块坐标系(归一化)
        var cand = new List<Rect>();
        foreach (var b in imageRegions)
        {
            // Box coordinates are used as fractions of the page. The Rect is built from two
            // corners, so reversed corners still give a positive size.
            var r = Rotate(new Rect(new Point(b.X0, b.Y0), new Point(b.X1, b.Y1)), rotation);
            // A region must be at least 16 tile pixels on each side and cover at least 0.2% of the
            // tile. On a 1000×1000 tile, 0.002 is about a 45×45 px square.
            if (r.Width * w0 < 16 || r.Height * h0 < 16) continue;     // 太小的嵌入图不算
            if (r.Width * r.Height < 0.002) continue;
            cand.Add(r);
        }
        // Merging runs before the area cap, so a group of merged pieces that reaches 70% of the
        // tile is also dropped.
        cand = MergeTouching(cand);
        cand.RemoveAll(r => r.Width * r.Height >= 0.7);   // 整页大框不当作一张图

        // 2) 逐个候选判一次照片还是线稿。
        var src = bitmap.Format == PixelFormats.Bgra32 || bitmap.Format == PixelFormats.Pbgra32
               || bitmap.Format == PixelFormats.Bgr32
                  ? bitmap
                  : new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
        // IsPhoto reads bytes as B, G, R at a 4-byte stride, so any other pixel format is
        // converted to Bgra32 first.
        var photos = cand.Where(r => IsPhoto(src, r)).ToList();

        // 3) 被其它照片区完全包含的去掉
        photos.RemoveAll(a => photos.Any(b => b != a && b.Contains(a)));

        // 照片区外沿多盖半个像素, 消除相接处的缝
        double hx = 0.5 / w0, hy = 0.5 / h0;
        // Photos fully inside another photo were removed above. The eight largest by area are
        // kept, and each is grown by half a pixel and clamped to [0,1]; on an 800 px wide tile hx
        // is 0.000625.
        return photos.OrderByDescending(r => r.Width * r.Height).Take(8)
                     .Select(r => new Rect(
                         new Point(Math.Max(0, r.Left - hx), Math.Max(0, r.Top - hy)),
                         new Point(Math.Min(1, r.Right + hx), Math.Min(1, r.Bottom + hy)))).ToArray();
    }

    /// <summary>
    /// The rotation is first normalized into 0..359, so -90 behaves like 270, and any value that is
    /// not a multiple of 90 leaves the rect unchanged. For 90: (0.1,0.2)-(0.3,0.4) becomes
    /// (0.6,0.1)-(0.8,0.3).
    /// </summary>
    public static Rect Rotate(Rect r, int rotation)
        => (((rotation % 360) + 360) % 360) switch
        {
            90 => new Rect(new Point(1 - r.Bottom, r.Left), new Point(1 - r.Top, r.Right)),
            180 => new Rect(new Point(1 - r.Right, 1 - r.Bottom), new Point(1 - r.Left, 1 - r.Top)),
            270 => new Rect(new Point(r.Top, 1 - r.Right), new Point(r.Bottom, 1 - r.Left)),
            _ => r,
        };

    /// <summary>在候选区内抽样 (最多 48x48), 据近白比例、平均亮度、中间调比例与色桶集中度判断是照片还是线稿。</summary>
    private static bool IsPhoto(BitmapSource bmp, Rect r)
    {
        int wb = bmp.PixelWidth, hb = bmp.PixelHeight;
        // Floor and Ceiling include partly covered pixels. The clamps keep at least one column and
        // one row, even when the rect lies outside the bitmap.
        int x0 = Math.Clamp((int)Math.Floor(r.Left * wb), 0, wb - 1);
        int x1 = Math.Clamp((int)Math.Ceiling(r.Right * wb), x0 + 1, wb);
        int y0 = Math.Clamp((int)Math.Floor(r.Top * hb), 0, hb - 1);
        int y1 = Math.Clamp((int)Math.Ceiling(r.Bottom * hb), y0 + 1, hb);
        int w = x1 - x0, h = y1 - y0;
        // The sample grid has at most 48×48 points; a smaller region samples every pixel.
        int xs = Math.Min(48, w), ys = Math.Min(48, h);
        var row = new byte[w * 4];
        var bins = new Dictionary<int, int>();
        int total = 0, whitish = 0, tinted = 0;
        long sumLum = 0;
        for (int k = 0; k < ys; k++)
        {
            // Each sample row is the middle of its band. With h=96 and ys=48, k=0 reads y0+1 and
            // k=47 reads y0+95.
            int y = y0 + (int)((k + 0.5) * h / ys);
            bmp.CopyPixels(new Int32Rect(x0, y, w, 1), row, w * 4, 0);
            for (int k2 = 0; k2 < xs; k2++)
            {
                int j = (int)((k2 + 0.5) * w / xs) * 4;
                int b = row[j], g = row[j + 1], rr = row[j + 2];      // BGRA
                // Integer luma uses 0.299/0.587/0.114 weights; sat is the spread between the
                // largest and smallest channel.
                int lum = (rr * 299 + g * 587 + b * 114) / 1000;
                int sat = Math.Max(rr, Math.Max(g, b)) - Math.Min(rr, Math.Min(g, b));
                total++;
                sumLum += lum;
                // Near-white samples count only toward whitish; they add nothing to tinted or to
                // the colour bins.
                if (lum >= 225 && sat <= 30) { whitish++; continue; }  // 低饱和的近白
                if (lum > 60 && lum < 225) tinted++;                   // 非白区里的中间调
                // Integer division truncates toward zero, so offsets from -31 to 31 all land in
                // level 4. An offset of 70 gives level 6, and -70 gives level 2.
                int a = Math.Clamp((b - lum) / 32 + 4, 0, 7);          // 蓝/红偏色各分八级, 段宽 32
                int c = Math.Clamp((rr - lum) / 32 + 4, 0, 7);
                // The bin key packs lum>>2 (0..63) above bits 6, the blue level into bits 3-5 and
                // the red level into bits 0-2. For lum 200 with both levels at 4 the key is
                // 3200|32|4 = 3236.
                int key = (lum >> 2 << 6) | (a << 3) | c;
                bins[key] = bins.TryGetValue(key, out var n) ? n + 1 : 1;
            }
        }
        if (total == 0) return false;
        double whiteFrac = (double)whitish / total;            // 采样点里近白背景的比例
        string tag = $"[{r.X:F2},{r.Y:F2},{r.Width:F2},{r.Height:F2}] 白 {whiteFrac:F2}";
        // If 85% or more of the samples are near-white, the region is treated as line art on white
        // paper.
        if (whiteFrac >= 0.85) { Trace?.Invoke(tag + " → 线稿"); return false; }      // 近白为主: 线稿
        long meanLum = sumLum / total;                         // 全部采样点的平均亮度
        // Dark images pass without the colour test when mean luma is under 100 and under 20% of
        // the samples are white.
        if (meanLum < 100 && whiteFrac < 0.2) { Trace?.Invoke(tag + " → 暗图"); return true; }   // 整体偏暗: 暗图
        // fg is at least 1 here, because whiteFrac < 0.85 means some samples were not whitish, so
        // the divisions below are valid.
        int fg = total - whitish;
        double frac = (double)tinted / fg;                     // 非白区里中间调的比例
        double top4 = (double)bins.Values.OrderByDescending(v => v).Take(4).Sum() / fg;   // 非白区里前四个色桶的占比
        // Dim is reused here as a threshold. For example, frac 0.95 with top4 0.6 is a photo
        // through the second clause, while frac 0.5 with top4 0.6 is line art.
        bool photo = (frac >= 0.4 && top4 < 0.45) || (frac >= 0.9 && top4 < Dim);
        Trace?.Invoke($"{tag} 非白里中间调 {frac:F2} 前四色 {top4:F2} 平均亮度 {meanLum} → {(photo ? "照片" : "线稿")}");
        return photo;
    }

    /// <summary>就地处理 BGRA 像素: 照片区内按 <see cref="Dim"/> 压暗, 其余取反。</summary>
    public static void InvertInPlace(byte[] px, int width, int height, int stride, IReadOnlyList<Rect>? photos)
    {
        // The span list is reused for every row and holds [from, to) pixel ranges of the photos
        // that cover that row.
        var spans = new List<(int from, int to)>();
        for (int y = 0; y < height; y++)
        {
            spans.Clear();
            if (photos != null)
            {
                // A photo covers a row when the row's centre, in normalized units, lies within
                // Top..Bottom inclusive.
                double ny = (y + 0.5) / height;
                // A column belongs to a span when its pixel centre falls inside [Left, Right].
                // With width 100, Left 0.105 and Right 0.2, from=ceil(10.0)=10 and
                // to=floor(19.5)+1=20.
                foreach (var r in photos)
                    if (ny >= r.Top && ny <= r.Bottom)
                        spans.Add(((int)Math.Ceiling(r.Left * width - 0.5), (int)Math.Floor(r.Right * width - 0.5) + 1));
            }
            // Rows are addressed by stride, so any padding bytes at the end of a row are never
            // touched.
            int rowStart = y * stride;
            for (int x = 0; x < width; x++)
            {
                int i = rowStart + x * 4;
                bool inPhoto = false;
                foreach (var (from, to) in spans)
                    if (x >= from && x < to) { inPhoto = true; break; }
                // Only the three colour channels change; alpha at i+3 keeps its value.
                for (int ch = 0; ch < 3; ch++)
                {
                    int v = px[i + ch];
                    // Dimming truncates toward zero, for example 200 becomes 160.
                    px[i + ch] = inPhoto ? (byte)(v * Dim) : (byte)Math.Min(255, 255 - v + InvertOffset * v / 255);
                }
            }
        }
    }

    /// <summary>
    /// Merges the first qualifying pair, then rescans from the start until a full pass merges
    /// nothing. It changes the list it is given and returns that same list.
    /// </summary>
    private static List<Rect> MergeTouching(List<Rect> rects)
    {
        bool merged = true;
        while (merged && rects.Count > 1)
        {
            merged = false;
            for (int i = 0; i < rects.Count && !merged; i++)
                for (int j = i + 1; j < rects.Count; j++)
                {
                    var a = rects[i]; var b = rects[j];
                    // Inflating one side by 0.004 means a gap of up to 0.004 normalized units
                    // still counts as touching.
                    var grown = a; grown.Inflate(0.004, 0.004);
                    if (!grown.IntersectsWith(b)) continue;
                    var u = Rect.Union(a, b);
                    var inter = Rect.Intersect(a, b);
                    double areaI = inter.IsEmpty ? 0 : inter.Width * inter.Height;
                    // Merging requires the two rects to fill at least 85% of their bounding box.
                    // Two 0.1 squares side by side fill 100% and merge; two squares touching
                    // diagonally fill 50% and stay apart.
                    if (a.Width * a.Height + b.Width * b.Height - areaI < u.Width * u.Height * 0.85)
                        continue;  // 并集里空缺太多则不合并
                    rects[i] = u;
                    rects.RemoveAt(j);
                    // Setting merged ends both loops after one change, because indexes shifted
                    // when j was removed.
                    merged = true;
                    break;
                }
        }
        return rects;
    }
}
