using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PdfAnnotator.Engine;

namespace PdfAnnotator.DocExport;

/// <summary>
/// Turns a document's pages into structural blocks for document export. Native pages read their
/// word-grade character geometry from the PDF engine's text layer; scanned pages go through the
/// OCR engine supplied by the caller. Layout regions group the words into paragraphs, classify
/// furniture and graphics, and seed the table detector.
/// </summary>
public sealed class DocumentExtractor
{
    /// <summary>Pages that could not be extracted — reported as per-page diagnostics on the result.</summary>
    public List<int> FailedPages { get; } = new();

    private readonly LayoutAnalysisService _layout;
    private readonly TableStructureService _table;
    private readonly Func<int, OcrPageData?> _ocrProvider;

    public DocumentExtractor(LayoutAnalysisService layout, TableStructureService table, Func<int, OcrPageData?> ocrProvider)
    {
        _layout = layout;
        _table = table;
        _ocrProvider = ocrProvider;
    }

    /// <summary>Large pages can be thousands of pixels per side; cap the export render.</summary>
    private const int RenderMaxDim = 2048;

    /// <param name="progress">Invoked after each page with (pagesDone, pagesTotal) for the busy screen.</param>
    public async Task<List<DocBlock>> ExtractAsync(string filePath, IReadOnlyList<int> pages, Action<int, int>? progress, CancellationToken token)
    {
        var blocks = new List<DocBlock>();
        using var doc = new AppPdfDocument.ThreadLocalDocument(filePath);
        for (var k = 0; k < pages.Count; k++)
        {
            var page = pages[k];
            // Out-of-range page indexes are skipped without a failure entry or a progress call.
            if (page >= 0 && page < doc.PageCount)
            {
                token.ThrowIfCancellationRequested();
                // Cancellation passes through. Any other failure marks the page failed and
                // extraction continues.
                try
                {
                    var (pixels, width, height, scale) = doc.RenderForOcr(page, RenderMaxDim, 250d);
                    var img = new PageImage(pixels, width, height, scale);
                    // Layout analysis runs for both native and scanned pages.
                    var regions = await _layout.AnalyzeAsync(pixels, width, height, scale).ConfigureAwait(false);
                    var pageBlocks = doc.IsImagePage(page)
                        ? ScannedPage(page, img, regions)
                        : NativePage(doc, page, img, regions);
                    // Blocks are added only after the whole page succeeds, so a failed page
                    // contributes none.
                    blocks.AddRange(pageBlocks);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    Logger.Log($"[导出] 第 {page + 1} 页失败: {ex.Message}");
                    // Failed pages are reported 1-based.
                    FailedPages.Add(page + 1);
                }
                // The cache is cleared after every page, failed ones too.
                doc.ClearCache();
                progress?.Invoke(k + 1, pages.Count);
            }
        }
        // Furniture is removed first so that a running head or foot between two halves of a split
        // table no longer separates them. MergeContinuedTables only joins tables that are adjacent
        // in the list.
        RemovePageFurniture(blocks, pages.Count);
        MergeContinuedTables(blocks);
        // Heading levels are assigned on the cleaned, merged list.
        HeadingLevels.Assign(blocks);
        return blocks;
    }

    /// <summary>
    /// This matches the normalised furniture key: whitespace removed, digit runs turned into '#',
    /// lower case. "Page 3 of 12" becomes "page#of#" and "- 7 -" becomes "-#-".
    /// </summary>
    private static readonly Regex PageNumberKey = new(@"^(第?#页?(共#页)?|#/#页?|[-—–]#[-—–]|page#(of#)?|#of#)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex ListMarker = new(
        @"^\s*([（(]\s*[0-9一二三四五六七八九十]+\s*[)）]|[0-9]{1,2}\s*[、．.](?!\d)|[一二三四五六七八九十]+\s*、|[①-⑳⑴-⒇]|[•●○■□√✓◆◇▪◎※]|第[一二三四五六七八九十百\d]+[条章节]|[A-Za-z]\s*[.)]\s)",
        RegexOptions.CultureInvariant);

    /// <summary>Whole paragraph inside the outer 8% of the page height.</summary>
    private static bool InMargin(List<Line> group, double pageH) => InBand(group, pageH, 0.08, 60);
    /// <summary>Narrower outer band; labelled furniture inside it is dropped even when it does not repeat.</summary>
    private static bool InOuterMargin(List<Line> group, double pageH) => InBand(group, pageH, 0.07, 50);

    private static bool InBand(List<Line> group, double pageH, double frac, double minPt)
    {
        // The band is frac of the page height, with a floor of minPt. On an 842-point page the 8%
        // band is 67.4; on a 500-point page it is 60.
        var band = Math.Max(pageH * frac, minPt);
        // Each line may sit in either the top or the bottom band.
        return group.All(l => l.Box.Y1 <= band || l.Box.Y0 >= pageH - band);
    }

    /// <summary>A margin paragraph as furniture; its edge is negative near the top of the page and positive near the bottom.</summary>
    private static DocParagraph Furniture(List<Line> group, PageFurniture kind, int pageNo, double pageH)
    {
        var text = JoinLines(group);
        var edge = group.Min(l => l.Box.Y0);
        var topEdge = pageH - group.Max(l => l.Box.Y1);
        // The +1 keeps the sign even for text touching the page edge. With pageH 842 and lines
        // spanning 20 to 30, edge is 20 and topEdge is 812, so FurnitureEdge is -21.
        return new DocParagraph
        {
            Page = pageNo,
            Text = text,
            Furniture = kind,
            FurnitureKey = Regex.Replace(Regex.Replace(text, @"\s+", ""), @"\d+", "#").ToLowerInvariant(),
            FurnitureEdge = edge <= topEdge ? -(Math.Max(0, edge) + 1) : Math.Max(0, topEdge) + 1,
            OuterMargin = InOuterMargin(group, pageH),
        };
    }

