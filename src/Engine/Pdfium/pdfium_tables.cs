/*
 * Finds ruled tables from horizontal and vertical line segments and then distributes page
 * characters into their cells. Detect merges the segments and collects their crossing points. From
 * each point it closes the smallest rectangle, unions rectangles that share exact corners into
 * groups, and turns each group into a grid with row and column spans. AssignText takes Detect's
 * grids and places each default-kind character by its center. Other characters follow the
 * preceding placed one. It builds each cell's lines, keeps only the grids that Validate accepts,
 * and returns every character not owned by a kept grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PdfAnnotator.Engine.Pdfium;

/// <summary>
/// Pos is the fixed coordinate of a line: y for horizontal lines and x for vertical ones, as Detect
/// pairs them. Start..End is its extent along the other axis.
/// </summary>
internal readonly record struct Seg(float Pos, float Start, float End);

/// <summary>
/// Bounds come from the smallest and largest cell edges of one connected group. Rows and Cols count
/// the gaps between its distinct edge coordinates, so an edge used by any cell splits the whole
/// grid.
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

internal sealed class TableCell
{
    public int Row;

    public int Col;

    /// <summary>
    /// A span is larger than 1 only when a cell crosses an edge that some other cell in the grid
    /// contributed.
    /// </summary>
    public int RowSpan = 1;

    public int ColSpan = 1;

    public float X0;

    public float Y0;

    public float X1;

    public float Y1;

    /// <summary>
    /// AssignText fills this from the characters whose centers fall in the cell.
    /// </summary>
    public List<LLine> Lines = new List<LLine>();
}

internal static class PdfiumTables
{
    /// <summary>
    /// A crossing point of ruling lines. H and V hold indexes into the merged horizontal and
    /// vertical lists passing through it, and two points are only linked when they share such a
    /// line.
    /// </summary>
    private sealed class Pt
    {
        public readonly float X;

        public readonly float Y;

        public readonly HashSet<int> H = new HashSet<int>();

        public readonly HashSet<int> V = new HashSet<int>();

        public Pt(float x, float y)
        {
            X = x;
            Y = y;
        }
    }

    /// <summary>
    /// Segments may stop up to this many units short of each other and still count as crossing;
    /// Merge also clusters positions within this distance.
    /// </summary>
    private const float SnapTol = 3f;

    private const float IntersectTol = 3f;

    private const float JoinTol = 5f;

    private const float MinCellSize = 2f;

    private const float MinMedianCellWidth = 8f;

    private const float MinMedianCellHeight = 6f;

    /// <summary>
    /// Validate rejects a table when more than this share of the characters inside its bounds
    /// belong elsewhere.
    /// </summary>
    private const double MaxOrphanRatio = 0.1;

    /// <summary>
    /// Letters or digits centered within this distance left or right of a table, inside its
    /// vertical range, count as adjacent.
    /// </summary>
    private const float AdjacentReach = 18f;

    private const int MaxAdjacentGlyphs = 2;

    /// <summary>
    /// Returns grids sorted top to bottom, then left to right. Fewer than two merged lines in
    /// either direction give an empty list.
    /// </summary>
    public static List<TableGrid> Detect(List<Seg> hRaw, List<Seg> vRaw)
    {
        List<TableGrid> result = new List<TableGrid>();
        List<Seg> hSegs = Merge(hRaw);
        List<Seg> vSegs = Merge(vRaw);
        if (hSegs.Count < 2 || vSegs.Count < 2)
        {
            return result;
        }

        Dictionary<(float X, float Y), Pt> points = new Dictionary<(float, float), Pt>();
        for (int i = 0; i < hSegs.Count; i++)
        {
            Seg hSeg = hSegs[i];
            for (int j = 0; j < vSegs.Count; j++)
            {
                Seg vSeg = vSegs[j];
                // A crossing needs each segment's position to lie inside its partner's extent
                // widened by SnapTol on both ends.
                if (!(vSeg.Pos < hSeg.Start - SnapTol) && !(vSeg.Pos > hSeg.End + SnapTol) && !(hSeg.Pos < vSeg.Start - SnapTol) && !(hSeg.Pos > vSeg.End + SnapTol))
                {
                    (float, float) key = (vSeg.Pos, hSeg.Pos);
                    // Points are keyed by exact merged coordinates, so several lines at one merged
                    // position add their indexes to a single point.
                    if (!points.TryGetValue(key, out var point))
                    {
                        point = (points[key] = new Pt(vSeg.Pos, hSeg.Pos));
                    }

                    point.H.Add(i);
                    point.V.Add(j);
                }
            }
        }

        // Fewer than four points cannot form a rectangle.
        if (points.Count < 4)
        {
            return result;
        }

        // rows groups points by y and sorts each group by x; cols groups by x and sorts by y. This
        // lets each corner scan rightward and downward.
        Dictionary<float, List<Pt>> rows = points.Values.GroupBy((Pt p) => p.Y).ToDictionary((IGrouping<float, Pt> g) => g.Key, (IGrouping<float, Pt> g) => g.OrderBy((Pt p) => p.X).ToList());
        Dictionary<float, List<Pt>> cols = points.Values.GroupBy((Pt p) => p.X).ToDictionary((IGrouping<float, Pt> g) => g.Key, (IGrouping<float, Pt> g) => g.OrderBy((Pt p) => p.Y).ToList());
        List<(float, float, float, float)> cells = new List<(float, float, float, float)>();
        // Down neighbours are tried nearest first, and for each, right neighbours nearest first.
        // The first pair whose opposite corner exists and shares lines with both closes the cell,
        // and the search for this corner ends. For example, from (0,0) with downs (0,10),(0,20)
        // and rights (5,0),(15,0), an existing, linked (5,10) gives cell (0,0,5,10).
        foreach (Pt corner in points.Values.OrderBy((Pt p) => p.Y).ThenBy((Pt p) => p.X))
        {
            List<Pt> rightPoints = rows[corner.Y].Where((Pt q) => q.X > corner.X && q.H.Overlaps(corner.H)).ToList();
            List<Pt> downPoints = cols[corner.X].Where((Pt q) => q.Y > corner.Y && q.V.Overlaps(corner.V)).ToList();
            bool found = false;
            foreach (Pt down in downPoints)
            {
                foreach (Pt right in rightPoints)
                {
                    if (points.TryGetValue((right.X, down.Y), out var opposite) && opposite.V.Overlaps(right.V) && opposite.H.Overlaps(down.H))
                    {
                        // A match narrower or shorter than MinCellSize still ends the search but
                        // adds no cell.
                        if (right.X - corner.X >= MinCellSize && down.Y - corner.Y >= MinCellSize)
                        {
                            cells.Add((corner.X, corner.Y, right.X, down.Y));
                        }

                        found = true;
                        break;
                    }
                }

                if (found)
                {
                    break;
                }
            }
        }

        if (cells.Count == 0)
        {
            return result;
        }

        // Union-find over cells: every cell sharing an exact corner coordinate with another joins
        // its set, and each final set becomes one candidate table.
        int[] parent = Enumerable.Range(0, cells.Count).ToArray();
        Dictionary<(float X, float Y), int> cornerOwner = new Dictionary<(float, float), int>();
        for (int k = 0; k < cells.Count; k++)
        {
            (float P0, float P1, float P2, float P3) cell = cells[k];
            (float, float)[] corners = new (float, float)[4]
            {
                (cell.P0, cell.P1),
                (cell.P2, cell.P1),
                (cell.P0, cell.P3),
                (cell.P2, cell.P3)
            };
            foreach (var (cx, cy) in corners)
            {
                if (cornerOwner.TryGetValue((cx, cy), out var owner))
                {
                    // The root of k's set is attached under the root of the cell that first
                    // claimed this corner.
                    parent[Find(k)] = Find(owner);
                }
                else
                {
                    cornerOwner[(cx, cy)] = k;
                }
            }
        }

        var groups = from x
            in Enumerable.Range(0, cells.Count)
            group x by Find(x);
        foreach (IGrouping<int, int> group in groups)
        {
            List<(float, float, float, float)> groupCells = group.Select((int i) => cells[i]).ToList();
            // Distinct edge coordinates of the group become grid lines. For example, cells
            // (0,0,10,5) and (10,0,30,5) give xs 0,10,30 and ys 0,5, which is one row and two
            // columns.
            List<float> xs = (from x in groupCells.SelectMany(((float, float, float, float) c) => new float[2] { c.Item1, c.Item3 }).Distinct()
                orderby x
                select x).ToList();
            List<float> ys = (from y in groupCells.SelectMany(((float, float, float, float) c) => new float[2] { c.Item2, c.Item4 }).Distinct()
                orderby y
                select y).ToList();
            TableGrid grid = new TableGrid
            {
                X0 = xs[0],
                X1 = xs[xs.Count - 1],
                Y0 = ys[0],
                Y1 = ys[ys.Count - 1],
                Rows = ys.Count - 1,
                Cols = xs.Count - 1
            };
            foreach (var (cellX0, cellY0, cellX1, cellY1) in groupCells)
            {
                // Cell edges are exact members of xs and ys, so IndexOf always finds them.
                int rowStart = ys.IndexOf(cellY0);
                int rowEnd = ys.IndexOf(cellY1);
                int colStart = xs.IndexOf(cellX0);
                int colEnd = xs.IndexOf(cellX1);
                grid.Cells.Add(new TableCell
                {
                    Row = rowStart,
                    Col = colStart,
                    RowSpan = rowEnd - rowStart,
                    ColSpan = colEnd - colStart,
                    X0 = cellX0,
                    Y0 = cellY0,
                    X1 = cellX1,
                    Y1 = cellY1
                });
            }

            // Groups below two rows or two columns, or with fewer than three cells, are dropped.
            if (grid.Rows >= 2 && grid.Cols >= 2 && grid.Cells.Count >= 3)
            {
                grid.Cells = grid.Cells.OrderBy((TableCell c) => c.Row).ThenBy((TableCell c) => c.Col).ToList();
                result.Add(grid);
            }
        }

        return result.OrderBy((TableGrid t) => t.Y0).ThenBy((TableGrid t) => t.X0).ToList();
        // Path halving: each step points x's entry at its grandparent. The array slot on the left
        // is chosen before x is reassigned.
        int Find(int x)
        {
            while (parent[x] != x)
            {
                parent[x] = (x = parent[parent[x]]);
            }

            return x;
        }
    }

    /// <summary>
    /// Each candidate's cells get their Lines set, but only candidates passing Validate are
    /// returned. Remaining keeps the input order. With no candidates, both inputs come back as they
    /// are.
    /// </summary>
    public static (List<TableGrid> Tables, List<LChar> Remaining) AssignText(List<TableGrid> candidates, List<LChar> chars)
    {
        if (candidates.Count == 0)
        {
            return (Tables: candidates, Remaining: chars);
        }

        (int, int)[] owner = new (int, int)[chars.Count];
        for (int i = 0; i < chars.Count; i++)
        {
            owner[i] = (-1, -1);
            LChar ch = chars[i];
            // Only default-kind characters are placed by position; the others are given an owner
            // in the next pass.
            if (ch.Kind != default)
            {
                continue;
            }

            float centerX = (ch.X0 + ch.X1) / 2f;
            float centerY = (ch.Y0 + ch.Y1) / 2f;
            // The search stops at the first table whose cell holds the center, and within it at
            // the first such cell in Cells order. A center inside a table's bounds but in no cell
            // moves on to the next table.
            for (int j = 0; j < candidates.Count && owner[i].Item1 < 0; j++)
            {
                TableGrid tableGrid = candidates[j];
                if (!(centerX < tableGrid.X0) && !(centerX > tableGrid.X1) && !(centerY < tableGrid.Y0) && !(centerY > tableGrid.Y1))
                {
                    for (int k = 0; k < tableGrid.Cells.Count; k++)
                    {
                        TableCell tableCell = tableGrid.Cells[k];
                        if (centerX >= tableCell.X0 && centerX <= tableCell.X1 && centerY >= tableCell.Y0 && centerY <= tableCell.Y1)
                        {
                            owner[i] = (j, k);
                            break;
                        }
                    }
                }
            }
        }

        // cellChars mirrors candidates and their Cells by index, so owner pairs address it
        // directly.
        List<LChar>[][] cellChars = candidates.Select((TableGrid t) => t.Cells.Select((TableCell _) => new List<LChar>()).ToArray()).ToArray();
        (int, int) lastOwner = (-1, -1);
        for (int l = 0; l < chars.Count; l++)
        {
            // A non-default character takes the owner of the nearest preceding default-kind
            // character, or stays unowned if none precedes it.
            if (chars[l].Kind == default)
            {
                lastOwner = owner[l];
            }
            else
            {
                owner[l] = lastOwner;
            }

            if (owner[l].Item1 >= 0)
            {
                cellChars[owner[l].Item1][owner[l].Item2].Add(chars[l]);
            }
        }

        bool[] valid = new bool[candidates.Count];
        List<TableGrid> tables = new List<TableGrid>();
        for (int m = 0; m < candidates.Count; m++)
        {
            TableGrid candidate = candidates[m];
            for (int n = 0; n < candidate.Cells.Count; n++)
            {
                // Lines are built for every candidate before validation, because Validate counts
                // filled cells from them.
                candidate.Cells[n].Lines = PdfiumLayout.BuildLines(cellChars[m][n]);
            }

            valid[m] = Validate(candidate, m, chars, owner);
            if (valid[m])
            {
                tables.Add(candidate);
            }
        }

        List<LChar> remaining = new List<LChar>(chars.Count);
        for (int idx = 0; idx < chars.Count; idx++)
        {
            // Characters owned by a rejected table return to the remaining list.
            if (owner[idx].Item1 < 0 || !valid[owner[idx].Item1])
            {
                remaining.Add(chars[idx]);
            }
        }

        return (Tables: tables, Remaining: remaining);
    }

    /// <summary>
    /// Any failing rule rejects the table. The rules are: filled cells must be at least two and at
    /// least a quarter of all cells; the median cell size must reach the minimums; filled cells
    /// must cover two rows and two columns; the foreign share must stay under its limit; and
    /// adjacent glyphs must stay under their limit.
    /// </summary>
    private static bool Validate(TableGrid tb, int t, List<LChar> chars, (int T, int C)[] owner)
    {
        List<TableCell> filled = tb.Cells.Where((TableCell c) => c.Lines.Count > 0).ToList();
        // For example, 12 cells need at least 3 filled ones.
        if (filled.Count < 2 || filled.Count < 0.25 * tb.Cells.Count)
        {
            return false;
        }

        float medianWidth = PdfiumLayout.Median(tb.Cells.Select((TableCell c) => c.X1 - c.X0));
        float medianHeight = PdfiumLayout.Median(tb.Cells.Select((TableCell c) => c.Y1 - c.Y0));
        if (medianWidth < MinMedianCellWidth || medianHeight < MinMedianCellHeight)
        {
            return false;
        }

        if (filled.Select((TableCell c) => c.Row).Distinct().Count() < 2 || filled.Select((TableCell c) => c.Col).Distinct().Count() < 2)
        {
            return false;
        }

        int inside = 0;
        int foreign = 0;
        int adjacent = 0;
        for (int i = 0; i < chars.Count; i++)
        {
            LChar ch = chars[i];
            if (ch.Kind != default)
            {
                continue;
            }

            float centerX = (ch.X0 + ch.X1) / 2f;
            float centerY = (ch.Y0 + ch.Y1) / 2f;
            // withinRows excludes centers within 2 units of the table's top or bottom edge.
            bool withinRows = centerY > tb.Y0 + 2f && centerY < tb.Y1 - 2f;
            if (centerX >= tb.X0 && centerX <= tb.X1 && centerY >= tb.Y0 && centerY <= tb.Y1)
            {
                inside++;
                // An inside character that is owned by another table or by no cell counts as
                // foreign.
                if (owner[i].T != t)
                {
                    foreign++;
                }
            }
            else if (withinRows && ch.Text.Length > 0 && char.IsLetterOrDigit(ch.Text, 0) && ((centerX < tb.X0 && centerX >= tb.X0 - AdjacentReach) || (centerX > tb.X1 && centerX <= tb.X1 + AdjacentReach)))
            {
                adjacent++;
            }
        }

        // For example, 50 inside characters allow at most 5 foreign ones.
        if (inside > 0 && (float)foreign > MaxOrphanRatio * (float)inside)
        {
            return false;
        }

        // With the limit at 2, one adjacent glyph is tolerated and two reject the table.
        return adjacent < MaxAdjacentGlyphs;
    }

    /// <summary>
    /// Snaps each cluster of nearby positions to its rounded mean, then joins segments at the same
    /// position whose gaps are at most JoinTol. An empty input returns the same list instance.
    /// </summary>
    internal static List<Seg> Merge(List<Seg> segs)
    {
        if (segs.Count == 0)
        {
            return segs;
        }

        List<Seg> sorted = segs.OrderBy((Seg s) => s.Pos).ToList();
        List<Seg> snapped = new List<Seg>(sorted.Count);
        int start = 0;
        for (int end = 1; end <= sorted.Count; end++)
        {
            // A cluster grows while each next position is within SnapTol of the cluster's first
            // position, not its last. For example, 10, 12, 14 become {10,12} at 11 and {14} at 14.
            if (end < sorted.Count && sorted[end].Pos - sorted[start].Pos <= SnapTol)
            {
                continue;
            }

            double sum = 0.0;
            for (int i = start; i < end; i++)
            {
                sum += sorted[i].Pos;
            }

            // Rounding gives every member of a cluster the same exact float, which the grouping
            // below and Detect's coordinate keys compare by equality.
            float pos = (float)Math.Round(sum / (double)(end - start), 2);
            for (int j = start; j < end; j++)
            {
                snapped.Add(sorted[j] with { Pos = pos });
            }

            start = end;
        }

        List<Seg> merged = new List<Seg>();
        foreach (IGrouping<float, Seg> group in from s in snapped
            group s by s.Pos)
        {
            Seg? current = null;
            // Sorted by Start, a segment joins the running one when it begins within JoinTol of
            // its end. For example, 0–10 and 14–20 become 0–20, while 0–10 and 16–20 stay apart.
            foreach (Seg seg in group.OrderBy((Seg s) => s.Start))
            {
                if (current.HasValue)
                {
                    Seg last = current.Value;
                    if (seg.Start <= last.End + JoinTol)
                    {
                        current = last with { End = Math.Max(last.End, seg.End) };
                        continue;
                    }
                }

                if (current.HasValue)
                {
                    merged.Add(current.Value);
                }

                current = seg;
            }

            if (current.HasValue)
            {
                merged.Add(current.Value);
            }
        }

        return merged;
    }
}
