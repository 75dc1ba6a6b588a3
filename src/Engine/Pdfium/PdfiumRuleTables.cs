using System.Text.RegularExpressions;

namespace PdfAnnotator.Engine.Pdfium;

/// <summary>
/// Tables delimited only by long horizontal rules of equal extent (top, middle and bottom rules).
/// Columns come from the gaps in the text and from vertical rules inside the region. Each stretch
/// between two rules is a band. A band whose lines are mostly prose, that carries a caption, or
/// whose text runs across the table's edges is a figure and is left to full-text.
/// </summary>
internal static class PdfiumRuleTables
{
    private const float MinRuleLength = 50f;
    private const float ExtentTol = 3f;
    private const float SplitGapEm = 0.5f;
    private const float SameRowOverlap = 0.6f;
    private const float ProseWidth = 0.6f;
    private const int MaxMedianGlyphs = 40;
    private const float MaxProseShare = 0.6f;
    private const float MaxProseGapEm = 1f;
    private const float MaxGapSpread = 2.2f;
    private const int MinProseGlyphs = 20;
    private const float MaxCrossingRatio = 0.2f;
    private const int MaxClutter = 3;
    private const float MaxFrameShare = 0.6f;
    private const float MaxImageRatio = 0.1f;
    private const float LabelCenterTol = 0.08f;
    private static readonly Regex Caption = new(
        @"^(Figure|Fig\.|Table|Tab\.|图|表)\s*[A-Z]?\.?\d", RegexOptions.CultureInvariant);

    public static (List<TableGrid> Grids, List<LChar> Chars) Detect(
        List<Seg> hRaw, List<Seg> vRaw, List<LChar> chars, List<TableGrid> ruled,
        List<PdfBox> images, List<PdfBox> graphics)
    {
        var grids = new List<TableGrid>();
        // Rules shorter than MinRuleLength, or lying within 2 units of a table already found by
        // the ruled detector, are dropped so the same table is not detected twice.
        var h = PdfiumTables.Merge(hRaw).Where(s => s.End - s.Start >= MinRuleLength
                                                    && !ruled.Any(t => s.Pos >= t.Y0 - 2 && s.Pos <= t.Y1 + 2
                                                                       && s.Start < t.X1 && s.End > t.X0))
                                    .OrderBy(s => s.Pos).ToList();
        // At least two rules are needed to enclose anything; with fewer, the input chars are
        // returned unchanged.
        if (h.Count < 2) return (grids, chars);
        var allV = PdfiumTables.Merge(vRaw);

        // Cluster the long rules by x-extent. Two adjacent blocks whose rules start and end
        // the same way end up in one group.
        var groups = new List<List<Seg>>();
        foreach (var s in h)
        {
            // A rule joins the first group whose first rule matches both its start and end within
            // ExtentTol.
            var g = groups.FirstOrDefault(g => Math.Abs(g[0].Start - s.Start) <= ExtentTol
                                               && Math.Abs(g[0].End - s.End) <= ExtentTol);
            // Rules are sorted by Pos, so a group's last element is its lowest rule; a rule within
            // 1 unit of it is a duplicate stroke and is dropped.
            if (g == null) groups.Add(new List<Seg> { s });
            else if (s.Pos - g[^1].Pos > 1f) g.Add(s);
        }

        var owner = new int[chars.Count];
        Array.Fill(owner, -1);
        // Groups are processed smallest area first, so inner tables claim their glyphs before an
        // enclosing group sees them through the owner array.
        foreach (var g in groups.Where(g => g.Count >= 2)
                                .OrderBy(g => (g[^1].Pos - g[0].Pos) * (g[0].End - g[0].Start)))
        {
            foreach (var grid in DetectInGroup(g, allV, chars, owner, images, graphics))
            {
                var gid = grids.Count;
                grids.Add(grid);
                for (var i = 0; i < chars.Count; i++)
                {
                    var c = chars[i];
                    if (c.Kind == LCharKind.Glyph && owner[i] < 0)
                    {
                        var mx = (c.X0 + c.X1) / 2;
                        var my = (c.Y0 + c.Y1) / 2;
                        // Ownership uses the glyph centre, with 1 unit of slack on x only; every
                        // glyph of the grid is claimed, including ones no cell used, so outer
                        // groups skip them.
                        if (mx >= grid.X0 - 1 && mx <= grid.X1 + 1 && my >= grid.Y0 && my <= grid.Y1)
                            owner[i] = gid;
                    }
                }
            }
        }

        // With no grid found, the original list is returned as it is rather than a copy.
        if (grids.Count == 0) return (grids, chars);
        var leftover = new List<LChar>(chars.Count);
        var prev = -1;
        for (var i = 0; i < chars.Count; i++)
        {
            // Non-glyph chars such as spaces follow the owner of the last glyph before them, so a
            // space between two claimed glyphs is not left behind in the leftover text.
            if (chars[i].Kind == LCharKind.Glyph) prev = owner[i];
            if ((chars[i].Kind == LCharKind.Glyph ? owner[i] : prev) < 0) leftover.Add(chars[i]);
        }
        return (grids, leftover);
    }

