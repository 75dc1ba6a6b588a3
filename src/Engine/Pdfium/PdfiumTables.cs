/*
 * Recovers table grids from ruling-line segments and sorts page characters into their cells.
 * CloseEdges adds pieces to rulings so that open-sided regions and lines that stop short form
 * closed boxes, and it returns lists in the same form Detect takes. Detect merges the segments and
 * finds where they cross. It closes the smallest cell at each crossing and joins cells that share
 * a corner into tables. AssignText places each glyph by its centre into a cell, builds lines per
 * cell, and keeps the tables Validate accepts, returning every character left unplaced. Merge and
 * Components are the shared steps: one snaps near-equal positions and joins collinear pieces, the
 * other finds crossing-connected groups.
 */
namespace PdfAnnotator.Engine.Pdfium;

/// <summary>
/// One ruling line. Pos is the fixed coordinate (y for horizontal, x for vertical); Start..End is
/// its extent along the other axis. Merge snaps Pos and extends End in place, so it is mutable.
/// </summary>
internal record struct Seg(float Pos, float Start, float End);

/// <summary>
/// Bounding box of one detected table. Rows and Cols count the gaps between its distinct cell
/// boundaries, so 4 distinct x values give 3 columns. Cells holds only closed cells that were
/// found, so a grid slot no cell covers has no entry.
/// </summary>
internal sealed class TableGrid
{
    public float X0;

    public float Y0;

    public float X1;

    public float Y1;

    public int Rows;

    public int Cols;

    public List<TableCell> Cells = new List<TableCell>();
}

/// <summary>
/// Row and Col index the table's sorted distinct y and x boundaries, and the spans count how many
/// boundary gaps the cell covers. X0..Y1 are its corners, and Lines is filled by AssignText.
/// </summary>
internal sealed class TableCell
{
    public int Row;

    public int Col;

    public int RowSpan = 1;

    public int ColSpan = 1;

    public float X0;

    public float Y0;

    public float X1;

    public float Y1;

    public List<LLine> Lines = new List<LLine>();
}

/// pdfplumber lines-strict: recover the drawn grid, hand back only what happened
/// inside it.
static class PdfiumTables
{
    /// <summary>
    /// SnapTol is the slack for snapping near-equal positions and for deciding that two
    /// perpendicular lines cross. JoinTol is the widest gap bridged between collinear pieces and
    /// the shortest overhang counted as a dangling end.
    /// </summary>
    const float SnapTol = 3f, IntersectTol = 3f, JoinTol = 5f;
    /// <summary>
    /// Detect drops cells under MinCellSize on either side, and Validate rejects a table whose
    /// median cell is narrower or shorter than the other two floors.
    /// </summary>
    const float MinCellSize = 2f, MinMedianCellWidth = 8f, MinMedianCellHeight = 6f;
    /// <summary>
    /// Validate rejects a table when more than this share of the glyphs inside its box are not
    /// owned by it.
    /// </summary>
    const double MaxOrphanRatio = 0.10;
    /// <summary>
    /// Validate also rejects a table when two or more letters or digits level with it sit within
    /// this reach outside its left or right edge.
    /// </summary>
    const float AdjacentReach = 18f;
    const int MaxAdjacentGlyphs = 2;
    // ---------------------------------------------------------------- closing the edges

    const float DangleMin = 5f;
    /// <summary>
    /// The share of lines reaching a region's outer edge that must overhang it, and then end
    /// together, before OpenEdges draws a closing line.
    /// </summary>
    const double OpenEdgeShare = 0.6;