    /// <summary>
    /// Running heads, footers and page numbers are not content. A labelled margin paragraph is
    /// dropped when it repeats across pages — at the same place, or at the same page edge — or
    /// when it sits in the outer band or the document is short. Bare page numbers are always dropped.
    /// </summary>
    private static void RemovePageFurniture(List<DocBlock> blocks, int pageCount)
    {
        // This is built before anything is removed, so every labelled copy of a key counts towards
        // repetition, including copies this pass then drops.
        var labeled = blocks.OfType<DocParagraph>().Where(p => p.Furniture == PageFurniture.Labeled)
            .GroupBy(p => p.FurnitureKey).ToDictionary(g => g.Key, g => g.ToList());
        blocks.RemoveAll(b => b is DocParagraph p && p.Furniture != PageFurniture.None && Repeats(p));
        bool Repeats(DocParagraph p)
        {
            // A key that is empty or only a page number is dropped wherever it sits.
            if (p.FurnitureKey.Length == 0 || PageNumberKey.IsMatch(p.FurnitureKey)) return true;
            if (labeled.TryGetValue(p.FurnitureKey, out var group))
            {
                // The key repeats on enough distinct pages anywhere. 40 pages need 10; anything
                // under 12 pages needs 3.
                if (group.Select(o => o.Page).Distinct().Count() >= Math.Max(3, pageCount / 4)) return true;
                // Otherwise it must repeat on at least 3 pages on the same side, within 4 points
                // of the same edge distance.
                if (group.Where(o => Math.Sign(o.FurnitureEdge) == Math.Sign(p.FurnitureEdge)
                                     && Math.Abs(o.FurnitureEdge - p.FurnitureEdge) <= 4)
                    .Select(o => o.Page).Distinct().Count() >= 3) return true;
            }
            // Margin furniture that does not repeat stays as content. Only labelled furniture
            // falls back to the outer-band or short-document rule. pageCount is the number of
            // requested pages.
            return p.Furniture == PageFurniture.Labeled && (p.OuterMargin || pageCount < 5);
        }
    }

    /// <summary>
    /// A table that continues onto the next page appears as two
    /// abutting DocTables. Merge the second into the first when the page adjacency and column
    /// widths agree, dropping a repeated header row the way Word's "repeat header rows" does.
    /// </summary>
    private static void MergeContinuedTables(List<DocBlock> blocks)
    {
        var i = 1;
        while (i < blocks.Count)
        {
            if (blocks[i - 1] is not DocTable a || blocks[i] is not DocTable b || b.Page != a.LastPage + 1 || !SameColumns(a, b))
            {
                i++;
                continue;
            }
            // A continuation of a single row is kept whole; only when more rows follow can its
            // first row be a repeated header.
            var header = a.Cells.Where(c => c.Row == 0).OrderBy(c => c.Col).Select(c => (c.Col, c.ColSpan, c.Text)).ToList();
            var next = b.Cells.Where(c => c.Row == 0).OrderBy(c => c.Col).Select(c => (c.Col, c.ColSpan, c.Text)).ToList();
            // b's first row is dropped only when all of these hold: b has more rows; its row 0
            // matches a's row 0 in columns, spans and text; some header text is non-empty; and no
            // row-0 cell spans rows.
            var drop = b.Rows > 1 && header.SequenceEqual(next) && header.Any(h => h.Text.Length > 0)
                       && b.Cells.Where(c => c.Row == 0).All(c => c.RowSpan == 1) ? 1 : 0;
            // With a.Rows 5 and a dropped header, b's row 1 lands at row 5.
            int shift = a.Rows - drop;
            foreach (var c in b.Cells)
            {
                if (c.Row < drop) continue;
                // Cells keep their own page; cells without one take b's page.
                a.Cells.Add(new DocTableCell
                {
                    Row = c.Row + shift, Col = c.Col, RowSpan = c.RowSpan, ColSpan = c.ColSpan, Text = c.Text,
                    Page = c.Page > 0 ? c.Page : b.Page,
                });
            }
            a.Rows += b.Rows - drop;
            // i is not advanced, so the grown table is tested against the next block and can
            // absorb continuations over several pages.
            blocks.RemoveAt(i);
        }
    }

    private static bool SameColumns(DocTable a, DocTable b)
    {
        if (a.Cols != b.Cols || a.ColumnWidths is not { } wa || b.ColumnWidths is not { } wb) return false;
        for (int c = 0; c < a.Cols; c++)
        {
            // Columns may differ by at most 1.5 points each. A table without widths never merges.
            if (Math.Abs(wa[c] - wb[c]) > 1.5) return false;
        }
        return true;
    }

    // ------------------------------------------------------------------ native pages

