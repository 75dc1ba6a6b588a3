/*
 * Writes a text box onto a PDF page as a FreeText annotation. Add converts the box's logical sizes
 * to points with ptPerLogical, lays out the lines and draws them into an XForm that becomes the /N
 * appearance stream. It then fills in the dictionary, including /DA, /DS and a rich-text /RC body
 * built from the same style. The dictionary is added as an indirect object, and its reference is
 * appended to the page's /Annots, which is created if absent. XFont needs the resolver installed,
 * so Add calls EnsureFontResolver first.
 */
using PdfAnnotator.Localization;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using System;
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Media;

namespace PdfAnnotator.Annotations
{
    /// <summary>
    /// 把文本框写成 PDF 标准的 FreeText 批注。
    ///
    /// 外观流（/AP）用 PDFsharp 的 XGraphics 画出；同时写 /DA、/DS、/RC，
    /// 供依据这些键自行排版的阅读器使用。
    /// </summary>
    public static class FreeTextWriter
    {
        // XFont 构造前必须已设置 FontResolver；只设置一次。
        internal static void EnsureFontResolver()
        {
            // The lock with ??= keeps concurrent first calls from racing, and leaves any resolver
            // that is already installed in place.
            lock (FontInitLock)
                PdfSharp.Fonts.GlobalFontSettings.FontResolver ??= CjkFontResolver.Instance;
        }

        private static readonly object FontInitLock = new object();

        /// <summary>
        /// map takes a logical point to PDF user space; ptPerLogical turns logical lengths into
        /// points. /Rect comes from map, while the appearance size comes from ptPerLogical, so the
        /// two should describe the same scale.
        /// </summary>
        public static PdfDictionary Add(PdfPage page, TextBoxAnnotation tb,
                                        Func<double, double, (float x, float y)> map,
                                        double ptPerLogical)
        {
            EnsureFontResolver();
            var doc = page.Owner;

            var style = tb.Style;
            var fontPt = tb.FontSizeLogical * ptPerLogical;
            var pad = tb.PaddingLogical * ptPerLogical;
            var line = tb.BorderLogical * ptPerLogical;
            var inset = pad + line;                 // 内容区域往里收边宽再加内边距
            var boxW = tb.Width * ptPerLogical;
            var usesRealBold = tb.UsesRealBold;           // 有真 Bold 字体文件时才用 Bold 字形
            var font = new XFont(style.FontFamily, fontPt,
                usesRealBold ? XFontStyleEx.Bold : XFontStyleEx.Regular,
                new XPdfFontOptions(PdfFontEncoding.Unicode));
            var lines = tb.LayoutLines();
            var lineHeight = tb.LineHeightLogical * ptPerLogical;
            var boxH = tb.ContentHeightLogical(lines.Count) * ptPerLogical;   // 含内边距和边宽

            // /Rect 取旋转后外框在 PDF 用户空间里的包围盒。
            var box = TextBoxAnnotation.RotatedRect(tb.Origin, new Rect(0, 0, tb.Width, tb.ContentHeightLogical(lines.Count)),
                tb.Angle);
            // Mapping opposite corners and then taking the min and max gives an ordered rectangle
            // even when map flips Y.
            var (x1, y1) = map(box.Left, box.Top);
            var (x2, y2) = map(box.Right, box.Bottom);
            var l = Math.Min(x1, x2);
            var r = Math.Max(x1, x2);
            var b = Math.Min(y1, y2);
            var t = Math.Max(y1, y2);

            var c = TextBoxAnnotation.ParseColor(style.Color);
            var xc = XColor.FromArgb(c.R, c.G, c.B);

            // 外观流
            var form = new XForm(doc, new XRect(0, 0, boxW, boxH));
            using (var gfx = XGraphics.FromForm(form))
            {
                if (style.Fill)
                    gfx.DrawRectangle(XBrushes.White, 0, 0, boxW, boxH);

                // 描边居中画在边界上，所以偏移半个线宽。
                if (style.Border)
                    gfx.DrawRectangle(new XPen(xc, line), line / 2, line / 2, boxW - line, boxH - line);

                var brush = new XSolidBrush(xc);
                var innerW = boxW - 2 * inset;
                // faux-bold：没有真 Bold 文件时，错位重复绘制来模拟加粗。
                var faux = tb.FauxBoldOffsetLogical * ptPerLogical;
                // With faux bold, each line is drawn three times, shifted right by zero, half the
                // offset and the full offset; an offset of 0.6 pt gives passes at 0, 0.3 and 0.6.
                var passOffsets = tb.UsesFauxBold ? new[] { 0, faux / 2, faux } : new double[] { 0 };
                var y = inset;
                foreach (var text in lines)
                {
                    var width = gfx.MeasureString(text, font).Width;
                    var x = inset;
                    switch (style.Align)
                    {
                        case 1: x += (innerW - width) / 2; break;
                        case 2: x += innerW - width; break;
                    }

                    foreach (var dx in passOffsets)
                        gfx.DrawString(text, font, brush, x + dx, y, XStringFormats.TopLeft);
                    y += lineHeight;
                }
            }

            // The underlying form object is needed so that /Matrix can be set on the stream
            // dictionary itself.
            var formRef = GetPdfForm(form);
            if (tb.Angle != 0)
            {
                // 旋转写进外观流的 /Matrix，系数取整到 90° 的倍数。
                var rad = -tb.Angle * Math.PI / 180.0;
                var cos = Math.Round(Math.Cos(rad));
                var sin = Math.Round(Math.Sin(rad));
                formRef.Elements["/Matrix"] = Numbers(doc, cos, sin, -sin, cos, 0d, 0d);
            }

            var annot = new PdfDictionary(doc);
            annot.Elements["/Type"] = new PdfName("/Annot");
            annot.Elements["/Subtype"] = new PdfName("/FreeText");
            annot.Elements["/Rect"] = Numbers(doc, l, b, r, t);
            annot.Elements["/Contents"] = new PdfString(tb.Text, PdfStringEncoding.Unicode);
            annot.Elements["/NM"] = new PdfString("deft-" + Guid.NewGuid().ToString("N"));
            // Local time in the PDF date form, without a time-zone suffix.
            var now = DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            annot.Elements["/M"] = new PdfString("D:" + now);
            annot.Elements["/CreationDate"] = new PdfString("D:" + now);
            annot.Elements["/F"] = new PdfInteger(4);                       // Print
            annot.Elements["/P"] = page.Reference;
            annot.Elements["/IT"] = new PdfName("/FreeText");
            // /Q takes 0 (left), 1 (centre) or 2 (right), so the value is clamped into that range.
            annot.Elements["/Q"] = new PdfInteger(Math.Clamp(style.Align, 0, 2));
            if (tb.Angle != 0)
                annot.Elements["/Rotate"] = new PdfInteger((360 - tb.Angle) % 360);  // /Rotate 与 tb.Angle 方向相反

            // ── /DA、/DS、/RC：供自行排版文本的阅读器使用 ─────────────
            var rgb = $"{N(c.R / 255d)} {N(c.G / 255d)} {N(c.B / 255d)}";
            // The same colour sets both fill (rg) and stroke (RG), with the font resource named
            // /Helv at the box's point size.
            annot.Elements["/DA"] = new PdfString($"{rgb} rg {rgb} RG /Helv {N(fontPt)} Tf");
            var hex = TextBoxAnnotation.ToHex(c);
            var alignName = style.Align switch
            {
                1 => "center",
                2 => "right",
                _ => "left"
            };
            var weight = style.Bold ? "bold" : "normal";
            annot.Elements["/DS"] = new PdfString(
                $"font: {weight} {N(fontPt)}pt '{style.FontFamily}'; text-align:{alignName}; color:{hex}",
                PdfStringEncoding.Unicode);
            annot.Elements["/RC"] = new PdfString(BuildRichText(tb.Text, style, fontPt, hex, alignName, weight),
                PdfStringEncoding.Unicode);

            var bs = new PdfDictionary(doc);
            // The width is zero when the style has no border, so readers that draw from /BS show
            // none.
            bs.Elements["/W"] = new PdfReal(Math.Round(style.Border ? line : 0d, 3));
            bs.Elements["/S"] = new PdfName("/S");
            annot.Elements["/BS"] = bs;

            if (style.Fill)
                annot.Elements["/C"] = Numbers(doc, 1, 1, 1);              // 填充时背景为白色

            // ── /AP ──────────────────────────────────────────────
            var ap = new PdfDictionary(doc);
            // Uses the form's existing reference if it has one; otherwise the form is first
            // registered as an indirect object so that /N can point to it.
            ap.Elements["/N"] = formRef.Reference ?? AddIndirect(doc, formRef);
            annot.Elements["/AP"] = ap;

            // Must become indirect before annot.Reference is read when appending to /Annots.
            doc.Internals.AddObject(annot);

            var annots = page.Elements.GetArray("/Annots");
            if (annots == null)
            {
                annots = new PdfArray(doc);
                page.Elements["/Annots"] = annots;
            }
            annots.Elements.Add(annot.Reference);

            return annot;
        }

