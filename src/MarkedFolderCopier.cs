/*
 * Copies a folder tree into a sibling folder named after it plus a localized suffix, writing
 * annotated versions of marked PDFs and plain copies of everything else. MarkedPdfBatchExporter,
 * also defined here, exports every marked PDF under a root into export folders beside the sources.
 * Both paths go through TryExport. It takes the open PDF's marks from the caller's in-memory pages
 * and outline and every other PDF's marks from the annotation database, and it asks for an output
 * path only once it will write. Plain copies are skipped when the target already matches in size
 * and timestamp. Failures are recorded per file while the run continues, and cancellation is
 * checked before each file.
 */
using System.IO;
using System.Windows.Ink;
using PdfAnnotator.Localization;

namespace PdfAnnotator;

/// <summary>
/// 把一个文件夹树同路径复制到它旁边的“&lt;名字&gt;（标记版）”文件夹：有标记的 PDF 写成带标记的版本，
/// 其余文件原样复制；目标里大小和时间戳都相同的文件跳过，所以可以反复运行。
/// </summary>
public sealed class MarkedFolderCopier
{
    /// <summary>
    /// Shares the database and log callback with the copier, which only calls its TryExport.
    /// </summary>
    private readonly MarkedPdfBatchExporter _exporter;
    private readonly Action<string>? _log;

    public MarkedFolderCopier(AnnotationDatabase db, Action<string>? log = null)
    {
        _exporter = new MarkedPdfBatchExporter(db, log);
        _log = log;
    }

    /// <summary>目标文件夹 = 上级目录下的 "&lt;名字&gt;（标记版）"。</summary>
    public static string TargetSuffix => Loc.T("（标记版）");