    /// <summary>
    /// A page that carries selectable text. Words from the PDF engine are grouped into lines
    /// (block-scoped, so tab columns never fuse) and merged with the layout regions; ruled tables
    /// become structured tables; pictures are cropped from the render.
    /// </summary>
    private List<DocBlock> NativePage(AppPdfDocument.ThreadLocalDocument doc, int page, PageImage img, List<LayoutRegion> regions)
    {
        // Every block records the 1-based page number.
        var pageNo = page + 1;
        var ruledTables = doc.GetRuledTables(page);
        var text = doc.GetPageText(page, true);
        var pageH = doc.GetPageSize(page).Height;
        var tableBoxes = ruledTables.Select(t => Box.Of(t.Bounds)).ToList();

        // Text blocks that coincide with a ruled table's cell are replaced by one entry for the
        // whole table, at the position of its first such block.
        var lines = new List<(Line? line, int table, Box tb)>();
        var consumedTables = new bool[ruledTables.Count];
        if (text is not null)
        {
            var blockNo = 0;
            foreach (var block in text.Blocks)
            {
                // The counter advances before the kind filter, so numbers follow the engine's
                // block order and start at 1.
                blockNo++;
                if (block.Kind != PdfTextBlockKind.Text) continue;
                // Only a text block matching a ruled cell within half a point on all four edges is
                // taken for the table.
                var t = TableOfCellBlock(ruledTables, tableBoxes, Box.Of(block.Bounds));
                if (t >= 0)
                {
                    // The first cell block claims the table's slot; later cell blocks of the same
                    // table are dropped.
                    if (!consumedTables[t])
                    {
                        consumedTables[t] = true;
                        lines.Add((null, t, tableBoxes[t]));
                    }
                    continue;
                }
                foreach (var line in block.Lines)
                {
                    if (string.IsNullOrWhiteSpace(line.Text)) continue;
                    var box = Box.Of(line.Bounds);
                    lines.Add((new Line
                    {
                        Text = line.Text.Trim(), Box = box, Size = FontSize(line, box), Block = blockNo, Chars = line.Chars,
                    }, -1, box));
                }
            }
        }

        var items = lines.Where(u => u.line is not null).Select(u => u.line!).ToList();
        foreach (var item in items) item.Region = BestRegion(regions, item.Box);

        var tableFloor = new DocTable?[regions.Count];
        var region = new RegionUse[regions.Count];
        for (var r = 0; r < regions.Count; r++)
        {
            var rb = Box.Of(regions[r]);
            var inside = items.Where(l => l.Region == r).ToList();
            // The floor of 1 keeps the ratio tests below meaningful for zero-area regions.
            var regionArea = Math.Max(1, rb.Area);
            // This is a sum over ruled tables, so overlapping tables can push it above the region
            // area.
            var tableArea = tableBoxes.Sum(tb => tb.Overlap(rb));
            // If ruled tables cover over 30% of a table region, the region is read as text and the
            // ruled-table path supplies the table. A figure region more than half covered by ruled
            // tables, or text-dense, is also read as text. A table region holding no lines becomes
            // an image.
            region[r] = regions[r].Category switch
            {
                LayoutCategory.Abandon => RegionUse.Skip,
                LayoutCategory.Title => RegionUse.Title,
                LayoutCategory.FigureCaption or LayoutCategory.TableCaption => RegionUse.Caption,
                LayoutCategory.TableFootnote => RegionUse.Footnote,
                LayoutCategory.IsolateFormula => RegionUse.Formula,
                LayoutCategory.Figure => (tableArea <= regionArea * 0.5 && !IsTextDense(inside, rb)) ? RegionUse.Figure : RegionUse.Text,
                LayoutCategory.Table => tableArea > regionArea * 0.3 ? RegionUse.Text
                    : inside.Count == 0 ? RegionUse.Figure : RegionUse.ModelTable,
                _ => RegionUse.Text,
            };

            // Unruled tables: recognize rows and columns from this page alone, and verify every
            // character belonged to a recognized cell.
            if (region[r] == RegionUse.ModelTable)
            {
                tableFloor[r] = ModelTableFromText(img, regions[r], inside, pageNo);
                // A table the model cannot read without leftover characters falls back to
                // paragraphs.
                if (tableFloor[r] is null) region[r] = RegionUse.Text;
            }
        }

        // One ordered stream of paragraphs and pictures. Each consumed piece sits at its own
        // region's reading-order slot; runs of free text are grouped per region, so a single
        // line never orphans between two pictures.
        var stream = new List<(DocBlock block, Box at)>();
        // A region's picture or table is emitted once, even when other content splits its lines
        // into several runs.
        var consumedRegion = new bool[regions.Count];
        {
            var i = 0;
            while (i < lines.Count)
            {
                var u = lines[i];
                if (u.line is null)
                {
                    // Ruled table: its text block, at the reading-order slot of its first line.
                    var rt = FromRuledTable(ruledTables[u.table], pageNo);
                    if (rt is not null) stream.Add((rt, u.tb));
                    i++;
                    continue;
                }
                var runRegion = u.line.Region;
                var j = i + 1;
                // A run ends at a table placeholder or at a change of region. Lines without a
                // region also stop at a new text block, so unrelated blocks do not fuse.
                while (j < lines.Count && lines[j].line is { } nx && nx.Region == runRegion
                                           && !(runRegion < 0 && nx.Block != u.line.Block)) j++;
                var group = lines.GetRange(i, j - i).Select(x => x.line!).ToList();
                i = j;

                var kind = runRegion >= 0 ? region[runRegion] : RegionUse.Text;
                switch (kind)
                {
                    // The run is kept in the stream so that RemovePageFurniture decides whether it
                    // is dropped.
                    case RegionUse.Skip:
                        // Text in regions the layout pass abandons is labelled margin furniture.
                        stream.Add((Furniture(group, PageFurniture.Labeled, pageNo, pageH), group[0].Box));
                        break;
                    // The lines inside the figure are not emitted; the crop stands in for them.
                    case RegionUse.Figure:
                        if (!consumedRegion[runRegion])
                        {
                            var fig = Crop(img, regions[runRegion], pageNo);
                            if (fig is not null) stream.Add((fig, Box.Of(regions[runRegion])));
                        }
                        consumedRegion[runRegion] = true;
                        break;
                    case RegionUse.ModelTable:
                        if (!consumedRegion[runRegion])
                            stream.Add((tableFloor[runRegion]!, Box.Of(regions[runRegion])));
                        consumedRegion[runRegion] = true;
                        break;
                    // The guard covers all three kinds. Title and Formula runs in the margin go
                    // through the default branch.
                    case RegionUse.Text or RegionUse.Caption or RegionUse.Footnote when InMargin(group, pageH):
                        stream.Add((Furniture(group, PageFurniture.Margin, pageNo, pageH), group[0].Box));
                        break;
                    default:
                        // Every paragraph of the run takes the run's first line box as its
                        // position.
                        foreach (var block in TextBlocks(group, kind, pageNo))
                            stream.Add((block, group[0].Box));
                        break;
                }
            }

            // A figure region no line fell into still ships as an image, placed before the first
            // block below it that overlaps it horizontally.
            for (var r = 0; r < regions.Count; r++)
            {
                if (region[r] != RegionUse.Figure || consumedRegion[r]) continue;
                var rb = Box.Of(regions[r]);
                var fig = Crop(img, regions[r], pageNo);
                if (fig is null) continue;
                // The stream is in emit order, not sorted by height. This finds the first emitted
                // block whose top is at most a point above the region and that shares some
                // horizontal extent with it.
                var at = stream.FindIndex(o => o.at.Y0 >= rb.Y0 - 1 && Math.Min(o.at.X1, rb.X1) > Math.Max(o.at.X0, rb.X0));
                // If nothing lies below it, the figure goes to the end of the page.
                if (at < 0) stream.Add((fig, rb));
                else stream.Insert(at, (fig, rb));
            }
        }

        return stream.Select(o => o.block).ToList();
    }

