/*
 * Writes a copy of a source PDF with the user's ink strokes, highlights and text boxes added, in
 * one of three forms. Export opens the source and walks the view models and PDF pages together.
 * For each page it strips annotations tagged by an earlier export, bakes any /Rotate into the
 * content, adds the on-screen rotation and stores the visible box origin in shared fields. It then
 * hands pages with strokes to a per-mode callback. The editable mode adds tagged annotations,
 * while the flattened and print modes paint into the content stream. Last come the document mark,
 * the outline and the save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Media;
using PdfAnnotator.Annotations;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace PdfAnnotator
{
    public class PdfAnnotationExporter
    {
        /// <summary>
        /// Only Export reads this, to open the source document; each export method writes to its
        /// own output path.
        /// </summary>
        private readonly string _sourcePdfPath;
        /// <summary>
        /// View models are matched to PDF pages by index.
        /// </summary>
        private readonly IReadOnlyList<IAnnotatedPage> _pages;
        private readonly Action<string>? _logAction;
        /// <summary>
        /// Written for each page just before the callback runs, and read by WpfToMediaBox and
        /// EmbeddedStrokes.ExportMap, so coordinates are relative to the page currently being
        /// processed.
        /// </summary>
        private double _boxX0, _boxY0;        // 当前页可见区左下角
        /// <summary>
        /// Set to true by the editable export after each tagged annotation; Export reads it to
        /// decide whether to stamp or remove the document mark.
        /// </summary>
        private bool _wroteEmbedded;          // 本次导出写入了带标记的批注

        /// <summary>
        /// 文档目录。不为空时，保存前用它替换输出文件里的大纲。
        /// </summary>
        public IReadOnlyList<PdfOutlineNode>? Outline { get; set; }

        /// <summary>
        /// The path and the page list are both required; the log callback may be omitted, and Log
        /// then drops messages.
        /// </summary>
        public PdfAnnotationExporter(string sourcePdfPath, IReadOnlyList<IAnnotatedPage> pages, Action<string>? logAction = null)
        {
            _sourcePdfPath = sourcePdfPath ?? throw new ArgumentNullException(nameof(sourcePdfPath));
            _pages = pages ?? throw new ArgumentNullException(nameof(pages));
            _logAction = logAction;
        }

        /// <summary>
        /// With Outline null the source outline is kept. A failure while replacing it is logged and
        /// swallowed, so the save still goes ahead.
        /// </summary>
        private void WriteOutline(PdfDocument pdfDoc)
        {
            if (Outline == null) return;
            try { PdfOutlineWriter.Replace(pdfDoc, Outline, Log); }
            catch (Exception ex) { Log("写入大纲失败: " + ex.Message); }
        }

        /// <summary>
        /// Shared pipeline for all three modes. The callback receives the page, its view model and
        /// the visible (crop) box width and height, not the media box size, even though the lambdas
        /// name them mediaWidth and mediaHeight.
        /// </summary>
        private void Export(string outputPath, Action<PdfPage, IAnnotatedPage, float, float> addStrokes)
        {
            using var pdfDoc = PdfSharpUtil.OpenForModify(_sourcePdfPath, Log);

            // 源文件若已经是本程序导出的，先把上一版批注摘掉，
            // 否则它们会和本次的批注重复出现。
            bool resave = EmbeddedStrokes.IsMarked(pdfDoc);
            // Stops at the shorter of the two lists; pages past that point are saved unchanged.
            for (int i = 0; i < _pages.Count && i < pdfDoc.PageCount; i++)
            {
                var pageVm = _pages[i];
                var pdfPage = pdfDoc.Pages[i];

                // Stripping runs on every page, including pages with no strokes, so old tagged
                // annotations go away even where nothing new is added.
                if (resave)
                {
                    int n = EmbeddedStrokes.Strip(pdfPage);
                    if (n > 0) Log($"第 {i + 1} 页: 清掉源文件里旧的 {n} 条本程序批注");
                }

                var mediaBox = pdfPage.MediaBox;
                int rotation = PdfSharpUtil.NormalizeRotation(pdfPage.Rotate);
                float mediaWidth = (float)mediaBox.Width;
                float mediaHeight = (float)mediaBox.Height;

                Log($"第 {i + 1} 页: MediaBox={mediaWidth}x{mediaHeight}, Rotate={rotation}°, 标注数={pageVm.Strokes.Count}");
                Log($"  WPF: {pageVm.BaseLogicalWidth}x{pageVm.BaseLogicalHeight}");

                // Rotation is baked into the content first, so the later steps see an upright page
                // with /Rotate 0 and a crop box already in the new coordinates.
                if (rotation != 0)
                {
                    NormalizePageRotation(pdfPage, mediaBox, rotation);
                    Log($"  已调整 MediaBox 并移除旋转");
                    // For quarter turns the width and height swap, matching the MediaBox that
                    // NormalizePageRotation just wrote.
                    if (rotation == 90 || rotation == 270)
                    {
                        (mediaWidth, mediaHeight) = (mediaHeight, mediaWidth);
                    }
                }

                // Runs before the empty-page check, so a page rotated on screen is rotated in the
                // output even if it has no strokes.
                ApplyDisplayRotation(pdfPage, pageVm);

                if (pageVm.Strokes.Count == 0) continue;

                // Must come after the rotation steps, because NormalizePageRotation can rewrite
                // the crop box.
                var (boxX0, boxY0, boxX1, boxY1) = PdfSharpUtil.CropBox(pdfPage);
                _boxX0 = boxX0;
                _boxY0 = boxY0;
                addStrokes(pdfPage, pageVm, (float)(boxX1 - boxX0), (float)(boxY1 - boxY0));
            }

            // 源文件带标记、本次却没有写入带标记的批注 → 把文档标记摘掉。
            if (resave && !_wroteEmbedded)
                pdfDoc.Info.Elements.Remove("/DeftAnnots");

            // 写入了带标记的批注才给文档盖上标记。
            if (_wroteEmbedded) EmbeddedStrokes.MarkDocument(pdfDoc);

            // The outline is replaced after all page edits and just before saving.
            WriteOutline(pdfDoc);
            pdfDoc.Save(outputPath);
            Log("导出完成");
        }

        /// <summary>
        /// Editable export: each stroke becomes its own annotation. Text boxes become FreeText,
        /// text highlights go through HighlightWriter, and any other stroke becomes an /Ink
        /// annotation. Text boxes with empty text produce nothing.
        /// </summary>
        public void ExportToEditablePdf(string outputPath)
        {
            Log("开始导出可编辑标注 PDF: " + outputPath);
            Export(outputPath, (pdfPage, pageVm, mediaWidth, mediaHeight) =>
            {
                foreach (var stroke in pageVm.Strokes)
                {
                    // A stroke that throws is logged and skipped; the remaining strokes on the
                    // page are still written.
                    try
                    {
                        PdfDictionary? annot = null;
                        var textBox = TextBoxAnnotation.FromStroke(stroke);
                        if (textBox != null)
                        {
                            // The writers get the coordinate mapper and a scale of crop width over
                            // view width, that is, page points per view unit; 450 pt over 600
                            // units gives 0.75.
                            if (textBox.Text.Length > 0)
                                annot = FreeTextWriter.Add(pdfPage, textBox, (x, y) => WpfToMediaBox(x, y, mediaWidth, mediaHeight, pageVm), mediaWidth / pageVm.BaseLogicalWidth);
                        }
                        else
                        {
                            var highlight = TextHighlight.FromStroke(stroke);
                            if (highlight != null)
                            {
                                annot = HighlightWriter.Add(pdfPage, highlight, (x, y) => WpfToMediaBox(x, y, mediaWidth, mediaHeight, pageVm), mediaWidth / pageVm.BaseLogicalWidth);
                            }
                            else
                            {
                                annot = AddInkAnnotation(pdfPage, stroke, mediaWidth, mediaHeight, pageVm);
                            }
                        }
                        if (annot != null)
                        {
                            // Every annotation written gets the stroke and the current page's
                            // ExportMap. That map is built from _boxX0/_boxY0, which Export set
                            // for this page just before calling back.
                            EmbeddedStrokes.Tag(annot, stroke,
                                EmbeddedStrokes.ExportMap(_boxX0, _boxY0, mediaWidth, mediaHeight, pageVm.BaseLogicalWidth, pageVm.BaseLogicalHeight));
                            _wroteEmbedded = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log("  转换失败: " + ex.Message);
                    }
                }
            });
        }

        /// <summary>
        /// Flattened export: ink strokes are drawn as stroked polylines through the raw stylus
        /// points, and highlights are flattened by HighlightWriter. Text boxes are dropped, and no
        /// annotation is tagged here.
        /// </summary>
        public void ExportToFlattenedVectorPdf(string outputPath)
        {
            Log("开始导出打平矢量 PDF: " + outputPath);
            Export(outputPath, (pdfPage, pageVm, mediaWidth, mediaHeight) =>
            {
                var ops = new StringBuilder();
                var highlights = new List<TextHighlight>();
                foreach (var stroke in pageVm.Strokes)
                {
                    if (TextBoxAnnotation.IsTextBox(stroke)) continue; // 打平矢量版不画文字框
                    var highlight = TextHighlight.FromStroke(stroke);
                    if (highlight != null) { highlights.Add(highlight); continue; }
                    // A stroke that throws is logged and skipped, and any operators it appended
                    // before failing stay in ops.
                    try { DrawStrokeAsVectorPath(ops, pdfPage, stroke, mediaWidth, mediaHeight, pageVm); }
                    catch (Exception ex) { Log("  绘制失败: " + ex.Message); }
                }
                // Appended after the page's own content, which is wrapped in q/Q, so the strokes
                // are painted over it from the default graphics state.
                if (ops.Length > 0)
                {
                    // The q is prepended ahead of the cm matrix that NormalizePageRotation put at
                    // the start of the stream, so the Q also pops that matrix and the strokes are
                    // drawn in upright page space.
                    PdfSharpUtil.PrependContent(pdfPage, "q\n");
                    PdfSharpUtil.AppendContent(pdfPage, "\nQ\n" + ops);
                }
                if (highlights.Count > 0)
                {
                    try
                    {
                        var markOps = HighlightWriter.Flatten(pdfPage, highlights, (x, y) => WpfToMediaBox(x, y, mediaWidth, mediaHeight, pageVm), mediaWidth / pageVm.BaseLogicalWidth);
                        if (markOps.Length > 0)
                        {
                            // Highlights get a second q/Q pair appended after the strokes, so here
                            // they are painted over the strokes.
                            PdfSharpUtil.PrependContent(pdfPage, "q\n");
                            PdfSharpUtil.AppendContent(pdfPage, "\nQ\n" + markOps);
                        }
                    }
                    catch (Exception ex) { Log("  文字标记绘制失败: " + ex.Message); }
                }
            });
        }

        /// <summary>
        /// 打印用：描边与文字高亮打平进页面内容流，文字框照常写入页面。
        /// </summary>
        public void ExportForPrint(string outputPath)
        {
            // Unlike the flattened export, ink strokes here are filled smoothed outlines, the same
            // shape the ink renderer draws. Text boxes stay as FreeText annotations and are not
            // tagged.
            Log("开始生成打印用 PDF: " + outputPath);
            Export(outputPath, (pdfPage, pageVm, mediaWidth, mediaHeight) =>
            {
                var ops = new StringBuilder();         // 描边（后绘，压在上层）
                var highlights = new List<TextHighlight>(); // 文字高亮标记（先绘）
                // One mapper is shared by every writer on this page.
                Func<double, double, (float x, float y)> map = (x, y) => WpfToMediaBox(x, y, mediaWidth, mediaHeight, pageVm);

                foreach (var stroke in pageVm.Strokes)
                {
                    try
                    {
                        var textBox = TextBoxAnnotation.FromStroke(stroke);
                        if (textBox != null)
                        {
                            if (textBox.Text.Length > 0)
                                FreeTextWriter.Add(pdfPage, textBox, map, mediaWidth / pageVm.BaseLogicalWidth);
                            // Text boxes never fall through to the highlight or ink handling, even
                            // when empty.
                            continue;
                        }
                        var highlight = TextHighlight.FromStroke(stroke);
                        if (highlight != null) { highlights.Add(highlight); continue; }
                        AppendStrokeOutline(ops, pdfPage, stroke, map);
                    }
                    catch (Exception ex) { Log("  标记绘制失败: " + ex.Message); }
                }
                // Stays empty when there are no highlights or flattening throws, so the strokes
                // are still written.
                string markOps = "";
                if (highlights.Count > 0)
                {
                    try { markOps = HighlightWriter.Flatten(pdfPage, highlights, map, mediaWidth / pageVm.BaseLogicalWidth); }
                    catch (Exception ex) { Log("  文字标记绘制失败: " + ex.Message); }
                }

                // The stream is left untouched when the page gets no drawn content.
                if (ops.Length == 0 && markOps.Length == 0) return;
                PdfSharpUtil.PrependContent(pdfPage, "q\n");               // 原内容包进状态栈，后加的内容从干净状态开始
                // Highlights come first in the appended text, so strokes paint over them.
                PdfSharpUtil.AppendContent(pdfPage, "\nQ\n" + markOps + ops);
            });
        }

        /// <summary>平滑后的描边轮廓并进调用方的内容缓冲区。</summary>
        private static void AppendStrokeOutline(StringBuilder ops, PdfPage page, Stroke stroke, Func<double, double, (float x, float y)> map)
        {
            // A stroke with no points adds nothing, not even its q/Q pair.
            if (stroke.StylusPoints.Count == 0) return;

            // 颜色的 A 即笔的不透明度，高亮笔固定 50%。
            // 轮廓取自 Ink 自己的平滑几何，整体填充。
            var geometry = stroke.GetGeometry(stroke.DrawingAttributes).GetFlattenedPathGeometry(0.05, ToleranceType.Absolute);
            if (geometry.Figures.Count == 0) return;

            var color = stroke.DrawingAttributes.Color;
            bool highlighter = stroke.DrawingAttributes.IsHighlighter;
            // A pen color with alpha 128 gives 128/255 ≈ 0.502, while a highlighter always gives
            // 0.5 whatever its color alpha.
            float opacity = highlighter ? 0.5f : color.A / 255f;

            ops.Append("q\n");
            // A fully opaque normal pen needs no graphics state. /ca governs the fill used here,
            // and /CA is given the same value.
            if (opacity < 1f || highlighter)
            {
                // 高亮笔用 /Multiply 混合，底下的文字仍然可见
                var gs = new PdfDictionary(page.Owner);
                gs.Elements["/Type"] = new PdfName("/ExtGState");
                gs.Elements["/ca"] = new PdfReal(Math.Round(opacity, 5));
                gs.Elements["/CA"] = new PdfReal(Math.Round(opacity, 5));
                if (highlighter) gs.Elements["/BM"] = new PdfName("/Multiply");
                // AddExtGState registers the dictionary in the page resources and returns the name
                // that the gs operator then refers to.
                ops.Append($"/{PdfSharpUtil.AddExtGState(page, gs)} gs\n");
            }
            // rg sets the fill color, because the outline is filled rather than stroked.
            ops.Append($"{PdfSharpUtil.Num(color.R / 255f)} {PdfSharpUtil.Num(color.G / 255f)} {PdfSharpUtil.Num(color.B / 255f)} rg\n");
            AppendOutlinePath(ops, geometry, map);
            ops.Append("Q\n");
        }

        /// <summary>
        /// 把平滑轮廓写成填充路径（按几何的 FillRule 选 f* 或 f），返回映射后的外包矩形。
        /// </summary>
        private static (double left, double bottom, double right, double top) AppendOutlinePath(
            StringBuilder ops, PathGeometry geometry, Func<double, double, (float x, float y)> map)
        {
            // Bounds start inverted and come back unchanged when there are no figures, which is
            // why callers check Figures.Count first.
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            void track((float x, float y) p)
            {
                minX = Math.Min(minX, p.x); minY = Math.Min(minY, p.y);
                maxX = Math.Max(maxX, p.x); maxY = Math.Max(maxY, p.y);
            }
            foreach (var figure in geometry.Figures)
            {
                // Each figure starts a subpath with m and is closed with h.
                var start = map(figure.StartPoint.X, figure.StartPoint.Y);
                track(start);
                ops.Append(PdfSharpUtil.Num(start.x)).Append(' ').Append(PdfSharpUtil.Num(start.y)).Append(" m\n");
                foreach (var segment in figure.Segments)
                {
                    // Flattened geometry holds polyline and line segments; any other segment kind
                    // adds no points.
                    IEnumerable<Point> pts = segment switch
                    {
                        PolyLineSegment poly => poly.Points,
                        LineSegment line => new[] { line.Point },
                        _ => Array.Empty<Point>()
                    };
                    foreach (var pt in pts)
                    {
                        var p = map(pt.X, pt.Y);
                        track(p);
                        ops.Append(PdfSharpUtil.Num(p.x)).Append(' ').Append(PdfSharpUtil.Num(p.y)).Append(" l\n");
                    }
                }
                ops.Append("h\n");
            }
            // All figures go into one path with one fill, so overlaps follow the geometry's fill
            // rule: even-odd uses f* and nonzero uses f.
            ops.Append(geometry.FillRule == FillRule.EvenOdd ? "f*\n" : "f\n");
            return (minX, minY, maxX, maxY);
        }

        /// <summary>
        /// Width converts WPF units (96 per inch) to PDF points (72 per inch), so a 4-unit pen
        /// becomes 3 pt.
        /// </summary>
        private void DrawStrokeAsVectorPath(StringBuilder ops, PdfPage page, Stroke stroke, float mediaWidth, float mediaHeight, IAnnotatedPage pageVm)
        {
            if (stroke.StylusPoints.Count == 0) return;
            var color = stroke.DrawingAttributes.Color;
            float widthPt = (float)(stroke.DrawingAttributes.Width * 72.0 / 96.0);

            ops.Append("q\n");
            ops.Append($"{PdfSharpUtil.Num(color.R / 255f)} {PdfSharpUtil.Num(color.G / 255f)} {PdfSharpUtil.Num(color.B / 255f)} RG\n");
            ops.Append($"{PdfSharpUtil.Num(widthPt)} w 1 J 1 j\n"); // 圆头

            float alpha = stroke.DrawingAttributes.IsHighlighter ? 0.5f : color.A / 255f;
            // Only the stroking alpha /CA is set and no blend mode is used, so highlighters here
            // become plain 50% translucent lines.
            if (alpha < 1f)
            {
                var gs = new PdfDictionary(page.Owner);
                gs.Elements["/Type"] = new PdfName("/ExtGState");
                gs.Elements["/CA"] = new PdfReal(Math.Round(alpha, 5));
                ops.Append($"/{PdfSharpUtil.AddExtGState(page, gs)} gs\n");
            }

            bool first = true;
            foreach (var pt in stroke.StylusPoints)
            {
                var p = WpfToMediaBox(pt.X, pt.Y, mediaWidth, mediaHeight, pageVm);
                // The first point starts the path with m, and every later point adds a line with
                // l.
                ops.Append(PdfSharpUtil.Num(p.x)).Append(' ').Append(PdfSharpUtil.Num(p.y)).Append(first ? " m\n" : " l\n");
                first = false;
            }
            ops.Append("S\nQ\n");
        }

        /// <summary>
        /// Builds a PDF number array rounded to 4 decimals, used for rectangles, colors and ink
        /// point lists.
        /// </summary>
        private static PdfArray Numbers(PdfDocument doc, params double[] values)
        {
            var arr = new PdfArray(doc);
            foreach (var v in values) arr.Elements.Add(new PdfReal(Math.Round(v, 4)));
            return arr;
        }

        /// <summary>
        /// 把一条笔划写成 /Ink 批注：/InkList 保存原始笔划点，
        /// /AP/N 指向画着平滑轮廓的 Form XObject。
        /// </summary>
        private PdfDictionary? AddInkAnnotation(PdfPage page, Stroke stroke, float mediaWidth, float mediaHeight, IAnnotatedPage pageVm)
        {
            // A stroke with no points gives null, so the caller tags nothing.
            if (stroke.StylusPoints.Count == 0) return null;

            var document = page.Owner;
            var mapped = stroke.StylusPoints.Select(p => WpfToMediaBox(p.X, p.Y, mediaWidth, mediaHeight, pageVm)).ToList();
            float minX = mapped.Min(p => p.x), maxX = mapped.Max(p => p.x);
            float minY = mapped.Min(p => p.y), maxY = mapped.Max(p => p.y);

            float strokeWidth = (float)(stroke.DrawingAttributes.Width * 72.0 / 96.0);
            // A 4-unit pen gives 3 pt and a pad of 1.5 + 2 = 3.5, so points spanning x 100..200
            // give a rect from 96.5 to 203.5.
            float pad = strokeWidth / 2f + 2f;
            double left = minX - pad, bottom = minY - pad, right = maxX + pad, top = maxY + pad;

            var strokeColor = stroke.DrawingAttributes.Color;
            bool highlighter = stroke.DrawingAttributes.IsHighlighter;
            float opacity = highlighter ? 0.5f : strokeColor.A / 255f;

            // 外观流：页面坐标下的平滑轮廓
            PdfDictionary? appearance = null;
            var geometry = stroke.GetGeometry(stroke.DrawingAttributes).GetFlattenedPathGeometry(0.05, ToleranceType.Absolute);
            if (geometry.Figures.Count > 0)
            {
                // 外观流只画轮廓——原始笔划点另存在 /InkList 里
                var outline = new StringBuilder();
                // The smoothed outline can reach beyond the padded stylus points, so its mapped
                // bounds widen the rect with a 1 pt margin.
                var (olMinX, olMinY, olMaxX, olMaxY) = AppendOutlinePath(outline, geometry,
                    (x, y) => WpfToMediaBox(x, y, mediaWidth, mediaHeight, pageVm));
                // 矩形扩到能包住整个轮廓
                left = Math.Min(left, olMinX - 1); bottom = Math.Min(bottom, olMinY - 1);
                right = Math.Max(right, olMaxX + 1); top = Math.Max(top, olMaxY + 1);

                var ops = new StringBuilder();
                appearance = new PdfDictionary(document);
                appearance.Elements["/Type"] = new PdfName("/XObject");
                appearance.Elements["/Subtype"] = new PdfName("/Form");
                // BBox equals the annotation's /Rect and both are in page coordinates, so the form
                // draws the outline where it belongs without an extra matrix.
                appearance.Elements["/BBox"] = Numbers(document, left, bottom, right, top);
                // Same opacity rule as AppendStrokeOutline, but the graphics state lives in the
                // form's own resources under the fixed name GS0.
                if (highlighter || opacity < 1f)
                {
                    var gs = new PdfDictionary(document);
                    gs.Elements["/Type"] = new PdfName("/ExtGState");
                    gs.Elements["/ca"] = new PdfReal(Math.Round(opacity, 5));
                    gs.Elements["/CA"] = new PdfReal(Math.Round(opacity, 5));
                    if (highlighter) gs.Elements["/BM"] = new PdfName("/Multiply");
                    var extGStates = new PdfDictionary(document);
                    extGStates.Elements["/GS0"] = gs;
                    var appRes = new PdfDictionary(document);
                    appRes.Elements["/ExtGState"] = extGStates;
                    appearance.Elements["/Resources"] = appRes;
                    ops.Append("/GS0 gs\n");
                }
                ops.Append($"{PdfSharpUtil.Num(strokeColor.R / 255f)} {PdfSharpUtil.Num(strokeColor.G / 255f)} {PdfSharpUtil.Num(strokeColor.B / 255f)} rg\n");
                ops.Append(outline);
                // ASCII is enough, because the stream holds only operators and numbers.
                PdfSharpUtil.SetFlateStream(appearance, Encoding.ASCII.GetBytes(ops.ToString()));
                // It is added as an indirect object so that /AP /N can point to it by reference.
                document.Internals.AddObject(appearance);
            }

            var annotation = new PdfDictionary(document);
            annotation.Elements["/Type"] = new PdfName("/Annot");
            annotation.Elements["/Subtype"] = new PdfName("/Ink");
            annotation.Elements["/Rect"] = Numbers(document, left, bottom, right, top);
            if (appearance != null)
            {
                var ap = new PdfDictionary(document);
                ap.Elements["/N"] = appearance.Reference;
                annotation.Elements["/AP"] = ap;
            }
            var inkList = new PdfArray(document);
            // /InkList holds one array of the mapped raw stylus points as alternating x, y values,
            // kept apart from the smoothed outline drawn in the appearance.
            inkList.Elements.Add(Numbers(document, mapped.SelectMany(p => new[] { (double)p.x, p.y }).ToArray()));
            annotation.Elements["/InkList"] = inkList;
            annotation.Elements["/C"] = Numbers(document, strokeColor.R / 255.0, strokeColor.G / 255.0, strokeColor.B / 255.0);
            var bs = new PdfDictionary(document);
            bs.Elements["/W"] = new PdfReal(Math.Round(strokeWidth, 4));
            bs.Elements["/S"] = new PdfName("/S");
            annotation.Elements["/BS"] = bs;
            // The opacity is stored on the annotation too, not only in the appearance state.
            annotation.Elements["/CA"] = new PdfReal(Math.Round(opacity, 5));
            annotation.Elements["/ca"] = new PdfReal(Math.Round(opacity, 5));
            annotation.Elements["/F"] = new PdfInteger(4); // Print
            annotation.Elements["/P"] = page.Reference;
            document.Internals.AddObject(annotation);

            // The reference is appended to the page's /Annots, and the array is created if the
            // page has none.
            var annots = page.Elements.GetArray("/Annots");
            if (annots == null) { annots = new PdfArray(document); page.Elements["/Annots"] = annots; }
            annots.Elements.Add(annotation.Reference);
            return annotation;
        }

        /// <summary>
        /// Adds the on-screen rotation to /Rotate. A view rotation of -90 gives ((-90 % 360) + 360)
        /// % 360 = 270; on a page already reset to 0 this writes /Rotate 270. Stroke coordinates
        /// are not touched, so only the way a viewer displays the page turns.
        /// </summary>
        private void ApplyDisplayRotation(PdfPage pdfPage, IAnnotatedPage pageVm)
        {
            int displayRotation = ((pageVm.Rotation % 360) + 360) % 360;
            if (displayRotation == 0) return;
            int newRotation = (PdfSharpUtil.NormalizeRotation(pdfPage.Rotate) + displayRotation) % 360;
            pdfPage.Rotate = newRotation;
            Log($"  按当前显示角度叠加 {displayRotation}°，写入 /Rotate={newRotation}°");
        }

        /// <summary>
        /// Replaces a rotated page with an equivalent unrotated one. The media box gets the
        /// displayed size, the crop box is moved with the same mapping, and a cm matrix prepended
        /// to the content draws the old content turned.
        /// </summary>
        private void NormalizePageRotation(PdfPage pdfPage, PdfRectangle mediaBox, int rotation)
        {
            double width = mediaBox.Width;
            double height = mediaBox.Height;
            PdfRectangle displayBox;

            switch (rotation)
            {
                case 90:
                case 270:
                    // For quarter turns the displayed page is the old height wide and the old
                    // width tall.
                    displayBox = new PdfRectangle(new XRect(0, 0, height, width));
                    break;
                case 180:
                    displayBox = new PdfRectangle(new XRect(0, 0, width, height));
                    break;
                // Any other rotation value leaves the page as it is.
                default:
                    return;
            }

            if (pdfPage.HasCropBox)
            {
                var (cbX0, cbY0, cbX1, cbY1) = PdfSharpUtil.CropBox(pdfPage);

                // Two opposite corners are mapped, and Min/Abs rebuild the rectangle because
                // rotation can swap which corner is lower-left.
                var c1 = TransformToDisplay(cbX0, cbY0, rotation, width, height);
                var c2 = TransformToDisplay(cbX1, cbY1, rotation, width, height);

                pdfPage.CropBox = new PdfRectangle(new XRect(
                    Math.Min(c1.x, c2.x), Math.Min(c1.y, c2.y),
                    Math.Abs(c1.x - c2.x), Math.Abs(c1.y - c2.y)));
            }

            pdfPage.MediaBox = displayBox;
            pdfPage.Rotate = 0;

            string ws = PdfSharpUtil.Num(width), hs = PdfSharpUtil.Num(height);
            // Each matrix matches TransformToDisplay for the same angle. For 90, "0 -1 1 0 0 w"
            // maps (x, y) to (y, w - x), so on a 600 by 800 page the old origin lands at (0, 600).
            string adjustMatrix = rotation switch
            {
                90 => $"0 -1 1 0 0 {ws} cm\n",
                180 => $"-1 0 0 -1 {ws} {hs} cm\n",
                270 => $"0 1 -1 0 {hs} 0 cm\n",
                _ => ""
            };

            // Prepending puts the matrix ahead of all the old content, so the whole page is
            // redrawn turned.
            PdfSharpUtil.PrependContent(pdfPage, adjustMatrix);
        }

        /// <summary>
        /// Maps a point from the old rotated-page space into the upright display space. For 180 on
        /// a 600 by 800 page, (10, 20) becomes (590, 780).
        /// </summary>
        private static (double x, double y) TransformToDisplay(double x, double y, int rotation, double width, double height)
        {
            return rotation switch
            {
                90 => (y, width - x),
                180 => (width - x, height - y),
                270 => (height - y, x),
                _ => (x, y)
            };
        }

        /// <summary>
        /// Converts view coordinates, with a top-left origin over BaseLogicalWidth by
        /// BaseLogicalHeight, into page points inside the visible box. With a 600 by 800 view and a
        /// 450 by 600 crop at (0, 0), the point (300, 200) gives 0.5 and 0.25. The second value
        /// flips to 0.75, so the result is (225, 450).
        /// </summary>
        private (float x, float y) WpfToMediaBox(double wpfX, double wpfY, float mediaWidth, float mediaHeight, IAnnotatedPage pageVm)
        {
            double wpfWidth = pageVm.BaseLogicalWidth;
            double wpfHeight = pageVm.BaseLogicalHeight;
            double normalizedX = wpfX / wpfWidth;     // 0..1
            double normalizedY = wpfY / wpfHeight;     // 0..1（WPF 原点在左上）
            normalizedY = 1.0 - normalizedY;             // 转换为 PDF 坐标系（原点在左下）

            // BaseLogicalWidth/Height 度量的是可见区，原点是可见区的左上角：
            // 坐标加上可见区偏移才是裁剪之后的真实位置。
            double pdfX = _boxX0 + normalizedX * mediaWidth;
            double pdfY = _boxY0 + normalizedY * mediaHeight;

            return ((float)pdfX, (float)pdfY);
        }

        /// <summary>
        /// Each message gets the class-name prefix, and it is dropped when no callback was given.
        /// </summary>
        private void Log(string message)
        {
            _logAction?.Invoke("[PdfAnnotationExporter] " + message);
        }
    }
}