    /// <summary>
    /// Splits the region of one rule group into bands and yields a grid for every run of
    /// consecutive bands that are not figures.
    /// </summary>
    private static IEnumerable<TableGrid> DetectInGroup(List<Seg> g, List<Seg> vRules,
        List<LChar> chars, int[] owner, List<PdfBox> images, List<PdfBox> graphics)
    {
        var x0 = g[0].Start;
        var x1 = g[0].End;
        var top = g[0].Pos;
        var bottom = g[^1].Pos;
        var region = new List<LChar>();
        var inRegion = false;
        for (var i = 0; i < chars.Count; i++)
        {
            var c = chars[i];
            if (c.Kind != LCharKind.Glyph)
            {
                // Non-glyph chars are kept only while the previous glyph was inside the region, so
                // spaces stay attached to the text they separate.
                if (inRegion) region.Add(c);
                continue;
            }
            var mx = (c.X0 + c.X1) / 2;
            var my = (c.Y0 + c.Y1) / 2;
            // Vertical text and glyphs already owned by a smaller table are excluded; the y test
            // is strict, so text exactly on a rule is outside.
            inRegion = owner[i] < 0 && !c.Vertical && mx >= x0 - 1 && mx <= x1 + 1
                       && my > top && my < bottom;
            if (inRegion) region.Add(c);
        }
        if (!region.Any(c => c.Kind == LCharKind.Glyph)) yield break;

        // Boxed by full-height vertical rules on both sides and holding most of the page's
        // text: a frame around the page body, not a table.
        if (vRules.Any(v => Math.Abs(v.Pos - x0) <= ExtentTol && v.Start <= top + ExtentTol && v.End >= bottom - ExtentTol)
            && vRules.Any(v => Math.Abs(v.Pos - x1) <= ExtentTol && v.Start <= top + ExtentTol && v.End >= bottom - ExtentTol))
        {
            // The frame test only applies when both side rules exist; a boxed region holding less
            // than 60% of the page's glyphs is still treated as a table.
            if (region.Count(c => c.Kind == LCharKind.Glyph) >= 0.6f * chars.Count(c => c.Kind == LCharKind.Glyph))
                yield break;
        }

        // em is the median glyph height, at least 1, so gap thresholds stay positive for tiny or
        // degenerate glyphs.
        var em = Math.Max(1f, PdfiumLayout.Median(region.Where(c => c.Kind == LCharKind.Glyph).Select(c => c.Height)));
        // Only vertical rules strictly inside the x-extent and overlapping the region vertically
        // act as column splits; the outer side rules do not.
        var splits = vRules.Where(v => v.Pos > x0 && v.Pos < x1 && v.Start < bottom && v.End > top).ToList();
        var pieces = new List<Piece>();
        var lines = PdfiumLayout.BuildLines(region);
        foreach (var line in lines)
            pieces.AddRange(SplitLine(line, em, splits));

        // All free text between the outer rules regardless of x, kept where its lines reach
        // into the table's width.
        var inBand = new List<LChar>();
        inRegion = false;
        for (var i = 0; i < chars.Count; i++)
        {
            var c = chars[i];
            if (c.Kind != LCharKind.Glyph)
            {
                if (inRegion) inBand.Add(c);
                continue;
            }
            var my = (c.Y0 + c.Y1) / 2;
            inRegion = owner[i] < 0 && !c.Vertical && my > top && my < bottom;
            if (inRegion) inBand.Add(c);
        }
        // Lines are built from the whole page width between the rules, so a line that starts
        // inside the table and runs past its edge is seen whole in the crossing test.
        var bodyLinesIn = PdfiumLayout.BuildLines(inBand).Where(l => l.X1 > x0 && l.X0 < x1).ToList();

        // Each piece belongs to the band between the rules around its centre.
        foreach (var p in pieces)
        {
            // Band is the index of the rule pair around the piece centre; the loop never passes
            // the last band, so a centre below the last inner rule lands in band Count - 2.
            var b = 0;
            while (b + 1 < g.Count - 1 && p.CY > g[b + 1].Pos) b++;
            p.Band = b;
        }

        var bandCount = g.Count - 1;
        var bandRows = new List<Row>[bandCount];
        var bandFigure = new bool[bandCount];
        for (var b = 0; b < bandCount; b++)
        {
            bandRows[b] = BuildRows(pieces.Where(p => p.Band == b));
            // A band is a figure when at least half its lines are prose, when it starts with a
            // caption, or when text in it runs across the table's left or right edge.
            var lo = g[b].Pos;
            var hi = g[b + 1].Pos;
            var bodyLines = lines.Where(l => (l.Y0 + l.Y1) / 2 > lo && (l.Y0 + l.Y1) / 2 < hi).ToList();
            var higherLines = bodyLinesIn.Where(l => (l.Y0 + l.Y1) / 2 > lo && (l.Y0 + l.Y1) / 2 < hi).ToList();
            // A band with no lines is never a figure. Otherwise, it is a figure if at least half
            // its lines are prose, if it starts with a caption, or if any line crosses the left or
            // right edge by more than an em on both sides.
            bandFigure[b] = bodyLines.Count > 0
                && (!(2 * bodyLines.Count(l => IsProseLine(l, x1 - x0)) < bodyLines.Count && !IsCaption(higherLines))
                    || higherLines.Any(l => l.X0 < x0 - em && l.X1 > x0 + em
                                            || l.X0 < x1 - em && l.X1 > x1 + em));
        }
        for (var bandStart = 0; bandStart < bandCount; bandStart++)
        {
            if (bandFigure[bandStart]) continue;
            var bandEnd = bandStart;
            while (bandEnd + 1 < bandCount && !bandFigure[bandEnd + 1]) bandEnd++;
            var rows = new List<Row>();
            for (var b = bandStart; b <= bandEnd; b++) rows.AddRange(bandRows[b]);
            var grid = Build(rows, g.GetRange(bandStart, bandEnd - bandStart + 2), x0, x1, em);
            // The loop skips the bands just consumed; together with the increment, the next start
            // is bandEnd + 1.
            bandStart = bandEnd;
            if (grid == null || LooksLikeFigure(grid, images, graphics)) continue;
            yield return grid;
        }
    }