    public static List<TableGrid> Detect(List<Seg> hRaw, List<Seg> vRaw)
    {
        var tables = new List<TableGrid>();
        // Merge snaps positions to shared float values, which the exact (x, y) key lookups below
        // depend on.
        var h = Merge(hRaw);
        var v = Merge(vRaw);
        if (h.Count < 2 || v.Count < 2) return tables;

        var pts = new Dictionary<(float x, float y), Pt>();
        for (int hi = 0; hi < h.Count; hi++)
        {
            var hs = h[hi];
            for (int vi = 0; vi < v.Count; vi++)
            {
                var vs = v[vi];
                // A vertical and a horizontal line cross when each one's position falls within the
                // other's extent widened by SnapTol, so a line stopping up to 3 units short still
                // counts.
                if (vs.Pos < hs.Start - SnapTol || vs.Pos > hs.End + SnapTol) continue;
                if (hs.Pos < vs.Start - SnapTol || hs.Pos > vs.End + SnapTol) continue;
                // Pieces at one position separated by more than JoinTol stay distinct, so a point
                // can collect several h and v indices.
                if (!pts.TryGetValue((vs.Pos, hs.Pos), out var p)) pts[(vs.Pos, hs.Pos)] = p = new Pt(vs.Pos, hs.Pos);
                p.H.Add(hi);
                p.V.Add(vi);
            }
        }
        // Fewer than four crossings cannot enclose a cell.
        if (pts.Count < 4) return tables;

        var byY = pts.Values.GroupBy(p => p.Y).ToDictionary(g => g.Key, g => g.OrderBy(p => p.X).ToList());
        var byX = pts.Values.GroupBy(p => p.X).ToDictionary(g => g.Key, g => g.OrderBy(p => p.Y).ToList());

        var cells = new List<(float X0, float Y0, float X1, float Y1)>();
        foreach (var me in pts.Values.OrderBy(p => p.Y).ThenBy(p => p.X))
        {
            // Sharing an index in H or V means one ruling runs between the two points, so only
            // corners connected to me by a line qualify.
            var rights = byY[me.Y].Where(q => q.X > me.X && q.H.Overlaps(me.H)).ToList();
            var belows = byX[me.X].Where(q => q.Y > me.Y && q.V.Overlaps(me.V)).ToList();
            bool closed = false;
            // Searches the nearest point below first, then the nearest to the right. The first
            // existing bottom-right point joined to both by rulings closes the cell. The search
            // stops there even when the cell is below MinCellSize, so such a sliver is dropped
            // rather than replaced by a wider cell.
            foreach (var b in belows)
            {
                foreach (var r in rights)
                {
                    if (!pts.TryGetValue((r.X, b.Y), out var br)) continue;
                    if (!br.V.Overlaps(r.V) || !br.H.Overlaps(b.H)) continue;
                    if (r.X - me.X >= MinCellSize && b.Y - me.Y >= MinCellSize)
                        cells.Add((me.X, me.Y, r.X, b.Y));
                    closed = true;
                    break;
                }
                if (closed) break;
            }
        }
        if (cells.Count == 0) return tables;

        var parent = Enumerable.Range(0, cells.Count).ToArray();
        // Find halves the path as it walks, so repeated lookups stay short.
        int Find(int x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; }
        var joinAt = new Dictionary<(float x, float y), int>();
        for (int i = 0; i < cells.Count; i++)
        {
            var (x0, y0, x1, y1) = cells[i];
            foreach (var corner in new[] { (x0, y0), (x1, y0), (x0, y1), (x1, y1) })
            {
                // Cells join when they share an exact corner: (0,0,10,10) and (10,0,20,10) meet at
                // (10,0) and (10,10) and end in one group.
                if (joinAt.TryGetValue(corner, out var j)) parent[Find(i)] = Find(j);
                else joinAt[corner] = i;
            }
        }

        foreach (var grp in Enumerable.Range(0, cells.Count).GroupBy(Find))
        {
            var cs = grp.Select(i => cells[i]).ToList();
            // The group's distinct corner coordinates become its grid lines. A cell from ys[0] to
            // ys[2] gets Row 0 and RowSpan 2.
            var xs = cs.SelectMany(c => new[] { c.X0, c.X1 }).Distinct().OrderBy(x => x).ToList();
            var ys = cs.SelectMany(c => new[] { c.Y0, c.Y1 }).Distinct().OrderBy(y => y).ToList();
            var tb = new TableGrid { X0 = xs[0], X1 = xs[^1], Y0 = ys[0], Y1 = ys[^1], Rows = ys.Count - 1, Cols = xs.Count - 1 };
            foreach (var (x0, y0, x1, y1) in cs)
            {
                int r0 = ys.IndexOf(y0), r1 = ys.IndexOf(y1), c0 = xs.IndexOf(x0), c1 = xs.IndexOf(x1);
                tb.Cells.Add(new TableCell { Row = r0, Col = c0, RowSpan = r1 - r0, ColSpan = c1 - c0, X0 = x0, Y0 = y0, X1 = x1, Y1 = y1 });
            }
            // Groups smaller than 2 by 2, or with fewer than three cells, are not kept as tables.
            if (tb.Rows < 2 || tb.Cols < 2) continue;
            if (tb.Cells.Count < 3) continue;
            tb.Cells = tb.Cells.OrderBy(c => c.Row).ThenBy(c => c.Col).ToList();
            tables.Add(tb);
        }
        return tables.OrderBy(t => t.Y0).ThenBy(t => t.X0).ToList();
    }

