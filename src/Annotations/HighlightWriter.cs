/*
 * Writes text marks into a PDF page either as a /Highlight or /Underline annotation whose normal
 * appearance is a Form XObject (Add), or as content-stream operators painted straight onto the
 * page (Flatten). Both map the mark's paint rectangles through Boxes and paint them with Fill,
 * where highlights use the Multiply blend state from MultiplyState.
 */
namespace PdfAnnotator.Annotations;

using System.Globalization;
using System.Windows;
using System.Windows.Media;
using PdfSharp.Pdf;

public static class HighlightWriter {
    /// <summary>1 page highlight; コンテンツは page 座標、Annot は表示角度込みの四角点列。</summary>
    public static PdfDictionary Add(PdfSharp.Pdf.PdfPage page, TextHighlight mark, Func<double, double, (float x, float y)> map, double ptPerLogical) {
        var doc = page.Owner;
        // The margin given to PaintRects is 1.1 divided by ptPerLogical, so with ptPerLogical 0.75
        // it is about 1.467. If no non-empty rectangle remains, Add returns null without touching
        // the document.
        var geometry = Boxes(mark.PaintRects(1.1 / ptPerLogical), map);
        if (geometry.Count == 0) { return null; }
        bool underline = mark.Kind == TextMarkKind.Underline;
        // Underlines take their QuadPoints from the text rectangles in mark.Rects while the
        // appearance paints the PaintRects boxes. The union of both sets gives the shared BBox and
        // /Rect below.
        var quadBoxes = underline ? Boxes(mark.Rects, map) : geometry;
        var combined = geometry.Concat(quadBoxes).ToList();
        double minx = combined.Min(b => b.X0), miny = combined.Min(b => b.Y0);
        double maxx = combined.Max(b => b.X1), maxy = combined.Max(b => b.Y1);

        var form = new PdfDictionary(doc);
        form.Elements["/Type"] = new PdfName("/XObject");
        form.Elements["/Subtype"] = new PdfName("/Form");
        form.Elements["/BBox"] = Numbers(doc, minx, miny, maxx, maxy);
        string gs = null;
        // Only highlights get the Multiply ExtGState, named GS0 in the form's own resources;
        // underlines fill without blending.
        if (!underline) {
            var exGs = new PdfDictionary(doc);
            exGs.Elements["/GS0"] = MultiplyState(doc);
            var resources = new PdfDictionary(doc);
            resources.Elements["/ExtGState"] = exGs;
            form.Elements["/Resources"] = resources;
            gs = "GS0";
        }
        form.CreateStream(System.Text.Encoding.ASCII.GetBytes(Fill(geometry, mark.ColorValue, gs)));
        doc.Internals.AddObject(form);

        var annot = new PdfDictionary(doc);
        annot.Elements["/Type"] = new PdfName("/Annot");
        annot.Elements["/Subtype"] = new PdfName(underline ? "/Underline" : "/Highlight");
        annot.Elements["/Rect"] = Numbers(doc, minx, miny, maxx, maxy);
        annot.Elements["/QuadPoints"] = Numbers(doc, quadBoxes.SelectMany(q => QuadPoints(q, mark.Angle)).ToArray());
        var rgb = mark.ColorValue;
        annot.Elements["/C"] = Numbers(doc, rgb.R / 255d, rgb.G / 255d, rgb.B / 255d);
        annot.Elements["/CA"] = new PdfReal(1);
        string now = "D:" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        annot.Elements["/M"] = new PdfString(now);
        annot.Elements["/CreationDate"] = new PdfString(now);
        // Flag value 4 is the PDF Print bit, so the annotation is printed.
        annot.Elements["/F"] = new PdfInteger(4);
        annot.Elements["/P"] = page.Reference;
        var ap = new PdfDictionary(doc);
        ap.Elements["/N"] = form.Reference;
        annot.Elements["/AP"] = ap;
        doc.Internals.AddObject(annot);
        var annots = page.Elements.GetArray("/Annots");
        if (annots == null) {
            annots = new PdfArray(doc);
            page.Elements["/Annots"] = annots;
        }
        annots.Elements.Add(annot.Reference);
        return annot;
    }

