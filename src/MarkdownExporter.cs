/*
 * Converts a PDF into a single Markdown file page by page. Each page is rendered to pixels, its
 * layout regions are analysed and put into reading order, and text tokens are gathered from native
 * characters or, for image pages, from OCR words. Each region then becomes a Markdown table, a PNG
 * image link, a heading, an italic caption or a paragraph, all appended to one builder. Region
 * coordinates are multiplied by scale to address pixels, and table cell pixels are divided by
 * scale to match token coordinates. The file is written only after every page finishes, as UTF-8
 * without a byte order mark.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media.Imaging;

namespace PdfAnnotator;

/// <summary>
/// 版面分析 → Markdown 导出。逐页：AnalyzeAsync → 区域排序（多栏 + 阅读顺序）
/// → 区域内取 OCR 词/原生文字拼文本 → 表格区结构识别 → 图区裁图存 PNG。
/// </summary>
public class MarkdownExporter
{
    private readonly LayoutAnalysisService _layout;
    private readonly TableStructureService _table;
    private readonly Func<int, OcrPageData> _ocrProvider;

    public MarkdownExporter(LayoutAnalysisService layout, TableStructureService table,
        Func<int, OcrPageData> ocrProvider)
    {
        _layout = layout;
        _table = table;
        _ocrProvider = ocrProvider;
    }

    public async Task ExportAsync(string filePath, int pageCount, string outPath,
        Action<int, int>? progress, CancellationToken token)
    {
        // Images go into a sibling folder named after the output file: "notes/paper.md" gives
        // "notes/paper_images".
        string imgDir = Path.Combine(Path.GetDirectoryName(outPath) ?? ".",
            Path.GetFileNameWithoutExtension(outPath) + "_images");
        // The folder is created on the first figure, so an export without figures creates no
        // folder.
        bool imgDirCreated = false;
        var sb = new StringBuilder();
        using var doc = new AppPdfDocument.ThreadLocalDocument(filePath);

        for (int page = 0; page < pageCount; page++)
        {
            token.ThrowIfCancellationRequested();

            byte[] pixels;
            int w, h;
            double scale;
            // A page that fails to render is logged and skipped, but progress is still reported so
            // the count reaches pageCount.
            try { (pixels, w, h, scale) = doc.RenderForOcr(page, 2048); }
            catch (Exception ex) { Logger.Log($"[导出] 第 {page + 1} 页渲染失败: {ex.Message}"); progress?.Invoke(page + 1, pageCount); continue; }

            var regions = OrderRegions(await _layout.AnalyzeAsync(pixels, w, h, scale).ConfigureAwait(false));

            // 文字 token：有文字层的页取原生逐字，图片页取 OCR 词
            var tokens = new List<Token>();
            // Native characters are marked CharLevel so BuildText joins them without inserted
            // spaces.
            if (!doc.IsImagePage(page))
            {
                foreach (var ch in doc.GetTextCharacters(page))
                    tokens.Add(new Token
                    {
                        X = ch.Bounds.X, Y = ch.Bounds.Y, W = ch.Bounds.Width, H = ch.Bounds.Height,
                        Text = ch.Character.ToString(), CharLevel = true
                    });
            }
            else
            {
                var ocr = _ocrProvider(page);
                // With no OCR data the page has no tokens, so text regions produce nothing while
                // tables and figures are still exported.
                if (ocr != null)
                    foreach (var word in ocr.Words)
                        tokens.Add(new Token { X = word.X, Y = word.Y, W = word.W, H = word.H, Text = word.Text });
            }

            // The median plain-text height is the baseline for choosing heading level below.
            double bodyH = MedianHeight(regions);

            foreach (var r in regions)
            {
                token.ThrowIfCancellationRequested();
                switch (r.Category)
                {
                    case LayoutCategory.Table:
                        var md = BuildTable(pixels, w, h, scale, r, tokens);
                        if (!string.IsNullOrEmpty(md)) { sb.Append(md); sb.Append('\n'); }
                        break;
                    case LayoutCategory.Figure:
                        try
                        {
                            if (!imgDirCreated) { Directory.CreateDirectory(imgDir); imgDirCreated = true; }
                            string imgName = $"p{page + 1}_fig{Math.Round(r.X)}_{Math.Round(r.Y)}.png";
                            SaveCrop(pixels, w, h, r.X * scale, r.Y * scale, r.W * scale, r.H * scale,
                                Path.Combine(imgDir, imgName));
                            // Only spaces in the folder name are escaped as %20, so a folder name
                            // with spaces still forms a valid Markdown link.
                            string rel = Path.GetFileName(imgDir).Replace(" ", "%20") + "/" + imgName;
                            sb.Append($"![]({rel})").Append("\n\n");
                        }
                        catch (Exception ex) { Logger.Log($"[导出] 图导出失败(页 {page + 1}): {ex.Message}"); }
                        break;
                    case LayoutCategory.Abandon:
                        break;
                    default:
                        var text = BuildText(tokens, r.X, r.Y, r.W, r.H);
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            text = text.Trim();
                            if (r.Category == LayoutCategory.Title)
                            {
                                // A title taller than 1.5 times the median body height gets "# ",
                                // otherwise "## ": with bodyH 20, H 32 gives "# " and H 28 gives
                                // "## "; with no plain-text regions bodyH is 0 and every title
                                // gets "## ".
                                string prefix = bodyH > 0 && r.H > bodyH * 1.5 ? "# " : "## ";
                                sb.Append(prefix).Append(text).Append("\n\n");
                            }
                            else if (r.Category == LayoutCategory.FigureCaption ||
                                     r.Category == LayoutCategory.TableCaption ||
                                     r.Category == LayoutCategory.TableFootnote ||
                                     r.Category == LayoutCategory.FormulaCaption)
                            {
                                sb.Append('*').Append(text).Append("*\n\n");
                            }
                            else
                            {
                                sb.Append(text).Append("\n\n");
                            }
                        }
                        break;
                }
            }

            // The document cache is cleared after each page.
            doc.ClearCache();
            progress?.Invoke(page + 1, pageCount);
        }

        // Trailing whitespace is trimmed and exactly one newline ends the file.
        File.WriteAllText(outPath, sb.ToString().TrimEnd() + "\n", new UTF8Encoding(false));
    }

    /// <summary>
    /// 多栏阅读顺序：去掉 Abandon 区域后，按水平区间重叠把区域聚成列，
    /// 列按左边界从左到右排列，列内按 Y 从上到下。
    /// </summary>
    private static List<LayoutRegion> OrderRegions(List<LayoutRegion> regions)
    {
        // Abandon regions are removed here, so they never reach the export loop.
        var actionable = regions.Where(r => r.Category != LayoutCategory.Abandon).ToList();
        if (actionable.Count <= 1) return actionable;

        // A region spanning two side-by-side regions cuts the page: the regions above it come
        // first, then it, then those below it.
        var span = actionable.FirstOrDefault(s => SpansColumns(s, actionable));
        // The spanning region is excluded from both halves, so each recursion has fewer regions;
        // regions level with its top fall into the lower half.
        if (span != null)
            return [.. OrderRegions(actionable.Where(r => r != span && r.Y < span.Y).ToList()), span,
                .. OrderRegions(actionable.Where(r => r != span && r.Y >= span.Y).ToList())];

        var sorted = actionable.OrderBy(r => r.X).ToList();
        var cols = new List<Col>();
        for (int i = 0; i < sorted.Count; i++)
        {
            double l = sorted[i].X, r = sorted[i].X + sorted[i].W;
            Col? target = null;
            foreach (var col in cols)
            {
                double overlap = Math.Min(r, col.MaxR) - Math.Max(l, col.MinL);
                double narrower = Math.Min(sorted[i].W, col.MaxR - col.MinL);
                // A region joins the first column it overlaps by more than 30% of the narrower
                // width: a column 0–100 takes a region 10–90 (overlap 80 > 24), but not 80–200
                // (overlap 20 ≤ 30).
                if (narrower > 0 && overlap > 0.3 * narrower) { target = col; break; }
            }
            if (target == null)
                cols.Add(new Col { MinL = l, MaxR = r, Items = { i } });
            else
            {
                target.MinL = Math.Min(target.MinL, l);
                target.MaxR = Math.Max(target.MaxR, r);
                // Columns store indices into sorted and widen to cover every member.
                target.Items.Add(i);
            }
        }

        // Columns are ordered by their left edge after growth, then each is read top to bottom by
        // Y.
        cols.Sort((a, b) => a.MinL.CompareTo(b.MinL));
        var ordered = new List<LayoutRegion>(actionable.Count);
        foreach (var col in cols)
            foreach (int idx in col.Items.OrderBy(i => sorted[i].Y))
                ordered.Add(sorted[idx]);
        return ordered;
    }

    private sealed class Col
    {
        public double MinL, MaxR;
        public List<int> Items = new();
    }

    /// <summary>True when s horizontally overlaps two regions that sit side by side at the same height,
    /// and no region sits beside s itself.</summary>
    private static bool SpansColumns(LayoutRegion s, List<LayoutRegion> all)
        => !all.Any(o => Beside(s, o)) && all.Any(a => all.Any(b =>
            Beside(a, b) && s.X < a.X + a.W && a.X < s.X + s.W && s.X < b.X + b.W && b.X < s.X + s.W));

    /// <summary>
    /// Regions are beside each other when horizontally disjoint (touching edges count) and
    /// vertically overlapping.
    /// </summary>
    private static bool Beside(LayoutRegion a, LayoutRegion b)
        => (a.X + a.W <= b.X || b.X + b.W <= a.X) && a.Y < b.Y + b.H && b.Y < a.Y + a.H;

    private static double MedianHeight(List<LayoutRegion> regions)
    {
        var hs = regions.Where(r => r.Category == LayoutCategory.PlainText)
            .Select(r => r.H).OrderBy(x => x).ToList();
        // An even count takes the upper middle value: heights 10, 12, 14, 16 give 14; no
        // plain-text regions give 0.
        return hs.Count > 0 ? hs[hs.Count / 2] : 0;
    }

    /// <summary>取中心落入区域的 token，按行排序后拼回文本。</summary>
    private static string BuildText(List<Token> tokens, double rx, double ry, double rw, double rh)
    {
        var inside = new List<Token>();
        foreach (var tok in tokens)
        {
            double cx = tok.X + tok.W / 2, cy = tok.Y + tok.H / 2;
            // A token belongs to a region when its centre lies inside it, boundaries included.
            if (cx >= rx && cx <= rx + rw && cy >= ry && cy <= ry + rh) inside.Add(tok);
        }
        if (inside.Count == 0) return string.Empty;

        inside.Sort((a, b) =>
        {
            // Tokens whose tops differ by at most half the smaller height sort as one line, left
            // to right.
            double eps = Math.Min(a.H, b.H) * 0.5;
            if (Math.Abs(a.Y - b.Y) > eps) return a.Y.CompareTo(b.Y);
            return a.X.CompareTo(b.X);
        });

        var lines = new List<string>();
        var cur = new StringBuilder();
        double lineY = inside[0].Y, lineH = inside[0].H;
        Token? prev = null;

        void Flush()
        {
            if (cur.Length > 0) lines.Add(cur.ToString());
            cur.Clear();
            prev = null;
        }

        foreach (var tok in inside)
        {
            // A new line starts when the top differs from the previous token's by more than 0.6 of
            // the smaller height; lineY follows each token, so a gently sloping line stays
            // together.
            if (prev != null && Math.Abs(tok.Y - lineY) > Math.Min(lineH, tok.H) * 0.6)
            {
                Flush();
                lineY = tok.Y;
                lineH = tok.H;
            }
            if (cur.Length > 0 && !tok.CharLevel)
            {
                char last = cur[^1];
                char first = tok.Text.Length > 0 ? tok.Text[0] : ' ';
                // Word tokens get a space between them unless either neighbouring character is
                // CJK; CharLevel tokens never get one.
                if (!IsCjk(last) && !IsCjk(first))
                    cur.Append(' ');
            }
            cur.Append(tok.Text);
            prev = tok;
            lineY = tok.Y;
            lineH = tok.H;
        }
        Flush();

        var result = new StringBuilder();
        foreach (var ln in lines)
        {
            var s = ln.TrimEnd();
            if (result.Length > 0)
            {
                // A line ending in '-' is joined to the next with the hyphen removed, so "exam-"
                // then "ple" gives "example"; other lines are joined with a space.
                if (result[^1] == '-') result.Length -= 1;
                else result.Append(' ');
            }
            result.Append(s);
        }
        return result.ToString();
    }

    private struct Token
    {
        public double X, Y, W, H;
        public string Text;
        /// <summary>原生文字逐字 token——拼接时不插空格。</summary>
        public bool CharLevel;
    }

    private string BuildTable(byte[] pixels, int w, int h, double scale, LayoutRegion region,
        List<Token> tokens)
    {
        // Without an available table service, table regions produce nothing.
        if (_table == null || !_table.IsAvailable) return string.Empty;
        var cells = _table.RecognizeSync(pixels, w, h,
            region.X * scale, region.Y * scale, region.W * scale, region.H * scale);
        if (cells.Count == 0) return string.Empty;

        var tbl = OcrTable.FromCells(cells.Select(cell => new OcrTableCell
        {
            Row = cell.Row, Col = cell.Col, RowSpan = cell.RowSpan, ColSpan = cell.ColSpan,
            Text = EscapeCell(BuildText(tokens, cell.X / scale, cell.Y / scale, cell.W / scale, cell.H / scale))
        }).ToList());
        var rows = tbl.Rows;
        if (rows.Count == 0) return string.Empty;

        int cols = rows.Max(r => r.Count);
        if (cols == 0) return string.Empty;

        var sb = new StringBuilder();
        void Row(List<string> r)
        {
            sb.Append('|');
            for (int c = 0; c < cols; c++)
                sb.Append(' ').Append(c < r.Count ? r[c] : "").Append(" |");
            sb.Append('\n');
        }

        // The first row is used as the header, followed by the separator row.
        Row(rows[0]);
        sb.Append('|');
        for (int c = 0; c < cols; c++) sb.Append(" --- |");
        sb.Append('\n');
        for (int r = 1; r < rows.Count; r++) Row(rows[r]);

        return sb.ToString();
    }

    private static string EscapeCell(string s)
        => s.Replace("\r", "").Replace("\n", "<br>").Replace("|", "\\|").Trim();

    /// <summary>裁剪 BGRA → PNG（System.Windows.Media.Imaging.PngBitmapEncoder）。</summary>
    private static void SaveCrop(byte[] bgra, int srcW, int srcH, double rx, double ry,
        double rw, double rh, string path)
    {
        int x0 = Math.Max(0, (int)Math.Floor(rx));
        int y0 = Math.Max(0, (int)Math.Floor(ry));
        int x1 = Math.Min(srcW, (int)Math.Ceiling(rx + rw));
        int y1 = Math.Min(srcH, (int)Math.Ceiling(ry + rh));
        int cw = x1 - x0, ch = y1 - y0;
        // Bounds are floored and ceiled and clamped to the image; a crop under two pixels in
        // either dimension is silently skipped.
        if (cw < 2 || ch < 2) return;

        int stride = cw * 4;
        var crop = new byte[stride * ch];
        for (int y = 0; y < ch; y++)
            Buffer.BlockCopy(bgra, ((y0 + y) * srcW + x0) * 4, crop, y * stride, stride);

        var src = BitmapSource.Create(cw, ch, 96, 96, System.Windows.Media.PixelFormats.Bgra32,
            null, crop, stride);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(src));
        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write);
        enc.Save(fs);
    }

    /// <summary>
    /// True when the character lies in any of the listed ranges; BuildText uses it only to decide
    /// whether to insert a space.
    /// </summary>
    private static bool IsCjk(char c)
        => (c >= 0x2E80 && c <= 0x9FFF) || (c >= 0x3400 && c <= 0x4DBF) ||
           (c >= 0xF900 && c <= 0xFAFF) || (c >= 0xFF00 && c <= 0xFFEF);
}