    /// <summary>
    /// Turn open-sided rulings into closed ones: first extend the edges a region
    /// leaves open, then close the corners lines stop short of. Returns the raw
    /// lines plus the added pieces.
    /// </summary>
    internal static (List<Seg> H, List<Seg> V) CloseEdges(List<Seg> hRaw, List<Seg> vRaw)
    {
        var h = Merge(hRaw);
        var v = Merge(vRaw);
        // With fewer than two horizontal lines or no vertical line, the raw lists come back
        // unchanged as the same instances.
        if (h.Count < 2 || v.Count < 1) return (hRaw, vRaw);
        // Seg is a struct, so these copies can be lengthened while h and v keep the merged extents
        // that Patch diffs against.
        var mergedH = new List<Seg>(h);
        var mergedV = new List<Seg>(v);

        var (hComp, vComp) = Components(mergedH, mergedV);
        // Closing lines are appended only after both calls, because the component arrays are
        // indexed by the list counts at the time Components ran.
        var extH = OpenEdges(mergedH, mergedV, hComp, vComp);
        var extV = OpenEdges(mergedV, mergedH, vComp, hComp);
        mergedH.AddRange(extV);
        mergedV.AddRange(extH);

        (hComp, vComp) = Components(mergedH, mergedV);
        CloseCorners(mergedH, mergedV, hComp, vComp);
        (hComp, vComp) = Components(mergedH, mergedV);
        CloseCorners(mergedV, mergedH, vComp, hComp);
        return (Patch(hRaw, h, mergedH), Patch(vRaw, v, mergedV));
    }

    /// <summary>
    /// The first before.Count entries of after line up index by index with before, and later
    /// entries are wholly new. Example: before 10..50 and after 5..60 add the pieces 5..10 and
    /// 50..60 at the merged position.
    /// </summary>
    static List<Seg> Patch(List<Seg> raw, List<Seg> before, List<Seg> after)
    {
        var outl = new List<Seg>(raw);
        for (int i = 0; i < after.Count; i++)
        {
            var n = after[i];
            if (i >= before.Count) { outl.Add(n); continue; }
            var o = before[i];
            if (n.Start < o.Start) outl.Add(new Seg(o.Pos, n.Start, o.Start));
            if (n.End > o.End) outl.Add(new Seg(o.Pos, o.End, n.End));
        }
        return outl;
    }

    static bool Crosses(Seg a, Seg b)
    {
        return b.Pos >= a.Start - SnapTol && b.Pos <= a.End + SnapTol
            && a.Pos >= b.Start - SnapTol && a.Pos <= b.End + SnapTol;
    }