    /// <summary>
    /// Returns the joined q…Q blocks without writing them to the page content; marks with no
    /// drawable boxes add nothing.
    /// </summary>
    public static string Flatten(PdfSharp.Pdf.PdfPage page, IEnumerable<TextHighlight> marks, Func<double, double, (float x, float y)> map, double ptPerLogical) {
        var sb = new System.Text.StringBuilder();
        string multiplyGs = null;
        foreach (var mark in marks) {
            var boxes = Boxes(mark.PaintRects(1.1 / ptPerLogical), map);
            if (boxes.Count == 0) { continue; }
            // The Multiply state enters the page resources at most once, on the first highlight
            // that has boxes, and its returned name is reused for later highlights.
            if (mark.Kind == TextMarkKind.Highlight && multiplyGs == null) {
                multiplyGs = PdfSharpUtil.AddExtGState(page, MultiplyState(page.Owner));
            }
            sb.Append(Fill(boxes, mark.ColorValue, mark.Kind == TextMarkKind.Highlight ? multiplyGs : null));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Orders the corners so the first pair runs along the top edge of the rotated text: at 0 the
    /// order is upper-left, upper-right, lower-left, lower-right. Box (0,0,10,20) at 90 gives
    /// 10,20, 10,0, 0,20, 0,0.
    /// </summary>
    private static double[] QuadPoints(Box b, int angle) {
        return angle switch {
            90 => new[] { b.X1, b.Y1, b.X1, b.Y0, b.X0, b.Y1, b.X0, b.Y0 },
            180 => new[] { b.X1, b.Y0, b.X0, b.Y0, b.X1, b.Y1, b.X0, b.Y1 },
            270 => new[] { b.X0, b.Y0, b.X0, b.Y1, b.X1, b.Y0, b.X1, b.Y1 },
            _ => new[] { b.X0, b.Y1, b.X1, b.Y1, b.X0, b.Y0, b.X1, b.Y0 },
        };
    }

    private static PdfDictionary MultiplyState(PdfDocument doc) {
        var d = new PdfDictionary(doc);
        d.Elements["/Type"] = new PdfName("/ExtGState"); d.Elements["/BM"] = new PdfName("/Multiply");
        return d;
    }

    private static string Fill(List<Box> boxes, System.Windows.Media.Color color, string multiplyGs) {
        // Each block is wrapped in q/Q so its blend state and fill colour do not leak into the
        // content that follows.
        var sb = new System.Text.StringBuilder("q\n");
        if (multiplyGs != null) { sb.Append('/').Append(multiplyGs).Append(" gs\n"); }
        sb.Append($"{PdfSharpUtil.Num(color.R / 255.0)} {PdfSharpUtil.Num(color.G / 255.0)} {PdfSharpUtil.Num(color.B / 255.0)} rg\n");
        // All rectangles go into one path filled by a single f, so overlapping boxes are painted
        // once and do not darken twice under Multiply.
        foreach (var b in boxes) { sb.Append($"{PdfSharpUtil.Num(b.X0)} {PdfSharpUtil.Num(b.Y0)} {PdfSharpUtil.Num(b.X1 - b.X0)} {PdfSharpUtil.Num(b.Y1 - b.Y0)} re\n"); }
        sb.Append("f\nQ\n");
        return sb.ToString();
    }

    private readonly record struct Box(double X0, double Y0, double X1, double Y1);
    private static List<Box> Boxes(IEnumerable<Rect> rects, Func<double, double, (float x, float y)> map) {
        var result = new List<Box>();
        foreach (var r in rects) {
            // Empty or zero-size rectangles are dropped. The two mapped corners are re-sorted with
            // Min/Max so that X0≤X1 and Y0≤Y1, even when map flips an axis.
            if (r.IsEmpty || r.Width <= 0 || r.Height <= 0) { continue; }
            var (ax, ay) = map(r.Left, r.Top);
            var (bx, by) = map(r.Right, r.Bottom);
            result.Add(new Box(Math.Min(ax, bx), Math.Min(ay, by), Math.Max(ax, bx), Math.Max(ay, by)));
        }
        return result;
    }

    private static PdfArray Numbers(PdfDocument doc, params double[] values) {
        var array = new PdfArray(doc);
        // Values are rounded to three decimals, e.g. 12.34567 becomes 12.346.
        foreach (double v in values) { array.Elements.Add(new PdfReal(Math.Round(v, 3))); }
        return array;
    }
}
