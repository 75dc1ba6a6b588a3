/*
 * Carries ink strokes through an exported PDF and back. On export, Tag stores on the annotation
 * dictionary a base64 ink-serialized copy of one stroke, the logical-to-PDF matrix used for it and
 * a copy of its /Rect. MarkDocument flags the file, and Strip removes tagged annotations from a
 * page. On import, Read skips unflagged files, and for each tagged annotation ReadOne decodes the
 * stroke and maps it from PDF user space back to logical coordinates. If one annotation fails, it
 * is logged and skipped; if the whole file fails, Read returns null.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Media;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;

namespace PdfAnnotator.Annotations
{
    /// <summary>
    /// 给写进 PDF 的笔迹批注拴一条回家的路。
    ///
    /// 每个 /DeftStroke 批注自带序列化的笔迹和一张导出矩阵；文档信息里的
    /// /DeftAnnots 标记整份文件。导入时认出这些键，就把笔迹反算回
    /// 逻辑坐标下的 StrokeCollection。
    /// </summary>
    public static class EmbeddedStrokes
    {
        public const string StrokeKey = "/DeftStroke";
        public const string MapKey = "/DeftMap";
        public const string RectKey = "/DeftRect";
        public const string InfoKey = "/DeftAnnots";

        /// <summary>逻辑平面 → Y 向上的 PDF 用户空间。</summary>
        public static Matrix ExportMap(double boxX0, double boxY0, double boxWidth,
                                       double boxHeight, double logicalWidth, double logicalHeight)
        {
            // Scales logical units to the box size, flips Y and moves the origin to the box's top
            // edge. For a 600×800 box at (0,0) on a 1200×1600 logical plane, logical (0,0) maps to
            // (0,800) and (1200,1600) maps to (600,0).
            return new Matrix(boxWidth / logicalWidth, 0, 0, -(boxHeight / logicalHeight),
                boxX0, boxY0 + boxHeight);
        }

        public static void Tag(PdfDictionary annot, Stroke stroke, Matrix exportMap)
        {
            using var bytes = new MemoryStream();
            // Saved as a one-stroke collection because ReadOne decodes a whole StrokeCollection
            // and uses only its first stroke.
            var single = new StrokeCollection();
            single.Add(stroke.Clone());
            single.Save(bytes);
            annot.Elements[StrokeKey] = new PdfString(Convert.ToBase64String(bytes.ToArray()));
            annot.Elements[MapKey] = Numbers(annot.Owner,
                exportMap.M11, exportMap.M12, exportMap.M21, exportMap.M22, exportMap.OffsetX, exportMap.OffsetY);

            // 存一份写入时的 /Rect 副本。若之后 /Rect 被平移过，ReadOne 会据此把
            // Map 一起平移回来。没有此键的旧批注照原样处理。
            var r = annot.Elements.GetArray("/Rect");
            if (r != null)
                annot.Elements[RectKey] = (PdfItem)r.Clone();
            // An existing /NM is kept; only an annotation without a name gets a new "deft-"
            // identifier.
            if (!annot.Elements.ContainsKey("/NM"))
                annot.Elements["/NM"] = new PdfString("deft-" + Guid.NewGuid().ToString("N"));
        }

        public static void MarkDocument(PdfDocument doc)
        {
            doc.Info.Elements[InfoKey] = new PdfString("1");
        }

        public static bool IsMarked(PdfDocument doc) => doc.Info.Elements.ContainsKey(InfoKey);

        /// <summary>
        /// 移除页面上所有带笔迹标记的批注，返回移除的数量。
        /// </summary>
        public static int Strip(PdfPage page)
        {
            var annots = page.Elements.GetArray("/Annots");
            if (annots == null) return 0;

            var removed = 0;
            // Walks backwards so that RemoveAt does not shift the indices still to be visited.
            for (var i = annots.Elements.Count - 1; i >= 0; i--)
            {
                var dict = Resolve(annots.Elements[i]);
                if (dict != null && dict.Elements.ContainsKey(StrokeKey))
                {
                    annots.Elements.RemoveAt(i);
                    removed++;
                }
            }
            return removed;
        }

        /// <summary>
        /// 按页读回笔迹。文件没有标记、没有笔迹或读取失败时返回 null，
        /// 宁缺毋错：认不出就按普通 PDF 打开。
        /// </summary>
        public static Dictionary<int, StrokeCollection>? Read(string path, Action<string>? log = null)
        {
            try
            {
                using var doc = PdfSharpUtil.OpenForImport(path);
                if (!IsMarked(doc)) return null;

                var result = new Dictionary<int, StrokeCollection>();
                // Result keys are zero-based page indices; a page with no tagged stroke gets no
                // entry.
                for (var p = 0; p < doc.PageCount; p++)
                {
                    var page = doc.Pages[p];
                    var annots = page.Elements.GetArray("/Annots");
                    if (annots == null) continue;

                    var toLogical = UserToLogical(page);
                    foreach (var item in annots.Elements)
                    {
                        var dict = Resolve(item);
                        if (dict == null || !dict.Elements.ContainsKey(StrokeKey)) continue;
                        try
                        {
                            var stroke = ReadOne(dict, toLogical);
                            if (stroke == null) continue;
                            if (!result.TryGetValue(p, out var bucket))
                                result[p] = bucket = new StrokeCollection();
                            bucket.Add(stroke);
                        }
                        catch (Exception ex)
                        {
                            // 一条笔迹坏了不拖垮整个文件
                            log?.Invoke($"[导入标注] 第 {p + 1} 页一条批注读不出: {ex.Message}");
                        }
                    }
                }
                // An empty result also becomes null, so callers treat null alone as "nothing to
                // import".
                return result.Count > 0 ? result : null;
            }
            catch (Exception ex)
            {
                log?.Invoke("[导入标注] 读取失败，按普通文件打开: " + ex.Message);
                return null;
            }
        }

        private static Stroke? ReadOne(PdfDictionary annot, Matrix toLogical)
        {
            var raw = Convert.FromBase64String(annot.Elements.GetString(StrokeKey));
            StrokeCollection strokes;
            using (var ms = new MemoryStream(raw)) strokes = new StrokeCollection(ms);
            // An empty decoded collection, or a /DeftMap that is missing or does not hold six
            // numbers, makes this annotation give nothing instead of an error.
            if (strokes.Count == 0) return null;
            var stroke = strokes[0];

            // /Rect 与写入时的副本大小相同但位置不同，说明批注被平移过，
            // Map 也跟着平移同样的距离。
            var stored = ReadMatrix(annot.Elements.GetArray(MapKey));
            if (stored == null) return null;
            var map = stored.Value;
            var basic = ReadRect(annot.Elements.GetArray("/Rect"));
            var saved = ReadRect(annot.Elements.GetArray(RectKey));
            // Only a pure move is undone: if the width or height differs by 0.5 or more, the
            // stored map is used unchanged. Example: saved [10 10 50 30] and now [20 5 60 25] have
            // the same size, so the map shifts by (10, −5).
            if (basic is Rect now && saved is Rect was
                && Math.Abs(now.Width - was.Width) < 0.5 && Math.Abs(now.Height - was.Height) < 0.5)
            {
                map.Translate(now.X - was.X, now.Y - was.Y);
            }

            // Matrix.Append applies its argument after the existing transform, so the order is:
            // export map, then optional shift, then PDF to logical.
            map.Append(toLogical);                                // PDF 用户空间 → WPF 逻辑
            stroke.Transform(map, false);

            // 矩阵里带有页面旋转时，笔迹随页面一起旋转
            var rotate = (int)Math.Round(Math.Atan2(map.M12, map.M11) * 180.0 / Math.PI / 90) * 90;
            if (TextBoxAnnotation.NormalizeAngle(rotate) != 0)
            {
                TextBoxAnnotation.RotateWithPage(stroke, rotate);
                TextHighlight.RotateWithPage(stroke, rotate);
            }
            return stroke;
        }

        /// <summary>
        /// PDF 用户空间 → 逻辑坐标（y 向下，原点在 CropBox 左上）：
        /// CropBox 平移 + Y 翻转 + 页面旋转 + 96/72 放大。
        /// </summary>
        private static Matrix UserToLogical(PdfPage page)
        {
            var (cl, cb, cr, ct) = PdfSharpUtil.CropBox(page);
            var w = cr - cl;
            var h = ct - cb;

            // Moves the crop box's top-left corner (cl, ct) to the origin and points Y downward.
            // With a crop box of (0, 0, 612, 792), the PDF point (0, 792) becomes (0, 0).
            var flipY = new Matrix(1, 0, 0, -1, -cl, ct);
            // Each case shifts the rotated page back into positive coordinates using the unrotated
            // w or h. For 90, a point (x, y) becomes (h − y, x).
            var rotate = PdfSharpUtil.NormalizeRotation(page.Rotate) switch
            {
                90 => new Matrix(0, 1, -1, 0, h, 0),
                180 => new Matrix(-1, 0, 0, -1, w, h),
                270 => new Matrix(0, -1, 1, 0, 0, w),
                _ => Matrix.Identity
            };

            var m = flipY; m.Append(rotate); m.Append(new Matrix(96.0 / 72, 0, 0, 96.0 / 72, 0, 0));
            return m;
        }

        /// <summary>
        /// Annotation array entries may be inline dictionaries or indirect references; any other
        /// kind resolves to null, and callers skip it.
        /// </summary>
        private static PdfDictionary? Resolve(PdfItem item) =>
            item switch
            {
                PdfDictionary d => d,
                PdfReference r => r.Value as PdfDictionary,
                _ => null
            };

        private static Matrix? ReadMatrix(PdfArray? a)
        {
            if (a == null || a.Elements.Count != 6) return null;
            var v = Enumerable.Range(0, 6).Select(i => a.Elements.GetReal(i)).ToArray();
            return new Matrix(v[0], v[1], v[2], v[3], v[4], v[5]);
        }

        private static Rect? ReadRect(PdfArray? a)
        {
            if (a == null || a.Elements.Count != 4) return null;
            var l = a.Elements.GetReal(0);
            var b = a.Elements.GetReal(1);
            var r = a.Elements.GetReal(2);
            var t = a.Elements.GetReal(3);
            // Built from two corner points, so X and Y come out as the smaller value of each pair
            // even if a /Rect lists its corners in reverse.
            return new Rect(new Point(l, b), new Point(r, t));
        }

        private static PdfArray Numbers(PdfDocument doc, params double[] values)
        {
            var arr = new PdfArray(doc);
            foreach (var v in values) arr.Elements.Add(new PdfReal(Math.Round(v, 6)));
            return arr;
        }
    }
}
