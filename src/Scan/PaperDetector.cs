/*
 * Finds the four corners of a sheet of paper in a four-byte-per-pixel scan and returns them
 * normalized to 0..1. Detect shrinks the image by block averaging into a blurred brightness map
 * and three colour maps. It gathers candidate quads from two sources: Candidate thresholds the
 * brightness at many levels and simplifies the largest region's hull, while LineCandidates
 * intersects Hough lines found from a colour structure tensor. Evaluate scores every candidate by
 * the brightness steps across its edges, measured against a noise-derived threshold. The winner
 * and its step polarity go to RefineOnImage, which fits sub-pixel edge lines on the
 * full-resolution pixels and then insets the corners.
 */
using System.Windows;
using Point = System.Windows.Point;

namespace PdfAnnotator.Scan;

/// <summary>在缩小的亮度图上找纸张的四边形：
/// 按多个亮度阈值取最大连通域（凸包化简成四边形），再加上 Hough 直线两两求交得到的四边形，
/// 各候选按每条边两侧的亮度阶跃支持率打分，最佳者回到原图上做亚像素精修。</summary>
public static class PaperDetector
{
    /// <summary>
    /// Detect picks an integer shrink factor so the working long side is at most about this size;
    /// e.g. 3000×2000 gives s = ceil(3000/400) = 8 and a 375×250 map.
    /// </summary>
    private const int WorkLongSide = 400;
    /// <summary>最佳候选的每条可评估边，至少要有这个比例的采样点达到阶跃门槛。</summary>
    private const double MinSupport = 0.8;

    /// <summary>诊断日志；为 null 时不输出。</summary>
    public static Action<string>? Trace;

    // 贴着图边或采样点太少的边，按这个支持率计入
    private const double BorderSupport = 0.85;

    /// <summary>在扫描图里找纸张四角，返回按图宽高归一化的坐标；
    /// 找不到返回 null，与整幅画面几乎重合时返回整幅画面。</summary>
    public static Point[]? Detect(ScanBitmap img)
    {
        // s is never below 1, so small images are used at full size; the integer divisions that
        // follow drop right and bottom pixels that do not fill a whole block.
        int s = Math.Max(1, (int)Math.Ceiling(Math.Max(img.Width, img.Height) / (double)WorkLongSide));
        int w = img.Width / s;
        int h = img.Height / s;
        // A working map under 16 cells on either side gives up with null; e.g. a 20×10 image has s
        // = 1 and h = 10.
        if (w < 16 || h < 16) return null;
        var score = new float[w * h];
        var red = new float[w * h];
        var green = new float[w * h];
        var blue = new float[w * h];
        var px = img.Pixels;
        // Rows are addressed as Width*4 bytes, so the buffer is read as tightly packed four-byte
        // pixels.
        int stride = img.Width * 4;
        // Multiplying block sums by 1/(s*s) turns them into block means.
        float inv = 1f / (s * s);
        // 按 s×s 块取平均：亮度取 (max+min)/2，另保留三路颜色供直线检测
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                float sl = 0, sr = 0, sg = 0, sb = 0;
                for (int yy = y * s; yy < y * s + s; yy++)
                    for (int xx = x * s, i = yy * stride + xx * 4; xx < x * s + s; xx++, i += 4)
                    {
                        // Bytes are read as blue, green, red; the fourth byte of each pixel is not
                        // used.
                        int bl = px[i];
                        int gr = px[i + 1];
                        int rd = px[i + 2];
                        int max = Math.Max(rd, Math.Max(gr, bl));
                        int min = Math.Min(rd, Math.Min(gr, bl));
                        // max − (max−min)/2 equals (max+min)/2; e.g. R=200, G=100, B=50 gives 125.
                        sl += max - 0.5f * (max - min);
                        sr += rd;
                        sg += gr;
                        sb += bl;
                    }
                int k = y * w + x;
                score[k] = sl * inv;
                red[k] = sr * inv;
                green[k] = sg * inv;
                blue[k] = sb * inv;
            }
        // Only the brightness map gets this 5×5 box blur; the colour maps are blurred separately,
        // with radius 1, inside LineCandidates.
        score = Blur(score, w, h, 2);
        // The edge-step threshold is three noise sigmas but never below 5; e.g. sigma 2.4 gives
        // 7.2, and sigma 1 gives 5.
        var step = Math.Max(5, 3 * NoiseSigma(score, w, h));

        var cands = new List<(Point[] quad, string name)>();
        var hist = new int[256];
        // Brightness is clamped into 0..255 before it is binned.
        foreach (var v in score) hist[Math.Clamp((int)v, 0, 255)]++;
        // lo and hi are the 5th and 95th brightness percentiles; thresholds outside them would
        // split off almost nothing.
        int lo = Percentile(hist, score.Length, 0.05);
        int hi = Percentile(hist, score.Length, 0.95);
        // The set holds the Otsu level plus every eighth level from lo+4 up to hi, and drops a
        // duplicate when Otsu coincides; e.g. lo=40, hi=200 gives 44, 52, …, 196 (20 levels) plus
        // Otsu.
        var thresholds = new SortedSet<int> { Otsu(hist, score.Length) };
        for (int t = lo + 4; t < hi; t += 8) thresholds.Add(t);
        foreach (var t in thresholds)
            foreach (var brighter in new[] { true, false })
            {
                // Each level is tried twice: once for paper brighter than its surroundings and
                // once for paper darker, the mask marked " 暗".
                var quad = Candidate(score, w, h, t, brighter);
                if (quad != null) cands.Add((quad, $"区域 t={t}{(brighter ? "" : " 暗")}"));
            }
        foreach (var quad in LineCandidates(red, green, blue, w, h))
            cands.Add((quad, "直线"));

