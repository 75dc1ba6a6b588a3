using PdfAnnotator.Engine.Pdfium;
using System;
using System.Collections.Generic;
using System.Linq;
namespace PdfAnnotator;

// The table skeleton from the page raster: the grid is reconstructed from
// the rules actually drawn on the page.
//
// binarize → rotate out the skew → runs of ink longer than a cell side are
// the horizontal and vertical lines → parallel lines at one position merge
// into one → the line set that crosses is the skeleton.
internal static class TableLineGrid
{
    /// <summary>
    /// Coordinates handed to the PdfiumTables helpers are divided by scale, so they sit in a space
    /// where the page's long side is this many units whatever the render size.
    /// </summary>
    const double A4LongSide = 842;
    const double MarginRatio = .01; // of the page's long side: padding around the region
    const double MinHLineRatio = .03; // of the page's long side
    const double MinVLineRatio = .015;
    const double MaxThickRatio = .005; // thicker than this is a stroke, not a rule
    const double MinThinShare = .7; // and at least this much of the run is thin
    const int GapTol = 2;
    const double MaxOutsideInk = .1; // ink outside the table's box / all ink in the region
    const float MinMedianCellWidth = 8;
    const float MinMedianCellHeight = 6;

    // Red ink is not a rule: a pixel whose red channel exceeds the other two
    // by more than this never counts as ink.
    const int MaxRedExcess = 50;

    const double IntersectTol = 3;

    // Largest skew, as a tangent, the search considers.
    const double MaxSkew = .035;

    // Step of the fine skew search; the coarse sweep takes five at a time.
    const double SkewStep = .00087;

    public static List<TableCell>? Detect(byte[] bgra, int width, int height, double rx, double ry, double rw, double rh)
    {
        // The pad is one hundredth of the long side, so a 2000-pixel render pads each side of the
        // region by 20 pixels; the crop is then clamped to the image.
        int pad = (int)Math.Ceiling(MarginRatio * Math.Max(width, height));
        int ox = Math.Max(0, (int)Math.Floor(rx) - pad), oy = Math.Max(0, (int)Math.Floor(ry) - pad);
        int cw = Math.Min(width, (int)Math.Ceiling(rx + rw) + pad) - ox;
        int ch = Math.Min(height, (int)Math.Ceiling(ry + rh) + pad) - oy;
        // Below eight pixels on a side there is no room for two rules and a cell.
        if (cw < 8 || ch < 8) return null;

        var ink = Binarize(bgra, width, ox, oy, cw, ch);

        // Every line scan below reads runs along an axis, and a run that
        // wanders a couple of rows over its length is no longer a run.
        // Rotate the skew out of the mask once; it is put back on the cells.
        double skew = EstimateSkew(ink, cw, ch);
        ink = Deskew(ink, cw, ch, skew);

        // Rule thickness scales with the render but never drops below 3 pixels, so a
        // low-resolution render still accepts one- or two-pixel rules.
        int maxThick = Math.Max(3, (int)Math.Round(MaxThickRatio * Math.Max(width, height)));
        double scale = Math.Max(width, height) / A4LongSide;

        // Run lengths across each axis measure how thick a candidate line is.
        var hRun = RunLengths(ink, cw, ch, vertical: true);
        var vRun = RunLengths(ink, cw, ch, vertical: false);

        var hs = FindLines(ink, hRun, cw, ch, vertical: false, minLen: (int)(MinHLineRatio * Math.Max(width, height)), maxThick, ox, oy, scale);
        var vs = FindLines(ink, vRun, cw, ch, vertical: true, minLen: (int)(MinVLineRatio * Math.Max(width, height)), maxThick, ox, oy, scale);
        if (hs.Count < 2 || vs.Count < 2) return null;

        // Snapping and merging work in scaled units, so the tolerance is divided by scale as well.
        hs = PdfiumTables.Merge(Snap(hs, maxThick / scale));
        vs = PdfiumTables.Merge(Snap(vs, maxThick / scale));
        KeepTableLines(hs, vs, maxThick / scale);

        // After the drops: these counts are the return value's precondition.
        if (hs.Count < 2 || vs.Count < 2) return null;
        // Only the largest table by area is kept when the grid yields several.
        var t = PdfiumTables.Detect(hs, vs).OrderByDescending(t => (t.X1 - t.X0) * (t.Y1 - t.Y0)).FirstOrDefault();
        if (t is null) return null;

        // Cells this small come from dots or hatching, not a table.
        if (PdfiumLayout.Median(t.Cells.Select(c => c.X1 - c.X0)) < MinMedianCellWidth
            || PdfiumLayout.Median(t.Cells.Select(c => c.Y1 - c.Y0)) < MinMedianCellHeight) return null;

        // The table's box in crop pixels, padded.
        double x0 = t.X0 * scale - ox - pad, x1 = t.X1 * scale - ox + pad;
        double y0 = t.Y0 * scale - oy - pad, y1 = t.Y1 * scale - oy + pad;

        // Nearly all ink of the region must sit inside that box; otherwise
        // the grid covers only part of what is there.
        int sx0 = Math.Max(0, (int)Math.Floor(rx) - ox), sx1 = Math.Min(cw, (int)Math.Ceiling(rx + rw) - ox);
        int sy0 = Math.Max(0, (int)Math.Floor(ry) - oy), sy1 = Math.Min(ch, (int)Math.Ceiling(ry + rh) - oy);
        int total = 0, outside = 0;
        for (int y = sy0; y < sy1; y++)
        {
            bool insideY = y >= y0 && y <= y1;
            for (int x = sx0; x < sx1; x++)
                if (ink[y * cw + x])
                {
                    total++;
                    if (!insideY || x < x0 || x > x1) outside++;
                }
        }
        // An empty region has no ink to justify a grid, so it fails rather than passing trivially.
        if (total == 0 || outside > MaxOutsideInk * total) return null;

        return t.Cells.Select(c =>
        {
            // Put back the skew rotated out above, relative to the crop's
            // origin.
            double cx = (c.X0 + c.X1) / 2 * scale - ox, yd = -((c.Y0 + c.Y1) / 2 * scale - oy) * skew, xd = cx * skew;
            return new TableCell
            {
                X = c.X0 * scale + yd, Y = c.Y0 * scale + xd,
                W = (c.X1 - c.X0) * scale, H = (c.Y1 - c.Y0) * scale,
                Row = c.Row, Col = c.Col, RowSpan = c.RowSpan, ColSpan = c.ColSpan,
            };
        }).ToList();
    }

