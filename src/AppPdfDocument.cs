/*
 * Wraps one opened PDF engine document for the UI. Load opens the file and caches every page size.
 * The instance then renders pages to GDI+ or WPF bitmaps and reads text (preferring an OCR result
 * supplied from outside), links, form fields, tables and the bookmark tree. Background work goes
 * through ThreadLocalDocument, which reopens the same file path in its own engine; a lock-guarded
 * pool lends these out through RentRenderDocument, takes them back through ReturnRenderDocument
 * and is shrunk by TrimRenderPool. Static helpers shared by both classes classify scanned pages,
 * flatten alpha onto white, and split text lines into paragraphs with style flags and shape
 * outlines for translation layout.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;
using PdfAnnotator.Engine;
using DwpfPoint = System.Drawing.Point;
using DwpfSize = System.Drawing.Size;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;
using WpfSize = System.Windows.Size;

namespace PdfAnnotator
{
    /// <summary>
    /// PDF 文档类
    /// </summary>
    public class AppPdfDocument : IDisposable
    {
        /// <summary>
        /// Main engine, assigned by Load; the count properties use null-conditional access so they
        /// still answer while it is unset.
        /// </summary>
        private IPdfEngineDocument _engine;
        /// <summary>
        /// Set once by Dispose, inside the pool lock. Most members check it and throw
        /// ObjectDisposedException, but ClearCache and GetLinks quietly do nothing instead.
        /// </summary>
        private bool _disposed = false;
        /// <summary>
        /// Page sizes in engine units, filled once by Load in page order. AppendOutlineItem uses
        /// its count and heights to check bookmark targets, so it must stay in step with the
        /// engine's page count.
        /// </summary>
        private readonly List<WpfSize> _pageSizes;
        private string _filePath;

        public int PageCount => _engine?.PageCount ?? 0;

        public string RewriteBlockReason => _engine?.RewriteBlockReason;

        public int SignatureCount => _engine?.SignatureCount ?? 0;

        /// <summary>文档设了打开密码（用 PdfPasswords 里存的密码打开的）。</summary>
        public bool HasOpenPassword => _engine?.HasOpenPassword ?? false;

        /// <summary>页面上由线条围成的表格（引擎按线框识别）。</summary>
        public IReadOnlyList<PdfTable> GetRuledTables(int pageIndex) =>
            _engine is IPdfRuledTableSource src ? src.GetRuledTables(pageIndex) : Array.Empty<PdfTable>();

        public IReadOnlyList<WpfSize> PageSizes => _pageSizes;

        public string FilePath => _filePath;

        /// <summary>OCR 文本提供者（由外部设置）</summary>
        public Func<int, OcrPageData> OcrProvider { get; set; }

        /// <summary>每页最小提取字数，低于此值视为图片页</summary>
        private const int MinNativeChars = 10;
        /// <summary>图像覆盖率阈值</summary>
        private const double ImageCoverageThreshold = 0.5;
        /// <summary>原生文字覆盖率阈值</summary>
        private const double TextCoverageThreshold = 0.1;

        private AppPdfDocument()
        {
            _engine = null;
            _pageSizes = new List<WpfSize>();
            _filePath = string.Empty;
        }

        /// <summary>
        /// Opens the engine for the path and records each page's width and height from
        /// GetPageBounds, so a 3-page file yields three PageSizes entries. If opening throws, the
        /// exception reaches the caller and no instance is returned.
        /// </summary>
        public static AppPdfDocument Load(string filePath)
        {
            var doc = new AppPdfDocument();
            doc._filePath = filePath;
            doc._engine = PdfEngine.Open(filePath);

            for (int i = 0; i < doc._engine.PageCount; i++)
            {
                var bounds = doc._engine.GetPageBounds(i);
                doc._pageSizes.Add(new WpfSize(bounds.Width, bounds.Height));
            }
            return doc;
        }

        /// <summary>页面上的表单控件（按 /Annots 顺序）。</summary>
        public IReadOnlyList<PdfFormField> GetFormFields(int pageIndex)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(AppPdfDocument));
            return _engine.GetFormFields(pageIndex);
        }

        /// <summary>用存好的密码打开加密文档，去掉加密另存一份。</summary>
        public static void SaveDecryptedCopy(string source, string dest) => PdfEngine.SaveDecryptedCopy(source, dest);

        /// <summary>
        /// 为后台线程创建独立的 PDF 引擎实例
        /// </summary>
        public ThreadLocalDocument CreateThreadLocalDocument()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(AppPdfDocument));
            // Each call opens a fresh engine on the same file path. The caller owns the returned
            // instance and must dispose it; rented instances go back through ReturnRenderDocument
            // instead.
            return new ThreadLocalDocument(_filePath);
        }

        /// <summary>
        /// 判断页面是否为图片页
        /// </summary>
        internal static bool ClassifyImagePage(IPdfEngineDocument engine, int pageIndex)
        {
            // With fewer than MinNativeChars non-whitespace characters, the page is an image page.
            // Otherwise it is one only if images cover at least half the page while text lines
            // cover under a tenth. A missing text layer or any exception also counts as an image
            // page. Example: a 600×800 page (area 480000) with 400000 of image block and 20000 of
            // text lines gives coverages 0.83 and 0.04, so true.
            try
            {
                var bounds = engine.GetPageBounds(pageIndex);
                // Bounds may come with their corners in either order, so they are normalised
                // before the page area and the clipping box are computed.
                double minX = Math.Min(bounds.X0, bounds.X1);
                double maxX = Math.Max(bounds.X0, bounds.X1);
                double minY = Math.Min(bounds.Y0, bounds.Y1);
                double maxY = Math.Max(bounds.Y0, bounds.Y1);
                double pageArea = (maxX - minX) * (maxY - minY);

                // Structured text is requested so that image blocks come back with their bounds
                // alongside the text lines.
                var text = engine.GetPageText(pageIndex, includeStructuredText: true, includeChars: false);
                if (text == null)
                    return true;

                int nativeChars = 0;
                double textArea = 0;
                double imageArea = 0;

                foreach (var block in text.Blocks)
                {
                    if (block.Kind == PdfTextBlockKind.Text)
                    {
                        foreach (var line in block.Lines)
                        {
                            string t = line.Text ?? string.Empty;
                            int cnt = 0;
                            foreach (char c in t)
                            {
                                if (!char.IsWhiteSpace(c)) cnt++;
                            }
                            // Whitespace-only lines add neither characters nor area, so blank
                            // lines cannot raise text coverage.
                            if (cnt == 0) continue;
                            nativeChars += cnt;
                            textArea += ClippedArea(line.Bounds, minX, minY, maxX, maxY);
                        }
                    }
                    else if (block.Kind == PdfTextBlockKind.Image)
                    {
                        imageArea += ClippedArea(block.Bounds, minX, minY, maxX, maxY);
                    }
                }

                // This test comes before the area test, so a page with almost no text is an image
                // page even when its area is zero.
                if (nativeChars < MinNativeChars) return true;
                // A zero-area page with enough text returns false, which avoids dividing by zero
                // below.
                if (pageArea <= 0) return false;

                // Overlapping image blocks can add up to more than the page area, so image
                // coverage is capped at 1; text coverage is not capped.
                double imageCoverage = Math.Min(1.0, imageArea / pageArea);
                double textCoverage = textArea / pageArea;
                return imageCoverage >= ImageCoverageThreshold && textCoverage < TextCoverageThreshold;
            }
            catch { return true; }
        }
        /// <summary>
        /// Normalises the box corners, clips the box to the page rectangle and returns the area.
        /// The result is zero when the clipped box is empty or only touches an edge. Example: a box
        /// spanning 500..700 on a page ending at 600 keeps only its 100-wide part.
        /// </summary>
        private static double ClippedArea(PdfBox r, double px0, double py0, double px1, double py1)
        {
            double x0 = Math.Max(Math.Min(r.X0, r.X1), px0), x1 = Math.Min(Math.Max(r.X0, r.X1), px1);
            double y0 = Math.Max(Math.Min(r.Y0, r.Y1), py0), y1 = Math.Min(Math.Max(r.Y0, r.Y1), py1);
            return (x1 > x0 && y1 > y0) ? (x1 - x0) * (y1 - y0) : 0;
        }

        /// <summary>将 BGRA 数据的 alpha 合成到白色背景上</summary>
        private static void FlattenOntoWhite(byte[] pixelData)
        {
            // Works in place on 4-byte BGRA groups. Each colour channel is blended toward 255 by
            // the missing alpha, then the pixel is made opaque; fully opaque pixels are skipped.
            // Example: alpha 128 and blue 0 give factor 0.502, so blue becomes 0×0.502 + 255×0.498
            // ≈ 127.
            for (int i = 0; i < pixelData.Length; i += 4)
            {
                byte a = pixelData[i + 3];
                if (a == 255) continue;
                float factor = a / 255f;
                pixelData[i] = (byte)(pixelData[i] * factor + 255 * (1 - factor));
                pixelData[i + 1] = (byte)(pixelData[i + 1] * factor + 255 * (1 - factor));
                pixelData[i + 2] = (byte)(pixelData[i + 2] * factor + 255 * (1 - factor));
                pixelData[i + 3] = 255;
            }
        }

        // ---------------------------------------------------------
        // 渲染池：复用后台 PDF 引擎实例，避免每次渲染都重新打开文件。
        // ---------------------------------------------------------

        private readonly object _poolLock = new object();
        /// <summary>
        /// Idle background instances; the last one returned is the first lent out. Guarded by
        /// _poolLock together with the disposed flag.
        /// </summary>
        private readonly Stack<ThreadLocalDocument> _renderPool = new Stack<ThreadLocalDocument>();
        /// <summary>
        /// Number of idle instances that TrimRenderPool keeps. Returns beyond this count are still
        /// accepted; only a trim releases the surplus.
        /// </summary>
        private const int IdleRenderPoolSize = 2;

        /// <summary>
        /// 从池中借用一个渲染实例（池空则新建）。用完必须 <see cref="ReturnRenderDocument"/> 归还。
        /// </summary>
        public ThreadLocalDocument RentRenderDocument()
        {
            // The disposed check and the pop share the lock with Dispose, so an instance is never
            // handed out from a pool that Dispose is emptying.
            lock (_poolLock)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(AppPdfDocument));
                if (_renderPool.Count > 0) return _renderPool.Pop();
            }
            // When the pool is empty, a new engine is opened outside the lock, so a slow file open
            // does not block other threads that rent or return.
            return new ThreadLocalDocument(_filePath);
        }

        /// <summary>
        /// 归还渲染实例。归还前清空其页面缓存；文档已释放时直接释放该实例。
        /// </summary>
        public void ReturnRenderDocument(ThreadLocalDocument doc)
        {
            // A null argument is ignored. The cache is cleared before the instance goes idle, so
            // pooled engines hold no page data.
            if (doc == null) return;
            doc.ClearCache();
            lock (_poolLock)
            {
                // Checked under the same lock Dispose takes. Once Dispose has run, the instance is
                // disposed here rather than pushed into a pool that nothing will empty.
                if (!_disposed)
                {
                    _renderPool.Push(doc);
                    return;
                }
            }
            doc.Dispose();
        }

        /// <summary>清空主引擎的页面缓存</summary>
        public void ClearCache()
        {
            if (_disposed) return;
            _engine?.ClearCache();
        }

        /// <summary>
        /// 收缩渲染池到空闲容量（保留 <see cref="IdleRenderPoolSize"/> 个），多余实例释放。
        /// </summary>
        public void TrimRenderPool()
        {
            // Surplus instances are popped under the lock but disposed after it is released, so
            // engine teardown does not hold up renters. A failure disposing one instance is logged
            // and does not stop the others.
            List<ThreadLocalDocument> surplus = null;
            lock (_poolLock)
            {
                if (_disposed) return;
                while (_renderPool.Count > IdleRenderPoolSize)
                {
                    (surplus ?? (surplus = new List<ThreadLocalDocument>())).Add(_renderPool.Pop());
                }
            }
            if (surplus == null) return;
            foreach (var d in surplus)
            {
                try { d.Dispose(); }
                catch (Exception ex) { Logger.Log($"[渲染池] 释放实例失败: {ex.Message}"); }
            }
            Logger.Log($"[渲染池] 收缩，释放 {surplus.Count} 个实例");
        }

        /// <summary>渲染指定页面</summary>
        public System.Drawing.Image Render(int pageIndex, int width, int height, float dpiX = 96f, float dpiY = 96f, bool forPrinting = false)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(AppPdfDocument));
            if (pageIndex < 0 || pageIndex >= PageCount) throw new ArgumentOutOfRangeException(nameof(pageIndex));

            // Scales uniformly to fit the requested box by taking the smaller ratio, so the page
            // keeps its aspect ratio and may come out narrower or shorter than asked. Example: a
            // 612×792 page into 1224×1224 gives ratios 2 and about 1.545, so the scale is 1.545.
            var bounds = _engine.GetPageBounds(pageIndex);
            double scaleX = (double)width / bounds.Width;
            double scaleY = (double)height / bounds.Height;
            double scale = Math.Min(scaleX, scaleY);

            // The engine returns BGRA bytes with its own width and height for this scale; those,
            // not the requested width and height, size the bitmap.
            var raw = _engine.RenderPage(pageIndex, scale);
            var pixelData = raw.Bgra;
            int pixelWidth = raw.Width;
            int pixelHeight = raw.Height;
            // Flattening first sets every alpha to 255, so these bytes in a premultiplied-alpha
            // bitmap give the same colours as straight alpha would.
            FlattenOntoWhite(pixelData);
            var bitmap = new System.Drawing.Bitmap(pixelWidth, pixelHeight, PixelFormat.Format32bppPArgb);
            var bmpData = bitmap.LockBits(
                new System.Drawing.Rectangle(0, 0, pixelWidth, pixelHeight),
                ImageLockMode.WriteOnly,
                PixelFormat.Format32bppPArgb);
            try
            {
                // The copy length is capped at width × height × 4 bytes, so a larger buffer cannot
                // write past the locked area. UnlockBits runs in finally even if the copy throws.
                Marshal.Copy(pixelData, 0, bmpData.Scan0, Math.Min(pixelData.Length, pixelWidth * pixelHeight * 4));
            }
            finally
            {
                bitmap.UnlockBits(bmpData);
            }
            return bitmap;
        }

        /// <summary>
        /// 按缩放比例将页面渲染为 BGRA 位图（冻结后可跨线程使用）。
        /// </summary>
        public BitmapSource RenderToBitmapSource(int pageIndex, double scale = 1.0)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(AppPdfDocument));
            if (pageIndex < 0 || pageIndex >= PageCount) throw new ArgumentOutOfRangeException(nameof(pageIndex));

            // Unlike Render, the scale goes straight to the engine, so the pixel size is whatever
            // the engine produces for that scale.
            var raw = _engine.RenderPage(pageIndex, scale);
            var pixels = raw.Bgra;
            int width = raw.Width;
            int height = raw.Height;
            FlattenOntoWhite(pixels);
            // The stride passed is width × 4 bytes, one 32-bit BGRA pixel per column.
            var src = BitmapSource.Create(width, height, 96, 96,
                System.Windows.Media.PixelFormats.Bgra32, null, pixels, width * 4);
            // Freezing makes the bitmap read-only, so it can be handed from the thread that built
            // it to the UI thread.
            src.Freeze();
            return src;
        }

        /// <summary>提取页面文本（优先 OCR 识别结果，回退原生文字层）</summary>
        public string GetPdfText(int pageIndex)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(AppPdfDocument));
            if (pageIndex < 0 || pageIndex >= PageCount) throw new ArgumentOutOfRangeException(nameof(pageIndex));

            try
            {
                // Reads the native layer without structured detail or characters, joining the
                // lines of text blocks one per line and skipping image blocks.
                var text = _engine.GetPageText(pageIndex, false, false);
                if (text != null)
                {
                    var sb = new System.Text.StringBuilder();
                    foreach (var block in text.Blocks)
                    {
                        if (block.Kind != PdfTextBlockKind.Text) continue;
                        foreach (var line in block.Lines)
                            sb.AppendLine(line.Text);
                    }
                    string native = sb.ToString();
                    // 优先返回 OCR 文本
                    var ocr = OcrProvider?.Invoke(pageIndex);
                    if (ocr != null && !string.IsNullOrEmpty(ocr.Text))
                        return ocr.Text;
                    return native;
                }

                // When there is no native text layer, OCR text is used, or an empty string if the
                // provider is unset or returns null.
                return OcrProvider?.Invoke(pageIndex)?.Text ?? string.Empty;
            }
            catch
            {
                // Any failure, including one thrown by the OCR provider, gives an empty string
                // instead of an exception.
                return string.Empty;
            }
        }

        /// <summary>提取字符级文本信息</summary>
        public List<TextCharacter> GetTextCharacters(int pageIndex)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(AppPdfDocument));
            if (pageIndex < 0 || pageIndex >= PageCount) throw new ArgumentOutOfRangeException(nameof(pageIndex));

            // OCR 提供者优先
            var ocr = OcrProvider?.Invoke(pageIndex);
            // OCR characters replace the engine's only when that list is non-empty; otherwise the
            // characters come from the native layer.
            if (ocr != null && ocr.Characters.Count > 0) return ocr.Characters;

            return ExtractTextCharacters(_engine, pageIndex);
        }

        // ---------------------------------------------------------
        // 翻译排版：把同一块中的连续行按段落合并成文本块，
        // 并产出段落样式标记（居中/加粗）与段落形状骨架。
        // ---------------------------------------------------------

        /// <summary>列表/编号行起始标记（项目符号、[1]、1.、(a) 等）。</summary>
        private static readonly System.Text.RegularExpressions.Regex ListMarker =
            new System.Text.RegularExpressions.Regex(@"^\s*([•◦▪▸●○■□]|\[\d{1,3}\]|\(?\d{1,2}[.)]\s|\(?[a-z][.)]\s)", System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// 把同一块中的连续行按段落边界切分成段落。以下任一情况在当前行前断段：
        /// <list type="bullet">
        ///   <item><description>行距反常大（超出中位行距 1.5 倍）</description></item>
        ///   <item><description>当前行比块左缘和上一行都更缩进（上一行居中或为列表行时除外）</description></item>
        ///   <item><description>当前行以项目编号/项目符号开头</description></item>
        ///   <item><description>两端对齐的栏中，上一行明显未到右缘</description></item>
        ///   <item><description>字符高度与上一行相差超过 1.3 倍</description></item>
        ///   <item><description>行序倒退，或当前行与上一行横向不重叠</description></item>
        /// </list>
        /// 行距使用块内行距的中位数，从而不会被标题等偶发大间距误导。
        /// </summary>
        internal static List<(WpfRect, string, double, TextBlockStyle, WpfRect[])> SplitLinesIntoParagraphs(
            List<(WpfRect bounds, string text, double height, bool bold)> lines)
        {
            // Each result holds the paragraph box, the joined text, the average glyph height,
            // style flags, and shape rectangles or null. A null or empty input gives an empty
            // list. A line whose top lies above the previous line's top always starts a new
            // paragraph.
            var result = new List<(WpfRect, string, double, TextBlockStyle, WpfRect[])>();
            if (lines == null || lines.Count == 0) return result;

            // 块内行距中位数
            var posGaps = new List<double>();
            // Gaps are measured top to top between consecutive lines. Only positive gaps enter the
            // median, so lines on one level or going backwards do not skew it.
            for (int i = 1; i < lines.Count; i++)
            {
                double gap = lines[i].bounds.Y - lines[i - 1].bounds.Y;
                if (gap > 0) posGaps.Add(gap);
            }
            double medianGap = Median(posGaps);

            var heightSamples = new List<double>();
            foreach (var li in lines) heightSamples.Add(li.height);
            double medianHeight = Median(heightSamples);
            // With fewer than two lines or no positive gaps, Median returns 0 and the typical gap
            // falls back to 1.2 glyph heights. Example: gaps 12, 12 and 30 sort to index 1, which
            // is 12, so any gap above 18 starts a paragraph.
            if (medianGap <= 0) medianGap = medianHeight * 1.2;

            double blockLeft = double.MaxValue, blockRight = double.MinValue;
            foreach (var li in lines)
            {
                blockLeft = Math.Min(blockLeft, li.bounds.X);
                blockRight = Math.Max(blockRight, li.bounds.X + li.bounds.Width);
            }

            // Tolerances scale with the median glyph height but never drop below a few units.
            // Example: a median height of 10 gives minGap 5, indentTol 6 and ragRightThr 15.
            double minGap = Math.Max(2.0, medianHeight * 0.5);

            // 块（≥3 行）中至少 70% 的行延伸到块右缘时视为两端对齐的栏：
            // 此时上一行明显未到右缘即视为段尾。
            int rightClosed = 0;
            foreach (var li in lines)
                if (li.bounds.X + li.bounds.Width >= blockRight - minGap) rightClosed++;
            // A block of three or more lines counts as a justified column when at least 70% of its
            // lines reach within minGap of the right edge. Example: 7 of 10 lines qualifies; 2 of
            // 3 does not, since 2 is under 2.1.
            bool degenerateColumn = lines.Count >= 3 && rightClosed >= lines.Count * 0.7;
            double indentTol = Math.Max(2.0, medianHeight * 0.6);
            // 段尾判定的右缘内缩阈值
            double ragRightThr = Math.Max(4.0, medianHeight * 1.5);

            var sb = new System.Text.StringBuilder();
            var para = WpfRect.Empty;
            double heightSum = 0;
            int lineCount = 0;
            int boldLines = 0;
            var paraLines = new List<WpfRect>();

            // Emits the current paragraph if it has both text and a box, then resets every
            // accumulator. It runs before each line that starts a new paragraph and once after the
            // loop for the last paragraph. Bold needs more than half the lines bold, so 2 of 4 is
            // not bold.
            void Flush()
            {
                if (sb.Length > 0 && !para.IsEmpty)
                {
                    var pStyle = TextBlockStyle.None;
                    if (boldLines * 2 > lineCount) pStyle |= TextBlockStyle.Bold;
                    if (IsCenteredParagraph(paraLines, para, indentTol)) pStyle |= TextBlockStyle.Centered;
                    result.Add((para, sb.ToString(), lineCount > 0 ? heightSum / lineCount : 0, pStyle, ParagraphShape(paraLines, para, medianHeight)));
                }
                sb.Clear();
                para = WpfRect.Empty;
                heightSum = 0;
                lineCount = 0;
                boldLines = 0;
                paraLines.Clear();
            }
            for (int i = 0; i < lines.Count; i++)
            {
                var line = lines[i];
                var b = line.bounds;
                string t = line.text;

                bool newPara = false;
                if (i > 0)
                {
                    var prevB = lines[i - 1].bounds;
                    double gap = b.Y - prevB.Y;
                    bool wideGap = gap > medianGap * 1.5;
                    // 与上一行中心对齐的行不因缩进断段。
                    bool prevCentered = Math.Abs((prevB.Left + prevB.Right) / 2 - (b.Left + b.Right) / 2) < indentTol;
                    // An indent must exceed both the block's left edge and the previous line's
                    // start by indentTol. It does not count after a list line, so lines following
                    // a marker line that start further right stay in the same paragraph.
                    bool indent = b.X > blockLeft + indentTol && b.X > prevB.X + indentTol &&
                                  !prevCentered && !StartsWithListMarker(lines[i - 1].text);

                    bool list = StartsWithListMarker(t);
                    // In a justified column, a previous line ending more than ragRightThr short of
                    // the right edge is treated as the last line of its paragraph.
                    bool justified = degenerateColumn && prevB.X + prevB.Width < blockRight - ragRightThr;
                    // Glyph heights that differ by more than a factor of 1.3 in either direction
                    // start a new paragraph, for example 13.5 after 10. This test is skipped when
                    // the median height is 0.
                    bool irregular = medianHeight > 0 &&
                                     (line.height > lines[i - 1].height * 1.3 || line.height * 1.3 < lines[i - 1].height);

                    bool vertGap = gap < 0; // 行序倒退
                    // Lines with no horizontal overlap, such as lines from two side-by-side
                    // columns in one block, also start a new paragraph.
                    bool pageAwayClear = b.X >= prevB.Right || b.Right <= prevB.X;
                    newPara = wideGap || indent || list || justified || irregular || vertGap || pageAwayClear;

                    if (newPara) Flush();
                }

                if (sb.Length > 0)
                {
                    // A trailing hyphen is removed and the next line appended directly, so
                    // "inter-" and "national" become "international". Otherwise lines are joined
                    // with one space.
                    if (sb[sb.Length - 1] == '-') sb.Length -= 1; // 连字符换行接合
                    else sb.Append(' ');
                }
                sb.Append(t);

                // The paragraph box grows as the union of its line boxes. Each line box is also
                // kept for the centring and shape checks in Flush.
                para = para.IsEmpty ? b : WpfRect.Union(para, b);
                heightSum += line.height;
                lineCount++;
                if (line.bold) boldLines++;
                paraLines.Add(b);
            }
            Flush();

            return result;
        }

        /// <summary>
        /// 段落形状骨架：标记右缘明显内缩或左缘明显缩进的行（末行仅在上一行已标记且右缘内缩时标记），
        /// 非首段且少于 3 行的标记段并回普通行；按连续行段划分矩形返回。
        /// 少于 4 行或没有标记段时返回 null。
        /// </summary>
        internal static WpfRect[] ParagraphShape(List<WpfRect> lines, WpfRect para, double medianHeight)
        {
            // Needs at least four lines. A line is marked when its right edge falls more than tol
            // short of the paragraph's right edge, or, for lines after the first, when its left
            // edge lies more than tol inside; tol is at least 6 or three glyph heights. The last
            // line is marked only when the line before it is marked and the last line is itself
            // short, so an ordinary short final line does not make a run.
            if (lines.Count < 4) return null;
            double tol = Math.Max(6, medianHeight * 3);
            var shift = new bool[lines.Count];
            for (int j = 0; j < lines.Count; j++)
            {
                if (j != lines.Count - 1)
                    shift[j] = lines[j].Right < para.Right - tol || (j > 0 && lines[j].Left > para.Left + tol);
                else
                    shift[j] = shift[j - 1] && lines[j].Right < para.Right - tol;
            }
            for (int i = 0; i < lines.Count; )
            {
                int j = i;
                while (j < lines.Count && shift[j] == shift[i]) j++;
                if (shift[i] && j - i < 3 && i > 0)
                    for (int k = i; k < j; k++) shift[k] = false;
                i = j;
            }

            // Consecutive lines with the same mark are grouped into runs. Fewer than two runs, or
            // no marked run, leaves a plain rectangle, and null is returned.
            var runs = new List<(int s, int e, bool sh)>();
            for (int i = 0; i < lines.Count; i++)
            {
                if (runs.Count > 0 && runs[^1].sh == shift[i]) runs[^1] = (runs[^1].s, i, shift[i]);
                else runs.Add((i, i, shift[i]));
            }
            if (runs.Count < 2 || !runs.Any(r => r.sh)) return null;

            // Marked runs take the tightest left and right edges of their own lines; unmarked runs
            // span the full paragraph width. Each run reaches from its first line's top to the
            // next run's first line's top, so the rectangles stack without gaps. Example: six
            // lines whose first three end 100 short of the right edge give a narrow rectangle
            // above a full-width one.
            var shape = new WpfRect[runs.Count];
            for (int ri = 0; ri < runs.Count; ri++)
            {
                var run = runs[ri];
                double l = para.Left, r = para.Right;
                if (run.sh)
                {
                    l = Enumerable.Range(run.s, run.e - run.s + 1).Min(i => lines[i].Left);
                    r = Enumerable.Range(run.s, run.e - run.s + 1).Max(i => lines[i].Right);
                }
                double t = ri == 0 ? para.Top : lines[run.s].Top;
                double b = ri == runs.Count - 1 ? para.Bottom : lines[runs[ri + 1].s].Top;
                shape[ri] = new WpfRect(l, t, Math.Max(0, r - l), Math.Max(0, b - t));
            }
            return shape;
        }

        /// <summary>段落是否为整段居中对齐（各行中点与段落中点对齐，且至少一行左缘缩进）。</summary>
        private static bool IsCenteredParagraph(List<WpfRect> lines, WpfRect para, double tol)
        {
            // One line is never centred. Every line's midpoint must lie within tol of the
            // paragraph's midpoint, and at least one line must start more than tol inside the left
            // edge. That excludes a block of full-width lines whose midpoints all coincide.
            if (lines.Count < 2) return false;
            double center = (para.Left + para.Right) / 2;
            bool leftBeyond = false;
            foreach (var r in lines)
            {
                if (Math.Abs((r.Left + r.Right) / 2 - center) > tol) return false;
                if (r.Left > para.Left + tol) leftBeyond = true;
            }
            return leftBeyond;
        }

        /// <summary>行内绝大多数非空字符属于粗体。</summary>
        private static bool IsMostlyBold(PdfTextLine line)
        {
            // Counts only non-whitespace characters that carry font data. Bold needs a strict
            // majority, so 3 of 6 is not bold, and a line with no counted characters is not bold.
            int total = 0, bold = 0;
            foreach (var ch in line.Chars)
            {
                if (string.IsNullOrWhiteSpace(ch.Text) || !ch.HasFont) continue;
                total++;
                if (ch.IsBold) bold++;
            }
            return total > 0 && bold * 2 > total;
        }

        /// <summary>是否以列表/编号标记开头（项目符号、[1]、1.、(a) 等）。</summary>
        private static bool StartsWithListMarker(string line)
        {
            return ListMarker.IsMatch(line);
        }

        /// <summary>取行内字符四边形高度的中位数，作为该行的典型字符高度。</summary>
        private static double GlyphHeight(PdfTextLine line, double fallback)
        {
            // Uses the vertical extent of each non-blank character's quad and ignores zero
            // heights. With no heights left, it returns the fallback; GetTextBlocks passes the
            // line box height.
            var heights = new List<double>(line.Chars.Count);
            foreach (var ch in line.Chars)
            {
                if (string.IsNullOrWhiteSpace(ch.Text)) continue;
                double h = Math.Abs(ch.QuadY1 - ch.QuadY0);
                if (h > 0) heights.Add(h);
            }
            return heights.Count > 0 ? Median(heights) : fallback;
        }

        /// <summary>数值列表中位数（就地排序）。</summary>
        private static double Median(List<double> values)
        {
            // Sorts the caller's list in place and returns the element at Count/2, which is the
            // upper middle for an even count: [2, 4, 6, 8] gives 6. Empty input gives 0.
            if (values.Count == 0) return 0;
            values.Sort();
            return values[values.Count / 2];
        }

        /// <summary>内部方法：从引擎提取字符级文本</summary>
        internal static List<TextCharacter> ExtractTextCharacters(IPdfEngineDocument engine, int pageIndex)
        {
            // Requests characters and walks text blocks only. Each UTF-16 unit of a character's
            // text becomes its own entry with that character's box, so a two-unit text gives two
            // entries with equal bounds. Entries gathered before an exception are returned;
            // nothing is thrown.
            var result = new List<TextCharacter>();
            try
            {
                var pageText = engine.GetPageText(pageIndex, false, true);
                if (pageText != null)
                {
                    foreach (var block in pageText.Blocks)
                    {
                        if (block.Kind != PdfTextBlockKind.Text) continue;
                        foreach (var line in block.Lines)
                        {
                            var lb = line.Bounds;
                            // The line height is kept as a fallback for characters whose quad has
                            // no height.
                            double lineHeight = Math.Abs(lb.Y1 - lb.Y0);
                            foreach (var ch in line.Chars)
                            {
                                string text = ch.Text;
                                if (string.IsNullOrEmpty(text)) continue;
                                var rect = QuadToRect(ch, ch.Size, lineHeight);
                                foreach (var c in text)
                                {
                                    result.Add(new TextCharacter
                                    {
                                        Character = c,
                                        Bounds = rect
                                    });
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // 文本提取失败时返回空列表
            }
            return result;
        }

        private static WpfRect QuadToRect(PdfTextChar ch, double fontSize, double lineHeight)
        {
            var quad = ch;
            double left = quad.QuadX0;
            double right = quad.QuadX1;
            double top = quad.QuadY0;
            double bottom = quad.QuadY1;

            double width = right - left;
            double height = bottom - top;

            // A non-positive width becomes half the font size, or 1 without a size; a zero-width
            // quad at size 12 gets width 6. A non-positive height becomes the line height, then
            // the font size, then 1.
            if (width <= 0)
            {
                width = fontSize > 0 ? fontSize * 0.5 : 1;
            }
            if (height <= 0)
            {
                height = lineHeight > 0 ? lineHeight : (fontSize > 0 ? fontSize : 1);
            }

            return new WpfRect(left, top, width, height);
        }

        /// <summary>获取页面链接信息；文档已释放或页码越界时返回空列表</summary>
        public IReadOnlyList<PdfLink> GetLinks(int pageIndex)
        {
            // An out-of-range page, a missing engine or a disposed document all give an empty
            // list, and engine failures are logged with a 1-based page number.
            if (_disposed || _engine == null || pageIndex < 0 || pageIndex >= PageCount)
                return Array.Empty<PdfLink>();
            try
            {
                return _engine.GetLinks(pageIndex);
            }
            catch (Exception ex)
            {
                Logger.Log($"[链接] 读取第 {pageIndex + 1} 页链接失败: {ex.Message}");
                return Array.Empty<PdfLink>();
            }
        }

        /// <summary>
        /// 线程局部 PDF 文档（每个后台线程独立实例）
        /// </summary>
        public class ThreadLocalDocument : IDisposable
        {
            /// <summary>
            /// Engine opened from the file path by this instance's constructor and held by nothing
            /// else, so work on it does not go through the main document's engine.
            /// </summary>
            private readonly IPdfEngineDocument _engine;
            private bool _disposed = false;

            public ThreadLocalDocument(string filePath)
            {
                _engine = PdfEngine.Open(filePath);
            }

            /// <summary>
            /// 获取页面上的线框绘制表格（矢量表格）。
            /// 引擎不提供矢量表格时返回空列表。
            /// </summary>
            public IReadOnlyList<PdfTable> GetRuledTables(int pageIndex)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(ThreadLocalDocument));
                // Tables, image regions and the invisible-text share are optional engine
                // capabilities found by a type test; without them callers get an empty list or 0.
                if (_engine is IPdfRuledTableSource src)
                    return src.GetRuledTables(pageIndex);
                return Array.Empty<PdfTable>();
            }

            /// <summary>
            /// 页面上图片的边界框。
            /// 引擎不提供图像边界时返回空列表。
            /// </summary>
            public IReadOnlyList<PdfBox> GetImageRegions(int pageIndex)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(ThreadLocalDocument));
                if (_engine is IPdfImageRegionSource src)
                    return src.GetImageRegions(pageIndex);
                return Array.Empty<PdfBox>();
            }

            /// <summary>页面上不可见字符的份额（0..1）；引擎不提供时返回 0。</summary>
            public double GetInvisibleTextShare(int pageIndex)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(ThreadLocalDocument));
                if (_engine is IPdfImageRegionSource src)
                    return src.GetInvisibleTextShare(pageIndex);
                return 0;
            }

            public int PageCount => _engine.PageCount;

            /// <summary>页面文字层（块、行，图片块与表格格子块；includeChars 时带字符）；没有文字层时为 null。</summary>
            public PdfPageText GetPageText(int pageIndex, bool includeChars)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(ThreadLocalDocument));
                // Always requests structured text, so the result can include image and table-cell
                // blocks as well as text blocks.
                return _engine.GetPageText(pageIndex, true, includeChars);
            }

            public WpfSize GetPageSize(int pageIndex)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(ThreadLocalDocument));
                var bounds = _engine.GetPageBounds(pageIndex);
                return new WpfSize(bounds.Width, bounds.Height);
            }

            /// <summary>清空后台引擎缓存</summary>
            public void ClearCache()
            {
                // Does nothing after disposal, so ReturnRenderDocument can call it on any
                // instance.
                if (_disposed) return;
                _engine.ClearCache();
            }

            /// <summary>根据缩放比例渲染页面为 BitmapSource</summary>
            public BitmapSource RenderToBitmapSource(int pageIndex, double scale = 1.0, int rotation = 0)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(ThreadLocalDocument));
                var raw = _engine.RenderPage(pageIndex, scale);
                return ToBitmapSource(raw, rotation);
            }

            /// <summary>渲染到指定像素尺寸</summary>
            public BitmapSource RenderToBitmapSource(int pageIndex, int pixelWidth, int pixelHeight, int rotation)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(ThreadLocalDocument));
                // Rotation is first normalised to 0..359, so -90 acts as 270. Example: a target of
                // 800×600 at 90° renders 600×800, and the rotation turns that into 800×600.
                int r = rotation % 360;
                if (r < 0) r += 360;
                bool is90or270 = r == 90 || r == 270;
                // 旋转 90/270 度时交换宽高渲染，旋转后即为目标尺寸。
                var raw = is90or270
                    ? _engine.RenderPage(pageIndex, pixelHeight, pixelWidth)
                    : _engine.RenderPage(pageIndex, pixelWidth, pixelHeight);
                return ToBitmapSource(raw, rotation);
            }

            private static BitmapSource ToBitmapSource(PdfRawBitmap raw, int rotation)
            {
                var pixelData = raw.Bgra;
                int pixelWidth = raw.Width;
                int pixelHeight = raw.Height;
                FlattenOntoWhite(pixelData);

                // Only 90, 180 and 270 after normalising cause a rotation; any other angle leaves
                // the pixels as rendered. For quarter turns, width and height swap so that the
                // stride matches the rotated buffer.
                if (rotation != 0)
                {
                    rotation = rotation % 360;
                    if (rotation < 0) rotation += 360;
                    if (rotation == 90 || rotation == 270)
                    {
                        pixelData = RotatePixelData(pixelData, pixelWidth, pixelHeight, rotation);
                        (pixelWidth, pixelHeight) = (pixelHeight, pixelWidth);
                    }
                    else if (rotation == 180)
                    {
                        pixelData = RotatePixelData(pixelData, pixelWidth, pixelHeight, rotation);
                    }
                }

                var source = BitmapSource.Create(
                    pixelWidth,
                    pixelHeight,
                    96,
                    96,
                    System.Windows.Media.PixelFormats.Bgra32,
                    null,
                    pixelData,
                    pixelWidth * 4);
                source.Freeze();
                return source;
            }

            private static byte[] RotatePixelData(byte[] source, int width, int height, int rotation)
            {
                const int bytesPerPixel = 4;
                switch (rotation)
                {
                    // Copies whole 4-byte pixels into a new buffer of the same length. Source
                    // pixel (x, y) lands at row x, column height−1−y of an image that is height
                    // pixels wide: a clockwise turn, so the top-left pixel ends at the top right.
                    case 90:
                        {
                            var dest = new byte[source.Length];
                            for (int y = 0; y < height; y++)
                            {
                                for (int x = 0; x < width; x++)
                                {
                                    int srcIndex = (y * width + x) * bytesPerPixel;
                                    int dstY = height - 1 - y;
                                    int dstIndex = (x * height + dstY) * bytesPerPixel;
                                    dest[dstIndex] = source[srcIndex];
                                    dest[dstIndex + 1] = source[srcIndex + 1];
                                    dest[dstIndex + 2] = source[srcIndex + 2];
                                    dest[dstIndex + 3] = source[srcIndex + 3];
                                }
                            }
                            return dest;
                        }
                    // Mirrors both axes within the same width and height, so (0, 0) becomes the
                    // last pixel.
                    case 180:
                        {
                            var dest = new byte[source.Length];
                            for (int y = 0; y < height; y++)
                            {
                                for (int x = 0; x < width; x++)
                                {
                                    int srcIndex = (y * width + x) * bytesPerPixel;
                                    int dstX = width - 1 - x;
                                    int dstY = height - 1 - y;
                                    int dstIndex = (dstY * width + dstX) * bytesPerPixel;
                                    dest[dstIndex] = source[srcIndex];
                                    dest[dstIndex + 1] = source[srcIndex + 1];
                                    dest[dstIndex + 2] = source[srcIndex + 2];
                                    dest[dstIndex + 3] = source[srcIndex + 3];
                                }
                            }
                            return dest;
                        }
                    case 270:
                        {
                            var dest = new byte[source.Length];
                            for (int y = 0; y < height; y++)
                            {
                                for (int x = 0; x < width; x++)
                                {
                                    // Sends (x, y) to row width−1−x, column y: a counter-clockwise
                                    // turn, so the top-left pixel ends at the bottom left.
                                    int srcIndex = (y * width + x) * bytesPerPixel;
                                    int dstX = y;
                                    int dstY = width - 1 - x;
                                    int dstIndex = (dstY * height + dstX) * bytesPerPixel;
                                    dest[dstIndex] = source[srcIndex];
                                    dest[dstIndex + 1] = source[srcIndex + 1];
                                    dest[dstIndex + 2] = source[srcIndex + 2];
                                    dest[dstIndex + 3] = source[srcIndex + 3];
                                }
                            }
                            return dest;
                        }
                    default:
                        // Other angles return the input array itself, not a copy.
                        return source;
                }
            }

            /// <summary>判断页面是不是图片页（扫描件特征）</summary>
            public bool IsImagePage(int pageIndex)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(ThreadLocalDocument));
                return ClassifyImagePage(_engine, pageIndex);
            }

            /// <summary>提取字符级文本信息</summary>
            public List<TextCharacter> GetTextCharacters(int pageIndex)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(ThreadLocalDocument));
                return ExtractTextCharacters(_engine, pageIndex);
            }

            /// <summary>
            /// 提取文本块：把同一段落（同一块中的连续行）合并为一个文本块。
            /// 返回 (边界框, 合并文本, 典型字符高度, 段落样式, 形状骨架)。
            /// </summary>
            public List<(WpfRect, string, double, TextBlockStyle, WpfRect[])> GetTextBlocks(int pageIndex)
            {
                // Skips non-text and vertical blocks, trims each line, normalises its box and
                // drops lines with empty text or a zero-area box. Each block's remaining lines go
                // through SplitLinesIntoParagraphs, so paragraphs never cross block boundaries.
                if (_disposed) throw new ObjectDisposedException(nameof(ThreadLocalDocument));
                var blocks = new List<(WpfRect, string, double, TextBlockStyle, WpfRect[])>();

                try
                {
                    var pageText = _engine.GetPageText(pageIndex, false, true);
                    if (pageText == null)
                        return blocks;

                    var lines = new List<(WpfRect, string, double, bool)>();
                    foreach (var block in pageText.Blocks)
                    {
                        if (block.Kind != PdfTextBlockKind.Text || block.Vertical)
                            continue;

                        // The line list is reused for every block. SplitLinesIntoParagraphs copies
                        // what it keeps into new tuples and arrays, so clearing the list does not
                        // disturb earlier results.
                        lines.Clear();
                        foreach (var line in block.Lines)
                        {
                            string t = line.Text?.Trim() ?? string.Empty;
                            if (t.Length == 0) continue;
                            var qb = line.Bounds;
                            double x0 = Math.Min(qb.X0, qb.X1), x1 = Math.Max(qb.X0, qb.X1);
                            double y0 = Math.Min(qb.Y0, qb.Y1), y1 = Math.Max(qb.Y0, qb.Y1);
                            if (x1 <= x0 || y1 <= y0) continue;
                            lines.Add((new WpfRect(x0, y0, x1 - x0, y1 - y0), t, GlyphHeight(line, y1 - y0), IsMostlyBold(line)));
                        }

                        // 用段落启发式把块内的行切成段落（见 SplitLinesIntoParagraphs）。
                        blocks.AddRange(SplitLinesIntoParagraphs(lines));
                    }

                    // 形状骨架仅在有其它文本块侵入段落边界、且不落在任一形状矩形内时保留，否则清除。
                    for (int i = 0; i < blocks.Count; i++)
                    {
                        // A shape survives only when some other block overlaps this paragraph's
                        // box by more than 1 unit in both directions while overlapping none of the
                        // shape rectangles that much; otherwise it becomes null. Only the other
                        // blocks' boxes are read, so shapes cleared earlier in the loop do not
                        // change later checks.
                        var bounds = blocks[i].Item1;
                        string text = blocks[i].Item2;
                        double height = blocks[i].Item3;
                        var style = blocks[i].Item4;
                        var shape = blocks[i].Item5;
                        if (shape != null &&
                            !blocks.Where((b, j) => j != i).Any(b =>
                                {
                                    var overlap = WpfRect.Intersect(bounds, b.Item1);
                                    return !overlap.IsEmpty && overlap.Width > 1 && overlap.Height > 1 &&
                                           !shape.Any(r =>
                                           {
                                               var sO = WpfRect.Intersect(r, b.Item1);
                                               return !sO.IsEmpty && sO.Width > 1 && sO.Height > 1;
                                           });
                                }))
                        {
                            blocks[i] = (bounds, text, height, style, null);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Logged with a 1-based page number; the blocks gathered before the failure
                    // are returned.
                    Logger.Log($"[翻译] 提取文本块失败(页 {pageIndex + 1}): {ex.Message}");
                }

                return blocks;
            }

            /// <summary>
            /// 按目标 DPI 渲染供 OCR 使用的 BGRA 像素，最长边不超过 maxDimension。
            /// 返回 (像素数据, 宽, 高, 实际缩放比例)。
            /// </summary>
            public (byte[], int, int, double) RenderForOcr(int pageIndex, int maxDimension, double targetDpi = 250.0)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(ThreadLocalDocument));
                var bounds = _engine.GetPageBounds(pageIndex);
                // PDF units are 1/72 inch, so the target DPI becomes a scale factor, lowered if
                // needed to keep the longest side within maxDimension. Example: 250 DPI gives
                // about 3.47, and an 842-long page would reach 2924 pixels, so with a limit of
                // 2000 the scale drops to 2000/842 ≈ 2.38. That final scale is returned with the
                // pixels.
                double scale = targetDpi / 72.0;
                double longest = Math.Max(bounds.Width, bounds.Height);
                if (longest * scale > maxDimension) scale = maxDimension / longest;
                var raw = _engine.RenderPage(pageIndex, scale);
                FlattenOntoWhite(raw.Bgra);
                return (raw.Bgra, raw.Width, raw.Height, scale);
            }

            /// <summary>获取页面链接信息</summary>
            public IReadOnlyList<PdfLink> GetLinks(int pageIndex)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(ThreadLocalDocument));
                try
                {
                    return _engine.GetLinks(pageIndex);
                }
                catch (Exception)
                {
                    // Engine errors give an empty list; a disposed instance still throws.
                    return Array.Empty<PdfLink>();
                }
            }

            /// <summary>页面高度（PDF 点数）</summary>
            public double GetPageHeight(int pageIndex)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(ThreadLocalDocument));
                var b = _engine.GetPageBounds(pageIndex);
                // Uses the absolute difference, so the corner order of the bounds does not matter.
                return Math.Abs(b.Y1 - b.Y0);
            }

            /// <summary>
            /// 提取页面内所有文本行（保留字号/加粗信息），用于生成大纲。
            /// 仅返回非空行。
            /// </summary>
            public List<OutlineGenerator.TextLineInfo> GetTextLinesWithStyle(int pageIndex)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(ThreadLocalDocument));
                var result = new List<OutlineGenerator.TextLineInfo>();
                try
                {
                    // Reads characters; blockIndex counts text blocks only, so image blocks do not
                    // shift the numbering. A page with zero height returns nothing.
                    var pageText = _engine.GetPageText(pageIndex, false, true);
                    if (pageText == null) return result;

                    var pageBounds = _engine.GetPageBounds(pageIndex);
                    double pageH = Math.Abs(pageBounds.Y1 - pageBounds.Y0);
                    double pageMinY = Math.Min(pageBounds.Y0, pageBounds.Y1);
                    if (pageH <= 0) return result;

                    var sizes = new List<float>();
                    int blockIndex = -1;
                    foreach (var block in pageText.Blocks)
                    {
                        if (block.Kind != PdfTextBlockKind.Text) continue;
                        blockIndex++;
                        foreach (var line in block.Lines)
                        {
                            string t = (line.Text ?? string.Empty).Trim();
                            if (t.Length == 0) continue;

                            sizes.Clear();
                            int headingVotes = 0;
                            int nonSpaceVotes = 0;
                            foreach (var ch in line.Chars)
                            {
                                // Characters with null or empty text are treated as spaces and
                                // skipped; only the first UTF-16 unit is tested.
                                if (char.IsWhiteSpace(ch.Text?.Length > 0 ? ch.Text![0] : ' ')) continue;
                                sizes.Add(ch.Size);
                                nonSpaceVotes++;
                                if (ch.HasFont && OutlineGenerator.IsHeadingWeightFont(ch.IsBold, ch.FontName))
                                    headingVotes++;
                            }
                            if (sizes.Count == 0) continue;

                            sizes.Sort();
                            // The line's size is the upper median of its non-blank character
                            // sizes, so one large initial does not change it: sizes 10, 10 and 24
                            // give 10.
                            float size = sizes[sizes.Count / 2];
                            var qb = line.Bounds;
                            double y0 = Math.Min(qb.Y0, qb.Y1) - pageMinY;
                            double xl = Math.Min(qb.X0, qb.X1);
                            double xr = Math.Max(qb.X0, qb.X1);
                            // Bold when at least half the non-blank characters use a
                            // heading-weight font, ties included, unlike the strict majority in
                            // IsMostlyBold. The line top is measured from the page's lower Y
                            // bound, and yFraction is clamped below 1.
                            result.Add(new OutlineGenerator.TextLineInfo(
                                pageIndex, blockIndex, t, size,
                                bold: headingVotes * 2 >= nonSpaceVotes,
                                yFraction: Math.Clamp(y0 / pageH, 0d, 0.9999),
                                xLeft: xl, xRight: xr, yTop: y0));
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log($"[大纲生成] 提取文本行失败(页 {pageIndex + 1}): {ex.Message}");
                }
                return result;
            }

            public void Dispose()
            {
                // Only the first call disposes the engine; later calls do nothing.
                if (!_disposed)
                {
                    _engine?.Dispose();
                    _disposed = true;
                }
            }
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                // 先释放池中全部实例
                lock (_poolLock)
                {
                    // The flag is set inside the pool lock before the pool is emptied. A
                    // concurrent RentRenderDocument then throws, and a concurrent
                    // ReturnRenderDocument disposes its instance instead of pushing it. Rented
                    // instances are not in the pool and are disposed when returned. The main
                    // engine is released last, outside the lock.
                    _disposed = true;
                    while (_renderPool.Count > 0) _renderPool.Pop().Dispose();
                }
                _engine?.Dispose();
            }
        }

        // =========================================================
        // 大纲（目录）提取：把引擎解析出的书签树转成 <see cref="PdfOutlineNode"/> 树。
        // =========================================================

        /// <summary>
        /// 获取 PDF 原生大纲（目录/书签）树。
        /// 标题为空的条目不单独成节点，其子项提升到同一层级；仅保留外部链接 URI。
        /// </summary>
        public IReadOnlyList<PdfOutlineNode> GetOutline()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(AppPdfDocument));

            var roots = new List<PdfOutlineNode>();
            try
            {
                // A failure while reading or converting bookmarks keeps the roots built so far; an
                // engine returning no items gives an empty list.
                var items = _engine.GetOutline();
                if (items.Count == 0) return roots;
                foreach (var item in items)
                {
                    AppendOutlineItem(item, roots, level: 0);
                }
            }
            catch (Exception)
            {
                // 大纲缺失或解析失败都不应阻断文档加载，返回空列表即可。
            }
            return roots;
        }

        /// <summary>
        /// A titled entry becomes a node appended to target, with its children added to that node
        /// at level + 1. An untitled entry adds its children straight into target at the same
        /// level: an untitled root holding A and B gives level-0 roots A and B.
        /// </summary>
        private void AppendOutlineItem(PdfOutlineEntry item, List<PdfOutlineNode> target, int level)
        {
            // 去除换行与首尾空白后的显示标题。
            string title = (item.Title ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();
            if (title.Length == 0)
            {
                // 标题为空的项直接展开它的子项。
                foreach (var child in item.Children) AppendOutlineItem(child, target, level);
                return;
            }

            // 页索引越界视为无跳转目标（-1）。
            int pageIndex = item.PageNumber;
            // The page index is checked against the sizes cached by Load; a target outside them
            // becomes -1 and gets no Y position.
            if (pageIndex < 0 || pageIndex >= _pageSizes.Count) pageIndex = -1;

            // 目标 Y 坐标按页面高度归一化；越界时为 0。
            double yFraction = 0;
            if (pageIndex >= 0)
            {
                double pageH = _pageSizes[pageIndex].Height;
                double pdfY = item.Y;
                // Y is kept only when it lies strictly inside the page height; 0 and values at or
                // beyond the height leave the fraction at 0. Example: Y 396 on a 792-high page
                // gives 0.5.
                if (pageH > 0 && pdfY > 0 && pdfY < pageH) yFraction = pdfY / pageH;
            }

            // 仅保留外部链接（含 :// 或 mailto:）。
            string uri = item.Uri;
            // Only URIs that contain "://" or start with "mailto:" in any letter case are kept;
            // any other URI is stored as null.
            bool isOutbound = !string.IsNullOrEmpty(uri) &&
                              (uri.Contains("://") || uri.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase));

            var node = new PdfOutlineNode
            {
                Title = title,
                PageIndex = pageIndex,
                YFraction = yFraction,
                Uri = isOutbound ? uri : null,
                Level = level,
            };
            target.Add(node);

            foreach (var child in item.Children)
            {
                AppendOutlineItem(child, node.Children, level + 1);
            }
        }
    }
}
