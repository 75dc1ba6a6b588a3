/*
 * Combines a list of PDF and image files, in the given order, into one new PDF. Every input is
 * first checked for existence and for a supported extension, so a bad entry aborts the merge
 * before anything is written. PDF pages are imported as they are, and each image becomes its own
 * page sized from its pixel dimensions. The result is saved to outputPath plus ".tmp" and moved
 * onto the target only after the save succeeds. If building or saving fails, the temp file is
 * removed and any existing target is left in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace PdfAnnotator
{
    public static class PdfMerger
    {
        private static readonly string[] SupportedImageExtensions = new[]
        {
            ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tiff", ".tif"
        };

        /// <summary>
        /// The check is by lowercased extension only, so ".JPG" is accepted and the file content is
        /// never inspected.
        /// </summary>
        public static bool IsImageFile(string filePath)
        {
            var ext = Path.GetExtension(filePath).ToLower();
            return SupportedImageExtensions.Contains(ext);
        }

        public static bool IsPdfFile(string filePath)
        {
            return Path.GetExtension(filePath).ToLower() == ".pdf";
        }

        public static void MergeFiles(List<string> files, string outputPath)
        {
            // A null or empty list is rejected with ArgumentException.
            if (files == null || files.Count == 0)
                throw new ArgumentException(Localization.Loc.T("文件列表不能为空"));

            // 验证文件
            foreach (var file in files)
            {
                if (!File.Exists(file))
                    throw new FileNotFoundException(Localization.Loc.F("文件不存在: {0}", file));
                if (!IsPdfFile(file) && !IsImageFile(file))
                    throw new ArgumentException(Localization.Loc.F("不支持的文件格式: {0}", file));
            }

            // 先写临时文件，成功后再替换目标文件
            var tempPath = outputPath + ".tmp";
            try
            {
                using (var outputDoc = PdfSharpUtil.NewDocument())
                {
                    foreach (var file in files)
                    {
                        // Validation has already run, so every file matches exactly one of these
                        // two branches.
                        if (IsPdfFile(file))
                        {
                            AppendPdfFile(outputDoc, file);
                        }
                        else if (IsImageFile(file))
                        {
                            AppendImageFile(outputDoc, file);
                        }
                    }
                    outputDoc.Save(tempPath);
                }

                // 保存成功，替换目标文件
                if (File.Exists(outputPath))
                    File.Delete(outputPath);
                File.Move(tempPath, outputPath);
            }
            catch
            {
                // 失败时清理临时文件
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
                // The original exception is rethrown unchanged after cleanup.
                throw;
            }
        }

        private static void AppendPdfFile(PdfDocument targetPdf, string sourcePdfPath)
        {
            using var sourceDoc = PdfSharpUtil.OpenForImport(sourcePdfPath);
            foreach (var page in sourceDoc.Pages)
            {
                // Each page of the source is imported into the target; the source document is
                // disposed when this method returns.
                targetPdf.AddPage(page);
            }
        }

        private static void AppendImageFile(PdfDocument pdfDoc, string imagePath)
        {
            PdfSharpUtil.PdfImage pdfImage = PdfSharpUtil.CreateImage(pdfDoc, File.ReadAllBytes(imagePath));
            // The page size is derived from the image's pixel dimensions by ImagePdfSize.PageSize.
            var (width, height) = ImagePdfSize.PageSize(pdfImage.PixelWidth, pdfImage.PixelHeight);
            PdfSharpUtil.AddImagePage(pdfDoc, pdfImage, width, height);
        }
    }
}