    // Images covering more than a tenth of the grid, or more than a few small graphics
    // inside it, mark a figure rather than a table.
    private static bool LooksLikeFigure(TableGrid t, List<PdfBox> images, List<PdfBox> graphics)
    {
        var w = t.X1 - t.X0;
        var h = t.Y1 - t.Y0;
        // Image overlap is summed, so several small images that together cover more than 10% of
        // the grid count as one figure.
        if (images.Sum(b => Math.Max(0, Math.Min(b.X1, t.X1) - Math.Max(b.X0, t.X0))
                            * Math.Max(0, Math.Min(b.Y1, t.Y1) - Math.Max(b.Y0, t.Y0))) > MaxImageRatio * w * h)
            return true;
        // Only graphics fully inside the grid, thicker than 2 units in both directions and smaller
        // than half the grid each way count; more than MaxClutter of them marks a figure.
        return graphics.Count(b => b.X0 >= t.X0 - 1 && b.X1 <= t.X1 + 1 && b.Y0 >= t.Y0 - 1 && b.Y1 <= t.Y1 + 1
                                   && Math.Min(b.X1 - b.X0, b.Y1 - b.Y0) > 2
                                   && b.X1 - b.X0 < 0.5f * w && b.Y1 - b.Y0 < 0.5f * h) > MaxClutter;
    }

    /// <summary>A run of characters on one line that forms (part of) one cell.</summary>
    private sealed class Piece
    {
        public readonly List<LChar> Chars = [];
        /// <summary>
        /// Extents start inverted so the first glyph added sets them; a piece with no glyphs keeps
        /// these sentinel values.
        /// </summary>
        public float X0 = float.MaxValue, Y0 = float.MaxValue, X1 = float.MinValue, Y1 = float.MinValue;
        public int Glyphs;
        public int C0, C1;
        public int Band;
        public float CY => (Y0 + Y1) / 2;
        public float H => Y1 - Y0;