    private static int TableOfCellBlock(IReadOnlyList<PdfTable> tables, List<Box> tableBoxes, Box block)
    {
        const double Tol = 0.5;
        for (var t = 0; t < tables.Count; t++)
        {
            // This is a cheap reject: only tables holding the block's centre are searched cell by
            // cell.
            if (!tableBoxes[t].Contains(block.Cx, block.Cy)) continue;
            foreach (var cell in tables[t].Cells)
            {
                var cb = Box.Of(cell.Bounds);
                if (Math.Abs(cb.X0 - block.X0) < Tol && Math.Abs(cb.Y0 - block.Y0) < Tol
                    && Math.Abs(cb.X1 - block.X1) < Tol && Math.Abs(cb.Y1 - block.Y1) < Tol) return t;
            }
        }
        return -1;
    }

    private static double FontSize(PdfTextLine line, Box box)
    {
        // This takes the median glyph size (the upper one for even counts), ignoring zero sizes
        // and whitespace glyphs. A 12-point-high line with no sized glyph gets 10.
        var sizes = line.Chars.Where(c => c.Size > 0 && !string.IsNullOrWhiteSpace(c.Text))
            .Select(c => (double)c.Size).OrderBy(s => s).ToList();
        // Lines without a sized glyph fall back to the line height.
        return sizes.Count > 0 ? sizes[sizes.Count / 2] : box.H / 1.2;
    }

    private static int BestRegion(List<LayoutRegion> regions, Box line)
    {
        int best = -1;
        // A region must cover more than 40% of the line's area, so a line of area 100 needs an
        // overlap above 40. If no region does, the result is -1.
        double bestOverlap = Math.Max(1e-6, line.Area * 0.4);
        double bestArea = double.MaxValue;
        for (var i = 0; i < regions.Count; i++)
        {
            var rb = Box.Of(regions[i]);
            var o = rb.Overlap(line);
            // Equal overlaps, within 1e-6, go to the smaller region.
            if (o > bestOverlap + 1e-6 || (Math.Abs(o - bestOverlap) <= 1e-6 && best >= 0 && rb.Area < bestArea))
            {
                best = i;
                bestOverlap = o;
                bestArea = rb.Area;
            }
        }
        return best;
    }

    /// <summary>
    /// A region is dense when it holds at least 3 lines whose boxes cover over 30% of its area.
    /// </summary>
    private static bool IsTextDense(List<Line> inside, Box region)
        => inside.Count >= 3 && inside.Sum(l => l.Box.Area) / Math.Max(1, region.Area) > 0.3;

    /// <summary>
    /// Converts one detected bordered table into a structured table: one cell per grid cell
    /// with exact ruled coordinates. A table whose cells are all empty is not exported.
    /// </summary>
    private static DocTable? FromRuledTable(PdfTable t, int pageNo)
    {
        // A ruled table with no grid or no text exports nothing.
        if (t.Rows <= 0 || t.Cols <= 0 || t.Cells.All(c => string.IsNullOrWhiteSpace(c.Text))) return null;
        var widths = new double[t.Cols];
        foreach (var c in t.Cells)
        {
            // Widths come from single-column cells only, taking the widest per column. A column
            // without such a cell leaves ColumnWidths null, so the table never merges across
            // pages.
            if (c.ColSpan == 1 && c.Col >= 0 && c.Col < t.Cols) widths[c.Col] = Math.Max(widths[c.Col], Box.Of(c.Bounds).W);
        }
        var table = new DocTable
        {
            Page = pageNo,
            Rows = t.Rows,
            Cols = t.Cols,
            Cells = t.Cells.Select(c => new DocTableCell
            {
                Row = c.Row, Col = c.Col, RowSpan = c.RowSpan, ColSpan = c.ColSpan, Text = CellText(c.Text),
            }).ToList(),
            ColumnWidths = widths.All(w => w > 0) ? widths : null,
        };
        JoinWrappedRows(table);
        return table;
    }

    /// <summary>
    /// Folds a wrapped text row back into the row above it. A row folds only when every filled
    /// cell continues a filled cell directly above it and at least one of them joins into a
    /// single line.
    /// </summary>
    private static void JoinWrappedRows(DocTable t)
    {
        for (var r = 1; r < t.Rows; r++)
        {
            var cells = t.Cells.Where(c => c.Row == r).ToList();
            var filled = cells.Where(c => c.Text.Length > 0).ToList();
            // Rows holding a vertically spanning cell, and rows with no text, never fold.
            bool any = false, ok = filled.Count > 0 && cells.All(c => c.RowSpan == 1);
            var merges = new List<(DocTableCell cur, string text)>();
            foreach (var c in filled)
            {
                if (!ok) break;
                // The cell above must have the same column and span and must not span rows itself.
                var prev = t.Cells.FirstOrDefault(a => a.Row == r - 1 && a.Col == c.Col && a.ColSpan == c.ColSpan && a.RowSpan == 1);
                if (prev is null || prev.Text.Length == 0) { ok = false; break; }
                var m = OcrTable.ExportCellText(prev.Text + "\n" + c.Text);
                // Only this path sets any, so first-column joins alone never fold a row.
                if (m.IndexOf('\n') < 0) { any = true; merges.Add((prev, m)); continue; }
                // In the first column a continuation without digits still folds in, joined like
                // wrapped paragraph text.
                if (c.Col == 0 && !c.Text.Any(char.IsDigit))
                {
                    merges.Add((prev, JoinLines([new Line { Text = prev.Text }, new Line { Text = c.Text }])));
                    continue;
                }
                // Any other filled cell that stays multi-line keeps the whole row.
                ok = false;
            }
            if (!ok || !any) continue;
            foreach (var (prev, m) in merges)
            {
                var j = t.Cells.IndexOf(prev);
                t.Cells[j] = new DocTableCell
                {
                    Row = prev.Row, Col = prev.Col, RowSpan = prev.RowSpan, ColSpan = prev.ColSpan, Text = m, Page = prev.Page,
                };
            }
            // The folded row is removed, empty cells included, before the rows below shift up by
            // one.
            t.Cells.RemoveAll(c => c.Row == r);
            for (var i = 0; i < t.Cells.Count; i++)
            {
                // Cells above that span into the removed row lose one row of span.
                var c = t.Cells[i];
                if (c.Row > r) t.Cells[i] = new DocTableCell { Row = c.Row - 1, Col = c.Col, RowSpan = c.RowSpan, ColSpan = c.ColSpan, Text = c.Text, Page = c.Page };
                else if (c.Row + c.RowSpan > r) t.Cells[i] = new DocTableCell { Row = c.Row, Col = c.Col, RowSpan = c.RowSpan - 1, ColSpan = c.ColSpan, Text = c.Text, Page = c.Page };
            }
            t.Rows--;
            // The row that moved up is re-tested against the merged row, so a cell wrapped over
            // several rows folds step by step.
            r--;
        }
    }

