/*
 * Groups positioned characters into text lines and orders those lines into reading blocks.
 * BuildLines sends horizontal characters to BuildRows and vertical ones to BuildColumns. Each
 * walks the characters in input order and closes a line when the next glyph leaves the line's band
 * or jumps too far. XyCut drops empty lines and recursively splits the rest: first at a column
 * gap, then at a row gap, then around a floating island. It then orders each block's lines top to
 * bottom and left to right, and appends vertical columns last.
 */
namespace PdfAnnotator.Engine.Pdfium;

/// <summary>PDFium 文本的版面引擎：把字符合成行（横排）或列（竖排），再用 XY-Cut 排出阅读块。
/// 非字形字符只在同一行/列内注入一个空格。</summary>
internal static class PdfiumLayout
{
    /// <summary>合行的 X 间隙阈值（em）。</summary>
    private const float GapSplitEm = 1.5f;
    /// <summary>
    /// A glyph starting more than this many ems left of the row's right edge starts a new row,
    /// unless it repeats the previous glyph's horizontal extent.
    /// </summary>
    private const float BackStepEm = 0.5f;
    /// <summary>同行/同列判定的重叠下限（按较小尺寸的比例）。</summary>
    private const float MinVerticalOverlap = 0.3f;
    /// <summary>
    /// Smallest gap between upper and lower groups, in median line heights, that allows a
    /// horizontal cut.
    /// </summary>
    private const float YCutMinGap = 0.5f;
    /// <summary>
    /// Smallest gap between left and right groups, in median line heights, that allows a column
    /// cut; column cuts are tried before horizontal ones.
    /// </summary>
    private const float XCutMinGap = 1f;
    /// <summary>
    /// Each side of a column cut must be at least this many median line heights wide, measured from
    /// the set's outer edge to the gap.
    /// </summary>
    private const float XCutMinSideWidth = 10f;
    /// <summary>浮动块的最大宽度（占整体宽度的比例）。</summary>
    private const float FloatMaxWidth = 0.6f;

    /// <summary>
    /// Without vertical characters the input goes to BuildRows uncopied. Otherwise row lines come
    /// first and column lines are appended after them, each kind keeping input order.
    /// </summary>
    public static List<LLine> BuildLines(IReadOnlyList<LChar> chars)
    {
        if (!chars.Any(c => c.Vertical)) return BuildRows(chars);
        var lines = BuildRows(chars.Where(c => !c.Vertical).ToList());
        lines.AddRange(BuildColumns(chars.Where(c => c.Vertical).ToList()));
        return lines;
    }

    internal static List<LLine> BuildColumns(IReadOnlyList<LChar> chars)
    {
        var lines = new List<LLine>();
        LLine? cur = null;
        void Flush()
        {
            if (cur != null && cur.Chars.Count > 0)
            {
                cur.Text = string.Concat(cur.Chars.Select(l => l.Text));
                lines.Add(cur);
            }
            cur = null;
        }
        LChar prev = default;
        bool pendingSpace = false;
        foreach (var c in chars)
        {
            if (c.Kind != LCharKind.Glyph) { pendingSpace = true; continue; }
            if (cur != null)
            {
                // The 0.1 floor keeps the threshold positive for zero-width glyphs. Example: prev
                // X 10..20 and c X 12..22 give overlap 8 against 0.3×10 = 3, so they share a
                // column.
                float small = Math.Max(0.1f, Math.Min(prev.X1 - prev.X0, c.X1 - c.X0));
                float overlap = Math.Min(prev.X1, c.X1) - Math.Max(prev.X0, c.X0);
                // Taking the larger directed distance works whichever way Y runs; overlapping
                // glyphs give a negative gap.
                float gap = Math.Max(c.Y0 - prev.Y1, prev.Y0 - c.Y1);
                float big = Math.Max(prev.X1 - prev.X0, c.X1 - c.X0);
                // Example: with a widest glyph of 10, a gap over 15 starts a new column.
                if (overlap < MinVerticalOverlap * small || gap > GapSplitEm * big) Flush();
            }
            if (cur == null) { cur = new LLine { X0 = c.X0, Y0 = c.Y0, X1 = c.X1, Y1 = c.Y1, Vertical = true }; }
            else
            {
                if (pendingSpace)
                {
                    float sy0 = Math.Min(prev.Y1, c.Y0), sy1 = Math.Max(prev.Y1, c.Y0);
                    // The space fills the interval between the two glyphs along Y. When c lies
                    // wholly before prev, it spans from c's end to prev's start; its width comes
                    // from c.
                    if (c.Y1 <= prev.Y0) (sy0, sy1) = (c.Y1, prev.Y0);
                    cur.Chars.Add(new LChar(" ", c.X0, sy0, c.X1, sy1, LCharKind.Space, -1, true));
                }
                cur.X0 = Math.Min(cur.X0, c.X0); cur.Y0 = Math.Min(cur.Y0, c.Y0);
                cur.X1 = Math.Max(cur.X1, c.X1); cur.Y1 = Math.Max(cur.Y1, c.Y1);
            }
            // prev is updated only for glyphs, so comparisons skip over any non-glyphs in between.
            cur.Chars.Add(c); prev = c; pendingSpace = false;
        }
        Flush();
        return lines;
    }

