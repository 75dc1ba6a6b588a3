using System;
using System.Collections.Generic;
using System.IO;

namespace PdfAnnotator
{
    /// <summary>
    /// 把一页一张的位图（PNG / JPEG）合成 PDF：每页铺满一张图，页面大小由调用方给（PDF 点）；可带上书签。
    /// 用于「标注版」栅格导出。
    /// </summary>
    public static class ImagePdfWriter
    {
        /// <summary>一页：图片文件和页面大小（PDF 点，已按显示旋转对调宽高）。</summary>
        public sealed record PageImage(string ImagePath, double Width, double Height);

        public static void Write(string outputPath, IReadOnlyList<PageImage> pages,
            IReadOnlyList<PdfOutlineNode>? outline = null, Action<string>? log = null)
        {
            using var document = PdfSharpUtil.NewDocument();
            foreach (var p in pages)
                PdfSharpUtil.AddImagePage(document, File.ReadAllBytes(p.ImagePath), p.Width, p.Height);
            if (outline != null && outline.Count > 0)
                PdfOutlineWriter.Replace(document, outline, log);
            document.Save(outputPath);
            log?.Invoke($"[图片 PDF] 已写入 {pages.Count} 页: {outputPath}");
        }
    }
}
