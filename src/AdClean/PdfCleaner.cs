using System.Threading;
using PdfAnnotator.Engine;
using PdfAnnotator.Engine.Pdfium;

namespace PdfAnnotator;

/// <summary>一处要清除的对象：页上第 Index 个页面对象（IsAnnot 时为第 Index 个批注）。坐标为页面比例（0..1，原点左上，未按 /Rotate 转）。</summary>
public sealed class CleanOccurrence
{
    public int Page { get; init; }
    public bool IsAnnot { get; init; }
    public int Index { get; init; }
    public string Signature { get; init; } = "";
    public double X0 { get; init; }
    public double Y0 { get; init; }
    public double X1 { get; init; }
    public double Y1 { get; init; }
}

/// <summary>一类可清除的内容（重复出现的页眉页脚、水印、推广文字……）。</summary>
public sealed class CleanCandidate
{
    public string Key { get; init; } = "";
    public string Title { get; init; } = "";
    /// <summary>文字 / 图片 / 图形 / 链接 / 批注。</summary>
    public string Kind { get; init; } = "";
    public int PageCount { get; init; }
    public string Position { get; init; } = "";
    /// <summary>像广告或水印，默认勾上。</summary>
    public bool Suggested { get; init; }
    public string? Reason { get; init; }
    public int SamplePage { get; init; }
    public (double XMin, double YMin, double XMax, double YMax) SampleBox { get; init; }
    public List<CleanOccurrence> Occurrences { get; init; } = new();
}

public sealed class CleanScanResult
{
    public List<CleanCandidate> Candidates { get; init; } = new();
    public int PageCount { get; init; }
    /// <summary>每页的 /Rotate（度）。</summary>
    public int[] Rotations { get; init; } = Array.Empty<int>();
}

/// <summary>
/// 清除广告 / 水印：PDFium 逐页列出对象并聚类（<see cref="Scan"/>），
/// 选中的对象用 PDFsharp 从内容流里删掉写成副本（<see cref="Apply"/>），再前后渲染比对（<see cref="FindDamagedPages"/>）。
/// 原文件不被写入。
/// </summary>
public static class PdfCleaner
{
    public static CleanScanResult Scan(string path, Action<int, int>? progress, CancellationToken token,
        IReadOnlyList<string> keywords)
        => PdfiumCleaner.Scan(path, progress, token, keywords);

    /// <summary>按 targets 删对象写到 dest；skipPages 上的不动。返回删掉的个数和没能改的页。</summary>
    public static (int Removed, List<int> Skipped) Apply(string src, string dest,
        IReadOnlyList<CleanOccurrence> targets, IReadOnlyCollection<int> skipPages, Action<string>? log)
        => PdfiumCleaner.Apply(src, dest, targets, skipPages, log);

    /// <summary>
    /// 清除前后逐页渲染比对：删掉的区域（外扩一点）以外变化超过 0.2% 像素的页算改坏了。
    /// </summary>
    public static List<int> FindDamagedPages(string original, string cleaned, IReadOnlyList<CleanOccurrence> targets,
        int[] rotations, Action<int, int>? progress, CancellationToken token)
    {
        var bad = new List<int>();
        var pages = targets.Where(t => !t.IsAnnot).GroupBy(t => t.Page).OrderBy(g => g.Key).ToList();
        using var a = PdfEngine.Open(original);
        using var b = PdfEngine.Open(cleaned);
        for (int n = 0; n < pages.Count; n++)
        {
            token.ThrowIfCancellationRequested();
            progress?.Invoke(n + 1, pages.Count);
            int p = pages[n].Key;
            if (p >= a.PageCount || p >= b.PageCount) { bad.Add(p); continue; }
            var box = a.GetPageBounds(p);
            double scale = 800.0 / Math.Max(1f, Math.Max(box.Width, box.Height));
            var x = a.RenderPage(p, scale);
            var y = b.RenderPage(p, scale);
            if (x.Width != y.Width || x.Height != y.Height) { bad.Add(p); continue; }
            int w = x.Width, h = x.Height;
            var skip = new bool[w * h];
            int rot = p < rotations.Length ? rotations[p] : 0;
            foreach (var t in pages[n])
            {
                var (l, tp, r, bt) = ToDisplay(t.X0, t.Y0, t.X1, t.Y1, rot);
                int x0 = Math.Max(0, (int)((l - 0.01) * w)), y0 = Math.Max(0, (int)((tp - 0.01) * h));
                int x1 = Math.Min(w - 1, (int)Math.Ceiling((r + 0.01) * w)), y1 = Math.Min(h - 1, (int)Math.Ceiling((bt + 0.01) * h));
                for (int yy = y0; yy <= y1; yy++)
                    for (int xx = x0; xx <= x1; xx++) skip[yy * w + xx] = true;
            }
            int diff = 0;
            for (int i = 0; i < w * h; i++)
            {
                if (skip[i]) continue;
                if (Math.Abs(x.Bgra[i * 4] - y.Bgra[i * 4]) > 48 || Math.Abs(x.Bgra[i * 4 + 1] - y.Bgra[i * 4 + 1]) > 48
                    || Math.Abs(x.Bgra[i * 4 + 2] - y.Bgra[i * 4 + 2]) > 48) diff++;
            }
            if (diff > w * h * 0.002) bad.Add(p);
        }
        return bad;
    }