        Point[]? best = null;
        var bestName = "";
        var bestDir = 1;
        var bestScore = double.MinValue;
        var log = new List<(double total, double support, double strength, string name, Point[] quad)>();
        foreach (var (quad, name) in cands)
        {
            var r = Evaluate(score, w, h, quad, step);
            if (r == null) continue;
            var (support, strength, dir) = r.Value;
            // Support dominates the ranking; strength capped at 60 adds at most 0.06, so it only
            // separates candidates with close support.
            var total = support + 0.001 * Math.Min(strength, 60);
            // The per-candidate log is filled only when Trace is set.
            if (Trace != null) log.Add((total, support, strength, name, quad));
            // A candidate under MinSupport is never chosen, however strong; because of the strict
            // >, an equal score keeps the earlier candidate.
            if (support >= MinSupport && total > bestScore)
            {
                bestScore = total;
                best = quad;
                bestDir = dir;
                bestName = name;
            }
        }

        // Trace output divides by the working size so coordinates read as fractions of the frame.
        string Fmt(Point[] pts) => string.Join(" ", pts.Select(p => $"({p.X / w:0.000},{p.Y / h:0.000})"));
        foreach (var c in log.OrderByDescending(c => c.total).Take(6))
            Trace?.Invoke($"  {c.name}: {Fmt(c.quad)} 支持 {c.support:0.00} 对比 {c.strength:0.0}");
        Trace?.Invoke($"候选 {cands.Count} 个，门槛 {step:0.0}，最佳 {(best == null ? "无" : $"{bestName} {Fmt(best)} 得分 {bestScore:0.000} 方向 {bestDir}")}");
        if (best == null) return null;

