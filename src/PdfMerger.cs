/*
 * Merges a list of PDF and image files into one PDF, in list order. MergeFiles first checks every
 * path for existence and a supported extension, so nothing is written if any entry is bad. It then
 * builds a new document, copying PDF pages with AppendPdfFile or adding one page per image with
 * AppendImageFile. The result is saved to a sibling ".tmp" file and then moved over the output
 * path, and the temp file is removed if any step fails.
 */
using System.IO;
using static PdfAnnotator.Localization.Loc;
namespace PdfAnnotator
{
    public static class PdfMerger
    {
        /// <summary>
        /// Compared against lowercased extensions, so "scan.TIF" matches ".tif".
        /// </summary>
        private static readonly string[] SupportedImageExtensions = { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tiff", ".tif" };

        public static bool IsImageFile(string filePath)
        {
            string extension = Path.GetExtension(filePath).ToLower();
            return SupportedImageExtensions.Contains(extension);
        }

        public static bool IsPdfFile(string filePath) =>
            Path.GetExtension(filePath).ToLower() == ".pdf";

        public static void MergeFiles(List<string> files, string outputPath)
        {
            // A null or empty list is rejected before any file is touched.
            if (files == null || files.Count == 0)
                throw new ArgumentException(T("文件列表不能为空"));

            // Validation covers every file before the merge starts, so a bad entry late in the
            // list fails fast and no output or temp file is created.
            foreach (var file in files)
            {
                if (!File.Exists(file))
                    throw new FileNotFoundException(F("文件不存在: {0}", file));
                if (!IsPdfFile(file) && !IsImageFile(file))
                    throw new ArgumentException(F("不支持的文件格式: {0}", file));
            }

            var tempPath = outputPath + ".tmp";

            try
            {
                // 先存到临时文件，离开 using 后再 Move 成目标。
                using (var mergedDocument = PdfSharpUtil.NewDocument())
                {
                    foreach (var file in files)
                    {
                        // The check above guarantees each file is one of these two kinds, so no
                        // file is skipped silently.
                        if (IsPdfFile(file))
                        {
                            AppendPdfFile(mergedDocument, file);
                        }
                        else if (IsImageFile(file))
                        {
                            AppendImageFile(mergedDocument, file);
                        }
                    }

                    mergedDocument.Save(tempPath);
                }

                // Deleting first lets File.Move succeed, because it does not overwrite an existing
                // target.
                if (File.Exists(outputPath))
                    File.Delete(outputPath);
                File.Move(tempPath, outputPath);
            }
            catch
            {
                // Cleans up a partial temp file and rethrows the original exception unchanged.
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
                throw;
            }
        }

        private static void AppendPdfFile(PdfSharp.Pdf.PdfDocument targetPdf, string sourcePdfPath)
        {
            using (var sourcePdf = PdfSharpUtil.OpenForImport(sourcePdfPath))
            {
                foreach (PdfSharp.Pdf.PdfPage page in sourcePdf.Pages)
                {
                    // Pages are appended in source order, so the merged order follows the file
                    // list and then each file's own page order.
                    targetPdf.AddPage(page);
                }
            }
        }

        private static void AppendImageFile(PdfSharp.Pdf.PdfDocument pdfDoc, string imagePath)
        {
            var image = PdfSharpUtil.CreateImage(pdfDoc, File.ReadAllBytes(imagePath));

            // 按图片像素尺寸定页面大小。
            var (pageWidth, pageHeight) = ImagePdfSize.PageSize(image.PixelWidth, image.PixelHeight);
            // The image gets a page of its own, sized from its pixel dimensions.
            PdfSharpUtil.AddImagePage(pdfDoc, image, pageWidth, pageHeight);
        }
    }
}