    private static List<LLine> BuildRows(IReadOnlyList<LChar> chars)
    {
        var lines = new List<LLine>();
        LLine? cur = null;
        // rowRight is the furthest right edge in the row, not the last glyph's. sumH and sumCy are
        // running sums for the row's mean height and mean vertical centre.
        float rowRight = 0, prevX0 = 0, prevX1 = 0, sumH = 0, sumCy = 0;
        int count = 0;
        bool pendingSpace = false;
        void Flush()
        {
            if (cur != null && count > 0)
            {
                var sb = new System.Text.StringBuilder();
                foreach (var l in cur.Chars) sb.Append(l.Text);
                cur.Text = sb.ToString();
                lines.Add(cur);
            }
            cur = null; count = 0; sumH = sumCy = 0;
        }
        foreach (var c in chars)
        {
            if (c.Kind != LCharKind.Glyph) { pendingSpace = true; continue; }
            float ch = Math.Max(0.1f, c.Height);
            if (cur != null)
            {
                float mh = sumH / count, mcy = sumCy / count;
                // Row membership is tested against a band of mean height around the mean centre,
                // not against the previous glyph. Example: mh 10 and mcy 100 give 95..105; c at Y
                // 98..110 overlaps by 7 ≥ 3, so it stays.
                bool sameRow = Math.Min(mcy + mh / 2, c.Y1) - Math.Max(mcy - mh / 2, c.Y0) >= MinVerticalOverlap * Math.Min(mh, ch);
                float big = Math.Max(mh, ch);
                float dx = c.X0 - rowRight;
                // A glyph within 0.5 units of the previous glyph's left and right edges is treated
                // as a repeat at the same position.
                bool stackedEcho = Math.Abs(c.X0 - prevX0) < 0.5f && Math.Abs(c.X1 - prevX1) < 0.5f;
                // Example: with big 10 and rowRight 50, c.X0 = 66 (dx 16 > 15) splits, and c.X0 =
                // 44 (dx −6 < −5) splits unless it is a repeat.
                if (!sameRow || dx > GapSplitEm * big || (dx < -BackStepEm * big && !stackedEcho)) Flush();
            }
            if (cur == null) { cur = new LLine { X0 = c.X0, Y0 = c.Y0, X1 = c.X1, Y1 = c.Y1 }; rowRight = c.X1; }
            else
            {
                if (pendingSpace)
                {
                    // The space spans from rowRight to c.X0 in whichever order they fall, using
                    // the new glyph's vertical extent.
                    float s0 = Math.Min(rowRight, c.X0), s1 = Math.Max(rowRight, c.X0);
                    cur.Chars.Add(new LChar(" ", s0, c.Y0, s1, c.Y1, LCharKind.Space, -1, false));
                }
                cur.X0 = Math.Min(cur.X0, c.X0); cur.Y0 = Math.Min(cur.Y0, c.Y0);
                cur.X1 = Math.Max(cur.X1, c.X1); cur.Y1 = Math.Max(cur.Y1, c.Y1);
                rowRight = Math.Max(rowRight, c.X1);
            }
            cur.Chars.Add(c);
            prevX0 = c.X0; prevX1 = c.X1;
            count++; sumH += ch; sumCy += (c.Y0 + c.Y1) / 2; pendingSpace = false;
        }
        Flush();
        return lines;
    }

    // ---------------- XY-Cut ----------------