    // The skew is the slope at which projecting the ink onto the vertical
    // axis gives the sharpest bins (the largest sum of squares): a coarse
    // sweep over the whole range, then a fine one around the best.
    static double EstimateSkew(bool[] ink, int cw, int ch)
    {
        var points = new List<(int X, int Y)>();
        for (int y = 0; y < ch; y++)
            for (int x = 0; x < cw; x++)
                if (ink[y * cw + x]) points.Add((x, y));
        if (points.Count == 0) return 0;

        // Padding the bins by the largest drift, the width times the tangent of the largest skew,
        // keeps every projected index inside the array.
        int pad = (int)Math.Ceiling(cw * Math.Tan(MaxSkew)) + 1;
        var bins = new int[ch + 2 * pad];

        // Each point charges the bin at its projection along slope `a`.
        double Score(double a)
        {
            Array.Clear(bins);
            foreach (var (x, y) in points) bins[(int)Math.Round(y - x * a) + pad]++;
            double s = 0;
            foreach (int b in bins) s += (double)b * b;
            return s;
        }

        // Zero is scored first, so a level page wins ties and is left unrotated.
        double best = 0, bestScore = Score(0);
        // The small epsilon lets floating-point accumulation still reach the positive end of the
        // range.
        for (double a = -MaxSkew; a <= MaxSkew + 1e-9; a += 5 * SkewStep)
        {
            double s = Score(a);
            if (s > bestScore) (best, bestScore) = (a, s);
        }
        double centre = best;
        for (int i = -4; i <= 4; i++)
        {
            double a = centre + i * SkewStep;
            // The centre was already scored; steps beyond the range are skipped so the fine search
            // never exceeds it.
            if (i == 0 || Math.Abs(a) > MaxSkew) continue;
            double s = Score(a);
            if (s > bestScore) (best, bestScore) = (a, s);
        }
        return best;
    }