    /// <summary>
    /// Reads an unruled table straight from the page's text: the table model's cell boxes give
    /// the rows and columns, and each character's centre decides its cell. If any character
    /// lands outside every cell the table is not exported and the text stays as paragraphs.
    /// </summary>
    private DocTable? ModelTableFromText(PageImage img, LayoutRegion region, List<Line> lines, int pageNo)
    {
        if (_table is null || !_table.IsAvailable || lines.Count == 0) return null;
        double s = img.Scale;
        // Region coordinates are in points; the model works on render pixels.
        var cells = _table.RecognizeSync(img.Pixels, img.Width, img.Height, region.X * s, region.Y * s, region.W * s, region.H * s, null);
        // Fewer than 4 cells is not taken as a table.
        if (cells.Count < 4) return null;

        var texts = new StringBuilder[cells.Count];
        var lastLine = new int[cells.Count];
        int chars = 0, slotted = 0;
        for (var li = 0; li < lines.Count; li++)
        {
            var cs = lines[li].Chars;
            if (cs is null) return null; // Geometry-less line: placement cannot be verified here.
            int open = -1;
            foreach (var c in cs)
            {
                if (string.IsNullOrEmpty(c.Text)) continue;
                // A space goes to the cell of the previous character. After an unslotted character
                // it is dropped.
                if (string.IsNullOrWhiteSpace(c.Text)) { if (open >= 0) texts[open].Append(' '); continue; }
                chars++;
                // The character centre is in points, scaled to the pixel grid the cells use.
                var cx = (c.QuadX0 + c.QuadX1) / 2f * s;
                var cy = (c.QuadY0 + c.QuadY1) / 2f * s;
                // Where cells overlap, the first one listed wins.
                var k = cells.FindIndex(cell => cx >= cell.X && cx <= cell.X + cell.W && cy >= cell.Y && cy <= cell.Y + cell.H);
                open = k;
                if (k < 0) continue;
                slotted++;
                texts[k] ??= new StringBuilder();
                // Characters from a different line start a new line in the cell.
                if (texts[k].Length > 0 && lastLine[k] != li) texts[k].Append('\n');
                lastLine[k] = li;
                texts[k].Append(c.Text);
            }
        }
        // Every non-space character must land in a cell, or the region stays text.
        if (chars == 0 || slotted < chars) return null;

        // Grid size comes from the farthest cell extents, and both sides must reach 2.
        var rows = cells.Max(c => c.Row + c.RowSpan);
        var cols = cells.Max(c => c.Col + c.ColSpan);
        if (rows < 2 || cols < 2) return null;
        var widths = new double[cols];
        foreach (var c in cells)
        {
            // Widths go back to points, the unit SameColumns compares.
            if (c.ColSpan == 1 && c.Col < cols) widths[c.Col] = Math.Max(widths[c.Col], c.W / s);
        }
        // Cells without text stay part of the grid as empty cells.
        return new DocTable
        {
            Page = pageNo,
            Rows = rows,
            Cols = cols,
            Cells = cells.Select((c, k) => new DocTableCell
            {
                Row = c.Row, Col = c.Col, RowSpan = c.RowSpan, ColSpan = c.ColSpan, Text = CellText(texts[k]?.ToString() ?? ""),
            }).ToList(),
            ColumnWidths = widths.All(w => w > 0) ? widths : null,
        };
    }

    /// <summary>Image-only page: words come from the OCR engine and are grouped by the same rules.</summary>
    private List<DocBlock> ScannedPage(int page, PageImage img, List<LayoutRegion> regions)
    {
        var pageNo = page + 1;
        var ocr = _ocrProvider(page);
        if (ocr is null)
        {
            // No text layer and no OCR: keep the page as a full-page image so nothing is lost.
            var whole = new LayoutRegion { X = 0, Y = 0, W = img.Width / img.Scale, H = img.Height / img.Scale };
            var fig = Crop(img, whole, pageNo);
            return fig is null ? [] : [fig];
        }

        var items = ocr.Words
            .Where(w => !string.IsNullOrWhiteSpace(w.Text))
            .Select(w =>
            {
                var box = new Box(w.X, w.Y, w.X + w.W, w.Y + w.H);
                // OCR gives no font size, so the word height stands in, including for heading
                // sizes.
                return new Line { Text = w.Text.Trim(), Box = box, Size = w.H };
            })
            .ToList();
        foreach (var it in items) it.Region = BestRegion(regions, it.Box);

        // This is a copy, so synthesized regions do not touch the caller's list.
        var list = regions.ToList();

        // Lines the layout pass found no region for are grouped into synthesized plain-text
        // regions; otherwise whole paragraphs would be split per word.
        var orphans = items.Where(l => l.Region < 0).ToList();
        // Each synthesized region holds exactly one visual line of orphan words.
        foreach (var group in GroupIntoLines(orphans))
        {
            var bbox = group.Aggregate(group[0].Box, (acc, l) => Union(acc, l.Box));
            list.Add(new LayoutRegion { Category = LayoutCategory.PlainText, X = bbox.X0, Y = bbox.Y0, W = bbox.W, H = bbox.H });
            foreach (var l in group) l.Region = list.Count - 1;
        }

        var result = new List<DocBlock>();
        foreach (var r in OrderRegions(list))
        {
            var region = list[r];
            var inside = items.Where(l => l.Region == r).ToList();
            switch (region.Category)
            {
                // Execution falls through to the text path below.
                case LayoutCategory.Figure when IsTextDense(inside, Box.Of(region)):
                    break; // A text-dense figure is read as text.
                case LayoutCategory.Figure:
                {
                    var fig = Crop(img, region, pageNo);
                    if (fig is not null) result.Add(fig);
                    continue;
                }
                // A table the model cannot read falls through and is read as text.
                case LayoutCategory.Table when ModelTableFromWords(img, region, inside, pageNo) is { } recognized:
                    result.Add(recognized);
                    continue;
                case LayoutCategory.Abandon:
                    continue;
            }
            if (inside.Count == 0) continue;

            var kind = region.Category switch
            {
                LayoutCategory.Title => RegionUse.Title,
                LayoutCategory.FigureCaption or LayoutCategory.TableCaption => RegionUse.Caption,
                LayoutCategory.TableFootnote => RegionUse.Footnote,
                LayoutCategory.IsolateFormula => RegionUse.Formula,
                _ => RegionUse.Text,
            };
            // Words are built into visual lines before paragraph splitting.
            var lines = GroupIntoLines(inside).Select(MergeLine).ToList();
            result.AddRange(TextBlocks(lines, kind, pageNo));
        }

        return result;
    }