    /// <summary>源文件夹对应的目标文件夹；源没有上级目录时为 null。</summary>
    public static string? GetTargetDir(string sourceDir)
    {
        // Trailing separators are trimmed first, so C:\Docs\Books\ gives parent C:\Docs and name
        // Books, and the target is C:\Docs\Books plus the suffix; a drive root has no parent and
        // gives null.
        string norm = Path.GetFullPath(sourceDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string? parent = Path.GetDirectoryName(norm);
        string name = Path.GetFileName(norm);
        return string.IsNullOrEmpty(parent) || string.IsNullOrEmpty(name) ? null : Path.Combine(parent, name + TargetSuffix);
    }

    /// <param name="sourceDir">被复制的文件夹。</param>
    /// <param name="currentPdfPath">当前打开的 PDF；它的标记取 <paramref name="currentPages"/> 和 <paramref name="currentOutline"/>，不读库。</param>
    public Result Copy(string sourceDir, string? currentPdfPath, IReadOnlyList<IAnnotatedPage>? currentPages,
                       IReadOnlyList<PdfOutlineNode>? currentOutline = null, Action<int, int>? progress = null,
                       CancellationToken token = default)
    {
        // Normalized the same way as in GetTargetDir, so the relative paths from Enumerate line up
        // under both source and target.
        string source = Path.GetFullPath(sourceDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string target = GetTargetDir(source) ?? throw new InvalidOperationException(Loc.T("此位置没有上级文件夹，无法创建副本。"));
        var result = new Result { TargetDir = target };

        var (dirs, files) = Enumerate(source);
        // Files is the enumerated total, even if the run is later canceled.
        result.Files = files.Count;
        Log($"{source} → {target}：{dirs.Count} 个文件夹，{files.Count} 个文件");
        Directory.CreateDirectory(target);

        // 先把树建起来（含空文件夹），复制文件时就不必逐个判断父目录在不在。
        foreach (string d in dirs)
            try { Directory.CreateDirectory(Path.Combine(target, d)); }
            catch (Exception ex)
            {
                // A folder that cannot be created is recorded and the run goes on; files under it
                // then fail one by one in CopyOne.
                result.Failed.Add((Path.Combine(source, d), ex.Message));
                Log("建文件夹失败 " + d + ": " + ex.Message);
            }

        for (int i = 0; i < files.Count; i++)
        {
            // Checked only between files, so the file in progress finishes and later ones are left
            // untouched.
            if (token.IsCancellationRequested)
            {
                result.Canceled = true;
                Log($"已取消：处理了 {i} / {files.Count} 个");
                break;
            }
            string rel = files[i];
            string src = Path.Combine(source, rel);
            string dst = Path.Combine(target, rel);
            try
            {
                CopyOne(src, dst, currentPdfPath, currentPages, currentOutline, result);
            }
            catch (Exception ex)
            {
                result.Failed.Add((src, ex.Message));
                Log("失败 " + rel + ": " + ex.Message);
            }
            // Reported after every file, failed or not, as (done, total).
            progress?.Invoke(i + 1, files.Count);
        }

        Log($"完成：文件 {result.Files}，带标记 {result.Marked}，未变 {result.Unchanged}，失败 {result.Failed.Count}");
        return result;
    }

    private void CopyOne(string src, string dst, string? currentPdfPath, IReadOnlyList<IAnnotatedPage>? currentPages,
                         IReadOnlyList<PdfOutlineNode>? currentOutline, Result result)
    {
        // Only PDFs are offered to the exporter; a PDF without marks falls through to the plain
        // copy below.
        if (string.Equals(Path.GetExtension(src), ".pdf", StringComparison.OrdinalIgnoreCase))
        {
            string? mark = null;
            try
            {
                // The path delegate runs only when TryExport is about to write, and it clears a
                // read-only flag on an existing target first. A marked PDF is rewritten on every
                // run, because no size or timestamp check applies to it.
                mark = _exporter.TryExport(src, () => { ClearReadOnly(dst); return dst; }, currentPdfPath, currentPages, currentOutline);
            }
            catch (Exception vex)
            {
                Log("导出标记失败，改为复制原文件 " + src + ": " + vex.Message);
                // If this fallback copy throws as well, the exception reaches Copy's handler and
                // only that failure is recorded.
                CopyFile(src, dst, force: true);   // 目标可能已被写了一半，强制覆盖
                result.Failed.Add((src, Loc.F("标记写入失败，副本为原文件（{0}）", vex.Message)));
                return;
            }
            if (mark != null)
            {
                result.Marked++;
                Log("带标记: " + dst);
                return;
            }
        }

        // Non-PDFs and unmarked PDFs end here; false means the target was already identical by
        // size and timestamp.
        if (!CopyFile(src, dst, force: false))
            result.Unchanged++;
    }

    /// <returns>是否真的复制了（false = 目标与源大小、时间戳都相同）。</returns>
    private static bool CopyFile(string src, string dst, bool force)
    {
        var p = new FileInfo(src);
        var q = new FileInfo(dst);
        if (q.Exists)
        {
            // The skip needs both length and UTC last-write time to match; force, used after a
            // failed export, always overwrites.
            if (!force && q.Length == p.Length && q.LastWriteTimeUtc == p.LastWriteTimeUtc)
                return false;
            ClearReadOnly(dst);
        }
        File.Copy(src, dst, overwrite: true);
        return true;
    }

    /// <summary>覆盖前清掉目标的只读属性，否则写入会失败。</summary>
    private static void ClearReadOnly(string path)
    {
        var fi = new FileInfo(path);
        if (fi.Exists && fi.IsReadOnly) fi.IsReadOnly = false;
    }

    /// <summary>源文件夹里要复制的文件夹（相对路径，含空文件夹）+ 文件（相对路径，不含导出产物）。</summary>
    private (List<string> dirs, List<string> files) Enumerate(string source)
    {
        var dirs = new List<string>();
        var files = new List<string>();
        // Iterative depth-first walk with an explicit stack, so tree depth does not grow the call
        // stack.
        var stack = new Stack<string>();
        stack.Push(source);
        while (stack.Count > 0)
        {
            string d = stack.Pop();
            try
            {
                // Only PDFs that are export products are dropped; every other file, non-PDFs
                // included, is kept.
                foreach (string f in Directory.EnumerateFiles(d))
                    if (!string.Equals(Path.GetExtension(f), ".pdf", StringComparison.OrdinalIgnoreCase) || !MarkedPdfExport.IsExportProduct(f))
                        files.Add(Path.GetRelativePath(source, f));
                // A skipped folder is neither listed nor entered, so its whole subtree is left
                // out.
                foreach (string sub in Directory.EnumerateDirectories(d))
                    if (!ShouldSkipDir(sub))
                    {
                        dirs.Add(Path.GetRelativePath(source, sub));
                        stack.Push(sub);
                    }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                // Only this folder is dropped; entries listed from it before the error stay in the
                // lists.
                Log("跳过无法访问的目录 " + d + ": " + ex.Message);
            }
        }
        // Sorting gives a case-insensitive processing order that does not depend on enumeration or
        // stack order.
        dirs.Sort(StringComparer.OrdinalIgnoreCase);
        files.Sort(StringComparer.OrdinalIgnoreCase);
        return (dirs, files);
    }

    /// <summary>
    /// Example of the sibling rule: with Notes and Notes plus the suffix both in the source, the
    /// suffixed one is skipped; a suffixed folder with no Notes beside it is copied like any other.
    /// </summary>
    private bool ShouldSkipDir(string dir)
    {
        // 源下的"标记PDF"里全是导出产物，不复制。
        if (MarkedPdfExport.IsExportFolder(dir)) return true;
        // A failed attribute read also counts as a reason to skip.
        try
        {
            // 链接目录（Junction / Symlink）指向别处的内容，不跟进去复制。
            if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0)
            { Log("跳过链接文件夹 " + dir); return true; }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException) { return true; }
        // 源里残留的 X（标记版）旁边还有 X 时是早先的副本，不能再复制成 X（标记版）（标记版）
        string name = Path.GetFileName(dir);
        // 两套后缀都查，切换界面语言后旧副本也能认出
        foreach (string sfx in new[] { "（标记版）", TargetSuffix })
            if (name.Length > sfx.Length && name.EndsWith(sfx, StringComparison.OrdinalIgnoreCase)
                && Directory.Exists(Path.Combine(Path.GetDirectoryName(dir) ?? "", name[..^sfx.Length])))
                return true;
        // Reaching here means the folder is not an export folder, not a link, and not a leftover
        // copy beside its original.
        return false;
    }

    /// <summary>
    /// Prefixes each message; nothing is logged when no callback was given.
    /// </summary>
    private void Log(string message) => _log?.Invoke("[文件夹副本] " + message);

    /// <summary>
    /// Filled in by Copy: Marked counts files written with marks, Unchanged counts files skipped as
    /// identical, and Failed pairs a source path with its message.
    /// </summary>
    public sealed class Result
    {
        public int Files;
        public int Marked;
        public int Unchanged;
        public bool Canceled;
        public string TargetDir = "";
        public readonly List<(string File, string Message)> Failed = new();
    }
}

/// <summary>
/// 批量导出：把一个文件夹树里每本有标记（笔迹或大纲）的 PDF 导出为《原名_.pdf》，
/// 放进源 PDF 旁的"标记PDF"文件夹；没有标记的 PDF 跳过。
/// </summary>
public sealed class MarkedPdfBatchExporter
{
    private readonly AnnotationDatabase _db;
    private readonly Action<string>? _log;