    // Each output pixel reads back the one input pixel it came from, so the
    // rotated mask has no holes.
    static bool[] Deskew(bool[] ink, int cw, int ch, double skew)
    {
        // A zero skew returns the same array instead of a copy.
        if (skew == 0) return ink;
        var o = new bool[ink.Length];
        for (int v = 0; v < ch; v++)
            for (int u = 0; u < cw; u++)
            {
                // Output (u,v) is input (u − v·a, v + u·a).
                int x = (int)Math.Round(u - v * skew), y = (int)Math.Round(v + u * skew);
                // Pixels mapped from outside the crop stay false, so the corners of the rotated
                // mask read as paper.
                if (x >= 0 && x < cw && y >= 0 && y < ch) o[v * cw + u] = ink[y * cw + x];
            }
        return o;
    }

    // Lines closer than the tolerance fold into one cluster and take the
    // cluster's length-weighted mean position; a cluster spans at most
    // twice the tolerance.
    static List<Seg> Snap(List<Seg> segs, double tol)
    {
        var srt = segs.OrderBy(s => s.Pos).ToList();
        var o = new List<Seg>(srt.Count);
        int cl = 0;
        for (int i = 1; i <= srt.Count; i++)
        {
            // A line joins the cluster only if it is within tol of its neighbour and within twice
            // tol of the cluster's first line, which stops a chain of close lines from growing
            // without bound.
            if (i < srt.Count && srt[i].Pos - srt[i - 1].Pos <= tol && srt[i].Pos - srt[cl].Pos <= 2 * tol)
                continue;
            double w = 0, len = 0;
            for (int k = cl; k < i; k++) { w += srt[k].Pos * (srt[k].End - srt[k].Start); len += srt[k].End - srt[k].Start; }
            // A cluster of zero-length segments divides zero by zero and gets a NaN position.
            float avg = (float)(w / len);
            for (int k = cl; k < i; k++) o.Add(srt[k] with { Pos = avg });
            cl = i;
        }
        return o;
    }

    // A table line crosses at least two lines of the other axis. Dropping a
    // line can leave others with too few crossings, so the drop repeats, at
    // most eight rounds, until nothing changes.
    static void KeepTableLines(List<Seg> h, List<Seg> v, double tol)
    {
        // Crossings allow at least 3 units of slack, so a rule that stops just short of its
        // neighbour still counts.
        double cross = Math.Max(3, tol);
        bool Cross(Seg a, Seg b) =>
            b.Start - cross <= a.Pos && a.Pos <= b.End + cross &&
            a.Start - cross <= b.Pos && b.Pos <= a.End + cross;

        // Horizontals are pruned before verticals in each round, so the vertical test sees the
        // already-pruned horizontals.
        for (int _ = 0; _ < 8; _++)
        {
            int Need(Seg s, List<Seg> across) => across.Count(a => Cross(s, a));
            int dropped = h.RemoveAll(s => Need(s, v) < 2);
            if (dropped + v.RemoveAll(s => Need(s, h) < 2) == 0) break;
        }
    }

    // Ink mask of the crop, +x right, +y down: an Otsu threshold over the
    // luma, clamped, and strongly red pixels never count.
    static bool[] Binarize(byte[] bgra, int width, int ox, int oy, int cw, int ch)
    {
        var lum = new byte[cw * ch];
        var hist = new int[256];
        for (int y = 0; y < ch; y++)
        {
            int p = ((oy + y) * width + ox) * 4;
            for (int x = 0; x < cw; x++, p += 4)
            {
                // Integer luma with the 0.299, 0.587 and 0.114 weights, read in B, G, R order.
                byte l = (byte)((bgra[p] * 114 + bgra[p + 1] * 587 + bgra[p + 2] * 299) / 1000);
                lum[y * cw + x] = l;
                hist[l]++;
            }
        }

        long total = lum.Length, sum = 0;
        for (int i = 0; i < 256; i++) sum += (long)i * hist[i];
        long wB = 0, bg = 0;
        double best = -1;
        int raw = 128;
        for (int t = 0; t < 256; t++)
        {
            wB += hist[t];
            // Thresholds below the darkest level have an empty background class and are skipped;
            // the loop stops once the foreground class empties.
            if (wB == 0) continue;
            long wF = total - wB;
            if (wF == 0) break;
            bg += (long)t * hist[t];
            double mB = (double)bg / wB, mF = (double)(sum - bg) / wF;
            double v = (double)wB * wF * (mB - mF) * (mB - mF);
            if (v > best) { best = v; raw = t; }
        }

        // Clamp so a degenerate crop (a flat white region with one scratch
        // of grey) cannot drag the threshold to an extreme.
        int thr = Math.Clamp(raw, 60, 200);
        var S = new bool[lum.Length];
        for (int y = 0; y < ch; y++)
        {
            int p = ((oy + y) * width + ox) * 4;
            for (int x = 0; x < cw; x++, p += 4)
            {
                int i = y * cw + x;
                // The red test reads the same pixel as the luma, so the stride and offsets must
                // match the first pass.
                S[i] = lum[i] <= thr && bgra[p + 2] - Math.Max(bgra[p], bgra[p + 1]) <= MaxRedExcess;
            }
        }
        return S;
    }