    /// <summary>
    /// A stretch of a line at least JoinTol past its outermost crossing is a dangling end. A
    /// same-component across line inside that stretch that stops short of this line, yet reaches
    /// the nearest parallel line on its side, is lengthened to this line's depth. Of several
    /// candidates, the one nearest the end wins. Crossings are recomputed each pass for up to 8
    /// passes, but component ids are not.
    /// </summary>
    static void CloseCorners(List<Seg> lines, List<Seg> across, int[] lineComp, int[] acrossComp)
    {
        for (int pass = 0; pass < 8; pass++)
        {
            bool changed = false;
            for (int li = 0; li < lines.Count; li++)
            {
                var l = lines[li];
                var crossings = across.Where(a => Crosses(l, a)).Select(a => a.Pos).ToList();
                if (crossings.Count == 0) continue;
                foreach (bool high in new[] { false, true })
                {
                    // The stretch of this line past its outermost crossing: an
                    // across line of the same component ending short of it there
                    // is extended to meet it.
                    float edge = high ? l.End : l.Start;
                    float anchor = high ? crossings.Max() : crossings.Min();
                    if ((high ? edge - anchor : anchor - edge) < JoinTol) continue;

                    int at = -1;
                    float bestGap = float.MaxValue;
                    for (int j = 0; j < across.Count; j++)
                    {
                        var a = across[j];
                        if (acrossComp[j] != lineComp[li]) continue;
                        // The candidate must sit more than JoinTol beyond the outermost crossing
                        // and no more than SnapTol past the line's end.
                        if (high ? a.Pos <= anchor + JoinTol || a.Pos > edge + SnapTol
                                 : a.Pos >= anchor - JoinTol || a.Pos < edge - SnapTol) continue;
                        // An across line that already reaches this line's depth within SnapTol is
                        // neither, and is skipped.
                        bool belowDepth = a.End < l.Pos - SnapTol, aboveDepth = a.Start > l.Pos + SnapTol;
                        if (!belowDepth && !aboveDepth) continue;
                        var near = NearestSpanning(lines, li, a.Pos, belowDepth);
                        if (!near.HasValue) continue;
                        // Only a line that touches its nearest neighbouring parallel and falls
                        // short of this one is extended.
                        if (belowDepth ? a.End < near.Value - SnapTol : a.Start > near.Value + SnapTol) continue;
                        float gap = Math.Abs(edge - a.Pos);
                        if (gap < bestGap) { bestGap = gap; at = j; }
                    }
                    if (at < 0) continue;
                    var n = across[at];
                    // Only the end facing this line moves, and the copy is written back because
                    // Seg is a value.
                    if (n.End < l.Pos) n.End = l.Pos; else n.Start = l.Pos;
                    across[at] = n;
                    changed = true;
                }
            }
            if (!changed) break;
        }
    }

    /// <summary>Nearest parallel line at the measured position, toward the
    /// given side of the line's own depth.</summary>
    static float? NearestSpanning(List<Seg> lines, int self, float at, bool lowSide)
    {
        float depth = lines[self].Pos; float? best = null;
        for (int i = 0; i < lines.Count; i++)
        {
            if (i == self) continue;
            var o = lines[i];
            if (o.Start - SnapTol > at || o.End + SnapTol < at) continue;
            // On the low side, lines below depth minus SnapTol qualify and the largest Pos wins;
            // otherwise the smallest Pos above depth plus SnapTol wins. The result is null when no
            // line spans at.
            if (lowSide ? o.Pos >= depth - SnapTol : o.Pos <= depth + SnapTol) continue;
            if (best.HasValue && (lowSide ? o.Pos <= best.Value : o.Pos >= best.Value)) continue;
            best = o.Pos;
        }
        return best;
    }

    /// <summary>
    /// h entries take union-find ids 0..h.Count-1 and v entries follow, offset by h.Count. The
    /// returned ids are roots in that shared range, so an h line and a v line are in one region
    /// when their ids are equal.
    /// </summary>
    static (int[] H, int[] V) Components(List<Seg> h, List<Seg> v)
    {
        var parent = Enumerable.Range(0, h.Count + v.Count).ToArray();
        int Find(int x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; }
        for (int a = 0; a < h.Count; a++)
            for (int b = 0; b < v.Count; b++)
                if (Crosses(h[a], v[b])) parent[Find(a)] = Find(h.Count + b);
        return (Enumerable.Range(0, h.Count).Select(Find).ToArray(),
                Enumerable.Range(0, v.Count).Select(j => Find(h.Count + j)).ToArray());
    }