    public MarkedPdfBatchExporter(AnnotationDatabase db, Action<string>? log = null)
    {
        // A null database throws at construction.
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _log = log;
    }

    public sealed class Result
    {
        public int Scanned;
        public int Exported;
        public bool Canceled;
        public readonly List<string> ExportedFiles = new();
        public readonly List<(string File, string Message)> Failed = new();
    }

    /// <param name="currentPdfPath">当前打开的 PDF；它的标记取 <paramref name="currentPages"/> 和 <paramref name="currentOutline"/>，不读库。</param>
    public Result Export(string rootDir, string? currentPdfPath, IReadOnlyList<IAnnotatedPage>? currentPages,
                         IReadOnlyList<PdfOutlineNode>? currentOutline = null, Action<int, int>? progress = null,
                         CancellationToken token = default)
    {
        var result = new Result();
        // The list is complete and sorted before any export starts, so files written during this
        // run are not scanned again.
        var pdfs = MarkedPdfExport.EnumerateSourcePdfs(rootDir, _log);
        result.Scanned = pdfs.Count;
        Log($"根目录 {rootDir}：共 {pdfs.Count} 个待检查 PDF");

        for (int i = 0; i < pdfs.Count; i++)
        {
            if (token.IsCancellationRequested)
            {
                result.Canceled = true;
                Log($"已取消：处理了 {i} / {pdfs.Count} 个");
                break;
            }
            string path = pdfs[i];
            try
            {
                // GetOutputPath creates the export folder; the delegate defers that until marks
                // are found, so folders with no marked PDFs get no export folder.
                string? done = TryExport(path, () => MarkedPdfExport.GetOutputPath(path, MarkedPdfExport.EditableSuffix),
                                         currentPdfPath, currentPages, currentOutline);
                if (done != null)
                {
                    result.Exported++;
                    result.ExportedFiles.Add(done);
                    Log("已导出: " + done);
                }
            }
            catch (Exception ex)
            {
                result.Failed.Add((path, ex.Message));
                Log("导出失败 " + path + ": " + ex.Message);
            }
            progress?.Invoke(i + 1, pdfs.Count);
        }
        Log($"完成：扫描 {result.Scanned}，导出 {result.Exported}，失败 {result.Failed.Count}");
        return result;
    }

