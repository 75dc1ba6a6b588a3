/*
 * Decides whether a region of a rendered BGRA bitmap holds a QR code by finding at least three
 * finder patterns. Sampled rows are cut into dark and light runs, and five runs that fit the
 * 1:1:3:1:1 ratio give a candidate center. Vertical must confirm each candidate down its column,
 * and nearby centers are merged so each pattern counts once.
 */
using PdfAnnotator.Engine;

namespace PdfAnnotator;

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
            // The weights 29, 150 and 77 sum to 256, so a pixel is dark when its weighted
            // brightness is below 128 out of 255.
            return bmp.Bgra[i] * 29 + bmp.Bgra[i + 1] * 150 + bmp.Bgra[i + 2] * 77 < 128 * 256;
        }
        // 横向扫出候选中心，再竖向核对
        var centers = new List<(double X, double Y, double M)>();
        // At most about 200 rows are sampled: a region 1000 pixels tall is scanned every fifth
        // row, and one under 400 pixels tall is scanned on every row.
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
                // The five runs span 7 module widths, so runs of 3, 3, 9, 3 and 3 pixels give m =
                // 3.
                double m = r.Sum() / 7;
                if (m < 1 || !Ratio(r, m)) continue;
                double cx = runs[k + 2].Start + runs[k + 2].Len / 2.0;
                if (!Vertical(Dark, (int)cx, y, y0, y1, m)) continue;
                centers.Add((cx, y, m));
            }
        }
        // 聚成不同的定位角
        var groups = new List<(double X, double Y, double M)>();
        // A center starts a new group only when every earlier group is at least 4 module widths
        // away from it in x or in y.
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
        // Counts the dark core upward from y and downward from y+1, so the center pixel is counted
        // once.
        int up = Run(y, -1, true, 1000), down = Run(y + 1, 1, true, 1000);
        double core = up + down;
        if (Math.Abs(core - 3 * m) > m * 1.5) return false;
        int w1 = Run(y - up, -1, false, 1000), w2 = Run(y + 1 + down, 1, false, 1000);
        return Math.Abs(w1 - m) < m * 0.8 && Math.Abs(w2 - m) < m * 0.8;
    }
}
