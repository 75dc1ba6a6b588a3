/*
 * Writes an outline tree into a PDF document as its bookmarks, removing any existing ones first.
 * Replace walks the roots and Append recurses through the children, returning how many entries it
 * wrote so the total can be logged. Each entry jumps to a page position, opens a URI, or carries
 * only a title. ToUserSpace turns the display-relative vertical fraction into crop-box coordinates
 * that take the page rotation into account.
 */
using PdfAnnotator.Localization;
using PdfSharp.Pdf;

namespace PdfAnnotator
{
    /// <summary>把关联的大纲树写进 PDF —— 这才是"PDF 书签"：任意 PDF 阅读器的目录
    /// 面板读到的就是它。和导出的 txt 大纲清单是两回事。
    ///
    /// 写法是"替换"：先 Clear() 清掉原有大纲，再按树递归逐个添加。</summary>
    public static class PdfOutlineWriter
    {
        public static void Replace(PdfDocument pdf, IReadOnlyList<PdfOutlineNode> tree,
            Action<string>? log = null)
        {
            if (pdf == null) throw new ArgumentNullException(nameof(pdf));
            // Clearing first makes repeated calls replace the bookmarks rather than append to
            // them.
            pdf.Outlines.Clear();

            int count = 0;
            foreach (var node in tree)
                count += Append(pdf, pdf.Outlines, node, log);

            log?.Invoke($"[大纲] 已写入 {count} 个书签");
        }

        private static int Append(PdfDocument pdf, PdfOutlineCollection parent,
            PdfOutlineNode node, Action<string>? log)
        {
            // A blank title is replaced by a localized placeholder, so an entry never has an empty
            // label.
            string title = string.IsNullOrWhiteSpace(node.Title) ? Loc.T("(无标题)") : node.Title;
            var outline = new PdfOutline { Title = title, Opened = true };
            parent.Add(outline);
            int count = pdf.PageCount;

            // An in-range page index takes precedence; a Uri is only used when there is no valid
            // page target.
            if (node.PageIndex >= 0 && node.PageIndex < count)
            {
                var page = pdf.Pages[node.PageIndex];
                var (left, top) = ToUserSpace(page, node.YFraction);
                outline.DestinationPage = page;
                outline.PageDestinationType = PdfPageDestinationType.Xyz;
                outline.Left = left;
                outline.Top = top;
                // With left and top set and zoom null, the reader keeps its zoom and scrolls to
                // that point.
                outline.Zoom = null; // null 写作 /null，表示沿用当前缩放
            }
            else if (!string.IsNullOrEmpty(node.Uri))
            {
                // A URI action dictionary attached as the entry's /A action opens the link.
                var action = new PdfDictionary(pdf);
                action.Elements["/S"] = new PdfName("/URI");
                action.Elements["/URI"] = new PdfString(node.Uri!);
                outline.Elements["/A"] = action;
            }
            else
            {
                log?.Invoke("[大纲] 「" + title + "」没有有效目标，只写标题");
            }

            // The count includes this node plus all its descendants.
            int written = 1;
            foreach (var child in node.Children)
                written += Append(pdf, outline.Outlines, child, log);
            return written;
        }

        /// <summary>显示时的纵向比例（页面显示顶端为 0）折成页面用户空间坐标。
        /// PDF 用户空间 y 向上、原点在左下角，而 /Rotate 是顺时针，所以
        /// 换算要按旋转角分别处理。</summary>
        private static (double X, double Y) ToUserSpace(PdfPage page, double yFraction)
        {
            var (left, bottom, right, top) = PdfSharpUtil.CropBox(page);
            double width = right - left;
            double height = top - bottom;
            // NaN becomes 0 and the value is clamped to just below 1, so the target never falls
            // past the page edge.
            double frac = Math.Clamp(double.IsNaN(yFraction) ? 0 : yFraction, 0, 0.9999);

            switch (PdfSharpUtil.NormalizeRotation(page.Rotate))
            {
                // 90° 顺时针：显示顶端是页面左侧边
                case 90: return (left + frac * width, top);
                // 180°：显示顶端就是页面底边
                case 180: return (left, bottom + frac * height);
                // 270°：显示顶端是页面右侧边
                case 270: return (right - frac * width, top);
                // Unrotated example: crop box (0,0)-(600,800) with fraction 0.25 gives (0, 800 −
                // 0.25·800) = (0, 600).
                default: return (left, top - frac * height);
            }
        }
    }
}