    /// <summary>有标记时导出到 <paramref name="getOutputPath"/> 给出的路径（只在真要写时才取）。</summary>
    /// <returns>导出的完整路径；没有标记则为 null。</returns>
    public string? TryExport(string path, Func<string> getOutputPath, string? currentPdfPath,
                             IReadOnlyList<IAnnotatedPage>? currentPages, IReadOnlyList<PdfOutlineNode>? currentOutline)
    {
        IReadOnlyList<IAnnotatedPage>? pages;
        IReadOnlyList<PdfOutlineNode>? outline;
        // The open PDF is matched by full path, case-insensitively, and its in-memory marks take
        // precedence over the database; with currentPages null, even the open PDF is read from the
        // database.
        if (currentPdfPath != null && currentPages != null
            && string.Equals(Path.GetFullPath(path), Path.GetFullPath(currentPdfPath), StringComparison.OrdinalIgnoreCase))
        {
            pages = currentPages;
            outline = currentOutline;
        }
        else
            (pages, outline) = LoadFromDatabase(path);

        // 有笔迹或有大纲都算有标记。
        bool hasStrokes = pages != null && pages.Any(p => p.Strokes.Count > 0);
        // No pages, or no stroked page and no outline, means nothing is written; an outline alone
        // is enough to export.
        if (pages is null || !hasStrokes && outline == null) return null;

        string outputPath = getOutputPath();
        new PdfAnnotationExporter(path, pages, _log) { Outline = outline }.ExportToEditablePdf(outputPath);
        return outputPath;
    }

    private (IReadOnlyList<IAnnotatedPage>? pages, IReadOnlyList<PdfOutlineNode>? outline) LoadFromDatabase(string pdfPath)
    {
        // All database lookups use the key ComputeFileHash returns for the file at pdfPath.
        string key = AnnotationDatabase.ComputeFileHash(pdfPath);
        bool hasStrokes = _db.HasAnyStrokes(key);
        string? outlineJson = _db.LoadOutline(key);
        // These lookups run before the PDF is opened, so a file with no stored marks is never
        // loaded.
        if (!hasStrokes && outlineJson == null) return (null, null);

        IReadOnlyList<PdfOutlineNode>? outline = null;
        if (outlineJson != null)
        {
            // A corrupt outline is logged and treated as absent; with no strokes either, TryExport
            // then returns null.
            try { outline = OutlineJson.Deserialize(outlineJson); }
            catch (Exception ex) { Log("大纲记录损坏，按未编辑处理 " + pdfPath + ": " + ex.Message); }
        }

        var annotations = _db.GetAllPageAnnotations(key);
        // The document is read only for its page count and sizes and is disposed when the method
        // returns.
        using var document = AppPdfDocument.Load(pdfPath);
        var pages = new List<IAnnotatedPage>(document.PageCount);
        for (int i = 0; i < document.PageCount; i++)
        {
            // A 612 × 792 pt page becomes 816 × 1056 DIP in the conversion below.
            var size = document.PageSizes[i];
            var strokes = new StrokeCollection();
            int rotation = 0;
            // A page without a saved entry, or with null saved strokes, gets an empty stroke
            // collection; rotation stays 0 unless saved.
            if (annotations.TryGetValue(i, out var saved))
            {
                strokes = saved.Item1 ?? strokes;
                rotation = saved.Item2;
            }
            // PDF 点（1/72 英寸）→ DIP（1/96 英寸）
            pages.Add(new AnnotatedPageData(strokes, rotation, size.Width / 72 * 96, size.Height / 72 * 96));
        }
        return (pages, outline);
    }

    private void Log(string message) => _log?.Invoke("[批量导出] " + message);
}
