/*
 * Finds the largest ruled table inside one region of a rendered BGRA page and returns its cells in
 * page pixels. Detect crops the region plus a margin. FindRules then builds an ink mask, estimates
 * and removes skew, and extracts thin horizontal and vertical strokes as segments in page units
 * (pixels divided by k). Those segments are snapped, gap-repaired, corner-closed, pruned of
 * strokes crossing fewer than two others, and given any missing outer edges, in that order, before
 * PdfiumTables builds grids from them. Detect rejects grids with tiny cells or with much region
 * ink outside them, then maps the cells back through the skew and attaches a median stroke width.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PdfAnnotator.Engine.Pdfium;

namespace PdfAnnotator;

// Ruled-table detection on a rendered BGRA page region: binarize, deskew,
// find thin horizontal and vertical rules, repair and clean them, then build
// the table's cells from the remaining rules.
internal static class TableLineGrid
{
    /// <summary>
    /// Pixel-to-page scale is longSide / A4LongSide, so a 1684-pixel long side gives k = 2:
    /// segments are stored in page units and multiplied by k to get back to pixels.
    /// </summary>
    const double A4LongSide = 842;
    const double MarginRatio = 0.01;
    /// <summary>
    /// For a 1684-pixel long side, horizontal rules need 50 pixels, vertical rules need 25, and a
    /// stroke may be at most max(3, round(8.42)) = 8 pixels thick.
    /// </summary>
    const double MinHLineRatio = 0.03, MinVLineRatio = 0.015, MaxThickRatio = 0.005;
    /// <summary>
    /// A candidate line is kept only if at least this share of its positions has a perpendicular
    /// ink run no thicker than maxThick.
    /// </summary>
    const double MinThinShare = 0.7;
    /// <summary>
    /// FindLines bridges runs of up to this many light pixels inside a line.
    /// </summary>
    const int GapTol = 2;
    /// <summary>
    /// MaxRedExcess keeps strongly red pixels out of the ink mask in Binarize.
    /// </summary>
    const double MaxOutsideInk = 0.10, MinMedianCellWidth = 8, MinMedianCellHeight = 6, MaxRedExcess = 50;
    /// <summary>
    /// Tolerance in page units for deciding whether a rule end already meets a corner in
    /// CloseCorner.
    /// </summary>
    const double IntersectTol = 3;
    /// <summary>
    /// Skew is a shear slope searched within ±MaxSkew, first in steps of 5 * SkewStep and then in
    /// single steps.
    /// </summary>
    const double MaxSkew = 0.035, SkewStep = 0.00087;
    const double ShortLineShare = 0.25, MinLineSolid = 0.85;
    /// <summary>
    /// Repair bridges a gap between pieces only when the gap is at least 25% inked and at least 2.5
    /// times as inked as its flanking bands.
    /// </summary>
    const double MaxSideInk = 0.15, MinGapSolid = 0.25, GapContrast = 2.5;
    /// <summary>
    /// OpenEdges needs at least this share of the lines crossing an outer rule to overhang it and
    /// end together.
    /// </summary>
    const double OpenEdgeShare = 0.6;

    /// <summary>
    /// Returns null when the crop is under 8 pixels on a side, when either direction has fewer than
    /// two rules, when no grid is found, when median cell width or height in page units is under 8
    /// or 6, or when more than 10% of the region's ink lies outside the grid.
    /// </summary>
    public static List<TableCell> Detect(byte[] bgra, int width, int height, double rx, double ry, double rw, double rh)
    {
        int longSide = Math.Max(width, height);
        // Example: a 1000×1414 page gets a margin of ceil(14.14) = 15 pixels, added on every side
        // of the region and clamped to the image.
        int margin = (int)Math.Ceiling(MarginRatio * longSide);
        int ox = Math.Max(0, (int)Math.Floor(rx) - margin), oy = Math.Max(0, (int)Math.Floor(ry) - margin);
        int cw = Math.Min(width, (int)Math.Ceiling(rx + rw) + margin) - ox;
        int ch = Math.Min(height, (int)Math.Ceiling(ry + rh) + margin) - oy;
        if (cw < 8 || ch < 8) return null;

        // Segments come back in page units, while the mask holds deskewed ink in crop pixels; k
        // converts between the two.
        var (hSegs, vSegs, dark, skew, k) = FindRules(bgra, width, height, ox, oy, cw, ch);
        if (hSegs.Count < 2 || vSegs.Count < 2) return null;

        // Only the largest-area table is used, and FirstOrDefault yields null when none was
        // detected.
        var grid = PdfiumTables.Detect(hSegs, vSegs).OrderByDescending(t => (t.X1 - t.X0) * (t.Y1 - t.Y0)).FirstOrDefault();
        if (grid == null) return null;
        if (PdfiumLayout.Median(grid.Cells.Select(c => c.X1 - c.X0)) < MinMedianCellWidth
            || PdfiumLayout.Median(grid.Cells.Select(c => c.Y1 - c.Y0)) < MinMedianCellHeight) return null;

        // Grid bounds are converted to crop pixels (page units times k, minus the crop origin) and
        // widened by the margin, so they can be compared with mask pixels.
        double gx0 = grid.X0 * k - ox - margin, gx1 = grid.X1 * k - ox + margin;
        double gy0 = grid.Y0 * k - oy - margin, gy1 = grid.Y1 * k - oy + margin;
        // These are the bounds of the requested region in crop coordinates, without the margin.
        int rxi = Math.Max(0, (int)Math.Floor(rx) - ox), ryi = Math.Max(0, (int)Math.Floor(ry) - oy);
        int rxr = Math.Min(cw, (int)Math.Ceiling(rx + rw) - ox), ryr = Math.Min(ch, (int)Math.Ceiling(ry + rh) - oy);
        int banner = 0, outside = 0;
        for (int y = ryi; y < ryr; y++) { bool inY = y >= gy0 && y <= gy1;
            for (int x = rxi; x < rxr; x++)
                if (dark[y * cw + x]) { banner++; if (!inY || x < gx0 || x > gx1) outside++; }
        }
        // Example: 1000 ink pixels in the region with 120 outside the widened grid box exceeds
        // 0.10 × 1000, so the region is rejected. A region with no ink is rejected too.
        if (banner == 0 || outside > MaxOutsideInk * banner) return null;

        double lineWidth = LineWidth(dark, cw, ch, hSegs, vSegs, ox, oy, k);
        // Cells are mapped back out of the deskewed frame by the shear Deskew used. X shifts by
        // minus the cell's vertical centre in crop pixels times skew, and Y by its horizontal
        // centre times skew; sizes are only scaled by k.
        return grid.Cells.Select(c => new TableCell
        {
            X = c.X0 * k + (-((c.Y0 + c.Y1) / 2 * k - oy) * skew),
            Y = c.Y0 * k + ((c.X0 + c.X1) / 2 * k - ox) * skew,
            W = (c.X1 - c.X0) * k, H = (c.Y1 - c.Y0) * k,
            Row = c.Row, Col = c.Col, RowSpan = c.RowSpan, ColSpan = c.ColSpan,
            LineWidth = lineWidth,
        }).ToList();
    }

    // Border stroke width in pixels: median ink run across the rules,
    // sampled at every fourth position along each rule.
    static double LineWidth(bool[] dark, int cw, int ch, List<Seg> h, List<Seg> v, int ox, int oy, double k)
    {
        var widths = new List<int>();
        void Measure(Seg s, bool vertical)
        {
            double ao = vertical ? ox : oy, al = vertical ? oy : ox;
            int lanes = vertical ? cw : ch, len = vertical ? ch : cw;
            bool At(int l, int a) => l >= 0 && l < lanes && (vertical ? dark[a * cw + l] : dark[l * cw + a]);
            // Converts the page-unit position back to a crop lane; subtracting 0.5 undoes the
            // pixel-centre offset FindLines added.
            int line = (int)Math.Round(s.Pos * k - ao - 0.5);
            int a0 = Math.Max(0, (int)Math.Ceiling(s.Start * k - al)), a1 = Math.Min(len, (int)Math.Floor(s.End * k - al));
            for (int a = a0; a < a1; a += 4)
            {
                // Accepts ink on the rule's lane or either neighbour, matching FindLines'
                // three-lane window; positions with no ink there are skipped.
                int at = At(line, a) ? line : At(line - 1, a) ? line - 1 : At(line + 1, a) ? line + 1 : -1;
                if (at < 0) continue;
                int l0 = at, l1 = at;
                while (At(l0 - 1, a)) l0--;
                while (At(l1 + 1, a)) l1++;
                // Records the width of the contiguous ink run across the rule; for example, lanes
                // 41 to 43 give 3.
                widths.Add(l1 - l0 + 1);
            }
        }
        foreach (var s in h) Measure(s, false);
        foreach (var s in v) Measure(s, true);
        // With no samples the width defaults to 2 pixels; otherwise the upper median of the sorted
        // widths is returned.
        if (widths.Count == 0) return 2;
        widths.Sort();
        return widths[widths.Count / 2];
    }

    /// <summary>
    /// Returns segments in page units, the deskewed mask, the skew slope and k. When either
    /// direction has fewer than two lines, the raw unrefined lines are returned.
    /// </summary>
    internal static (List<Seg> H, List<Seg> V, bool[] Dark, double Skew, double K) FindRules(byte[] bgra, int width, int height, int ox, int oy, int cw, int ch)
    {
        int longSide = Math.Max(width, height);
        bool[] dark = Binarize(bgra, width, ox, oy, cw, ch);
        double skew = EstimateSkew(dark, cw, ch);
        bool[] ink = Deskew(dark, cw, ch, skew);
        int maxThick = Math.Max(3, (int)Math.Round(MaxThickRatio * longSide));
        double k = longSide / A4LongSide;
        // hRuns holds run lengths down each column, which is the thickness of horizontal strokes,
        // and vRuns the reverse; FindLines uses them to reject thick blobs.
        var hRuns = RunLengths(ink, cw, ch, vertical: true);
        var vRuns = RunLengths(ink, cw, ch, vertical: false);
        var hSegs = FindLines(ink, hRuns, cw, ch, false, (int)(MinHLineRatio * longSide), maxThick, ox, oy, k);
        var vSegs = FindLines(ink, vRuns, cw, ch, true, (int)(MinVLineRatio * longSide), maxThick, ox, oy, k);
        if (hSegs.Count < 2 || vSegs.Count < 2) return (hSegs, vSegs, ink, skew, k);

        double tol = maxThick / k;   // maximum rule thickness, in page units
        // A thin rule shows up in several adjacent lanes of FindLines' window, so Snap first puts
        // those near positions on one value before merging.
        hSegs = PdfiumTables.Merge(Snap(hSegs, tol));
        vSegs = PdfiumTables.Merge(Snap(vSegs, tol));

        var probe = new InkProbe(ink, cw, ch, ox, oy, k, longSide);
        hSegs = PdfiumTables.Merge(Repair(hSegs, vSegs, probe, vertical: false));
        // Vertical repair runs against the already repaired horizontals, so its span reflects any
        // horizontal positions repair dropped.
        vSegs = PdfiumTables.Merge(Repair(vSegs, hSegs, probe, vertical: true));
        // After repair (both orientations need it), never before.
        CloseCorners(hSegs, vSegs);
        // Pruning runs before OpenEdges, so edges are measured against outer cross rules that
        // survived it.
        KeepTableLines(hSegs, vSegs, tol);
        // Horizontal lines overhanging the outermost verticals by 8 page units or more yield new
        // vertical edges; the next call then sees those additions among its cross rules.
        vSegs.AddRange(OpenEdges(hSegs, vSegs, tol, 8));
        hSegs.AddRange(OpenEdges(vSegs, hSegs, tol, 6));
        return (hSegs, vSegs, ink, skew, k);
    }

    // Where both outer rules of a corner stop short of each other, but no
    // further in than the next rule, extend them so they meet at the corner.
    static void CloseCorners(List<Seg> h, List<Seg> v)
    {
        foreach (bool top in new[] { true, false })
            foreach (bool left in new[] { true, false }) CloseCorner(h, v, top, left);
    }
    static void CloseCorner(List<Seg> h, List<Seg> v, bool top, bool left)
    {
        var hs = h.Select(s => s.Pos).Distinct().OrderBy(p => p).ToList();
        var vs = v.Select(s => s.Pos).Distinct().OrderBy(p => p).ToList();
        if (hs.Count < 2 || vs.Count < 2) return;
        // cy and cx are the outer rules at this corner, and ny and nx the next ones in; d and e
        // are +1 or -1 so that positive distances point inward from the corner.
        float cy = top ? hs[0] : hs[hs.Count - 1], ny = top ? hs[1] : hs[hs.Count - 2];
        float cx = left ? vs[0] : vs[vs.Count - 1], nx = left ? vs[1] : vs[vs.Count - 2];
        double d = left ? 1 : -1, e = top ? 1 : -1;
        // On each outer rule, the segment reaching furthest toward this corner.
        int ah = -1, av = -1;
        for (int i = 0; i < h.Count; i++) if (h[i].Pos == cy && (ah < 0 || (!left ? h[i].End > h[ah].End : h[i].Start < h[ah].Start))) ah = i;
        for (int i = 0; i < v.Count; i++) if (v[i].Pos == cx && (av < 0 || (!top ? v[i].End > v[av].End : v[i].Start < v[av].Start))) av = i;
        var horizontal = h[ah]; var vertical = v[av];
        double ex = left ? horizontal.Start : horizontal.End, ey = top ? vertical.Start : vertical.End;
        if (d * (ex - cx) <= IntersectTol || e * (ey - cy) <= IntersectTol) return;   // natural corner
        // An end beyond the next rule is not a corner gap.
        if (d * (ex - nx) > IntersectTol || e * (ey - ny) > IntersectTol) return;
        bool overshootX = d * (nx - ex) > IntersectTol, overshootY = e * (ny - ey) > IntersectTol;
        // If both ends lie within tolerance of the next rules, the outer rules simply start there
        // and no corner is closed.
        if (!overshootX && !overshootY) return;
        // Example at top-left with cx = 50, nx = 120, cy = 40, ny = 90: a horizontal starting at
        // 60 and a vertical starting at 48 both stop more than 3 short, neither passes its next
        // rule, and 120 − 60 > 3. Both are therefore extended to 50 and 40 and written back at
        // their indices.
        if (!left) { horizontal.End = cx; h[ah] = horizontal; } else { horizontal.Start = cx; h[ah] = horizontal; }
        if (!top) { vertical.End = cy; v[av] = vertical; } else { vertical.Start = cy; v[av] = vertical; }
    }

    /// <summary>
    /// Repair works per exact position, so it relies on Snap having unified near positions. Within
    /// each position the output is in start order.
    /// </summary>
    static List<Seg> Repair(List<Seg> segs, List<Seg> across, InkProbe probe, bool vertical)
    {
        if (across.Count < 2) return segs;
        double span = across.Max(s => s.Pos) - across.Min(s => s.Pos);
        var result = new List<Seg>(segs.Count);
        foreach (var set in segs.GroupBy(s => s.Pos))
        {
            var sorted = set.OrderBy(s => s.Start).ToList();
            // Example: cross rules from 100 to 500 give span 400. A position whose pieces total
            // under 100 keeps only the pieces the probe finds at least 85% solid with quiet
            // flanks.
            if (sorted.Sum(s => s.End - s.Start) < ShortLineShare * span)
                sorted = sorted.Where(s =>
                {
                    var (solid, side) = probe.Measure(vertical, s.Pos, s.Start, s.End);
                    return solid >= MinLineSolid && side < MaxSideInk;
                }).ToList();
            // A position whose pieces were all filtered out disappears from the result.
            if (sorted.Count == 0) continue;
            var run = sorted[0];
            for (int i = 1; i < sorted.Count; i++)
            {
                var next = sorted[i];
                // The gap is probed like a segment. When pieces overlap or touch, the range is
                // empty and returns zeros, so those pieces are not joined here.
                var (gap, base_) = probe.Measure(vertical, run.Pos, run.End, next.Start);
                if (gap >= MinGapSolid && gap >= GapContrast * base_)
                    run = run with { End = Math.Max(run.End, next.End) };
                else
                { result.Add(run); run = next; }
            }
            result.Add(run);
        }
        return result;
    }

    // Where at least three lines run past the outermost cross rule by at least
    // minCell and most of them end together, the table's edge rule there is
    // missing: add one at their median end, spanning those lines, and extend
    // the lines to reach it.
    static List<Seg> OpenEdges(List<Seg> lines, List<Seg> across, double tol, double minCell)
    {
        var adopted = new List<Seg>();
        if (lines.Count < 3 || across.Count < 2) return adopted;
        foreach (bool far in new[] { false, true })
        {
            // edge is the outermost cross rule on this side, and CrossAt picks each line's end on
            // that side.
            double edge = far ? across.Max(s => s.Pos) : across.Min(s => s.Pos);
            float CrossAt(Seg s) => far ? s.End : s.Start;
            // edges counts the lines crossing that outer rule; it is the base for the 60% share.
            int edges = lines.Count(s => s.Start - tol <= edge && edge <= s.End + tol);
            var exposed = Enumerable.Range(0, lines.Count)
                .Where(i => lines[i].Start - tol <= edge && edge <= lines[i].End + tol
                            && Math.Abs(CrossAt(lines[i]) - edge) >= minCell).ToList();
            // Example: 5 lines cross the edge and 4 of them end at least minCell beyond it; 4 ≥ 3
            // and 4 ≥ 3.0, so the search continues.
            if (exposed.Count < 3 || exposed.Count < OpenEdgeShare * edges) continue;
            var at = exposed.Select(i => CrossAt(lines[i]))
                .OrderBy(e => e).ToList();
            // Uses the upper median of the overhanging ends; only ends within tol of it count as
            // aligned, and they must again reach 60% of the crossing lines.
            float median = at[at.Count / 2];
            var aligned = exposed.Where(i => Math.Abs(CrossAt(lines[i]) - median) <= tol).ToList();
            if (aligned.Count < OpenEdgeShare * edges) continue;
            foreach (int i in aligned)
            {
                // Lines are changed in place in the caller's list, and Min/Max never shortens one.
                if (!far) lines[i] = lines[i] with { Start = Math.Min(lines[i].Start, median) };
                else lines[i] = lines[i] with { End = Math.Max(lines[i].End, median) };
            }
            // The new rule sits at the median end and spans from the lowest to the highest aligned
            // line position.
            adopted.Add(new Seg(median, aligned.Min(i => lines[i].Pos), aligned.Max(i => lines[i].Pos)));
        }
        return adopted;
    }

    // Ink check along a segment:
    //  - Solid: share of positions with ink on the line (within one lane);
    //  - Side: ink density in the flanking bands, taken from the emptier side.
    sealed class InkProbe
    {
        readonly bool[] _dark;
        readonly int _cw, _ch, _ox, _oy, _near, _far;
        readonly double _k;

        public InkProbe(bool[] dark, int cw, int ch, int ox, int oy, double k, int longSide)
        {
            _dark = dark; _cw = cw; _ch = ch; _ox = ox; _oy = oy; _k = k;
            // For a 1684-pixel long side, _near = 4 and _far = 4 + 5 − 1 = 8, so each flanking
            // band covers lanes 4 to 8 away from the rule.
            _near = Math.Max(3, (int)Math.Round(0.0022 * longSide));
            _far = _near + Math.Max(4, (int)Math.Round(0.003 * longSide)) - 1;
        }

        public (double Solid, double Side) Measure(bool vertical, float pos, float start, float end)
        {
            double ao = vertical ? _ox : _oy, al = vertical ? _oy : _ox;
            int lanes = vertical ? _ch : _cw;
            // Lane conversion matches LineWidth's: page units times k, minus the crop origin and
            // the half-pixel offset.
            int line = (int)Math.Round(pos * _k - ao - 0.5);
            int a0 = Math.Max(0, (int)Math.Floor(start * _k - al));
            int a1 = Math.Min(lanes, (int)Math.Ceiling(end * _k - al));
            // An empty or reversed range, as between touching segments, yields (0, 0).
            if (a1 <= a0) return (0, 0);
            int solid = 0; long s0 = 0, s1 = 0;
            for (int a = a0; a < a1; a++)
            {
                // A position counts as solid if any of the three lanes around the line is dark.
                if (Dark(vertical, line - 1, a) || Dark(vertical, line, a) || Dark(vertical, line + 1, a)) solid++;
                for (int o = _near; o <= _far; o++)
                {
                    if (Dark(vertical, line - o, a)) s0++;
                    if (Dark(vertical, line + o, a)) s1++;
                }
            }
            int span = a1 - a0;
            // Side divides the smaller flank count by the pixels in one band, so ink along only
            // one side does not raise it.
            return ((double)solid / span, (double)Math.Min(s0, s1) / ((long)span * (_far - _near + 1)));
        }

        bool Dark(bool vertical, int lane, int a)
        {
            int x = vertical ? lane : a, y = vertical ? a : lane;
            // Positions outside the mask read as light.
            return x >= 0 && x < _cw && y >= 0 && y < _ch && _dark[y * _cw + x];
        }
    }

    static bool[] Binarize(byte[] bgra, int width, int ox, int oy, int cw, int ch)
    {
        var lum = new byte[cw * ch];
        var histogram = new int[256];
        for (int y = 0; y < ch; y++)
        {
            // Index of the crop row's first pixel in the full BGRA buffer, at 4 bytes per pixel.
            int i = ((oy + y) * width + ox) * 4;
            for (int x = 0; x < cw; x++, i += 4)
            { var l = (byte)((bgra[i] * 114 + bgra[i + 1] * 587 + bgra[i + 2] * 299) / 1000); lum[y * cw + x] = l; histogram[l]++; }
        }
        long total = lum.Length, sum = 0;
        for (int i = 0; i < 256; i++) sum += (long)i * histogram[i];
        long sumBack = 0, wBack = 0;
        double best = -1; int otsu = 128;
        // Otsu's method picks the threshold that maximises wBack·wFore·(mBack−mFore)², the
        // between-class variance up to a constant factor.
        for (int t = 0; t < 256; t++)
        {
            wBack += histogram[t];
            if (wBack == 0) continue;
            long wFore = total - wBack;
            if (wFore == 0) break;
            sumBack += (long)t * histogram[t];
            double mBack = (double)sumBack / wBack, mFore = (double)(sum - sumBack) / wFore, d = mBack - mFore;
            double between = (double)wBack * wFore * d * d;
            if (between > best) { best = between; otsu = t; }
        }
        // Clamping to 60..200 stops a nearly uniform crop from producing an extreme cutoff.
        otsu = Math.Clamp(otsu, 60, 200);
        var dark = new bool[lum.Length];
        for (int y = 0; y < ch; y++)
        {
            int i = ((oy + y) * width + ox) * 4;
            for (int x = 0; x < cw; x++, i += 4)
            {
                int p = y * cw + x; byte l = lum[p];
                // Pixels whose red exceeds both blue and green by more than 50 stay out of the
                // mask even when dark; for example, B=20, G=30, R=120 gives 90.
                int redExcess = bgra[i + 2] - Math.Max(bgra[i], bgra[i + 1]);
                dark[p] = l <= otsu && redExcess <= MaxRedExcess;
            }
        }
        return dark;
    }

    /// <summary>
    /// For each pixel, stores the length of the ink run containing it along columns (vertical) or
    /// along rows. Light pixels stay 0, and lengths are capped at 65535.
    /// </summary>
    static ushort[] RunLengths(bool[] dark, int cw, int ch, bool vertical)
    {
        var runs = new ushort[dark.Length];
        int lanes = vertical ? cw : ch, len = vertical ? ch : cw;
        for (int lane = 0; lane < lanes; lane++)
        {
            int start = -1;
            // Iterating to len inclusive closes a run that reaches the lane's end.
            for (int p = 0; p <= len; p++)
            {
                bool on = p < len && dark[vertical ? p * cw + lane : lane * cw + p];
                if (on) { if (start < 0) start = p; continue; }
                if (start >= 0)
                { var run = (ushort)Math.Min(ushort.MaxValue, p - start); for (int q = start; q < p; q++) runs[vertical ? q * cw + lane : lane * cw + q] = run; start = -1; }
            }
        }
        return runs;
    }

    /// <summary>
    /// Scans every lane with a three-lane window. A finished run becomes a segment if it is at
    /// least minLen long and at least 70% of its positions have a perpendicular thickness, the
    /// maximum across the window, of no more than maxThick.
    /// </summary>
    static List<Seg> FindLines(bool[] dark, ushort[] across, int cw, int ch, bool vertical, int minLen, int maxThick, int ox, int oy, double k)
    {
        int lanes = vertical ? cw : ch, len = vertical ? ch : cw;
        int Idx(int lane, int pos) => vertical ? pos * cw + lane : lane * cw + pos;
        var segs = new List<Seg>();
        for (int lane = 0; lane < lanes; lane++)
        {
            int start = -1, end = -1;
            for (int p = 0; p <= len; p++)
            {
                bool on = false;
                if (p < len) for (int o = -1; o <= 1 && !on; o++) { int l = lane + o; on = l >= 0 && l < lanes && dark[Idx(l, p)]; }
                if (on) { if (start < 0) start = p; end = p; }
                else if (start >= 0)
                {
                    // p − end > GapTol means three or more light positions in a row, which ends
                    // the run.
                    if (p >= len || p - end > GapTol)
                    {
                        if (end - start + 1 >= minLen)
                        {
                            int thin = 0;
                            for (int q = start; q <= end; q++)
                            {
                                int t = 0;
                                for (int o = -1; o <= 1; o++) { int l = lane + o; if (l >= 0 && l < lanes) t = Math.Max(t, across[Idx(l, q)]); }
                                if (t <= maxThick) thin++;
                            }
                            if ((double)thin / (end - start + 1) >= MinThinShare)
                            {
                                double ao = vertical ? oy : ox, al = vertical ? ox : oy;
                                // Pos is the lane centre in full-image pixels divided by k, and
                                // End is one past the last pixel; so with k = 2 a 50-pixel run
                                // spans 25 page units.
                                segs.Add(new Seg((float)((lane + al + 0.5) / k), (float)((start + ao) / k), (float)((end + 1 + ao) / k)));
                            }
                        }
                        start = -1;
                    }
                }
            }
        }
        return segs;
    }

    // Estimate skew from ink-pixel alignment (projection-profile variance):
    // a coarse sweep over the allowed range, then a fine search around the best.
    static double EstimateSkew(bool[] ink, int cw, int ch)
    {
        var points = new List<(int x, int y)>();
        for (int y = 0; y < ch; y++)
            for (int x = 0; x < cw; x++)
                if (ink[y * cw + x]) points.Add((x, y));
        if (points.Count == 0) return 0;

        // pad keeps y − x·t inside the bins for every slope up to MaxSkew.
        int pad = (int)Math.Ceiling(cw * Math.Tan(MaxSkew)) + 1;
        var bins = new int[ch + 2 * pad];
        double Score(double t)
        {
            Array.Clear(bins);
            // Each pixel votes for the row it lands on after shearing by t. The sum of squared
            // counts is largest when rules line up in single rows.
            foreach (var (x, y) in points) bins[(int)Math.Round(y - x * t) + pad]++;
            double s = 0;
            foreach (var b in bins) s += (double)b * b;
            return s;
        }

        // Starting at slope 0 with strict comparisons keeps the skew at 0 unless another slope
        // scores higher.
        double coarse = 0, best = Score(0);
        for (double t = -MaxSkew; t <= MaxSkew + 1e-9; t += 5 * SkewStep)
        { double s = Score(t); if (s > best) { best = s; coarse = t; } }
        double skew = coarse;
        // The fine search tries ±4 single steps around the coarse best, skipping the already
        // scored centre and any slope outside the range.
        for (int i = -4; i <= 4; i++)
        {
            double t = coarse + i * SkewStep;
            if (i == 0 || Math.Abs(t) > MaxSkew) continue;
            double s = Score(t);
            if (s > best) { best = s; skew = t; }
        }
        return skew;
    }

    // Undo the skew by resampling each pixel from its rotated source position.
    static bool[] Deskew(bool[] ink, int cw, int ch, double skew)
    {
        // Zero skew returns the input array itself, not a copy.
        if (skew == 0) return ink;
        var output = new bool[ink.Length];
        for (int y = 0; y < ch; y++)
            for (int x = 0; x < cw; x++)
            {
                // The source position uses the same shear as Score; pixels whose source falls
                // outside the crop become light.
                int sx = (int)Math.Round(x - y * skew), sy = (int)Math.Round(y + x * skew);
                if (sx >= 0 && sx < cw && sy >= 0 && sy < ch) output[y * cw + x] = ink[sy * cw + sx];
            }
        return output;
    }

    // Snap same-orientation segments within tol of each other to one position:
    // their length-weighted mean pos.
    static List<Seg> Snap(List<Seg> segs, double tol)
    {
        var sorted = segs.OrderBy(s => s.Pos).ToList();
        var merged = new List<Seg>(sorted.Count);
        int first = 0;
        for (int i = 1; i <= sorted.Count; i++)
            if (i == sorted.Count || sorted[i].Pos - sorted[i - 1].Pos > tol || sorted[i].Pos - sorted[first].Pos > 2 * tol)
            {
                double sum = 0, length = 0;
                for (int j = first; j < i; j++) { double l = sorted[j].End - sorted[j].Start; sum += sorted[j].Pos * l; length += l; }
                // Example: positions 100 (length 50) and 102 (length 150) with tol 4 snap to (5000
                // + 15300) / 200 = 101.5.
                float pos = (float)(sum / length);
                for (int j = first; j < i; j++) merged.Add(sorted[j] with { Pos = pos });
                first = i;
            }
        return merged;
    }

    // Drop strokes that cross fewer than two perpendicular strokes, repeating
    // until nothing changes (at most 8 passes).
    static void KeepTableLines(List<Seg> h, List<Seg> v, double tol)
    {
        double cross = Math.Max(3, tol);
        // Crosses holds when each segment's position lies within its partner's extent, widened by
        // cross at both ends.
        bool Crosses(Seg a, Seg b) => b.Start - cross <= a.Pos && a.Pos <= b.End + cross && a.Start - cross <= b.Pos && b.Pos <= a.End + cross;
        int Count(Seg s, List<Seg> across) => across.Count(a => Crosses(s, a));
        for (int pass = 0; pass < 8; pass++)
            if (h.RemoveAll(s => Count(s, v) < 2) + v.RemoveAll(s => Count(s, h) < 2) == 0) break;
    }
}