    /// <summary>
    /// For each group of across lines, if enough member lines overhang the outermost across line
    /// and end near a common median, those ends are set to at least the median and a closing across
    /// line is made there. Example: five rows span x 0..200 with the last vertical at x 150, so a
    /// vertical at x 200 is added, covering the rows' y range.
    /// </summary>
    static List<Seg> OpenEdges(List<Seg> lines, List<Seg> across, int[] lineComp, int[] acrossComp)
    {
        var extended = new List<Seg>();
        foreach (var comp in acrossComp.Distinct())
        {
            var bounds = Enumerable.Range(0, across.Count).Where(j => acrossComp[j] == comp).Select(j => across[j].Pos).ToList();
            var members = Enumerable.Range(0, lines.Count).Where(i => lineComp[i] == comp).ToList();
            if (bounds.Count == 0 || members.Count < 3) continue;
            foreach (var high in new[] { false, true })
            {
                float Edge(Seg s) => high ? s.End : s.Start;
                float edge = high ? bounds.Max() : bounds.Min();
                var onEdge = members.Where(i => lines[i].Start - SnapTol <= edge && edge <= lines[i].End + SnapTol).ToList();
                var settled = onEdge.Where(i => (high ? Edge(lines[i]) - edge : edge - Edge(lines[i])) >= JoinTol).ToList();
                if (settled.Count < 3 || settled.Count < OpenEdgeShare * onEdge.Count) continue;
                var deep = settled.Select(i => Edge(lines[i])).OrderBy(e => e).ToList();
                // deep[Count/2] is the upper median when the count is even.
                float median = deep[deep.Count / 2];
                var exten = settled.Where(i => Math.Abs(Edge(lines[i]) - median) <= SnapTol).ToList();
                if (exten.Count < 3 || exten.Count < OpenEdgeShare * onEdge.Count) continue;
                foreach (var i in exten)
                {
                    var s = lines[i];
                    if (high) s.End = Math.Max(s.End, median);
                    else s.Start = Math.Min(s.Start, median);
                    lines[i] = s;
                }
                // The closing line spans from the lowest to the highest position among the
                // extended lines.
                extended.Add(new Seg(median, exten.Min(j => lines[j].Pos), exten.Max(j => lines[j].Pos)));
            }
        }
        return extended;
    }

    public static (List<TableGrid> Tables, List<LChar> RestChars) AssignText(List<TableGrid> candidates, List<LChar> chars)
    {
        // With no candidates, every character is returned as rest.
        if (candidates.Count == 0) return (candidates, chars);

        var owner = new (int T, int C)[chars.Count];
        for (int i = 0; i < chars.Count; i++)
        {
            owner[i] = (-1, -1);
            var ch = chars[i];
            if (ch.Kind != LCharKind.Glyph) continue;
            float px = (ch.X0 + ch.X1) / 2f, py = (ch.Y0 + ch.Y1) / 2f;
            // Edges are inclusive, so a centre on a shared border goes to the earlier cell in
            // row-then-column order. A centre inside a table's box but in no cell leaves the glyph
            // free, and later tables are tried.
            for (int t = 0; t < candidates.Count && owner[i].T < 0; t++)
            {
                var tb = candidates[t];
                if (px < tb.X0 || px > tb.X1 || py < tb.Y0 || py > tb.Y1) continue;   // cheap outer reject
                for (int c = 0; c < tb.Cells.Count; c++)
                {
                    var cell = tb.Cells[c];
                    if (px < cell.X0 || px > cell.X1 || py < cell.Y0 || py > cell.Y1) continue;
                    owner[i] = (t, c); break;
                }
            }
        }

        var grids = candidates.Select(t => t.Cells.Select(_ => new List<LChar>()).ToArray()).ToArray();

        // Characters that are not glyphs take the owner of the glyph painted
        // before them.
        var runOwner = (T: -1, C: -1);
        // Non-glyph characters before the first glyph get no owner.
        for (int i = 0; i < chars.Count; i++)
        {
            if (chars[i].Kind == LCharKind.Glyph) runOwner = owner[i];
            else owner[i] = runOwner;
            if (owner[i].T >= 0) grids[owner[i].T][owner[i].C].Add(chars[i]);   // paint order preserved
        }
        var good = new bool[candidates.Count];
        var tables = new List<TableGrid>();
        for (int t = 0; t < candidates.Count; t++)
        {
            var tb = candidates[t];
            for (int c = 0; c < tb.Cells.Count; c++)
                tb.Cells[c].Lines = PdfiumLayout.BuildLines(grids[t][c]);   // paint order, no re-sort
            // Rejected tables still keep the Lines just built on their cells.
            good[t] = Validate(tb, t, chars, owner);
            if (good[t]) tables.Add(tb);
        }
        var rest = new List<LChar>(chars.Count);
        // rest keeps the original character order and includes the characters of rejected tables.
        for (int i = 0; i < chars.Count; i++)
            if (owner[i].T < 0 || !good[owner[i].T]) rest.Add(chars[i]);
        return (tables, rest);
    }