    /// <summary>XY-Cut 递归；返回自顶向下的阅读块列表。</summary>
    public static List<List<LLine>> XyCut(List<LLine> lines)
    {
        // Keeps only lines with positive size that are table lines or have non-blank text.
        var live = lines.Where(l => l.Width > 0 && l.Height > 0 && (l.Table >= 0 || l.Text.Trim().Length > 0)).ToList();
        var blocks = new List<List<LLine>>();
        var columns = live.Where(l => l.Vertical).OrderBy(l => l.X0).ThenBy(l => l.Y0).ToList();
        live.RemoveAll(l => l.Vertical);

        // When there are only vertical columns, each becomes its own block, ordered by X then Y.
        if (live.Count == 0) { foreach (var l in columns) blocks.Add(new List<LLine> { l }); return blocks; }

        var output = new List<List<LLine>>();
        Cut(live, output, 0);

        foreach (var block in output)
        {
            float medH = Median(block.Select(l => l.Height));
            var buf = new List<LLine>();
            foreach (var l in OrderInBlock(block, medH))
            {
                // A table line splits the ordered block: buffered text before it becomes one
                // block, the table stands alone, and later text starts a new buffer.
                if (l.Table < 0) buf.Add(l);
                else
                {
                    if (buf.Count > 0) { blocks.Add(buf); buf = new List<LLine>(); }
                    blocks.Add(new List<LLine> { l });
                }
            }
            if (buf.Count > 0) blocks.Add(buf);
        }
        foreach (var c in columns) blocks.Add(new List<LLine> { c });
        return blocks;
    }

    private static void Cut(List<LLine> set, List<List<LLine>> output, int depth)
    {
        // The depth cap stops recursion and emits the remaining set as one block.
        if (set.Count <= 1 || depth > 64) { output.Add(set); return; }
        float medH = Median(set.Select(l => l.Height));

        float minX = set.Min(l => l.X0), maxX = set.Max(l => l.X1);
        float bestXGap = 0, bestXPos = 0;
        foreach (var (gx0, gx1) in Gaps(set, l => l.X0, l => l.X1))
        {
            // Example: with medH 12, each side must span at least 120 units from the set edge to
            // the gap.
            if (gx0 - minX < XCutMinSideWidth * medH) continue;
            if (maxX - gx1 < XCutMinSideWidth * medH) continue;
            if (gx1 - gx0 > bestXGap) { bestXGap = gx1 - gx0; bestXPos = (gx0 + gx1) / 2; }
        }
        if (bestXGap >= XCutMinGap * medH)
        {
            // Lines are assigned to a side by comparing their centre with the gap midpoint.
            Split(set, l => (l.X0 + l.X1) / 2 < bestXPos, output, depth);
            return;
        }
        float bestYGap = 0, bestYPos = 0;
        // Row gaps have no side-width requirement.
        foreach (var (gy0, gy1) in Gaps(set, l => l.Y0, l => l.Y1))
            if (gy1 - gy0 > bestYGap) { bestYGap = gy1 - gy0; bestYPos = (gy0 + gy1) / 2; }
        if (bestYGap >= YCutMinGap * medH)
        {
            Split(set, l => (l.Y0 + l.Y1) / 2 < bestYPos, output, depth);
            return;
        }
        var island = FindFloat(set, medH);
        if (island != null)
        {
            var others = new List<List<LLine>>();
            Cut(set.Where(l => !island.Contains(l)).ToList(), others, depth + 1);
            var inner = new List<List<LLine>>();
            Cut(island.ToList(), inner, depth + 1);
            float bx0 = island.Min(l => l.X0);
            float by0 = island.Min(l => l.Y0), by1 = island.Max(l => l.Y1);
            // The island's blocks go before the first other block that starts at or below the
            // island's bottom, or overlaps it vertically and starts right of it. && binds tighter
            // than ||. If no block qualifies, they are appended.
            int at = others.FindIndex(b =>
                b.Min(l => l.Y0) >= by1 ||
                b.Max(l => l.Y1) > by0 &&
                b.Min(l => l.Y0) < by1 &&
                b.Min(l => l.X0) > bx0);
            others.InsertRange(at < 0 ? others.Count : at, inner);
            output.AddRange(others);
            return;
        }
        output.Add(set);
    }