        public void Add(LChar c)
        {
            Chars.Add(c);
            // Non-glyph chars are stored for their text but never widen the bounds or the glyph
            // count.
            if (c.Kind != LCharKind.Glyph) return;
            Glyphs++;
            X0 = Math.Min(X0, c.X0); Y0 = Math.Min(Y0, c.Y0);
            X1 = Math.Max(X1, c.X1); Y1 = Math.Max(Y1, c.Y1);
        }

        public void Absorb(Piece other)
        {
            foreach (var c in other.Chars) Add(c);
            C0 = Math.Min(C0, other.C0);
            C1 = Math.Max(C1, other.C1);
        }
    }

    private static List<Piece> SplitAtGaps(Piece p, List<(float L, float R)> gaps, float em)
    {
        var subs = new List<Piece>();
        var sub = new Piece();
        LChar? last = null;
        List<LChar> pending = [];
        foreach (var c in p.Chars)
        {
            if (c.Kind != LCharKind.Glyph)
            {
                pending.Add(c);
                continue;
            }
            // The gap threshold uses MaxImageRatio as a fraction of em, i.e. a gap above 0.1 em is
            // a candidate split.
            if (last is { } l && c.X0 - l.X1 > MaxImageRatio * em)
            {
                var mid = (l.X1 + c.X0) / 2;
                if (gaps.Any(g => mid >= g.L - 1 && mid <= g.R + 1))
                {
                    subs.Add(sub);
                    sub = new Piece();
                    // Spaces pending at a split are dropped, so neither sub-piece starts or ends
                    // with them.
                    pending.Clear();
                }
            }
            foreach (var s in pending) sub.Add(s);
            pending.Clear();
            sub.Add(c);
            last = c;
        }
        if (sub.Glyphs > 0) subs.Add(sub);
        // If no split happened, the original piece is returned so its column assignment is kept.
        return subs.Count >= 2 ? subs : [p];
    }

    /// <summary>Gaps of at least half an em between the pieces' x-extents, runs joined on overlap.</summary>
    private static List<(float L, float R)> Gaps(List<Piece> pieces, float em)
    {
        var seg = pieces.Select(p => (L: p.X0, R: p.X1)).OrderBy(s => s.L).ToList();
        var gaps = new List<(float L, float R)>();
        if (seg.Count == 0) return gaps;
        var right = seg[0].R;
        foreach (var s in seg.Skip(1))
        {
            var (l, r) = s;
            // right is the furthest right edge seen so far, so overlapping pieces merge into one
            // run; only a clear run of at least 0.5 em becomes a gap.
            if (l - right >= SplitGapEm * em) gaps.Add((right, l));
            right = Math.Max(right, r);
        }
        return gaps;
    }

    /// <summary>
    /// The columns a piece overlaps; a piece inside a gap takes the two columns around it,
    /// otherwise the column whose centre is nearest.
    /// </summary>
    private static (int C0, int C1) Columns(Piece p, (float L, float R)[] content, List<(float L, float R)> gaps)
    {
        var c0 = -1;
        var c1 = -1;
        for (var c = 0; c < content.Length; c++)
            if (p.X0 < content[c].R && p.X1 > content[c].L)
            {
                if (c0 < 0) c0 = c;
                c1 = c;
            }
        // Columns overlapped directly win; the gap and nearest-centre fallbacks only apply to
        // pieces touching no column span.
        if (c0 >= 0) return (c0, c1);
        var cx = (p.X0 + p.X1) / 2;
        for (var c = 0; c < gaps.Count; c++)
            if (cx >= gaps[c].L && cx <= gaps[c].R) return (c, c + 1);
        var best = 0;
        for (var c = 1; c < content.Length; c++)
            if (Math.Abs(cx - (content[c].L + content[c].R) / 2)
                < Math.Abs(cx - (content[best].L + content[best].R) / 2)) best = c;
        return (best, best);
    }