    static bool Validate(TableGrid tb, int t, List<LChar> chars, (int T, int C)[] owner)
    {
        var filled = tb.Cells.Where(c => c.Lines.Count > 0).ToList();
        // At least two cells, and a quarter of all cells, must hold text; a 12-cell table needs 3.
        if (filled.Count < 2 || filled.Count < 0.25 * tb.Cells.Count) return false;
        float medW = PdfiumLayout.Median(tb.Cells.Select(c => c.X1 - c.X0));
        float medH = PdfiumLayout.Median(tb.Cells.Select(c => c.Y1 - c.Y0));
        if (medW < MinMedianCellWidth || medH < MinMedianCellHeight) return false;
        if (filled.Select(c => c.Row).Distinct().Count() < 2 || filled.Select(c => c.Col).Distinct().Count() < 2) return false;
        int inside = 0, foreign = 0, beside = 0;
        for (int i = 0; i < chars.Count; i++)
        {
            var ch = chars[i];
            if (ch.Kind != LCharKind.Glyph) continue;
            float px = (ch.X0 + ch.X1) / 2f, py = (ch.Y0 + ch.Y1) / 2f;
            // band is the table's y range inset by 2 units, used only for the beside count.
            bool band = py > tb.Y0 + 2f && py < tb.Y1 - 2f;
            if (px >= tb.X0 && px <= tb.X1 && py >= tb.Y0 && py <= tb.Y1)
            {
                inside++;
                // A glyph counts as foreign when it sits in no cell of this table or was claimed
                // by an earlier table.
                if (owner[i].T != t) foreign++;
            }
            else if (band && ch.Text.Length > 0 && char.IsLetterOrDigit(ch.Text, 0) &&
                     ((px < tb.X0 && px >= tb.X0 - AdjacentReach) || (px > tb.X1 && px <= tb.X1 + AdjacentReach)))
                beside++;
        }
        // Example: 40 glyphs inside with 5 foreign gives 5 > 4.0, so the table is rejected.
        if (inside > 0 && foreign > MaxOrphanRatio * inside) return false;
        return beside < MaxAdjacentGlyphs;
    }

    internal static List<Seg> Merge(List<Seg> segs)
    {
        // An empty input list is returned as the same instance.
        if (segs.Count == 0) return segs;
        var sorted = segs.OrderBy(s => s.Pos).ToList();
        var res = new List<Seg>(sorted.Count);
        int i0 = 0;
        for (int i = 1; i <= sorted.Count; i++)
        {
            // Clusters are measured from their first member, not chained. Positions 100, 101.5 and
            // 103.2 split after 101.5, because 103.2 − 100 > 3.
            if (i < sorted.Count && sorted[i].Pos - sorted[i0].Pos <= SnapTol) continue;
            double meanD = 0; for (int k = i0; k < i; k++) meanD += sorted[k].Pos;
            // Every member is snapped to the cluster mean rounded to 2 decimals, for example
            // 100.75.
            float mean = (float)Math.Round(meanD / (i - i0), 2);
            for (int k = i0; k < i; k++) { var s = sorted[k]; s.Pos = mean; res.Add(s); }
            i0 = i;
        }
        var merged = new List<Seg>();
        foreach (var grp in res.GroupBy(s => s.Pos))
        {
            Seg? cur = null;
            foreach (var x in grp.OrderBy(s => s.Start))
            {
                // Pieces at one position join when the next starts within JoinTol of the current
                // end. For example, 0..50 and 53..90 become 0..90.
                if (cur.HasValue && x.Start <= cur.Value.End + JoinTol)
                {
                    var m = cur.Value;
                    m.End = Math.Max(m.End, x.End);
                    cur = m;
                }
                else
                {
                    if (cur.HasValue) merged.Add(cur.Value);
                    cur = x;
                }
            }
            if (cur.HasValue) merged.Add(cur.Value);
        }
        return merged;
    }

    /// <summary>
    /// A crossing point, holding the indices of every merged horizontal (H) and vertical (V) line
    /// that passes through it.
    /// </summary>
    sealed class Pt
    {
        public readonly float X, Y;
        public readonly HashSet<int> H = new(), V = new();
        public Pt(float x, float y) { X = x; Y = y; }
    }
}