    /// <summary>
    /// Reads one unruled table straight off the page: the table model supplies the cell grid,
    /// the OCR supplies the words. Each word's centre decides its cell; a word outside every
    /// cell rejects the table.
    /// </summary>
    private DocTable? ModelTableFromWords(PageImage img, LayoutRegion region, List<Line> words, int pageNo)
    {
        if (_table is null || !_table.IsAvailable || words.Count == 0) return null;
        double s = img.Scale;
        var cells = _table.RecognizeSync(img.Pixels, img.Width, img.Height, region.X * s, region.Y * s, region.W * s, region.H * s, null);
        if (cells.Count < 4) return null;
        var parts = new List<Line>[cells.Count];
        foreach (var w in words)
        {
            // The word centre is scaled to pixels to match the cell boxes.
            var cx = w.Box.Cx * s;
            var cy = w.Box.Cy * s;
            var i = cells.FindIndex(c => cx >= c.X && cx <= c.X + c.W && cy >= c.Y && cy <= c.Y + c.H);
            if (i < 0) return null; // Unslotted text: the parsed cells are suspect.
            (parts[i] ??= []).Add(w);
        }
        var rows = cells.Max(c => c.Row + c.RowSpan);
        var cols = cells.Max(c => c.Col + c.ColSpan);
        if (rows < 2 || cols < 2) return null;
        var widths = new double[cols];
        foreach (var c in cells)
        {
            if (c.ColSpan == 1 && c.Col < cols) widths[c.Col] = Math.Max(widths[c.Col], c.W / s);
        }
        // A parsed cell that found no words stays as an empty cell.
        return new DocTable
        {
            Page = pageNo,
            Rows = rows,
            Cols = cols,
            Cells = cells.Select((c, i) => new DocTableCell
            {
                Row = c.Row, Col = c.Col, RowSpan = c.RowSpan, ColSpan = c.ColSpan,
                Text = parts[i] is null ? "" : CellText(string.Join("\n", GroupIntoLines(parts[i]).Select(l => MergeLine(l).Text))),
            }).ToList(),
            ColumnWidths = widths.All(w => w > 0) ? widths : null,
        };
    }

    /// <summary>Groups lines into paragraphs and emits heading/paragraph blocks for one region.</summary>
    private static IEnumerable<DocBlock> TextBlocks(List<Line> group, RegionUse kind, int pageNo)
    {
        if (group.Count == 0) yield break;
        if (kind == RegionUse.Title)
        {
            var text = JoinLines(group);
            // A title of at most 120 characters over at most 4 lines counts as a heading, sized by
            // the median line size.
            if (text.Length <= 120 && group.Count <= 4)
            {
                var sizes = group.Select(l => l.Size).OrderBy(x => x).ToList();
                yield return new DocHeading { Page = pageNo, Text = text, FontSize = sizes[sizes.Count / 2] };
                yield break;
            }
            kind = RegionUse.Text; // A long title region is read as body text.
        }

        var pkind = kind switch
        {
            RegionUse.Caption => DocParagraphKind.Caption,
            RegionUse.Footnote => DocParagraphKind.Footnote,
            RegionUse.Formula => DocParagraphKind.Formula,
            _ => DocParagraphKind.Body,
        };
        foreach (var paragraph in SplitParagraphs(group))
        {
            var text = JoinLines(paragraph);
            if (text.Length == 0) continue;
            yield return new DocParagraph { Page = pageNo, Text = text, Kind = pkind };
        }
    }

    // ------------------------------------------------------------------ grouping

    private static List<List<Line>> GroupIntoLines(List<Line> items)
    {
        var lines = new List<List<Line>>();
        List<Line>? cur = null;
        double curTop = 0, curBottom = 0;
        // Sorting top to bottom, then left to right, means each line band starts at its topmost
        // word.
        foreach (var it in items.OrderBy(x => x.Box.Y0).ThenBy(x => x.Box.X0))
        {
            var overlap = cur is null ? 0 : Math.Min(curBottom, it.Box.Y1) - Math.Max(curTop, it.Box.Y0);
            // A word joins the line when the vertical overlap exceeds half the smaller of band and
            // word height. Band 10–20 and word 14–26 overlap by 6, which is above 5, so they join.
            if (cur is not null && overlap > Math.Min(curBottom - curTop, it.Box.H) * 0.5)
            {
                cur.Add(it);
                // The line band must follow the whole group, not only its first word: a tall glyph
                // otherwise stops matching any word later in the line.
                curTop = Math.Min(curTop, it.Box.Y0);
                curBottom = Math.Max(curBottom, it.Box.Y1);
            }
            else
            {
                cur = [it];
                lines.Add(cur);
                curTop = it.Box.Y0;
                curBottom = it.Box.Y1;
            }
        }
        // Within a line, order is left to right regardless of top.
        foreach (var line in lines) line.Sort((a, b) => a.Box.X0.CompareTo(b.Box.X0));
        return lines;
    }