        // Each working cell (x, y) covers pixels x*s..x*s+s−1, so (x+0.5)*s is close to its
        // centre; e.g. x=10, s=8 gives 84. The refined corners are then normalized and clamped to
        // 0..1.
        var refined = RefineOnImage(img, best.Select(p => new Point((p.X + 0.5) * s, (p.Y + 0.5) * s)).ToArray(), bestDir)
            .Select(p => new Point(Math.Clamp(p.X / img.Width, 0.0, 1.0), Math.Clamp(p.Y / img.Height, 0.0, 1.0)))
            .ToArray();
        var full = DocScanFilter.FullQuad();
        // Corners are compared pairwise in order; when every coordinate is within 0.015 of the
        // full-frame quad, the full frame is returned in place of the refined quad.
        if (refined.Zip(full).All(z => Math.Abs(z.First.X - z.Second.X) < 0.015 && Math.Abs(z.First.Y - z.Second.Y) < 0.015))
            return full;
        return refined;
    }

    /// <summary>由相隔 6 像素的样本差的中位数估计噪声标准差。</summary>
    static double NoiseSigma(float[] a, int w, int h)
    {
        // Differences are taken every third row and column between points 6 cells apart
        // horizontally.
        var d = new List<float>();
        // 噪声方差是差的方差的一半
        for (int y = 0; y < h; y += 3)
            for (int x = 0; x + 6 < w; x += 3)
                d.Add(Math.Abs(a[y * w + x] - a[y * w + x + 6]));
        // The fallback sigma is 1 when no pair fits in a row.
        if (d.Count == 0) return 1;
        d.Sort();
        // The median times 1.48 estimates the sigma of the differences, and dividing by √2 gives
        // the per-sample sigma; e.g. median 3 gives about 3.14.
        var mad = d[d.Count / 2] * 1.48 / Math.Sqrt(2);
        return mad;
    }

    /// <summary>对四边形 q 的每条边按两种朝向评估亮度阶跃：支持率（达到门槛的采样比例）
    /// 与平均强度，各取四边中的最小；返回得分较高的朝向。
    /// 可评估的边不足两条或有边太短时返回 null。</summary>
    static (double support, double strength, int dir)? Evaluate(float[] score, int w, int h, Point[] q, double step)
    {
        (double support, double strength, int dir)? result = null;
        // d = 1 expects the side along +nv to be brighter, and d = −1 the opposite side. For
        // corners ordered top-left, top-right, bottom-right, bottom-left, as Order and
        // LineCandidates produce them, +nv points into the quad.
        foreach (var d in new[] { 1, -1 })
        {
            var support = 1.0;          // 边的命中率，取四边中的最小
            var strength = double.MaxValue; // 命中格的平均强度，取四边中的最小
            var measured = 0;           // 实际评估过的边数
            for (int k = 0; k < 4; k++)
            {
                var a = q[k];
                var b = q[(k + 1) % 4];
                var ev = b - a;
                var len = ev.Length;
                // A single edge shorter than one cell rejects the whole quad.
                if (len < 1) return null;
                ev /= len;
                var nv = new Vector(-ev.Y, ev.X);
                int hits = 0, samples = 0;
                double strength1 = 0;
                // 贴着画面边的边不评估
                if (!OnImageBorder(a, b, w, h))
                    for (int t = 0; t < 32; t++)
                    {
                        // Samples sit at the centres of 32 equal parts of the edge.
                        var p = a + (b - a) * ((t + 0.5) / 32);
                        double best = 0; bool found = false;
                        // 法线方向上 ±2 像素内找阶跃最强的位置，两侧各取相隔 5 像素的两个样本
                        for (int i = -2; i <= 2; i++)
                        {
                            // Inner samples lie at offsets i+3 and i+8 and outer samples at i−3
                            // and i−8, leaving a 6-cell gap around the trial edge position i.
                            var in1 = p + nv * (i + 3);
                            var in2 = p + nv * (i + 3 + 5);
                            var out1 = p + nv * (i - 3);
                            var out2 = p + nv * (i - 3 - 5);
                            // Only the two farthest samples are bounds-checked; the nearer ones
                            // lie between them on the same line, so the image rectangle contains
                            // them too.
                            if (In(out2, w, h) && In(in2, w, h))
                            {
                                double vIn1 = At(score, w, in1);
                                double vIn2 = At(score, w, in2);
                                double vOut1 = At(score, w, out1);
                                double vOut2 = At(score, w, out2);
                                // The step counts only when both samples on one side beat both on
                                // the other: min of the bright side minus max of the dark side.
                                double v = d > 0
                                    ? Math.Min(vIn1, vIn2) - Math.Max(vOut1, vOut2)
                                    : Math.Min(vOut1, vOut2) - Math.Max(vIn1, vIn2);
                                // found lets a negative first value be taken as the best, so the
                                // largest step is kept even when none is positive.
                                if (!found || v > best) { best = v; found = true; }
                            }
                        }
                        if (found)
                        {
                            samples++;
                            // A hit needs the step to reach the noise threshold; strength adds
                            // only positive steps.
                            if (best >= step) hits++;
                            strength1 += Math.Max(best, 0);
                        }
                    }
                // 12.8 is 40% of 32. Border edges, and edges with fewer usable samples, count as
                // 0.85 and are not measured. Because 0.85 ≥ MinSupport, such edges never block
                // selection on their own.
                if (samples < 12.8) support = Math.Min(support, BorderSupport);
                else
                {
                    measured++;
                    support = Math.Min(support, (double)hits / samples);
                    strength = Math.Min(strength, strength1 / samples);
                }
            }
            // measured depends only on bounds and sample counts, not on d, so a quad failing here
            // fails for both directions.
            if (measured < 2) return null; // 至少两条边得有内容可依
            // The same formula Detect ranks with picks the better polarity.
            if (result == null || support + 0.001 * Math.Min(strength, 60) > result.Value.support + 0.001 * Math.Min(result.Value.strength, 60))
                result = (support, strength, d);
        }
        return result;
    }

    /// <summary>三通道结构张量求边缘强度与方向，非极大抑制后做 Hough 投票取直线，
    /// 另加画面四条边框线；横线、竖线各取两条求交成四边形，过凸性与面积检验后作为候选。</summary>
    static List<Point[]> LineCandidates(float[] r, float[] g, float[] b, int w, int h)
    {
        // 先把三路通道平滑掉，压住底纹的高频响应
        r = Blur(r, w, h, 1);
        g = Blur(g, w, h, 1);
        b = Blur(b, w, h, 1);
        int n = w * h;
        var angle = new float[n];
        var strength = new float[n];
        var chans = new[] { r, g, b };
        for (int y = 1; y < h - 1; y++)
            for (int x = 1; x < w - 1; x++)
            {
                int i = y * w + x;
                // 三通道 Sobel 梯度累加成结构张量：单通道平坦时另两通道照样给方向
                double sxx = 0, syy = 0, sxy = 0;
                foreach (var ch in chans)
                {
                    // The 3×3 Sobel x and y responses for one channel are summed into the tensor
                    // entries, so all three channels add to one tensor.
                    double gx = (ch[i - w + 1] + 2 * ch[i + 1] + ch[i + w + 1]) - (ch[i - w - 1] + 2 * ch[i - 1] + ch[i + w - 1]);
                    double gy = (ch[i + w - 1] + 2 * ch[i + w] + ch[i + w + 1]) - (ch[i - w - 1] + 2 * ch[i - w] + ch[i - w + 1]);
                    sxx += gx * gx; syy += gy * gy; sxy += gx * gy;
                }
                var tr = sxx + syy;
                var det = sxx * syy - sxy * sxy;
                // lam is the larger eigenvalue of [[sxx,sxy],[sxy,syy]]. Example: a step of 40 in
                // every channel gives gx = 160 per channel, sxx = 3·25600, lam = 76800, and
                // strength sqrt(76800/3)/4 = 40, the step height.
                var lam = tr / 2 + Math.Sqrt(Math.Max(0, tr * tr / 4 - det));
                strength[i] = (float)(Math.Sqrt(lam / 3) / 4);
                // 主方向：结构张量最大特征向量的方向
                var dir = 0.5 * Math.Atan2(2 * sxy, sxx - syy);
                if (dir < 0) dir += Math.PI;
                angle[i] = (float)dir;
            }
        var edge = new bool[n];
        var values = new List<float>();
        for (int y = 2; y < h - 2; y++)
            for (int x = 2; x < w - 2; x++)
            {
                int i = y * w + x;
                // 梯度必须至少够强
                if (strength[i] < 2) continue;
                // 非极大抑制：梯度方向上的邻点强度不得更大
                var a = angle[i];
                // The gradient direction is rounded to one of the eight neighbours; the two-cell
                // border margin keeps both neighbours inside arrays that were filled from one cell
                // in.
                int nx = (int)Math.Round(Math.Cos(a)), ny = (int)Math.Round(Math.Sin(a));
                if (strength[i] < strength[i + ny * w + nx] || strength[i] < strength[i - ny * w - nx]) continue;
                edge[i] = true;
                values.Add(strength[i]);
            }
        // Fewer than 20 edge cells produce no line candidates.
        if (values.Count < 20) return new List<Point[]>();
        // 投票门槛相对非零强度的中位数抬高
        var sv = strength.Where((_, i) => strength[i] > 0).ToArray();
        Array.Sort(sv);
        // Voting cells need at least 2.5, or four times the median non-zero strength if that is
        // higher.
        var thr = Math.Max(2.5f, 4 * (sv.Length != 0 ? sv[sv.Length / 2] : 0));
        // rho spans −diag..diag, so the accumulator column is rho + diag.
        int diag = (int)Math.Ceiling(Math.Sqrt((double)w * w + (double)h * h));
        int cols = 2 * diag + 1;
        var acc = new float[180 * cols];
        var cs = new double[180];
        var sn = new double[180];
        for (int t = 0; t < 180; t++)
        {
            cs[t] = Math.Cos(t * Math.PI / 180);
            sn[t] = Math.Sin(t * Math.PI / 180);
        }
        for (int y = 2; y < h - 2; y++)
            for (int x = 2; x < w - 2; x++)
            {
                int i = y * w + x;
                if (!edge[i] || strength[i] < thr) continue;
                // The gradient angle is the normal of the edge line, which matches θ in x·cosθ +
                // y·sinθ = rho. Each cell votes for θ−3°..θ+3°, wrapped into 0..179.
                int t0 = (int)Math.Round(angle[i] * 180 / Math.PI);
                for (int dt = -3; dt <= 3; dt++) // 方向容差 3°
                {
                    // 先归一到 [0,179]
                    int t = ((t0 + dt) % 180 + 180) % 180;
                    int ci = (int)Math.Round(x * cs[t] + y * sn[t]) + diag;
                    // Each vote is capped at 20, so one very strong cell cannot make a line on its
                    // own.
                    acc[t * cols + ci] += Math.Min(strength[i], 20); // 一个点不得独占直线
                }
            }
        var lines = new List<(double theta, double rho)>();
        // 近邻抑制：按票数从高到低取，跳过已选峰值邻域 ±6° ±10px 的票
        var supp = new bool[acc.Length];
        var vmax = acc.Max();
        // At most 30 peaks are taken, strongest first.
        for (int k = 0; k < 30; k++)
        {
            int best = -1;
            // Peaks must exceed 8% of the global maximum; when none is left, the loop stops.
            float by = vmax * 0.08f; // 峰值不足最强峰 8% 即停
            for (int i = 0; i < acc.Length; i++)
                if (!supp[i] && acc[i] > by) { by = acc[i]; best = i; }
            if (best < 0) break;
            int t = best / cols, ri = best % cols;
            lines.Add((t * Math.PI / 180, ri - diag));
            for (int dt = -6; dt <= 6; dt++)
                for (int drho = -10; drho <= 10; drho++)
                {
                    int tt = t + dt, rr = ri + drho;
                    // A line (θ, ρ) equals (θ±180°, −ρ), so suppression that wraps past 0° or 180°
                    // mirrors the column; 2·diag − rr maps rho r to −r.
                    if (tt < 0) { tt += 180; rr = 2 * diag - rr; }
                    else if (tt >= 180) { tt -= 180; rr = 2 * diag - rr; }
                    if (rr >= 0 && rr < cols) supp[tt * cols + rr] = true;
                }
        }
        // 画面四条边框线也作为候选直线，纸伸出画面时由它们补边
        lines.Add((0, 0));
        lines.Add((0, w - 1));
        lines.Add((Math.PI / 2, 0));
        lines.Add((Math.PI / 2, h - 1));

        // θ between 45° and 135° means a mostly vertical normal, so these lines are roughly
        // horizontal.
        var hLines = lines.Where(l => l.theta >= Math.PI / 4 && l.theta < 3 * Math.PI / 4).ToList();
        var vLines = lines.Where(l => l.theta < Math.PI / 4 || l.theta >= 3 * Math.PI / 4).ToList();
        var cand = new List<Point[]>();
        double cx = w / 2.0, cy = h / 2.0;
        foreach (var (l1, l2) in Pairs(hLines))
        {
            // 在画面竖中线处的纵坐标：两条横线至少相隔 25% 高度，方向相差不超过 25°
            var y1 = (l1.rho - cx * Math.Cos(l1.theta)) / Math.Sin(l1.theta);
            var y2 = (l2.rho - cx * Math.Cos(l2.theta)) / Math.Sin(l2.theta);
            if (Math.Abs(y1 - y2) < h * 0.25 || AngleDiff(l1.theta, l2.theta) > 25) continue;
            var (top, bottom) = y1 < y2 ? (l1, l2) : (l2, l1);
            foreach (var (m1, m2) in Pairs(vLines))
            {
                var x1 = (m1.rho - cy * Math.Sin(m1.theta)) / Math.Cos(m1.theta);
                var x2 = (m2.rho - cy * Math.Sin(m2.theta)) / Math.Cos(m2.theta);
                if (Math.Abs(x1 - x2) < w * 0.25 || AngleDiff(m1.theta, m2.theta) > 25) continue;
                var (left, right) = x1 < x2 ? (m1, m2) : (m2, m1);
                // Corners come out top-left, top-right, bottom-right, bottom-left in working
                // coordinates.
                var pts = new[] { Meet(top, left), Meet(top, right), Meet(bottom, right), Meet(bottom, left) };
                if (pts.Any(p => p == null)) continue;
                var q = pts.Select(p => p!.Value).ToArray();
                // 角点不得大幅落到画面之外
                if (q.Any(p => p.X < -w * 0.15 || p.Y < -h * 0.15 || p.X > w * 1.15 || p.Y > h * 1.15)) continue;
                // Convex quads of at least 15% of the map are kept.
                if (!IsConvex(q) || PolygonArea(q) < w * h * 0.15) continue;
                cand.Add(q);
            }
        }
        return cand;
    }

    /// <summary>
    /// Yields each unordered pair once, n·(n−1)/2 in all.
    /// </summary>
    static IEnumerable<(T, T)> Pairs<T>(List<T> list)
    {
        for (int i = 0; i < list.Count; i++)
            for (int j = i + 1; j < list.Count; j++)
                yield return (list[i], list[j]);
    }

    static double AngleDiff(double a, double b)
    {
        // The difference is folded into 0..90 degrees; e.g. 5° and 175° give 170, then min(170,
        // 10) = 10.
        var d = Math.Abs(a - b) * 180 / Math.PI % 180;
        return Math.Min(d, 180 - d);
    }

    /// <summary>两条直线 x*cos(t)+y*sin(t)=rho 的交点；近乎平行返回 null。</summary>
    static Point? Meet((double theta, double rho) a, (double theta, double rho) b)
    {
        var c1 = Math.Cos(a.theta);
        var s1 = Math.Sin(a.theta);
        var c2 = Math.Cos(b.theta);
        var s2 = Math.Sin(b.theta);
        // den is sin(θb − θa); below 0.2 the lines are within about 11.5° of parallel. The return
        // uses Cramer's rule.
        var den = c1 * s2 - s1 * c2;
        if (Math.Abs(den) < 0.2) return null; // 几乎平行直线，交点数值乱跳
        return new Point((a.rho * s2 - s1 * b.rho) / den, (c1 * b.rho - a.rho * c2) / den);
    }

    static Point[]? Candidate(float[] score, int w, int h, int t, bool brighter)
    {
        var m = new bool[w * h];
        // The dark mask uses <= t, so it is exactly the complement of the bright one.
        for (int i = 0; i < m.Length; i++) m[i] = brighter ? score[i] > t : score[i] <= t;
        // 开运算（腐蚀+膨胀）把细碎误连砍断，再取最大连通域
        m = Dilate(Erode(m, w, h, 2), w, h, 2);
        var comp = new int[w * h];
        var bestSize = 0;
        var bestComp = 0;
        var n = 0;
        var stack = new Stack<int>();
        // A 4-connected flood fill with an explicit stack labels components from 1; 0 marks
        // unvisited or background.
        for (int i = 0; i < m.Length; i++)
        {
            if (!m[i] || comp[i] != 0) continue;
            var id = ++n;
            var size = 0;
            comp[i] = id;
            stack.Push(i);
            while (stack.Count > 0)
            {
                var p = stack.Pop();
                size++;
                int x = p % w, y = p / w;
                if (x > 0 && m[p - 1] && comp[p - 1] == 0) { comp[p - 1] = id; stack.Push(p - 1); }
                if (x < w - 1 && m[p + 1] && comp[p + 1] == 0) { comp[p + 1] = id; stack.Push(p + 1); }
                if (y > 0 && m[p - w] && comp[p - w] == 0) { comp[p - w] = id; stack.Push(p - w); }
                if (y < h - 1 && m[p + w] && comp[p + w] == 0) { comp[p + w] = id; stack.Push(p + w); }
            }
            // On equal size the first component found in raster order is kept.
            if (size > bestSize) { bestSize = size; bestComp = id; }
        }
        // E.g. a 375×250 map needs a component of more than 14062 cells.
        if (bestSize < w * h * 0.15) return null; // 连通域最大值不达画面 15%：太小不是纸

        // 连通域外缘轮廓（逐行、逐列扫出两端边缘点）
        var boundary = new List<Point>();
        // Only the leftmost and rightmost cell of each row, then the topmost and bottommost of
        // each column, are collected, so holes inside the region do not affect the hull.
        for (int y = 0; y < h; y++)
        {
            int l = -1, r = -1;
            for (int x = 0; x < w; x++)
                if (comp[y * w + x] == bestComp) { if (l < 0) l = x; r = x; }
            if (l >= 0) { boundary.Add(new Point(l, y)); if (r != l) boundary.Add(new Point(r, y)); }
        }
        for (int x = 0; x < w; x++)
        {
            int u = -1, d = -1;
            for (int y = 0; y < h; y++)
                if (comp[y * w + x] == bestComp) { if (u < 0) u = y; d = y; }
            if (u >= 0) { boundary.Add(new Point(x, u)); if (d != u) boundary.Add(new Point(x, d)); }
        }
        var hull = ConvexHull(boundary);
        // Fewer than four hull points, e.g. a region spanning a single row, cannot give a quad.
        if (hull.Count < 4) return null;
        var q = ReduceToQuad(hull);
        q = RefineByLines(q, boundary, Math.Sqrt((double)w * w + (double)h * h));
        q = Order(q); // 直线求交可能让点绕向回转
        if (!IsConvex(q)) return null;
        // This area check is stricter (20%) than the component-size check.
        if (PolygonArea(q) < w * h * 0.2) return null;
        // 四边形须覆盖连通域的 90%，且四边形内至少 70% 属于该连通域
        var total = 0;
        var inComp = 0;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                if (Contains(q, new Point(x, y)))
                {
                    total++;
                    if (comp[y * w + x] == bestComp) inComp++;
                }
        if (inComp < bestSize * 0.9 || inComp < total * 0.7) return null;
        return q;
    }

    /// <summary>四条边界在原图亚像素上拟合；贴住图边的边保留近似原始位置。</summary>
    static Point[] RefineOnImage(ScanBitmap img, Point[] q, int pol)
    {
        var w = img.Width;
        var h = img.Height;
        var diag = Math.Sqrt((double)w * w + (double)h * h);
        // The search reaches ±1.2% of the diagonal, at least 3 px; e.g. 3000×2000 gives about ±43
        // px.
        var half = Math.Max(3, diag * 0.012);
        var lines = new (Point p, Vector u)?[4];
        for (int k = 0; k < 4; k++)
        {
            var a = q[k];
            var c = q[(k + 1) % 4];
            var u = c - a;
            var length = u.Length;
            // Skipped edges leave lines[k] null, and the coarse geometry is used for them below.
            if (length < 8) continue;
            u /= length;
            // An edge counts as on the image border when both its ends are within max(2, w/200)
            // pixels of the same side; e.g. 15 px for w = 3000.
            var margin = Math.Max(2, w / 200.0);
            if (a.X < margin && c.X < margin || a.Y < margin && c.Y < margin
                || a.X > w - 1 - margin && c.X > w - 1 - margin || a.Y > h - 1 - margin && c.Y > h - 1 - margin)
                continue;

            var n = new Vector(-u.Y, u.X);
            var points = new List<Point>();
            for (int step = 0; step < 40; step++)
            {
                // 40 samples run from 8% to 92% along the edge, keeping clear of the corners.
                var p0 = a + (c - a) * (0.08 + 0.84 * step / 39);
                // The step has to exceed 6 luma levels before any offset is recorded.
                var best = 6.0;
                var found = double.NaN;
                for (double o = -half; o <= half; o += 0.5)
                {
                    var p = p0 + n * (o + 1.5);
                    var m = p0 + n * (o - 1.5);
                    if (!InF(p, w, h) || !InF(m, w, h)) continue;
                    // The luma difference over 3 px across the edge is signed by pol, the
                    // direction Evaluate chose, so only steps with the same polarity as on the
                    // working map count.
                    var g = pol * (Luma(img, p) - Luma(img, m));
                    if (g > best)
                    {
                        best = g;
                        found = o;
                    }
                }
                if (!double.IsNaN(found)) points.Add(p0 + n * found);
            }
            if (points.Count < 10) continue;
            // The line is fitted once, points more than 2 px from it are dropped, and it is
            // refitted if at least 10 remain.
            var line = FitLine(points);
            var kept = points
                .Where(p => Math.Abs((p - line.p).X * -line.u.Y + (p - line.p).Y * line.u.X) < 2)
                .ToList();
            if (kept.Count >= 10) line = FitLine(kept);
            lines[k] = line;
        }

        var refined = (Point[])q.Clone();
        for (int k = 0; k < 4; k++)
        {
            // Corner k joins edge k−1 and edge k; an edge without a fitted line falls back to its
            // coarse segment, and a corner with neither fitted is skipped.
            var prev = lines[(k + 3) % 4] ?? (q[(k + 3) % 4], q[k] - q[(k + 3) % 4]);
            var next = lines[k] ?? (q[k], q[(k + 1) % 4] - q[k]);
            if (lines[(k + 3) % 4] is null && lines[k] is null) continue;
            var (p0, u0) = prev;
            var (p1, u1) = next;
            u0.Normalize();
            u1.Normalize();
            var d = u0.X * u1.Y - u0.Y * u1.X;
            if (Math.Abs(d) < 0.2) continue;
            var v = p1 - p0;
            // Solves p0 + u0·t = p1 + u1·s with 2D cross products; the check above skips
            // near-parallel pairs.
            var t = (v.X * u1.Y - v.Y * u1.X) / d;
            var p = p0 + u0 * t;
            // A refined corner is kept only within 2% of the diagonal of the coarse one; e.g.
            // about 72 px on 3000×2000.
            if ((p - q[k]).Length < diag * 0.02) refined[k] = p;
        }
        // The inset is 0.4% of the diagonal, at least 1 px; e.g. about 14 px on 3000×2000.
        return Inset(refined, w, h, Math.Max(1, diag * 0.004));
    }

    /// <summary>不贴图边的边沿法线内收 inset 像素，贴图边的边不动；
    /// 顶点取相邻两条移动后的边的交点。</summary>
    static Point[] Inset(Point[] q, int w, int h, double inset)
    {
        double m = Math.Max(2, w / 200.0);
        var normals = new Vector[4];
        var amounts = new double[4];
        for (int k = 0; k < 4; k++)
        {
            var a = q[k];
            var b = q[(k + 1) % 4];
            var u = b - a;
            u.Normalize();
            normals[k] = new Vector(-u.Y, u.X);
            // Edges lying along an image side, with the same margin rule as RefineOnImage, get a
            // shift of 0.
            amounts[k] = a.X < m && b.X < m || a.Y < m && b.Y < m
                || a.X > w - 1 - m && b.X > w - 1 - m || a.Y > h - 1 - m && b.Y > h - 1 - m
                ? 0 : inset;
        }

        var r = new Point[4];
        for (int k = 0; k < 4; k++)
        {
            var n0 = normals[(k + 3) % 4];
            var n1 = normals[k];
            var d0 = amounts[(k + 3) % 4];
            var d1 = amounts[k];
            var d = n0.X * n1.Y - n0.Y * n1.X;
            // Near-parallel neighbours keep the original corner.
            if (Math.Abs(d) < 0.2)
            {
                r[k] = q[k];
                continue;
            }
            // 与相邻两条新边的交点
            var p = new Vector((d0 * n1.Y - d1 * n0.Y) / d, (n0.X * d1 - n1.X * d0) / d);
            r[k] = q[k] + p;
        }
        return r;
    }

    /// <summary>
    /// Total least squares: a line through the centroid along the principal axis of the point
    /// scatter, returned as a point and a unit direction.
    /// </summary>
    static (Point p, Vector u) FitLine(List<Point> pts)
    {
        var mx = pts.Average(p => p.X);
        var my = pts.Average(p => p.Y);
        double sxx = 0, syy = 0, sxy = 0;
        foreach (var p in pts)
        {
            var x = p.X - mx;
            var y = p.Y - my;
            sxx += x * x;
            syy += y * y;
            sxy += x * y;
        }
        var angle = 0.5 * Math.Atan2(2 * sxy, sxx - syy);
        return (new Point(mx, my), new Vector(Math.Cos(angle), Math.Sin(angle)));
    }

    /// <summary>
    /// The strict upper bound keeps the x+1 and y+1 neighbours that Luma reads inside the image.
    /// </summary>
    static bool InF(Point p, int w, int h) =>
        p.X >= 0 && p.Y >= 0 && p.X < w - 1 && p.Y < h - 1;

    /// <summary>
    /// Bilinear interpolation of luma with 0.299 R, 0.587 G and 0.114 B weights, reading the byte
    /// at i as blue.
    /// </summary>
    static double Luma(ScanBitmap img, Point p)
    {
        var x = (int)p.X;
        var y = (int)p.Y;
        var dx = p.X - x;
        var dy = p.Y - y;
        var px = img.Pixels;
        var stride = img.Width * 4;
        double L(int xx, int yy)
        {
            var i = yy * stride + xx * 4;
            return 0.114 * px[i] + 0.587 * px[i + 1] + 0.299 * px[i + 2];
        }
        var a = L(x, y) + (L(x + 1, y) - L(x, y)) * dx;
        var b = L(x, y + 1) + (L(x + 1, y + 1) - L(x, y + 1)) * dx;
        return a + (b - a) * dy;
    }

    /// <summary>
    /// True when both endpoints lie within 2 cells of the same side of the working map.
    /// </summary>
    static bool OnImageBorder(Point a, Point b, int w, int h) =>
        a.X < 2 && b.X < 2 || a.Y < 2 && b.Y < 2
        || a.X > w - 1 - 2 && b.X > w - 1 - 2 || a.Y > h - 1 - 2 && b.Y > h - 1 - 2;

    static bool In(Point p, int w, int h) =>
        p.X >= 0 && p.Y >= 0 && p.X <= w - 1 && p.Y <= h - 1;

    /// <summary>
    /// Nearest-cell lookup by adding 0.5 and truncating; callers first check In, so coordinates are
    /// non-negative and round to at most w−1, h−1.
    /// </summary>
    static float At(float[] a, int w, Point p) => a[(int)(p.Y + 0.5) * w + (int)(p.X + 0.5)];

    /// <summary>
    /// Returns the first bin whose cumulative count reaches q·total; e.g. total 1000 with q 0.05
    /// stops once 50 values are counted.
    /// </summary>
    static int Percentile(int[] hist, int total, double q)
    {
        var acc = 0;
        for (int i = 0; i < 256; i++)
        {
            acc += hist[i];
            if (acc >= total * q) return i;
        }
        return 255;
    }

    /// <summary>
    /// Maximizes n0·n1·(m0−m1)², the between-class variance scaled by total², with class 0 being
    /// bins ≤ t.
    /// </summary>
    static int Otsu(int[] hist, int total)
    {
        double sum = 0;
        for (int i = 0; i < 256; i++) sum += i * hist[i];
        double sum0 = 0, best = -1;
        int n0 = 0, threshold = 128;
        for (int t = 0; t < 256; t++)
        {
            n0 += hist[t];
            if (n0 == 0)
                continue;
            var n1 = total - n0;
            // Once every value is in class 0, no split remains; 128 is returned only if no split
            // was ever scored.
            if (n1 == 0) break;
            sum0 += t * hist[t];
            var m0 = sum0 / n0;
            var m1 = (sum - sum0) / n1;
            var v = (double)n0 * n1 * (m0 - m1) * (m0 - m1);
            if (v > best)
            {
                best = v;
                threshold = t;
            }
        }
        return threshold;
    }

    /// <summary>可分离长方形均值滤波，抹平高频噪声（扫描线、胶片颗粒）。</summary>
    static float[] Blur(float[] src, int w, int h, int r)
    {
        // A horizontal pass and then a vertical pass of a (2r+1)-wide box; near the borders only
        // in-range cells are averaged, so with r=2 the value at x=0 averages 3 cells.
        var tmp = new float[w * h];
        var dst = new float[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                float s = 0;
                int n = 0;
                for (int k = Math.Max(0, x - r); k <= Math.Min(w - 1, x + r); k++) { s += src[y * w + k]; n++; }
                tmp[y * w + x] = s / n;
            }
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                float s = 0;
                int n = 0;
                for (int k = Math.Max(0, y - r); k <= Math.Min(h - 1, y + r); k++) { s += tmp[k * w + x]; n++; }
                dst[y * w + x] = s / n;
            }
        return dst;
    }

    /// <summary>开运算/闭运算：腐蚀和膨胀都是邻域内取极值，可分离计算。
    /// 腐蚀中，行/列窗口外越界按 true 处理，否则图边会被腐蚀掉一整圈。</summary>
    static bool[] Erode(bool[] m, int w, int h, int r) => Morph(m, w, h, r, true);

    static bool[] Dilate(bool[] m, int w, int h, int r) => Morph(m, w, h, r, false);

    /// <summary>
    /// A square (2r+1)² window done as two 1D passes. Erosion keeps true only if the whole window
    /// is true; dilation sets true if any cell is. Out-of-range cells read as true when eroding and
    /// false when dilating.
    /// </summary>
    static bool[] Morph(bool[] m, int w, int h, int r, bool erode)
    {
        var tmp = new bool[w * h];
        var dst = new bool[w * h];
        // 水平：窗口内任一/全部
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                bool v = erode;
                for (int k = x - r; k <= x + r; k++)
                {
                    bool p = k < 0 || k >= w ? erode : m[y * w + k];
                    if (erode ? !p : p) { v = !erode; break; }
                }
                tmp[y * w + x] = v;
            }
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                bool v = erode;
                for (int k = y - r; k <= y + r; k++)
                {
                    bool p = k < 0 || k >= h ? erode : tmp[k * w + x];
                    if (erode ? !p : p) { v = !erode; break; }
                }
                dst[y * w + x] = v;
            }
        return dst;
    }

    /// <summary>单调链凸包。</summary>
    static List<Point> ConvexHull(List<Point> pts)
    {
        // Andrew's monotone chain: points are sorted by x then y, and the lower and upper chains
        // are built in two passes over the reversed list. With fewer than 3 distinct points they
        // are returned as they are.
        var p = pts.Distinct().OrderBy(a => a.X).ThenBy(a => a.Y).ToList();
        if (p.Count < 3) return p;
        var h = new List<Point>();
        for (int pass = 0; pass < 2; pass++)
        {
            var start = h.Count;
            foreach (var a in p)
            {
                while (h.Count >= start + 2 && Cross(h[^2], h[^1], a) <= 0) h.RemoveAt(h.Count - 1);
                h.Add(a);
            }
            // Each chain's last point is the next chain's first point, so it is dropped to avoid a
            // repeat.
            h.RemoveAt(h.Count - 1);
            p.Reverse();
        }
        return h;
    }

    /// <summary>
    /// The z-component of (a−o)×(b−o); its sign tells the turn direction from o→a to a→b.
    /// </summary>
    static double Cross(Point o, Point a, Point b) =>
        (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);

    /// <summary>凸包有超过四点时，反复删去与两邻点所成三角形最小的顶点。</summary>
    static Point[] ReduceToQuad(List<Point> hull)
    {
        // |Cross| of a vertex with its neighbours is twice the triangle area, so each round
        // removes the vertex whose loss changes the outline least.
        var q = new List<Point>(hull);
        while (q.Count > 4)
        {
            int bi = 0;
            var bc = double.MaxValue;
            for (int i = 0; i < q.Count; i++)
            {
                var c = Math.Abs(Cross(q[(i - 1 + q.Count) % q.Count], q[i], q[(i + 1) % q.Count]));
                if (c < bc) { bc = c; bi = i; }
            }
            q.RemoveAt(bi);
        }
        return q.ToArray();
    }

    /// <summary>化简得到的四边形顶点未必落在真实边界上。
    /// 用外边界点拟合四条边的直线，再求直线交点得到更准的角。</summary>
    static Point[] RefineByLines(Point[] q, List<Point> boundary, double diag)
    {
        // A boundary point is used for edge k if it projects within the middle 80% of that edge
        // and lies within tol of its line, where tol is 2% of the diagonal and at least 3.
        var tol = Math.Max(3, diag * 0.02);
        var lines = new (Point p, Vector u)?[4];
        for (int k = 0; k < 4; k++)
        {
            var a = q[k];
            var b = q[(k + 1) % 4];
            var d = b - a;
            var len = d.Length;
            if (len < 4) continue;
            d /= len;
            var n = new Vector(-d.Y, d.X);
            var pts = boundary
                .Where(p =>
                {
                    var v = p - a;
                    var t = (v.X * d.X + v.Y * d.Y) / len;
                    return t > 0.1 && t < 0.9 && Math.Abs(v.X * n.X + v.Y * n.Y) < tol;
                })
                .ToList();
            // With fewer than 5 points the edge keeps no line, and both corners touching it stay
            // unchanged.
            if (pts.Count < 5) continue;
            var mx = pts.Average(p => p.X);
            var my = pts.Average(p => p.Y);
            double sxx = 0, syy = 0, sxy = 0;
            foreach (var p in pts)
            {
                var x = p.X - mx;
                var y = p.Y - my;
                sxx += x * x;
                syy += y * y;
                sxy += x * y;
            }
            var angle = 0.5 * Math.Atan2(2 * sxy, sxx - syy);
            lines[k] = (new Point(mx, my), new Vector(Math.Cos(angle), Math.Sin(angle)));
        }
        var r = (Point[])q.Clone();
        for (int k = 0; k < 4; k++)
        {
            var prev = lines[(k + 3) % 4];
            var next = lines[k];
            if (prev == null || next == null) continue;
            var (p0, u0) = prev.Value;
            var (p1, u1) = next.Value;
            var den = u0.X * u1.Y - u0.Y * u1.X;
            if (Math.Abs(den) < 0.2) continue;
            var t = ((p1 - p0).X * u1.Y - (p1 - p0).Y * u1.X) / den;
            var p = p0 + u0 * t;
            // A corner moves only when its intersection lies within 8% of the diagonal of the
            // original corner.
            if ((p - q[k]).Length < diag * 0.08) r[k] = p; // 交点离原角太远视为拟合不可信
        }
        return r;
    }

    /// <summary>角点按绕向排序并让左上角排在第一。</summary>
    static Point[] Order(Point[] q)
    {
        var cx = q.Average(p => p.X);
        var cy = q.Average(p => p.Y);
        // Sorting by atan2 about the centroid gives a consistent winding, which assumes the
        // centroid lies inside the quad.
        var sorted = q.OrderBy(p => Math.Atan2(p.Y - cy, p.X - cx)).ToArray(); // 屏幕坐标系下顺时针
        int tl = 0;
        for (int i = 1; i < 4; i++)
            if (sorted[i].X + sorted[i].Y < sorted[tl].X + sorted[tl].Y) tl = i;
        return Enumerable.Range(0, 4).Select(i => sorted[(tl + i) % 4]).ToArray();
    }

    /// <summary>叉积方向全同即凸（不关心顺/逆时针）。</summary>
    static bool IsConvex(Point[] q)
    {
        int sign = 0;
        for (int i = 0; i < 4; i++)
        {
            var c = Math.Sign(Cross(q[i], q[(i + 1) % 4], q[(i + 2) % 4]));
            // A zero cross product (three collinear corners) counts as not convex.
            if (c == 0) return false;
            if (sign == 0) sign = c;
            else if (c != sign) return false;
        }
        return true;
    }

    static double PolygonArea(Point[] q)
    {
        // Shoelace formula; the absolute value makes the area independent of winding.
        double a = 0;
        for (int i = 0; i < q.Length; i++)
        {
            var p = q[i];
            var r = q[(i + 1) % q.Length];
            a += p.X * r.Y - r.X * p.Y;
        }
        return Math.Abs(a) / 2;
    }

    static bool Contains(Point[] q, Point p)
    {
        // Assumes a convex quad: p is inside when it is on the same side of every edge, and zero
        // crosses (points on an edge) are ignored, so edge points count as inside.
        int s = 0;
        for (int i = 0; i < 4; i++)
        {
            var c = Math.Sign(Cross(q[i], q[(i + 1) % 4], p));
            if (c != 0) { if (s == 0) s = c; else if (c != s) return false; }
        }
        return true;
    }
}