    /// <summary>
    /// 对象编辑里「删除所有页上相同的」：当前页选中的对象，在别的页上找签名相同、位置相近的。
    /// 返回 页 → 对象序号。
    /// </summary>
    public static Dictionary<int, List<int>> FindSame(string path, int page, IReadOnlyList<int> objects)
        => PdfiumCleaner.FindSame(path, page, objects);

    /// <summary>页面比例坐标（未转）→ 按 /Rotate 转过后的显示比例坐标 (left, top, right, bottom)。</summary>
    public static (double Left, double Top, double Right, double Bottom) ToDisplay(
        double x0, double y0, double x1, double y1, int rotation)
        => (((rotation % 360) + 360) % 360) switch
        {
            90 => (1 - y1, x0, 1 - y0, x1),
            180 => (1 - x1, 1 - y1, 1 - x0, 1 - y0),
            270 => (y0, 1 - x1, y1, 1 - x0),
            _ => (x0, y0, x1, y1),
        };
}

/// <summary>在渲染图的一块区域里找二维码的三个定位角（黑白黑宽度比 1:1:3:1:1 的同心方块）。</summary>
public static class QrDetector
{
    public static bool LooksLikeQr(PdfRawBitmap bmp, int x0, int y0, int x1, int y1)
    {
        int w = x1 - x0, h = y1 - y0;
        if (w < 21 || h < 21) return false;
        bool Dark(int x, int y)
        {
            int i = (y * bmp.Width + x) * 4;
            return bmp.Bgra[i] * 29 + bmp.Bgra[i + 1] * 150 + bmp.Bgra[i + 2] * 77 < 128 * 256;
        }
        // 横向扫出候选中心，再竖向核对
        var centers = new List<(double X, double Y, double M)>();
        for (int y = y0; y < y1; y += Math.Max(1, h / 200))
        {
            var runs = new List<(int Start, int Len, bool Dark)>();
            for (int x = x0; x < x1; x++)
            {
                bool d = Dark(x, y);
                if (runs.Count > 0 && runs[^1].Dark == d) runs[^1] = (runs[^1].Start, runs[^1].Len + 1, d);
                else runs.Add((x, 1, d));
            }
            for (int k = 0; k + 4 < runs.Count; k++)
            {
                if (!runs[k].Dark) continue;
                var r = runs.Skip(k).Take(5).Select(q => (double)q.Len).ToArray();
                double m = r.Sum() / 7;
                if (m < 1 || !Ratio(r, m)) continue;
                double cx = runs[k + 2].Start + runs[k + 2].Len / 2.0;
                if (!Vertical(Dark, (int)cx, y, y0, y1, m)) continue;
                centers.Add((cx, y, m));
            }
        }
        // 聚成不同的定位角
        var groups = new List<(double X, double Y, double M)>();
        foreach (var c in centers)
            if (!groups.Any(g => Math.Abs(g.X - c.X) < 4 * g.M && Math.Abs(g.Y - c.Y) < 4 * g.M)) groups.Add(c);
        return groups.Count >= 3;
    }

    private static bool Ratio(double[] r, double m) =>
        Math.Abs(r[0] - m) < m * 0.7 && Math.Abs(r[1] - m) < m * 0.7 && Math.Abs(r[2] - 3 * m) < m * 1.5
        && Math.Abs(r[3] - m) < m * 0.7 && Math.Abs(r[4] - m) < m * 0.7;

    private static bool Vertical(Func<int, int, bool> dark, int x, int y, int y0, int y1, double m)
    {
        // 中心向上、向下各数出 黑(中) 白 黑 三段
        int Run(int from, int step, bool d, int limit)
        {
            int n = 0;
            for (int yy = from; yy >= y0 && yy < y1 && n < limit && dark(x, yy) == d; yy += step) n++;
            return n;
        }
        if (!dark(x, y)) return false;
        int up = Run(y, -1, true, 1000), down = Run(y + 1, 1, true, 1000);
        double core = up + down;
        if (Math.Abs(core - 3 * m) > m * 1.5) return false;
        int w1 = Run(y - up, -1, false, 1000), w2 = Run(y + 1 + down, 1, false, 1000);
        return Math.Abs(w1 - m) < m * 0.8 && Math.Abs(w2 - m) < m * 0.8;
    }
}