    private static Line MergeLine(List<Line> parts)
    {
        var sb = new StringBuilder();
        foreach (var p in parts)
        {
            // A space goes between parts only when neither side is CJK.
            if (sb.Length > 0 && p.Text.Length > 0 && !IsCjk(sb[^1]) && !IsCjk(p.Text[0])) sb.Append(' ');
            sb.Append(p.Text);
        }
        var box = parts.Aggregate(parts[0].Box, (acc, l) => Union(acc, l.Box));
        return new Line { Text = sb.ToString(), Box = box, Size = parts.Max(p => p.Size), Region = parts[0].Region };
    }

    private static Box Union(Box a, Box b) => new(Math.Min(a.X0, b.X0), Math.Min(a.Y0, b.Y0), Math.Max(a.X1, b.X1), Math.Max(a.Y1, b.Y1));

    /// <summary>
    /// Reading order across a whole page: column bands by horizontal overlap, cut into slices by
    /// regions wider than 60% of the page, abandoned regions excluded.
    /// </summary>
    private static List<int> OrderRegions(List<LayoutRegion> regions)
    {
        var order = Enumerable.Range(0, regions.Count).Where(i => regions[i].Category != LayoutCategory.Abandon).ToList();
        if (order.Count <= 1) return order;

        // The extent comes from the regions, not the page size.
        double pageL = order.Min(i => regions[i].X), pageR = order.Max(i => regions[i].X + regions[i].W);
        var bands = new List<(double L, double R, List<int> items)>();
        // Regions up to 60% of that width form column bands.
        var columns = order.Where(i => regions[i].W <= (pageR - pageL) * 0.6).OrderBy(i => regions[i].X);
        foreach (var i in columns)
        {
            double l = regions[i].X, r = l + regions[i].W;
            var k = bands.FindIndex(c =>
            {
                var ov = Math.Min(r, c.R) - Math.Max(l, c.L);
                var narrow = Math.Min(r - l, c.R - c.L);
                // A region joins a band when the overlap exceeds 30% of the narrower width; the
                // band then widens to cover both.
                return narrow > 0 && ov > 0.3 * narrow;
            });
            if (k < 0) bands.Add((l, r, [i]));
            else
            {
                var c = bands[k];
                c.items.Add(i);
                bands[k] = (Math.Min(c.L, l), Math.Max(c.R, r), c.items);
            }
        }
        bands.Sort((a, b) => a.L.CompareTo(b.L));

        // Wider regions cut the page into horizontal slices.
        var spanning = order.Where(i => regions[i].W > (pageR - pageL) * 0.6).OrderBy(i => regions[i].Y).ToList();
        var result = new List<int>();
        double from = double.MinValue;
        // The -1 sentinel closes the slice below the last spanning region.
        foreach (var stop in spanning.Append(-1))
        {
            double to = stop >= 0 ? regions[stop].Y : double.MaxValue;
            foreach (var (_, _, items) in bands)
            {
                // Within a slice, bands go left to right and each band top to bottom. A region
                // starting exactly at a spanning region's top falls into the next slice.
                result.AddRange(items.Where(i => regions[i].Y >= from && regions[i].Y < to).OrderBy(i => regions[i].Y));
            }
            if (stop >= 0) { result.Add(stop); from = regions[stop].Y; }
        }
        return result;
    }

    /// <summary>Splits one region's lines into paragraphs on the layout heuristics.</summary>
    private static List<List<Line>> SplitParagraphs(List<Line> lines)
    {
        var result = new List<List<Line>>();
        if (lines.Count == 0) return result;
        var heights = lines.Select(l => l.Box.H).OrderBy(x => x).ToList();
        var medH = heights[heights.Count / 2];
        var deltas = new List<double>();
        for (int i = 1; i < lines.Count; i++)
        {
            // These are top-to-top distances; lines out of vertical order are left out.
            var d = lines[i].Box.Y0 - lines[i - 1].Box.Y0;
            if (d > 0) deltas.Add(d);
        }
        deltas.Sort();
        // With a single line the default is 1.2 line heights.
        var medDelta = deltas.Count > 0 ? deltas[deltas.Count / 2] : medH * 1.2;
        var left = lines.Min(l => l.Box.X0);
        var maxRight = lines.Max(l => l.Box.X1);
        var leftTol = Math.Max(2, medH * 0.5);
        var centerTol = Math.Max(2, medH * 0.6);
        var ragTol = Math.Max(4, medH * 1.5);
        // At least 3 lines, with 70% of them reaching the right edge. In such a block, a line
        // ending more than ragTol short of that edge ends a paragraph.
        var ragged = lines.Count >= 3 && lines.Count(l => l.Box.X1 >= maxRight - leftTol) >= lines.Count * 0.7;

        var cur = new List<Line> { lines[0] };
        for (int i = 1; i < lines.Count; i++)
        {
            var prev = lines[i - 1].Box;
            var box = lines[i].Box;
            var gap = box.Y0 - prev.Y0;
            var centered = Math.Abs((box.X0 + box.X1) - (prev.X0 + prev.X1)) / 2 < centerTol;
            // With medDelta 14 and medH 10, a gap must exceed 21 to split.
            bool split = gap > medDelta * 1.5 && gap > medH * 1.2
                // An indented line that is not centred under the previous one opens a new
                // paragraph, unless the previous line starts a list item.
                || (box.X0 > left + centerTol && box.X0 > prev.X0 + centerTol && !centered && !ListMarker.IsMatch(lines[i - 1].Text))
                || ListMarker.IsMatch(lines[i].Text)
                || (ragged && prev.X1 < maxRight - ragTol)
                || lines[i].Size > lines[i - 1].Size * 1.3
                || lines[i].Size * 1.3 < lines[i - 1].Size
                || gap < -(medH * 0.5) // Higher than the predecessor: inset mark.
                || box.X0 >= prev.X1 // Starts right of where the previous line ends.
                || box.X1 <= prev.X0; // Fully left of the previous line: a table-cell line break.
            if (split) { result.Add(cur); cur = []; }
            cur.Add(lines[i]);
        }
        result.Add(cur);
        return result;
    }