        private static PdfReference AddIndirect(PdfDocument doc, PdfObject obj)
        {
            doc.Internals.AddObject(obj);
            return obj.Reference;
        }

        /// <summary>XForm 内部的 PdfFormXObject 不公开，只能通过反射取出。</summary>
        internal static PdfFormXObject GetPdfForm(XForm form) =>
            (typeof(XForm).GetField("_pdfForm", BindingFlags.Instance | BindingFlags.NonPublic)
                ?? throw new InvalidOperationException(Loc.T("PDFsharp XForm 结构变了：找不到 _pdfForm")))
                .GetValue(form) as PdfFormXObject
            ?? throw new InvalidOperationException(Loc.T("XForm 没有生成 PdfFormXObject"));

        private static string BuildRichText(string text, TextBoxStyle style, double fontPt, string hex, string align, string weight)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("<?xml version=\"1.0\"?><body xmlns=\"http://www.w3.org/1999/xhtml\" ")
              .Append("xmlns:xfa=\"http://www.xfa.org/schema/xfa-data/1.0/\" xfa:APIVersion=\"Acrobat:11.0.0\" xfa:spec=\"2.0.2\" ")
              .Append($"style=\"font-size:{N(fontPt)}pt;text-align:{align};color:{hex};font-weight:{weight};font-style:normal;")
              .Append($"font-family:{System.Security.SecurityElement.Escape(style.FontFamily)};font-stretch:normal\">");
            // Lines are split on \n after \r\n is normalized. Each line becomes one <p> with its
            // text XML-escaped, and an empty line is written as <br/>.
            foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
            {
                sb.Append("<p dir=\"ltr\">").Append(line.Length == 0 ? "<br/>" : System.Security.SecurityElement.Escape(line)).Append("</p>");
            }
            sb.Append("</body>");
            return sb.ToString();
        }

        private static PdfArray Numbers(PdfDocument doc, params double[] values)
        {
            var arr = new PdfArray(doc);
            foreach (var v in values) arr.Elements.Add(new PdfReal(Math.Round(v, 3)));
            return arr;
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator in PDF strings whatever the user's
        /// locale.
        /// </summary>
        private static string N(double v) => Math.Round(v, 3).ToString(CultureInfo.InvariantCulture);
    }
}