    private static HashSet<LLine>? FindFloat(List<LLine> set, float medH)
    {
        // Needs at least three lines and no table lines.
        if (set.Count < 3 || set.Any(l => l.Table >= 0)) return null;
        var rows = new List<List<LLine>>();
        float last = 0;
        foreach (var l in set.OrderBy(l => (l.Y0 + l.Y1) / 2))
        {
            float cy = (l.Y0 + l.Y1) / 2;
            // A row's anchor is its first line's centre; a new row opens once a centre exceeds it
            // by more than half medH.
            if (rows.Count == 0 || cy - last > 0.5f * medH) { rows.Add(new()); last = cy; }
            rows[^1].Add(l);
        }
        if (rows.Any(r => r.Count > 2)) return null;

        var minGap = 1f * medH;
        // Example: if the set spans 0..500, a half may be at most 300 wide.
        float maxWidth = FloatMaxWidth * (set.Max(l => l.X1) - set.Min(l => l.X0));
        for (int i = 0; i < rows.Count; i++)
        {
            if (rows[i].Count != 2) continue;
            var sorted = rows[i].OrderBy(l => l.X0).ToList();
            // g0..g1 is the empty band between the row's two lines, and it must be at least medH
            // wide.
            float g0 = sorted[0].X1, g1 = sorted[1].X0;
            if (g1 - g0 < minGap) continue;
            int lo = i, hi = i;

            while (lo > 0 && Accept(rows[lo - 1])) lo--;
            while (hi < rows.Count - 1 && Accept(rows[hi + 1])) hi++;
            var cols = rows.Skip(lo).Take(hi - lo + 1).SelectMany(r => r).ToList();
            // The right half is tried before the left.
            var halves = new[]
            {
                cols.Where(l => l.X0 >= g1).ToList(),
                cols.Where(l => l.X1 <= g0).ToList(),
            };
            foreach (var half in halves)
            {
                if (half.Count < 2) continue;
                float x0 = half.Min(l => l.X0), y0 = half.Min(l => l.Y0);
                float x1 = half.Max(l => l.X1), y1 = half.Max(l => l.Y1);
                if (x1 - x0 > maxWidth) continue;
                // The first half whose bounding box no other line in the set overlaps (1-unit
                // tolerance) is returned as the island.
                if (set.Except(half).All(l => l.X1 <= x0 + 1 || l.X0 >= x1 - 1 || l.Y1 <= y0 + 1 || l.Y0 >= y1 - 1))
                    return half.ToHashSet();
            }

            bool Accept(List<LLine> row)
            {
                float a = g0, b = g1;
                foreach (var l in row)
                {
                    // Lines wholly outside the band are ignored.
                    if (l.X1 <= a || l.X0 >= b) continue;
                    if (l.X0 < a && l.X1 < b) a = l.X1;       // item extends past g0
                    else if (l.X1 > b && l.X0 > a) b = l.X0;  // item extends past g1
                    else return false;                        // item spans the band
                }
                if (b - a < minGap) return false;             // band too narrow now
                g0 = a; g1 = b;
                return true;
            }
        }
        return null;
    }

    private static void Split(List<LLine> set, Func<LLine, bool> first, List<List<LLine>> output, int depth)
    {
        var a = set.Where(first).ToList();
        var b = set.Where(l => !first(l)).ToList();
        // If the predicate puts every line on one side, the set is emitted whole, so recursion
        // cannot repeat on the same set.
        if (a.Count == 0 || b.Count == 0) { output.Add(set); return; }
        Cut(a, output, depth + 1);
        Cut(b, output, depth + 1);
    }

    /// <summary>一维空隙扫描，扫过线段 [lo(l), hi(l)]。</summary>
    private static IEnumerable<(float, float)> Gaps(List<LLine> set, Func<LLine, float> lo, Func<LLine, float> hi)
    {
        var sorted = set.OrderBy(lo).ToList();
        // Assumes a non-empty set; callers reach this only with at least two lines. Example:
        // [0,10], [5,20] and [30,40] merge and yield one gap, (20,30).
        float curEnd = hi(sorted[0]);
        for (int i = 1; i < sorted.Count; i++)
        {
            float a = lo(sorted[i]);
            if (a > curEnd) yield return (curEnd, a);
            curEnd = Math.Max(curEnd, hi(sorted[i]));
        }
    }

    private static IEnumerable<LLine> OrderInBlock(List<LLine> block, float medH)
    {
        var rows = new List<List<LLine>>();
        float last = 0;
        foreach (var l in block.OrderBy(l => (l.Y0 + l.Y1) / 2))
        {
            float cy = (l.Y0 + l.Y1) / 2;
            // Rows are grouped with the same half-medH anchor rule as FindFloat; lines within a
            // row are then emitted by X0.
            if (rows.Count == 0 || cy - last > 0.5f * medH) { rows.Add(new() { l }); last = cy; }
            else rows[^1].Add(l);
        }
        foreach (var r in rows)
            foreach (var l in r.OrderBy(l => l.X0)) yield return l;
    }

    internal static float Median(System.Collections.Generic.IEnumerable<float> values)
    {
        var s = values.OrderBy(v => v).ToList();
        // An empty input yields 0; an even count averages the middle two, so {1,3,5,7} gives 4.
        if (s.Count == 0) return 0;
        int m = s.Count / 2;
        return s.Count % 2 == 1 ? s[m] : (s[m - 1] + s[m]) / 2;
    }
}