    private sealed class Row
    {
        public readonly List<Piece> Pieces = [];
        public float SumCy;
        public int Band;
        public bool Straddle;
        public float Y0 = float.MaxValue, Y1 = float.MinValue;
        /// <summary>
        /// CY is the mean piece centre; it divides by zero for an empty row, which BuildRows never
        /// creates.
        /// </summary>
        public float CY => SumCy / Pieces.Count;

        public void Add(Piece p)
        {
            Pieces.Add(p);
            SumCy += p.CY;
            Y0 = Math.Min(Y0, p.Y0);
            Y1 = Math.Max(Y1, p.Y1);
        }

        public bool Occupies(int c0, int c1) => Pieces.Any(p => p.C0 <= c1 && p.C1 >= c0);
    }

    private static bool IsCaption(List<LLine> bandLines)
    {
        // First() throws on an empty list; the caller only reaches this when the band has lines.
        var first = bandLines.OrderBy(l => l.Y0).First();
        // Lines overlapping the first line by more than half its height form its visual row; they
        // are joined left to right before matching.
        var row = bandLines.Where(l => Math.Min(l.Y1, first.Y1) - Math.Max(l.Y0, first.Y0) > 0.5f * first.Height)
                           .OrderBy(l => l.X0);
        return Caption.IsMatch(string.Concat(row.Select(l => l.Text)).TrimStart());
    }

    private static bool IsProseLine(LLine l, float width) =>
        l.X1 - l.X0 >= ProseWidth * width && IsProse(l.Chars);

    /// <summary>
    /// Enough glyphs, mostly letters, and evenly spaced: the gaps between glyphs stay within
    /// an em and none is far wider than the typical one.
    /// </summary>
    private static bool IsProse(IEnumerable<LChar> chars)
    {
        var glyphs = chars.Where(c => c.Kind == LCharKind.Glyph).ToList();
        if (glyphs.Count < MinProseGlyphs) return false;
        // At least 60% of glyphs must start with a letter, so numeric rows are never prose.
        if (glyphs.Count(c => c.Text.Length > 0 && char.IsLetter(c.Text, 0)) < 0.6f * glyphs.Count) return false;
        var em = Math.Max(1f, PdfiumLayout.Median(glyphs.Select(c => c.Height)));
        // Gaps up to 0.05 em are treated as touching glyphs and ignored, so kerning does not pull
        // the median down.
        var gaps = glyphs.Zip(glyphs.Skip(1), (a, b) => b.X0 - a.X1).Where(g => g > 0.05f * em).ToList();
        // A run of touching glyphs has no gaps and counts as prose.
        if (gaps.Count == 0) return true;
        var median = PdfiumLayout.Median(gaps);
        return median <= MaxProseGapEm * em && gaps.Max() <= Math.Max(MaxProseGapEm * em, MaxGapSpread * median);
    }

    /// <summary>
    /// Cuts a line into pieces at wide gaps (not within prose) and wherever a vertical rule
    /// passes between two glyphs.
    /// </summary>
    private static IEnumerable<Piece> SplitLine(LLine line, float em, List<Seg> splits)
    {
        // Prose lines are never split at wide gaps, only at vertical rules.
        var prose = IsProse(line.Chars);
        Piece? piece = null;
        var lastX1 = 0f;
        var pendingSpaces = new List<LChar>();
        foreach (var c in line.Chars)
        {
            if (c.Kind != LCharKind.Glyph)
            {
                if (piece != null) pendingSpaces.Add(c);
                continue;
            }
            // The split gap scales with the larger of em and the glyph's own height, so large
            // fonts need wider gaps to split.
            var size = Math.Max(em, c.Height);
            if (piece != null
                && (!prose && c.X0 - lastX1 > SplitGapEm * size
                    || splits.Any(v => v.Pos > lastX1 - 0.5f && v.Pos < c.X0 + 0.5f && v.Start <= c.Y1 && v.End >= c.Y0)))
            {
                yield return piece;
                piece = null;
            }
            if (piece == null)
                piece = new Piece();
            else
                foreach (var s in pendingSpaces) piece.Add(s);
            pendingSpaces.Clear();
            piece.Add(c);
            lastX1 = Math.Max(lastX1, c.X1);
            // For a piece's first glyph lastX1 is reset to its right edge, dropping the edge
            // carried over from the previous piece.
            if (piece.Glyphs == 1) lastX1 = c.X1;
        }
        if (piece != null) yield return piece;
    }