    private static string JoinLines(List<Line> lines)
    {
        // The CJK decision is made once for the whole group.
        var cjk = IsCjkText(lines);
        var sb = new StringBuilder();
        foreach (var l in lines)
        {
            var t = l.Text.Trim();
            if (t.Length == 0) continue;
            if (sb.Length > 0)
            {
                var last = sb[^1];
                var first = t[0];
                if (last == '-' && sb.Length >= 2 && IsLatinLetter(sb[^2]) && char.IsLower(first))
                    sb.Length--; // Re-join words hyphenated across a line break.
                else if (cjk ? IsLatinLetter(last) && IsLatinLetter(first)
                             : !IsCjk(last) && !IsCjk(first)) // CJK text carries no spaces; Latin words do.
                    sb.Append(' ');
            }
            sb.Append(t);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Normalizes raw cell text into display lines. Lines the cell-text rules fold into one are
    /// returned as such; when any line holds digits and no CJK the lines are kept apart;
    /// otherwise all lines are joined by the same wrap-glue rules the paragraph path uses.
    /// </summary>
    internal static string CellText(string raw)
    {
        // Carriage returns are removed, lines trimmed and blank lines dropped.
        var rows = raw.Replace("\r", "").Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        if (rows.Count <= 1) return rows.Count == 1 ? rows[0] : "";
        var backtick = OcrTable.ExportCellText(string.Join("\n", rows));
        if (backtick.IndexOf('\n') < 0) return backtick;
        // If any line has digits and no CJK, the rows stay apart as returned.
        if (rows.Any(p => p.Any(char.IsDigit) && !p.Any(IsCjk))) return backtick;
        return JoinLines(rows.Select(p => new Line { Text = p }).ToList());
    }

    private static bool IsCjkText(List<Line> lines)
    {
        int cjk = 0, latin = 0;
        foreach (var l in lines)
        {
            var t = l.Text;
            for (int i = 0; i < t.Length; i++)
            {
                var c = t[i];
                if (IsCjk(c)) cjk++;
                else if (char.IsLetter(c)) latin++;
            }
        }
        // Text counts as CJK when at least 20% of its letters are CJK: 3 CJK letters with 10 Latin
        // gives 3 ≥ 2.6.
        return cjk > 0 && cjk >= (cjk + latin) * 0.2;
    }

    /// <summary>
    /// Everything below U+0250 is Basic Latin through Latin Extended-B.
    /// </summary>
    private static bool IsLatinLetter(char c) => c < 0x0250 && char.IsLetter(c);

    /// <summary>
    /// Halfwidth and fullwidth forms are included, so fullwidth punctuation and letters count as
    /// CJK and get no spaces.
    /// </summary>
    private static bool IsCjk(char c) =>
        (c >= 0x2E80 && c <= 0x9FFF) || (c >= 0xF900 && c <= 0xFAFF) || (c >= 0xFF00 && c <= 0xFFEF);

    // ------------------------------------------------------------------ images

    private sealed record PageImage(byte[] Pixels, int Width, int Height, double Scale);

    /// <summary>Crops a region out of the page render as a lossless PNG.</summary>
    private static DocImage? Crop(PageImage img, LayoutRegion r, int pageNo)
    {
        double s = img.Scale;
        // Floor and ceiling keep partly covered pixels; both edges are clamped to the render.
        int x = Math.Max(0, (int)Math.Floor(r.X * s));
        int y = Math.Max(0, (int)Math.Floor(r.Y * s));
        int x2 = Math.Min(img.Width, (int)Math.Ceiling((r.X + r.W) * s));
        int y2 = Math.Min(img.Height, (int)Math.Ceiling((r.Y + r.H) * s));
        int w = x2 - x, h = y2 - y;
        // Crops under 8 pixels on either side are dropped.
        if (w < 8 || h < 8) return null;

        const int bytesPerPixel = 4; // BGRA32
        int stride = w * bytesPerPixel;
        var crop = new byte[stride * h];
        for (int row = 0; row < h; row++)
        {
            // The source offset treats the render as tightly packed BGRA32 rows, Width*4 bytes
            // apart.
            Buffer.BlockCopy(img.Pixels, ((y + row) * img.Width + x) * bytesPerPixel, crop, row * stride, stride);
        }
        var bs = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, crop, stride);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bs));
        using var ms = new System.IO.MemoryStream();
        enc.Save(ms);
        // The render scale maps pixels back to points, so the crop exports at page-point size.
        return new DocImage { Page = pageNo, Png = ms.ToArray(), PixelWidth = w, PixelHeight = h, WidthPt = w / s, HeightPt = h / s };
    }

    // ------------------------------------------------------------------ geometry

    private readonly record struct Box(double X0, double Y0, double X1, double Y1)
    {
        public double W => Math.Max(0, X1 - X0);
        public double H => Math.Max(0, Y1 - Y0);
        public double Area => W * H;
        public double Cx => (X0 + X1) / 2;
        public double Cy => (Y0 + Y1) / 2;

        /// <summary>
        /// Corners are normalised so a box with swapped corners still has a positive size.
        /// </summary>
        public static Box Of(PdfBox b) => new(Math.Min(b.X0, b.X1), Math.Min(b.Y0, b.Y1), Math.Max(b.X0, b.X1), Math.Max(b.Y0, b.Y1));

        public static Box Of(LayoutRegion r) => new(r.X, r.Y, r.X + r.W, r.Y + r.H);

        public double Overlap(Box o) =>
            Math.Max(0, Math.Min(X1, o.X1) - Math.Max(X0, o.X0)) * Math.Max(0, Math.Min(Y1, o.Y1) - Math.Max(Y0, o.Y0));

        public bool Contains(double x, double y) => x >= X0 && x <= X1 && y >= Y0 && y <= Y1;
    }

    private sealed class Line
    {
        public Box Box;
        public double Size;
        public int Block;
        public IReadOnlyList<PdfTextChar>? Chars;
        public string Text = "";
        /// <summary>
        /// -1 means no layout region.
        /// </summary>
        public int Region = -1;
    }

    private enum RegionUse
    {
        Text = 0,
        Title = 1,
        Caption = 2,
        Footnote = 3,
        Formula = 4,
        Skip = 5,
        Figure = 6,
        ModelTable = 7,
    }
}
