/*
 * Writes each page's in-app strokes into a copy of the source PDF, either as editable PDF
 * annotations or flattened into the page content, and can also replace the outline. Both public
 * exports run through Export. It opens the source and strips annotations tagged by a previous
 * export. It then rewrites pages that carry /Rotate so their geometry needs none, reapplies the
 * viewer's display rotation, and passes each page that has strokes to a mode-specific callback.
 * The callbacks convert coordinates with WpfToMediaBox, which reads _boxX0/_boxY0, so Export must
 * set those fields for the current page before invoking the callback. _wroteEmbedded decides
 * whether the document marker is set or removed before saving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Ink;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using WpfColor = System.Windows.Media.Color;

namespace PdfAnnotator
{
    public class PdfAnnotationExporter
    {
        private readonly string _sourcePdfPath;
        private readonly IReadOnlyList<IAnnotatedPage> _pages;
        private readonly Action<string>? _logAction;
        /// <summary>
        /// Lower-left corner of the current page's crop box, added as an offset by WpfToMediaBox.
        /// </summary>
        private double _boxX0, _boxY0;
        /// <summary>
        /// Set by the editable export whenever an annotation is written and tagged; Export reads it
        /// to decide on the document marker.
        /// </summary>
        private bool _wroteEmbedded;

        /// <summary>
        /// When null, WriteOutline does nothing and the source outline is carried over unchanged.
        /// </summary>
        public IReadOnlyList<PdfOutlineNode>? Outline { get; set; }

        public PdfAnnotationExporter(string sourcePdfPath, IReadOnlyList<IAnnotatedPage> pages, Action<string>? logAction = null)
        {
            _sourcePdfPath = sourcePdfPath ?? throw new ArgumentNullException(nameof(sourcePdfPath));
            _pages = pages ?? throw new ArgumentNullException(nameof(pages));
            _logAction = logAction;
        }

        /// <summary>把大纲写进将要保存的文档；源文档没动。</summary>
        private void WriteOutline(PdfDocument pdfDoc)
        {
            if (Outline == null) return;
            try
            {
                PdfOutlineWriter.Replace(pdfDoc, Outline, Log);
            }
            catch (Exception ex)
            {
                // 大纲是附加功能，写不进去不能让整次导出失败
                Log("写入大纲失败: " + ex.Message);
            }
        }

        private void Export(string outputPath, Action<PdfPage, IAnnotatedPage, float, float> addStrokes)
        {
            using var pdfDoc = PdfSharpUtil.OpenForModify(_sourcePdfPath, Log);

            // 已经导出过的文件：先把自己写的标注摘掉
            var reExporting = Annotations.EmbeddedStrokes.IsMarked(pdfDoc);

            // Only pages present both in the view models and in the PDF are processed; any extra
            // pages are saved untouched.
            for (int pageIndex = 0; pageIndex < _pages.Count && pageIndex < pdfDoc.PageCount; pageIndex++)
            {
                var pageViewModel = _pages[pageIndex];
                var pdfPage = pdfDoc.Pages[pageIndex];

                if (reExporting)
                {
                    var removed = Annotations.EmbeddedStrokes.Strip(pdfPage);
                    if (removed > 0) Log($"第 {pageIndex + 1} 页: 清掉源文件里旧的 {removed} 条本程序批注");
                }

                // 获取原始页面尺寸和旋转
                var originalMediaBox = pdfPage.MediaBox;
                var originalRotation = PdfSharpUtil.NormalizeRotation(pdfPage.Rotate);
                var mediaWidth = (float)originalMediaBox.Width;
                var mediaHeight = (float)originalMediaBox.Height;

                Log($"第 {pageIndex + 1} 页: MediaBox={mediaWidth}x{mediaHeight}, Rotate={originalRotation}°, 标注数={pageViewModel.Strokes.Count}");
                Log($"  WPF: {pageViewModel.BaseLogicalWidth}x{pageViewModel.BaseLogicalHeight}");

                // 处理页面旋转
                if (originalRotation != 0)
                {
                    NormalizePageRotation(pdfPage, originalMediaBox, originalRotation);
                    Log($"  已调整 MediaBox 并移除旋转");

                    if (originalRotation == 90 || originalRotation == 270)
                    {
                        (mediaWidth, mediaHeight) = (mediaHeight, mediaWidth);
                    }
                }

                // This runs after the rotation rewrite, so for pages whose rotation was removed
                // the new /Rotate equals the viewer's rotation alone.
                ApplyDisplayRotation(pdfPage, pageViewModel);

                if (pageViewModel.Strokes.Count > 0)
                {
                    // 获取 CropBox 用于坐标转换
                    var (cropX0, cropY0, cropX1, cropY1) = PdfSharpUtil.CropBox(pdfPage);
                    // These fields must be set before addStrokes runs, because every coordinate
                    // conversion inside the callback adds them.
                    _boxX0 = cropX0; _boxY0 = cropY0;
                    // The crop-box size, not the MediaBox size, is what the callbacks receive as
                    // mediaWidth/mediaHeight.
                    addStrokes(pdfPage, pageViewModel,
                        (float)(cropX1 - cropX0), (float)(cropY1 - cropY0));
                }
            }

            // If old tagged annotations were stripped and none were written this time, the marker
            // is removed so the output does not claim embedded strokes.
            if (reExporting && !_wroteEmbedded)
            {
                // 本次一条都没写上去：清掉源文档里残留的标记
                pdfDoc.Info.Elements.Remove("/DeftAnnots");
            }
            // 真正写进了页面才打标记
            if (_wroteEmbedded) Annotations.EmbeddedStrokes.MarkDocument(pdfDoc);

            // The outline is written after all page changes, so its destinations are computed
            // against the final crop boxes and /Rotate values.
            WriteOutline(pdfDoc);
            pdfDoc.Save(outputPath);
            Log("导出完成");
        }

        public void ExportToEditablePdf(string outputPath)
        {
            Log($"开始导出可编辑标注 PDF: {outputPath}");

            Export(outputPath, (pdfPage, pageVm, mediaWidth, mediaHeight) =>
            {
                foreach (var stroke in pageVm.Strokes)
                {
                    try
                    {
                        PdfDictionary? annot = null;

                        // Dispatch order is: text box, then text highlight, and anything else is
                        // written as an ink annotation.
                        var textBox = Annotations.TextBoxAnnotation.FromStroke(stroke);
                        if (textBox != null)
                        {
                            // 空文本框不输出
                            if (textBox.Text.Length > 0)
                            {
                                annot = Annotations.FreeTextWriter.Add(pdfPage, textBox,
                                    (x, y) => WpfToMediaBox(x, y, mediaWidth, mediaHeight, pageVm),
                                    mediaWidth / pageVm.BaseLogicalWidth);
                            }
                        }
                        else
                        {
                            var highlight = Annotations.TextHighlight.FromStroke(stroke);
                            if (highlight != null)
                            {
                                annot = Annotations.HighlightWriter.Add(pdfPage, highlight,
                                    (x, y) => WpfToMediaBox(x, y, mediaWidth, mediaHeight, pageVm),
                                    mediaWidth / pageVm.BaseLogicalWidth);
                            }
                            else
                            {
                                annot = AddInkAnnotation(pdfPage, stroke, mediaWidth, mediaHeight, pageVm);
                            }
                        }

                        if (annot != null)
                        {
                            // Only annotations that were actually created are tagged with this
                            // page's coordinate mapping. Setting _wroteEmbedded here is what later
                            // makes Export mark the document.
                            Annotations.EmbeddedStrokes.Tag(annot, stroke,
                                Annotations.EmbeddedStrokes.ExportMap(_boxX0, _boxY0,
                                    mediaWidth, mediaHeight,
                                    pageVm.BaseLogicalWidth, pageVm.BaseLogicalHeight));
                            _wroteEmbedded = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing stroke is logged and skipped, and the remaining strokes on the
                        // page are still written.
                        Log($"  转换失败: {ex.Message}");
                    }
                }
            });
        }

        public void ExportToFlattenedVectorPdf(string outputPath)
        {
            Log($"开始导出打平矢量 PDF: {outputPath}");

            Export(outputPath, (pdfPage, pageVm, mediaWidth, mediaHeight) =>
            {
                var vectorPath = new System.Text.StringBuilder();

                // 文字标记单独绘制
                var textHighlights = new List<Annotations.TextHighlight>();

                foreach (var stroke in pageVm.Strokes)
                {
                    // 文本框不参与打平
                    if (Annotations.TextBoxAnnotation.IsTextBox(stroke)) continue;

                    var highlight = Annotations.TextHighlight.FromStroke(stroke);
                    if (highlight != null)
                    {
                        textHighlights.Add(highlight);
                    }
                    else
                    {
                        try
                        {
                            // All ink strokes on the page accumulate in one builder, each wrapped
                            // in its own q/Q.
                            DrawStrokeAsVectorPath(vectorPath, pdfPage, stroke, mediaWidth, mediaHeight, pageVm);
                        }
                        catch (Exception ex)
                        {
                            Log($"  绘制失败: {ex.Message}");
                        }
                    }
                }

                // Appended after the existing content, which is wrapped in q/Q, so the ink is
                // painted over the page's text and images from the default graphics state.
                if (vectorPath.Length > 0)
                {
                    PdfSharpUtil.PrependContent(pdfPage, "q\n");
                    PdfSharpUtil.AppendContent(pdfPage, "\nQ\n" + vectorPath);
                }

                if (textHighlights.Count > 0)
                {
                    try
                    {
                        var textContent = Annotations.HighlightWriter.Flatten(pdfPage, textHighlights,
                            (x, y) => WpfToMediaBox(x, y, mediaWidth, mediaHeight, pageVm),
                            mediaWidth / pageVm.BaseLogicalWidth);
                        if (textContent.Length > 0)
                        {
                            // q goes before everything, including the ink just appended, and Q
                            // closes it before the highlights are appended.
                            PdfSharpUtil.PrependContent(pdfPage, "q\n");
                            PdfSharpUtil.AppendContent(pdfPage, "\nQ\n" + textContent);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log($"  文字标记绘制失败: {ex.Message}");
                    }
                }
            });
        }

        private void DrawStrokeAsVectorPath(
            System.Text.StringBuilder ops, PdfPage page,
            Stroke stroke, float mediaWidth, float mediaHeight, IAnnotatedPage pageVm)
        {
            if (stroke.StylusPoints.Count == 0) return;

            var color = stroke.DrawingAttributes.Color;
            // Converts 1/96-inch WPF units to 1/72-inch points; for example, a width of 4 becomes
            // 3.
            var lineWidth = (float)(stroke.DrawingAttributes.Width * 72.0 / 96.0);

            ops.Append("q\n");
            // RG sets the stroking colour from components scaled to 0–1, so for example R = 255
            // becomes 1.
            ops.Append(PdfSharpUtil.Num(color.R / 255f)).Append(' ').Append(PdfSharpUtil.Num(color.G / 255f)).Append(' ').Append(PdfSharpUtil.Num(color.B / 255f)).Append(" RG\n");
            // Sets the line width, then round line caps (1 J) and round line joins (1 j).
            ops.Append(PdfSharpUtil.Num(lineWidth)).Append(' ').Append("w 1 J 1 j\n");

            // 荧光笔固定半透明
            var alpha = stroke.DrawingAttributes.IsHighlighter ? 0.5f : color.A / 255f;
            // A graphics state is added only for translucent strokes. /CA is the stroking alpha,
            // selected by the resource name that AddExtGState returns.
            if (alpha < 1f)
            {
                var state = new PdfDictionary(page.Owner);
                state.Elements["/Type"] = new PdfName("/ExtGState");
                state.Elements["/CA"] = new PdfReal(Math.Round(alpha, 5));
                ops.Append("/").Append(PdfSharpUtil.AddExtGState(page, state)).Append(" gs\n");
            }

            bool first = true;
            foreach (var point in stroke.StylusPoints)
            {
                var pdfPos = WpfToMediaBox(point.X, point.Y, mediaWidth, mediaHeight, pageVm);
                // The first point starts the path with m, and every later point extends it with l.
                ops.Append(PdfSharpUtil.Num(pdfPos.x)).Append(' ').Append(PdfSharpUtil.Num(pdfPos.y)).Append(first ? " m\n" : " l\n");
                first = false;
            }

            // S strokes the path, and Q restores the state so colour, width and alpha do not carry
            // over to the next stroke.
            ops.Append("S\nQ\n");
        }

        private static PdfArray Numbers(PdfDocument doc, params double[] values)
        {
            var array = new PdfArray(doc);
            foreach (var value in values)
                array.Elements.Add(new PdfReal(Math.Round(value, 4)));
            return array;
        }

        private PdfDictionary? AddInkAnnotation(PdfPage page, Stroke stroke, float mediaWidth, float mediaHeight, IAnnotatedPage pageVm)
        {
            // Returning null for an empty stroke means nothing is added to /Annots and nothing
            // gets tagged.
            if (stroke.StylusPoints.Count == 0) return null;

            var doc = page.Owner;

            // 获取笔画的点列表
            var pdfPoints = new List<(float x, float y)>();
            foreach (var point in stroke.StylusPoints)
            {
                pdfPoints.Add(WpfToMediaBox(point.X, point.Y, mediaWidth, mediaHeight, pageVm));
            }

            // 计算边界
            float minX = pdfPoints.Min(p => p.x);
            float maxX = pdfPoints.Max(p => p.x);
            float minY = pdfPoints.Min(p => p.y);
            float maxY = pdfPoints.Max(p => p.y);
            var lineWidth = (float)(stroke.DrawingAttributes.Width * 72.0 / 96.0);
            // The margin is half the line width plus 2 points, so /Rect encloses the stroke's
            // thickness; a 3 pt line gives a margin of 3.5.
            float margin = lineWidth / 2 + 2f;

            // 创建 PDF Ink 注释字典
            var annotDict = new PdfDictionary(doc);
            annotDict.Elements["/Type"] = new PdfName("/Annot");
            annotDict.Elements["/Subtype"] = new PdfName("/Ink");
            annotDict.Elements["/Rect"] = Numbers(doc, minX - margin, minY - margin, maxX + margin, maxY + margin);
            var inkList = new PdfArray(doc);
            // The stroke is written as a single path of flattened x,y pairs.
            inkList.Elements.Add(Numbers(doc, pdfPoints.SelectMany(p => new[] { (double)p.x, (double)p.y }).ToArray()));
            annotDict.Elements["/InkList"] = inkList;

            var color = stroke.DrawingAttributes.Color;
            annotDict.Elements["/C"] = Numbers(doc, color.R / 255.0, color.G / 255.0, color.B / 255.0);
            var borderStyle = new PdfDictionary(doc);
            borderStyle.Elements["/W"] = new PdfReal(Math.Round(lineWidth, 4));
            borderStyle.Elements["/S"] = new PdfName("/S");
            annotDict.Elements["/BS"] = borderStyle;
            // This follows the same alpha rule as the flattened export, and both /CA and /ca are
            // written with it.
            var alpha = stroke.DrawingAttributes.IsHighlighter ? 0.5f : color.A / 255f;
            annotDict.Elements["/CA"] = new PdfReal(Math.Round(alpha, 5));
            annotDict.Elements["/ca"] = new PdfReal(Math.Round(alpha, 5));
            // Flag value 4 is the Print bit, so the annotation is included when the page is
            // printed.
            annotDict.Elements["/F"] = new PdfInteger(4);
            annotDict.Elements["/P"] = page.Reference!;

            // Registering the dictionary as an indirect object gives it the Reference that /Annots
            // needs.
            doc.Internals.AddObject(annotDict);
            // An existing /Annots array is reused; one is created only if the page has none.
            var annotsArr = page.Elements.GetArray("/Annots");
            if (annotsArr == null)
            {
                annotsArr = new PdfArray(doc);
                page.Elements["/Annots"] = annotsArr;
            }
            annotsArr.Elements.Add(annotDict.Reference!);

            return annotDict;
        }

        private void ApplyDisplayRotation(PdfPage pdfPage, IAnnotatedPage pageVm)
        {
            // Wraps any integer into 0–359, so for example −90 becomes 270.
            var displayRotation = (pageVm.Rotation % 360 + 360) % 360;
            if (displayRotation == 0) return;

            // The display rotation is added to whatever /Rotate the page has now; for example, 0 +
            // 90 gives 90.
            var annotationRotation = (PdfSharpUtil.NormalizeRotation(pdfPage.Rotate) + displayRotation) % 360;
            pdfPage.Rotate = annotationRotation;
            Log($"  按当前显示角度叠加 {displayRotation}°，写入 /Rotate={annotationRotation}°");
        }

        private void NormalizePageRotation(PdfPage pdfPage, PdfRectangle mediaBox, int rotation)
        {
            var orig = (rotation, width: mediaBox.Width, height: mediaBox.Height);

            // The new MediaBox starts at the origin, with width and height swapped for 90/270:
            // 612x792 becomes 792x612. For any other rotation the method returns and leaves the
            // page unchanged.
            var newMediaBox = rotation switch
            {
                90 or 270 => new PdfRectangle(new XRect(0, 0, orig.height, orig.width)),
                180 => new PdfRectangle(new XRect(0, 0, orig.width, orig.height)),
                _ => (PdfRectangle?)null
            };

            if (newMediaBox == null) return;

            // 变换 CropBox
            if (pdfPage.HasCropBox)
            {
                var (cropX0, cropY0, cropX1, cropY1) = PdfSharpUtil.CropBox(pdfPage);
                // Two opposite corners are mapped and the rectangle is rebuilt with Min/Abs, since
                // rotation can swap which corner is lower-left. With rotation 90 and width 612,
                // (0,0)-(612,792) maps to (0,612) and (792,0), giving a 792x612 box.
                var p1 = PositionTransform(cropX0, cropY0, ref orig);
                var p2 = PositionTransform(cropX1, cropY1, ref orig);

                pdfPage.CropBox = new PdfRectangle(new XRect(
                    Math.Min(p1.x, p2.x), Math.Min(p1.y, p2.y),
                    Math.Abs(p1.x - p2.x), Math.Abs(p1.y - p2.y)
                ));
            }

            pdfPage.MediaBox = newMediaBox;
            pdfPage.Rotate = 0;

            // 添加变换矩阵
            var widthStr = PdfSharpUtil.Num(orig.width);
            var heightStr = PdfSharpUtil.Num(orig.height);

            // These matrices apply the same mapping as PositionTransform; for 90, a point (x,y)
            // goes to (y, width − x).
            var transformOps = rotation switch
            {
                90 => $"0 -1 1 0 0 {widthStr} cm\n",
                180 => $"-1 0 0 -1 {widthStr} {heightStr} cm\n",
                _ => $"0 1 -1 0 {heightStr} 0 cm\n"
            };

            // Because the matrix is prepended, it affects all existing page content. Content
            // appended later after a closing Q is drawn without it.
            PdfSharpUtil.PrependContent(pdfPage, transformOps);
        }

        private (float x, float y) WpfToMediaBox(double wpfX, double wpfY, float mediaWidth, float mediaHeight, IAnnotatedPage pageVm)
        {
            var wpfWidth = pageVm.BaseLogicalWidth;
            var wpfHeight = pageVm.BaseLogicalHeight;

            // The point is normalized by the logical page size and then flipped. For example,
            // (408,264) on an 816x1056 page with a 612x792 crop at the origin gives 0.5 and 0.75,
            // which maps to (306, 594).
            var normalizedX = wpfX / wpfWidth;
            var normalizedY = wpfY / wpfHeight;

            // Y轴翻转（PDF 坐标系）
            normalizedY = 1.0 - normalizedY;

            // 转换到 MediaBox 坐标（叠加 CropBox 偏移）
            var pdfX = _boxX0 + normalizedX * mediaWidth;
            var pdfY = _boxY0 + normalizedY * mediaHeight;

            return ((float)pdfX, (float)pdfY);
        }

        private void Log(string message) => _logAction?.Invoke($"[PdfAnnotationExporter] {message}");

        /// <summary>
        /// 把旋转前页面上的一点映到去掉旋转后的页面坐标上。
        /// </summary>
        private static (double x, double y) PositionTransform(double x, double y, ref (int rotation, double width, double height) r)
        {
            // The default arm handles 270; the only caller passes 90, 180 or 270.
            return r.rotation switch
            {
                90 => (y, r.width - x),
                180 => (r.width - x, r.height - y),
                _ => (r.height - y, x)
            };
        }
    }
}