    /// <summary>Groups pieces into rows by vertical overlap, each row sorted left to right.</summary>
    private static List<Row> BuildRows(IEnumerable<Piece> pieces)
    {
        var rows = new List<Row>();
        foreach (var pc in pieces.OrderBy(p => p.CY))
        {
            var last = rows.Count > 0 ? rows[^1] : null;
            var back = last?.Pieces[0];
            // A piece joins the open row only if it overlaps the row's first piece by at least 60%
            // of the smaller height; pieces are taken in CY order, so the row is compared against
            // its topmost-first member only.
            if (back == null || Math.Min(back.Y1, pc.Y1) - Math.Max(back.Y0, pc.Y0)
                < SameRowOverlap * Math.Min(back.H, pc.H))
            {
                last = new Row { Band = pc.Band };
                rows.Add(last);
            }
            last!.Add(pc);
        }
        foreach (var r in rows) r.Pieces.Sort((a, b) => a.X0.CompareTo(b.X0));
        return rows;
    }

    private static TableGrid? Build(List<Row> rows, List<Seg> rules, float x0, float x1, float em)
    {
        if (rows.Count < 2) return null;

        var pieces = rows.SelectMany(r => r.Pieces).ToList();
        // Long pieces are prose, not cells.
        if (PdfiumLayout.Median(pieces.Select(p => (float)p.Glyphs)) > MaxMedianGlyphs) return null;

        var firstBand = rows[0].Band;
        // With three or more rules the first band is a header; only later bands shape the columns,
        // unless that leaves none.
        var content = rules.Count >= 3 ? rows.Where(r => r.Band > firstBand).ToList() : rows;
        if (content.Count == 0) content = rows;
        var mid = (x0 + x1) / 2;

        // A row holding one centred piece is a label spanning all columns; it doesn't shape
        // the columns.
        var labels = content.Count >= 3
            ? content.Where(r => r.Pieces.Count == 1
                                 && Math.Abs((r.Pieces[0].X0 + r.Pieces[0].X1) / 2 - mid)
                                 <= LabelCenterTol * (x1 - x0)).ToHashSet()
            : [];
        var cols = ColumnPieces(content.Where(r => !labels.Contains(r)).ToList());
        var covered = content.Where(r => !labels.Contains(r)).Sum(r => r.Pieces.Count);
        // If fewer than 80% of pieces are fit to shape columns, the layout is too irregular and no
        // grid is built.
        if (cols.Count < 0.8f * covered) return null;

        var gaps = Gaps(cols, em);
        var k = gaps.Count + 1;
        if (k < 2) return null;
        var content2 = new (float L, float R)[k];
        for (var c = 0; c < k; c++)
        {
            var gl = c == 0 ? float.MinValue : gaps[c - 1].R;
            var gr = c == k - 1 ? float.MaxValue : gaps[c].L;
            // Column spans are clamped to the table's x-extent, so the outer columns end at the
            // rules.
            content2[c] = (Math.Max(gl, x0), Math.Min(gr, x1));
        }
        foreach (var p in pieces)
        {
            var (c0, c1) = Columns(p, content2, gaps);
            p.C0 = c0;
            p.C1 = c1;
        }
        if (rules.Count >= 3)
        {
            // Pieces in the first band that span several columns are split at the column gaps.
            foreach (var r in rows.Where(r => r.Band == firstBand))
                for (var i = r.Pieces.Count - 1; i >= 0; i--)
                {
                    var p = r.Pieces[i];
                    if (p.C1 == p.C0) continue;
                    // gaps.GetRange(C0, C1 - C0) picks exactly the gaps between the piece's first
                    // and last column.
                    var subs = SplitAtGaps(p, gaps.GetRange(p.C0, p.C1 - p.C0), em);
                    if (subs.Count < 2) continue;
                    foreach (var s in subs)
                    {
                        s.Band = p.Band;
                        var (c0, c1) = Columns(s, content2, gaps);
                        s.C0 = c0;
                        s.C1 = c1;
                    }
                    r.Pieces.RemoveAt(i);
                    r.Pieces.InsertRange(i, subs);
                }
            pieces = rows.SelectMany(r => r.Pieces).ToList();
        }

        foreach (var r in labels)
        {
            r.Pieces[0].C0 = 0;
            r.Pieces[0].C1 = k - 1;
        }
        // Neighbouring pieces of one row that fall into the same column are joined.
        foreach (var r in rows)
            for (var i = r.Pieces.Count - 1; i > 0; i--)
            {
                var a = r.Pieces[i - 1];
                var b = r.Pieces[i];
                if (b.C0 > a.C1) continue;
                // A synthetic space is inserted so joined text reads as two words.
                a.Add(new LChar(" ", a.X1, a.Y0, b.X0, a.Y1, LCharKind.Space, -1, false));
                a.Absorb(b);
                r.Pieces.RemoveAt(i);
            }

        // A row squeezed between two rows of its band - overlapping both or within 0.75 em of
        // each - whose pieces sit in columns both neighbours leave empty straddles them.
        for (var i = 1; i + 1 < rows.Count; i++)
        {
            var (up, down) = (rows[i - 1], rows[i + 1]);
            if (up.Band != rows[i].Band || down.Band != rows[i].Band) continue;
            // A row straddles only if it overlaps both neighbours or sits within 0.75 em of each,
            // and none of its pieces collides with a column used above or below.
            if ((!(rows[i].Y0 < up.Y1 && rows[i].Y1 > down.Y0)
                 && !(rows[i].CY - up.CY <= 0.75f * em && down.CY - rows[i].CY <= 0.75f * em))
                || rows[i].Pieces.Any(p => up.Occupies(p.C0, p.C1) || down.Occupies(p.C0, p.C1))) continue;
            rows[i].Straddle = true;
        }
        if (rules.Count >= 3)
        {
            // A stacked header: consecutive first-band rows less than 0.6 em apart whose pieces
            // all match the row above column for column are one row.
            var body = rows.Where(r => r.Band == firstBand && !r.Straddle).ToList();
            for (var i = body.Count - 1; i > 0; i--)
            {
                var a = body[i - 1];
                var b = body[i];
                if (b.Y0 - a.Y1 > 0.6f * em) continue;
                // Every piece of the lower row must find a piece with exactly the same columns
                // above; one unmatched piece keeps the rows separate.
                var on = body[i].Pieces.Select(p => a.Pieces.FirstOrDefault(q => q.C0 == p.C0 && p.C1 == q.C1)).ToList();
                if (on.Any(t => t == null)) continue;
                for (var s = 0; s < b.Pieces.Count; s++) on[s]!.Absorb(b.Pieces[s]);
                a.Y1 = Math.Max(a.Y1, b.Y1);
                rows.Remove(b);
            }
        }

        var total = pieces.Sum(p => p.Glyphs);
        // If at least 60% of glyphs are in half-width prose pieces, the rules box a paragraph.
        if (pieces.Where(p => p.X1 - p.X0 >= 0.5f * (x1 - x0) && IsProse(p.Chars))
                  .Sum(p => p.Glyphs) >= MaxProseShare * total)
            return null; // a ruled box around prose: not a table
        var br = rows.Where(r => !r.Straddle).ToList();
        if (br.Count < 2) return null;

        // Every piece of a regular row is a cell in that row. A straddling row's pieces span
        // the regular rows of their band around them that leave their columns empty.
        var cluster = new List<(Piece p, int i, int span)>();
        for (var i = 0; i < br.Count; i++)
            foreach (var p in br[i].Pieces) cluster.Add((p, i, 1));
        foreach (var r in rows.Where(r => r.Straddle))
        {
            var at = br.FindLastIndex(f => f.CY < r.CY);
            foreach (var pc in r.Pieces)
            {
                var i0i = at + 1;
                var i1i = at;
                while (i0i - 1 >= 0 && br[i0i - 1].Band == r.Band && !br[i0i - 1].Occupies(pc.C0, pc.C1)) i0i--;
                while (i1i + 1 < br.Count && br[i1i + 1].Band == r.Band && !br[i1i + 1].Occupies(pc.C0, pc.C1)) i1i++;
                // If no row is free, the piece falls back to the row just below its position,
                // clamped to the grid.
                if (i1i < i0i) i0i = i1i = Math.Clamp(at + 1, 0, br.Count - 1);
                cluster.Add((pc, i0i, i1i - i0i + 1));
            }
        }
        // In a band of an odd number (at least three) of rows, a lone first-column piece in the
        // middle row spans the whole band.
        foreach (var band in br.Select((r, i) => (r, i)).GroupBy(x => x.r.Band))
        {
            var idx = band.Select(x => x.i).ToList();
            if (idx.Count < 3 || idx.Count % 2 == 0) continue;
            var left = cluster.Where(c => c.p.C0 == 0 && c.i >= idx[0] && c.i <= idx[^1]).ToList();
            if (left.Count != 1 || left[0].span != 1 || left[0].i != idx[idx.Count / 2]) continue;
            var ci = cluster.IndexOf(left[0]);
            // The single first-column piece in the middle of an odd band becomes one cell spanning
            // the band, e.g. three rows at 4 to 6 give start 4, span 3.
            cluster[ci] = (left[0].p, idx[0], idx.Count);
        }
        // At least two regular rows must hold two or more pieces each; otherwise the grid has no
        // real columns.
        if (br.Count(r => r.Pieces.Count >= 2) < 2) return null;

        var colEdges = new float[k + 1];
        colEdges[0] = x0;
        colEdges[k] = x1;
        for (var i = 1; i < k; i++)
            colEdges[i] = (gaps[i - 1].L + gaps[i - 1].R) / 2;
        var rowBands = new float[br.Count + 1];
        rowBands[0] = rules[0].Pos;
        rowBands[br.Count] = rules[^1].Pos;
        for (var i = 1; i < br.Count; i++)
        {
            var (a, b) = (br[i - 1].Y1, br[i].Y0);
            var rule = rules.FirstOrDefault(s => s.Pos >= Math.Min(a, b) - 1 && s.Pos <= Math.Max(a, b) + 1);
            // Row boundaries snap to a rule found between the rows, within 1 unit; otherwise the
            // midpoint of the gap is used.
            rowBands[i] = rule != default ? rule.Pos : (a + b) / 2;
        }
        var grid = new TableGrid { X0 = x0, X1 = x1, Y0 = rowBands[0], Y1 = rowBands[^1], Rows = br.Count, Cols = k };
        var taken = new bool[br.Count, k];
        // Cells are placed top to bottom and left to right, so earlier pieces claim cells and
        // later ones that collide add their text to them.
        foreach (var (p, r, span) in cluster.OrderBy(c => c.i).ThenBy(c => c.p.C0))
        {
            // A piece landing in a cell that is already taken adds its text to that cell.
            if (taken[r, p.C0])
            {
                var cell = grid.Cells.First(t => t.Row <= r && r < t.Row + t.RowSpan
                                                 && t.Col <= p.C0 && p.C0 < t.Col + t.ColSpan);
                cell.Lines = PdfiumLayout.BuildLines(cell.Lines.SelectMany(l => l.Chars).Concat(p.Chars).ToList());
                continue;
            }
            var rs = 1;
            var cs = 1;
            while (r + rs < br.Count && rs < span && Enumerable.Range(p.C0, 1).All(c => !taken[r + rs, c])) rs++;
            while (p.C0 + cs <= p.C1 && Enumerable.Range(r, rs).All(y => !taken[y, p.C0 + cs])) cs++;
            for (var y = r; y < r + rs; y++)
                for (var x = p.C0; x < p.C0 + cs; x++) taken[y, x] = true;
            grid.Cells.Add(new TableCell
            {
                Row = r, Col = p.C0, RowSpan = rs, ColSpan = cs,
                X0 = colEdges[p.C0], X1 = colEdges[p.C0 + cs],
                Y0 = rowBands[r], Y1 = rowBands[r + rs],
                Lines = PdfiumLayout.BuildLines(p.Chars),
            });
        }
        grid.Cells = grid.Cells.OrderBy(c => c.Row).ThenBy(c => c.Col).ToList();
        return grid;
    }

    /// <summary>
    /// Pieces that shape the columns: those overlapping two or more pieces of another row at
    /// most once, and then only if they overlap single pieces in more than two rows.
    /// </summary>
    private static List<Piece> ColumnPieces(List<Row> rows) =>
        rows.SelectMany(r => r.Pieces).Where(p =>
        {
            var reach = 0;
            var gaps = 0;
            foreach (var q in rows)
            {
                if (q.Pieces.Contains(p)) continue;
                var s = q.Pieces.Count(o => Math.Min(p.X1, o.X1) - Math.Max(p.X0, o.X0) > 1);
                if (s >= 1) gaps++;
                if (s >= 2) reach++;
            }
            return reach < 2 && (reach != 1 || 2 * reach < gaps);
        }).ToList();
}
