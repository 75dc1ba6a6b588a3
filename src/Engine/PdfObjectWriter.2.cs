/*
 * Writes object edits back into a copy of a PDF and then checks the written pages against a
 * rendered snapshot. Apply first opens the source through PdfObjectDocument to plan each edited
 * page: the types PDFium counts, each object's matrix and the page's display matrix. It then
 * reopens the same source for modification and rewrites each page's content stream through
 * EditedContent. Replacement paragraphs come from ParagraphForm and inserted images are placed as
 * XObjects, and the document is saved once after every page. FindMismatchedPages compares pixels
 * between the edit snapshot and the saved file, and DecodeForPreview caches a downscaled BGRA copy
 * of an inserted image.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using PdfAnnotator.Annotations;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace PdfAnnotator.Engine;

/// <summary>把对象编辑写回文件</summary>
public static class PdfObjectWriter
{
    /// <summary>
    /// Longest side, in pixels, of a preview bitmap; for example, a 4000×1000 image is scaled by
    /// 0.5 to 2000×500.
    /// </summary>
    private const int PreviewMaxSide = 2000;

    /// <summary>
    /// src 只读；dst 是结果。每个有改动的页：
    /// 解析它的内容流，按 PDFium 数出的对象下标删掉、移动对象，移动的文字删掉后按新位置重画，
    /// 替换的段落和插入的图片追加在内容流末尾。
    /// 和 PDFium 数出来的对象对不上的页不动。
    ///
    /// 返回值是写入失败、保持原样的页码。
    /// </summary>
    public static List<int> Apply(string src, string dst,
        IReadOnlyDictionary<int, PageObjectEdits> edits, ISet<int> skipPages, Action<string>? log)
    {
        // FindMismatchedPages uses the same filter and order, so both methods walk the same pages.
        var pending = edits.Where(e => !e.Value.IsEmpty && !skipPages.Contains(e.Key)).OrderBy(e => e.Key).ToList();

        // 先做计划：PDFium 看到的每个对象的类型、变换矩阵和页面的显示矩阵
        var plans = new Dictionary<int, (List<int> group, Dictionary<int, Affine> ctmByIndex, Affine toDisplay)>();
        // Plans are made only for pages inside the page count that touch content or have
        // replacements, and this document is disposed before the PdfSharp document opens.
        using (var d = PdfObjectDocument.Open(src))
            foreach (var (p, e) in pending)
                if ((e.TouchesContent || e.Replaced.Count > 0) && p < d.PageCount)
                    plans[p] = d.PagePlan(p, e.Transforms.Keys);

        // 再逐页改写内容流
        var failed = new List<int>();
        using var doc = PdfSharpUtil.OpenForModify(src, log);

        // An exception on one page is logged and that page is recorded as failed, but the loop
        // continues and the other pages are still saved.
        foreach (var (p, e) in pending)
        {
            if (p >= doc.PageCount) continue;
            var page = doc.Pages[p];
            try
            {
                byte[]? content = null;
                string replacement = "";
                if (e.TouchesContent)
                {
                    var ec = EditedContent(page, e, plans[p], log, p);
                    // Skipping here leaves the page exactly as it was, because neither
                    // replacements nor images are appended.
                    if (ec is null) { failed.Add(p); continue; }
                    (content, replacement) = ec.Value;
                }

                var overlay = new StringBuilder();
                foreach (var rp in e.Replaced)
                    overlay.Append(ParagraphForm(page, rp, plans[p].toDisplay));
                foreach (var img in e.Inserted)
                {
                    var image = PdfSharpUtil.CreateImage(doc, img.Data);
                    var name = PdfSharpUtil.AddXObject(page, image.XObject);
                    // img.Matrix 是乘在显示矩阵左边的矩阵
                    overlay.Append($"q {Cm(img.Matrix)} cm /{name} Do Q\n");
                }

                if (content is not null)
                {
                    // The remaining content is wrapped in q … Q so the graphics state it leaves
                    // behind does not affect the redrawn text and overlay that follow.
                    var bytes = new List<byte>(content.Length + overlay.Length + 8);
                    bytes.AddRange(Encoding.ASCII.GetBytes("q\n"));
                    bytes.AddRange(content);
                    bytes.AddRange(Encoding.ASCII.GetBytes("\nQ\n"));
                    // Latin1 turns each char of the replacement string into one byte of the same
                    // value.
                    bytes.AddRange(Encoding.Latin1.GetBytes(replacement));
                    bytes.AddRange(Encoding.ASCII.GetBytes(overlay.ToString()));
                    PdfSharpUtil.ReplacePageContent(page, bytes.ToArray());
                }
                else if (overlay.Length > 0)
                {
                    // With no rewritten stream, the existing content is bracketed by prepend and
                    // append, so the overlay is drawn in the page's initial coordinate system.
                    PdfSharpUtil.PrependContent(page, "q\n");
                    PdfSharpUtil.AppendContent(page, "\nQ\n" + overlay);
                }
            }
            catch (Exception ex)
            {
                log?.Invoke($"[对象编辑] 第 {p + 1} 页写入失败，这页不动: {ex.Message}");
                failed.Add(p);
            }
        }

        // The file is saved even when some pages failed, and those pages keep their original
        // content.
        doc.Save(dst);
        return failed;
    }

    /// <summary>
    /// 改这一页的内容流：删掉移除的对象，移动的图形外面包一层 cm，移动的文字删掉后按新位置重画。
    /// 做不到时返回 null
    /// </summary>
    private static (byte[] content, string replacement)? EditedContent(
        PdfPage page, PageObjectEdits e,
        (List<int> group, Dictionary<int, Affine> ctmByIndex, Affine toDisplay) plan,
        Action<string>? log, int pageIndex)
    {
        var src = PdfSharpUtil.ReadPageContent(page);
        if (src is null) { log?.Invoke($"[对象编辑] 第 {pageIndex + 1} 页内容流读不出来"); return null; }
        var ed = ContentStreamEditor.Parse(src);
        // The result is indexed by PDFium object index and gives the matching editor object index;
        // null means the two object lists could not be aligned.
        var pdfiumToEditor = ed.MapObjects(plan.group, PdfSharpUtil.XObjectTypeLookup(page));
        if (pdfiumToEditor is null)
        { log?.Invoke($"[对象编辑] 第 {pageIndex + 1} 页内容流和 PDFium 的对象对不上"); return null; }

        var drop = new List<int>();
        foreach (var i in e.Removed)
        {
            // An out-of-range removed index fails the page without a log message.
            if (i >= pdfiumToEditor.Length) return null;

            drop.Add(pdfiumToEditor[i]);
        }

        var wrap = new Dictionary<int, string>();
        var common = new List<(int editor, Affine world)>();
        // Sorting by key keeps the list of moved texts in PDFium order; objects that are both
        // removed and moved are only dropped.
        foreach (var (i, t) in e.Transforms.OrderBy(p => p.Key))
        {
            if (e.Removed.Contains(i)) continue;
            if (i >= pdfiumToEditor.Length || !plan.ctmByIndex.TryGetValue(i, out var before))
                return null;

            // A text object is dropped and redrawn later under before·t, its new world matrix.
            if (plan.group[i] == (int)PdfObjectType.Text)
            {
                drop.Add(pdfiumToEditor[i]);
                common.Add((pdfiumToEditor[i], before * t));
            }
            else
            {
                if (!before.IsInvertible) return null;
                // The cm is before·t·before⁻¹, which applies t in the space that before maps into;
                // if before is the identity, the cm is just t.
                wrap[pdfiumToEditor[i]] = Cm(before * t * before.Invert());
            }
        }

        // Texts are described before Edit runs and are looked up by editor index; one text that
        // cannot be redrawn fails the whole page.
        var texts = ed.DescribeTextShows(common.Select(x => x.editor));
        if (texts is null) { log?.Invoke($"[对象编辑] 第 {pageIndex + 1} 页有文字没法照原样重画（没有字体或是裁剪文字）"); return null; }

        var rest = ed.Edit(drop, wrap);
        if (rest is null) { log?.Invoke($"[对象编辑] 第 {pageIndex + 1} 页有对象没法单独移动（带裁剪的路径）"); return null; }

        var covered = new StringBuilder();
        // Each moved text is emitted with its world matrix, and Apply places this after the
        // closing Q so it starts from the page's initial state.
        foreach (var (i, world) in common)
            covered.Append(texts[i].Emit(Cm(world)));

        return (rest, covered.ToString());
    }

    /// <summary>把替换的段落画进一个表单 XObject，返回放置它的内容流片段</summary>
    private static string ParagraphForm(PdfPage page, TextReplacement rp, Affine toDisplay)
    {
        FreeTextWriter.EnsureFontResolver();
        var layout = ParagraphLayout.Layout(rp);
        // A layout with no runs adds nothing to the page.
        if (layout.Runs.Count == 0) return "";

        // The form is padded by one font size on each side of the layout bounds; for example, x
        // bounds 100–300 at 12 pt give ox = 88 and a width of 224.
        double pad = rp.FontSize;
        var box = layout.Bounds;
        double ox = box.X0 - pad, oy = box.Y0 - pad;
        double fw = box.X1 - box.X0 + 2 * pad, fh = box.Y1 - box.Y0 + 2 * pad;

        var form = new XForm(page.Owner, new XRect(0, 0, fw, fh));
        var style = rp.Bold && rp.Italic ? XFontStyleEx.BoldItalic : rp.Bold ? XFontStyleEx.Bold : rp.Italic ? XFontStyleEx.Italic : XFontStyleEx.Regular;
        var opts = new XPdfFontOptions(PdfFontEncoding.Unicode);
        var font = new XFont(ParagraphLayout.FontOf(rp).Family, rp.FontSize, style, opts);
        var fb = ParagraphLayout.FallbackOf(rp);
        // The fallback font takes Bold only if it has a bold face, and it never takes Italic.
        var fbFont = fb is null ? font : new XFont(fb.Family, rp.FontSize, rp.Bold && fb.HasBold ? XFontStyleEx.Bold : XFontStyleEx.Regular, opts);
        // Color is read as 0xRRGGBB and its top byte is ignored; for example, 0x336699 gives
        // (0x33, 0x66, 0x99).
        var brush = new XSolidBrush(XColor.FromArgb((int)(rp.Color >> 16 & 0xFF), (int)(rp.Color >> 8 & 0xFF), (int)(rp.Color & 0xFF)));
        using (var xg = XGraphics.FromForm(form))
            foreach (var run in layout.Runs)
                xg.DrawString(run.Text, run.Fallback ? fbFont : font, brush,
                    run.X - ox, run.Baseline - oy, XStringFormats.BaseLineLeft);
        var name = PdfSharpUtil.AddXObject(page, FreeTextWriter.GetPdfForm(form));

        // 表单坐标 → 显示坐标（Y 翻下来）→ 页面坐标
        var corr = new Affine(1, 0, 0, -1, ox, oy + fh) * toDisplay.Invert();
        return $"q {Cm(corr)} cm /{name} Do Q\n";
    }

    /// <summary>
    /// Six entries in the a b c d e f order that cm expects, each rounded to six decimals before
    /// formatting.
    /// </summary>
    private static string Cm(Affine m) => string.Join(" ",
        new[] { m.A, m.B, m.C, m.D, m.E, m.F }.Select(v => PdfSharpUtil.Num(Math.Round(v, 6))));

    /// <summary>
    /// 把原文件按编辑生成的快照和写出来的文件各渲染一遍逐像素比较，
    /// 返回两者对不上的页码。
    /// </summary>
    /// <remarks>
    /// 插入对象所在的区域（外扩 3 像素）不参与比较；
    /// 颜色差超过 48 的像素多于页面像素数的 0.2% 视为不一致。
    /// </remarks>
    public static List<int> FindMismatchedPages(string original, string edited,
        IReadOnlyDictionary<int, PageObjectEdits> edits, ISet<int> skipPages, CancellationToken ct)
    {
        var result = new List<int>();
        using var doc = PdfObjectDocument.Open(original);
        using var oed = PdfEngine.Open(edited);
        foreach (var (p, e) in edits.Where(x => !x.Value.IsEmpty && !skipPages.Contains(x.Key)).OrderBy(x => x.Key))
        {
            ct.ThrowIfCancellationRequested();
            var size = oed.GetPageBounds(p);
            // The longer page side renders at 800 px, so a 612×792 page uses a scale of about
            // 1.0101; the floor of 1 keeps a zero-sized page from dividing by zero.
            double scale = 800d / Math.Max(1f, Math.Max(size.Width, size.Height));
            var snap = doc.Snapshot(p, e, scale);
            var before = snap.Bitmap;
            var after = oed.RenderPage(p, scale);
            // A size difference counts as a mismatch without any pixel comparison.
            if (before.Width != after.Width || before.Height != after.Height) { result.Add(p); continue; }

            int w = before.Width, h = before.Height;
            // 插入对象的区域不参与比较
            var declared = new bool[w * h];
            foreach (var o in snap.Objects.Where(o => o.InsertId is not null))
            {
                // Bounds are scaled to pixels, widened by 3 px and clamped to the bitmap.
                int x0 = Math.Max(0, (int)(o.Bounds.X0 * scale) - 3), y0 = Math.Max(0, (int)(o.Bounds.Y0 * scale) - 3);
                int x1 = Math.Min(w - 1, (int)Math.Ceiling(o.Bounds.X1 * scale) + 3), y1 = Math.Min(h - 1, (int)Math.Ceiling(o.Bounds.Y1 * scale) + 3);
                for (int yy = y0; yy <= y1; yy++)
                    for (int xx = x0; xx <= x1; xx++)
                        declared[yy * w + xx] = true;
            }

            int delta = 0;
            var a = before.Bgra; var b = after.Bgra;
            for (int i = 0; i < w * h; i++)
            {
                if (declared[i]) continue;
                int t = i * 4;
                // Only the first three bytes (B, G, R) are compared, so alpha is ignored; any one
                // channel differing by more than 48 marks the pixel.
                if (Math.Abs(a[t] - b[t]) > 48 || Math.Abs(a[t + 1] - b[t + 1]) > 48 || Math.Abs(a[t + 2] - b[t + 2]) > 48)
                    delta++;
            }
            // For example, an 800×600 render (480000 pixels) is a mismatch when more than 960
            // pixels differ.
            if (delta > w * h * 0.002) result.Add(p);
        }
        return result;
    }

    internal static (byte[] bgra, int w, int h) DecodeForPreview(InsertedImage img)
    {
        // A cached decode is returned as is, so the image is decoded at most once per instance.
        if (img.Decoded is { } d) return d;
        System.Windows.Media.Imaging.BitmapSource frame;
        // OnLoad reads all pixels while the stream is still open, before it is disposed.
        using (var ms = new MemoryStream(img.Data, false))
            frame = System.Windows.Media.Imaging.BitmapDecoder.Create(ms,
                System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                System.Windows.Media.Imaging.BitmapCacheOption.OnLoad).Frames[0];
        int max = Math.Max(frame.PixelWidth, frame.PixelHeight);
        if (max > PreviewMaxSide)
        {
            double s = PreviewMaxSide / (double)max;
            frame = new System.Windows.Media.Imaging.TransformedBitmap(frame,
                new System.Windows.Media.ScaleTransform(s, s));
        }
        // Bgra32 has four bytes per pixel, which is why the stride is w*4.
        var bgra = new System.Windows.Media.Imaging.FormatConvertedBitmap(frame,
            System.Windows.Media.PixelFormats.Bgra32, null, 0);
        int w = bgra.PixelWidth, h = bgra.PixelHeight;
        var bytes = new byte[w * h * 4];
        bgra.CopyPixels(bytes, w * 4, 0);
        img.Decoded = (bytes, w, h);
        return (bytes, w, h);
    }
}
