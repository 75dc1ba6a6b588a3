/*
 * Moves per-page ink and rotation data from a folder named after the PDF path plus ".annotations"
 * into the AnnotationDatabase, keyed by the PDF's file hash. TryMigrateFromLegacyFolder handles
 * one PDF. It stops early when there is no such folder or the database already has a document for
 * the hash. Otherwise it saves each page it can read and renames the folder to a ".backup" sibling
 * once at least one page was saved. MigrateDirectory runs that for every PDF under a directory
 * tree and counts the successes. Both methods report only through the optional logger and turn
 * exceptions into log lines rather than throwing them.
 */
using System;
using System.IO;
using System.Windows.Ink;
using PdfAnnotator.Localization;
using PdfAnnotator;
namespace PdfAnnotator;

/// <summary>
/// 标注迁移工具类
/// 用于将旧版 .annotations 文件夹中的标注数据迁移到新数据库
/// </summary>
public static class AnnotationMigration
{
    /// <summary>
    /// 检查并迁移 PDF 的标注数据
    /// </summary>
    /// <param name="pdfPath">PDF 文件路径</param>
    /// <param name="database">目标数据库</param>
    /// <param name="logger">日志记录器</param>
    /// <returns>是否成功迁移了数据</returns>
    public static bool TryMigrateFromLegacyFolder(string pdfPath, AnnotationDatabase database, Action<string>? logger = null)
    {
        // Failures outside the per-page handlers, such as an unreadable PDF for hashing or a
        // folder that cannot be listed, land in the outer catch and yield false.
        try
        {
            // 检查旧版标注文件夹
            string legacyFolder = pdfPath + ".annotations";
            // The legacy folder sits beside the PDF: for a.pdf it is a.pdf.annotations, in the
            // same directory.
            if (!Directory.Exists(legacyFolder))
            {
                return false; // 没有旧数据需要迁移
            }

            logger?.Invoke($"发现旧标注文件夹: {legacyFolder}");

            // 获取 PDF 的哈希值
            string fileHash = AnnotationDatabase.ComputeFileHash(pdfPath);
            logger?.Invoke($"PDF 文件哈希: {fileHash}");

            // 检查数据库中是否已有此 PDF 的记录
            var existingDoc = database.GetDocumentInfo(fileHash);
            // A document already known under this hash is left untouched, so legacy files never
            // overwrite data the database already holds.
            if (existingDoc != null)
            {
                logger?.Invoke($"数据库中已存在此文档的标注，跳过迁移");
                return false;
            }

            // 扫描旧版标注文件
            var annotationFiles = Directory.GetFiles(legacyFolder);
            // Counts only pages actually saved; this count alone decides the return value and
            // whether the folder is renamed.
            int migratedPages = 0;

            // Each page is handled independently, and the rotation-only branch checks for the .isf
            // file on disk rather than for earlier work, so the order from Directory.GetFiles does
            // not matter.
            foreach (var filePath in annotationFiles)
            {
                string fileName = Path.GetFileName(filePath);

                // 迁移笔迹文件 (page_X.isf)
                if (fileName.StartsWith("page_") && fileName.EndsWith(".isf"))
                {
                    // Strips the 5-character prefix and the 4-character suffix: "page_12.isf" has
                    // length 11, so Substring(5, 2) yields "12". Names whose middle is not an
                    // integer are skipped silently.
                    string indexStr = fileName.Substring(5, fileName.Length - 9); // 去掉 "page_" 和 ".isf"
                    if (int.TryParse(indexStr, out int pageIndex))
                    {
                        try
                        {
                            // 读取笔迹数据
                            StrokeCollection strokes;
                            // The stream is closed before the database call, so the file is no
                            // longer open when the folder is later renamed.
                            using (var fs = new FileStream(filePath, FileMode.Open))
                            {
                                strokes = new StrokeCollection(fs);
                            }

                            // 读取旋转信息
                            string rotationFile = Path.Combine(legacyFolder, $"page_{pageIndex}.rotation");
                            int rotation = 0;
                            if (File.Exists(rotationFile))
                            {
                                // A missing or unparsable rotation file leaves rotation at 0,
                                // because int.TryParse writes 0 on failure.
                                int.TryParse(File.ReadAllText(rotationFile), out rotation);
                            }

                            // 保存到数据库
                            database.SavePageAnnotation(fileHash, pageIndex, strokes, rotation);
                            migratedPages++;

                            logger?.Invoke($"已迁移页面 {pageIndex + 1} 的标注 (旋转: {rotation}°)");
                        }
                        catch (Exception ex)
                        {
                            // A failing page is only logged and not counted; the loop goes on with
                            // the next file.
                            logger?.Invoke($"迁移页面 {pageIndex + 1} 失败: {ex.Message}");
                        }
                    }
                }
                // 迁移纯旋转文件 (page_X.rotation) - 对于没有笔迹但有旋转的页面
                else if (fileName.StartsWith("page_") && fileName.EndsWith(".rotation"))
                {
                    // Same arithmetic with the 9-character suffix: "page_3.rotation" has length
                    // 15, so Substring(5, 1) yields "3".
                    string indexStr = fileName.Substring(5, fileName.Length - 14); // 去掉 "page_" 和 ".rotation"
                    if (int.TryParse(indexStr, out int pageIndex))
                    {
                        // 检查是否已经处理过（有对应的 .isf 文件）
                        string isfFile = Path.Combine(legacyFolder, $"page_{pageIndex}.isf");
                        // When the matching .isf exists, the ink branch already read this
                        // rotation, so the page is not saved a second time.
                        if (!File.Exists(isfFile))
                        {
                            try
                            {
                                // 读取旋转信息
                                int rotation;
                                // A rotation of 0 or unreadable text is neither saved nor counted.
                                if (int.TryParse(File.ReadAllText(filePath), out rotation) && rotation != 0)
                                {
                                    database.SavePageAnnotation(fileHash, pageIndex, new StrokeCollection(), rotation);
                                    migratedPages++;
                                    logger?.Invoke($"已迁移页面 {pageIndex + 1} 的旋转信息 ({rotation}°)");
                                }
                            }
                            catch (Exception ex)
                            {
                                logger?.Invoke($"迁移页面 {pageIndex + 1} 的旋转信息失败: {ex.Message}");
                            }
                        }
                    }
                }
            }

            // When nothing was migrated, for example a folder holding only zero rotations or
            // unreadable files, the method returns false and leaves the folder in place, so the
            // next call scans it again.
            if (migratedPages > 0)
            {
                logger?.Invoke($"迁移完成，共迁移 {migratedPages} 个页面");

                // 备份旧文件夹
                string backupFolder = legacyFolder + ".backup";
                // If a .backup folder already exists, the legacy folder stays where it is and the
                // method still returns true.
                if (!Directory.Exists(backupFolder))
                {
                    Directory.Move(legacyFolder, backupFolder);
                    logger?.Invoke($"旧标注文件夹已备份到: {backupFolder}");
                }

                return true;
            }
            else
            {
                return false;
            }
        }
        catch (Exception ex)
        {
            logger?.Invoke($"迁移失败: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// 批量迁移文件夹中的所有 PDF 标注
    /// </summary>
    /// <param name="directoryPath">目录路径</param>
    /// <param name="database">目标数据库</param>
    /// <param name="logger">日志记录器</param>
    /// <returns>成功迁移的文档数量</returns>
    public static int MigrateDirectory(string directoryPath, AnnotationDatabase database, Action<string>? logger = null)
    {
        int migratedDocuments = 0;

        try
        {
            // Searches the whole tree recursively. A listing failure such as an inaccessible
            // subfolder throws here, before any PDF is processed, and the method returns 0.
            var pdfFiles = Directory.GetFiles(directoryPath, "*.pdf", SearchOption.AllDirectories);
            logger?.Invoke($"在 {directoryPath} 中找到 {pdfFiles.Length} 个 PDF 文件");

            foreach (var pdfFile in pdfFiles)
            {
                // TryMigrateFromLegacyFolder catches its own exceptions, so one failing PDF does
                // not stop the rest.
                if (TryMigrateFromLegacyFolder(pdfFile, database, logger))
                {
                    migratedDocuments++;
                }
            }

            logger?.Invoke($"批量迁移完成，共迁移 {migratedDocuments} 个文档");
        }
        catch (Exception ex)
        {
            logger?.Invoke($"批量迁移失败: {ex.Message}");
        }

        return migratedDocuments;
    }
}
