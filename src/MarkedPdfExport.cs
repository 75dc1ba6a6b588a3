/*
 * Names and recognizes export output: the fixed editable suffix, the localized folder name and
 * vector suffix, where an output goes, and which files and folders count as output. The batch
 * exporter takes its sources from EnumerateSourcePdfs and its targets from GetOutputPath. The
 * folder copier uses IsExportFolder and IsExportProduct to keep output out of its copies.
 */
using System.IO;
using PdfAnnotator.Localization;

namespace PdfAnnotator;

/// <summary>标注导出的产物路径与识别规则。</summary>
public static class MarkedPdfExport
{
    /// <summary>可编辑导出产物的文件后缀 --- 扫描（批量导出 / 文件夹副本）据此排除导出产物。</summary>
    public const string EditableSuffix = "_.pdf";
    /// <summary>导出产物文件夹名。</summary>
    public static string FolderName => Loc.T("标记PDF");
    /// <summary>矢量打平导出产物的文件后缀。</summary>
    public static string VectorSuffix => Loc.T("_矢量打平.pdf");

    public static bool IsExportFolder(string dir)
    {
        // 中文原名和当前界面语言的名字都算，切换语言后旧的导出文件夹仍能认出。
        string name = Path.GetFileName(dir);
        // Only the last path segment is compared, case-insensitively.
        return name.Equals("标记PDF", StringComparison.OrdinalIgnoreCase)
            || name.Equals(FolderName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>产物就放在源 PDF 旁的 标记PDF 文件夹里（文件夹不存在时创建）。</summary>
    public static string GetOutputPath(string sourcePdfPath, string suffix)
    {
        // Example: D:\a\book.pdf with EditableSuffix gives D:\a\<FolderName>\book_.pdf; the folder
        // is created even if the caller never writes.
        string dir = Path.Combine(Path.GetDirectoryName(sourcePdfPath) ?? "", FolderName);
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, Path.GetFileNameWithoutExtension(sourcePdfPath) + suffix);
    }

    /// <summary>带导出后缀的文件、以及 标记PDF 文件夹里的文件都是导出产物，
    /// 再把它当成源头就是滚雪球。</summary>
    public static bool IsExportProduct(string pdfPath)
    {
        string name = Path.GetFileName(pdfPath);
        // Both the fixed vector suffix and the localized one are checked; any file whose name ends
        // in _.pdf counts as output.
        if (name.EndsWith(EditableSuffix, StringComparison.OrdinalIgnoreCase)
            || name.EndsWith("_矢量打平.pdf", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(VectorSuffix, StringComparison.OrdinalIgnoreCase))
            return true;
        // Every ancestor up to the root is checked, so a PDF at any depth below an export folder
        // counts as output.
        for (string? dir = Path.GetDirectoryName(pdfPath); !string.IsNullOrEmpty(dir); dir = Path.GetDirectoryName(dir))
            if (IsExportFolder(dir)) return true;
        return false;
    }

    /// <summary>根目录下所有待导出的源 PDF，已排除导出产物和它们所在的导出文件夹。</summary>
    public static List<string> EnumerateSourcePdfs(string root, Action<string>? log = null)
    {
        var results = new List<string>();
        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            string dir = stack.Pop();
            // "标记PDF"是早先导出的落脚地，其下全是导出产物，不进扫描。
            if (IsExportFolder(dir)) continue;
            try
            {
                foreach (string pdf in Directory.EnumerateFiles(dir, "*.pdf"))
                    if (!IsExportProduct(pdf))
                        results.Add(pdf);
                foreach (string sub in Directory.EnumerateDirectories(dir))
                    stack.Push(sub);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                // 一个访问不了的目录不该让整个批量导出失败
                log?.Invoke("[批量导出] 跳过无法访问的目录 " + dir + ": " + ex.Message);
            }
        }
        // Sorted so the export order does not depend on stack order.
        results.Sort(StringComparer.OrdinalIgnoreCase);
        return results;
    }
}