    // Each ink pixel gets the length of the run it belongs to along one axis.
    static ushort[] RunLengths(bool[] dark, int cw, int ch, bool vertical)
    {
        var run = new ushort[dark.Length];
        int lanes = vertical ? cw : ch, len = vertical ? ch : cw;
        for (int lane = 0; lane < lanes; lane++)
        {
            int start = -1;
            for (int i = 0; i <= len; i++)
            {
                bool on = i < len && dark[vertical ? i * cw + lane : lane * cw + i];
                if (on)
                {
                    if (start < 0) start = i;
                    continue;
                }
                if (start < 0) continue;
                // Runs are capped at the largest ushort, so a very long run reads as 65535 rather
                // than wrapping around.
                ushort l = (ushort)Math.Min(ushort.MaxValue, i - start);
                for (int k = start; k < i; k++)
                    run[vertical ? k * cw + lane : lane * cw + k] = l;
                start = -1;
            }
        }
        return run;
    }

    // `across` is keyed in the same space as `dark`, so one closure serves
    // both axes: pixel (pos, lane).
    static List<Seg> FindLines(bool[] dark, ushort[] across, int cw, int ch, bool vertical, int minLen, int maxThick, int ox, int oy, double k)
    {
        int Idx(int lane, int pos) => vertical ? pos * cw + lane : lane * cw + pos;
        var o = new List<Seg>();

        // A pixel counts as on if either neighbouring lane is dark, so a rule drifting by one
        // pixel stays a single run.
        int lanes = vertical ? cw : ch, len = vertical ? ch : cw;
        for (int lane = 0; lane < lanes; lane++)
        {
            int start = -1, lastDark = -1;
            for (int i = 0; i <= len; i++)
            {
                bool on = false;
                if (i < len)
                    for (int d = -1; d <= 1 && !on; d++)
                    {
                        int j = lane + d;
                        on = j >= 0 && j < lanes && dark[Idx(j, i)];
                    }

                if (on)
                {
                    if (start < 0) start = i;
                    lastDark = i;
                    continue;
                }
                if (start < 0) continue;
                // Gaps of up to GapTol pixels are bridged; the end of the lane always closes the
                // run.
                if (i < len && i - lastDark <= GapTol) continue;

                int n = lastDark - start + 1;
                if (n < minLen) { start = -1; continue; }

                int thin = 0;
                for (int p = start; p <= lastDark; p++)
                {
                    int thick = 0;
                    for (int d = -1; d <= 1; d++)
                    {
                        int j = lane + d;
                        if (j < 0 || j >= lanes) continue;
                        thick = Math.Max(thick, across[Idx(j, p)]);
                    }
                    if (thick <= maxThick) thin++;
                }
                // Up to three tenths of a line may cross thick ink, such as text touching the
                // rule, and it still counts.
                if (thin >= MinThinShare * n)
                {
                    double along = vertical ? oy : ox, across2 = vertical ? ox : oy;
                    // The half-pixel moves the position to the lane's centre before both offsets
                    // are converted to scaled units.
                    o.Add(new Seg((float)((lane + across2 + .5) / k), (float)((start + along) / k), (float)((lastDark + 1 + along) / k)));
                }
                start = -1;
            }
        }
        return o;
    }
}
